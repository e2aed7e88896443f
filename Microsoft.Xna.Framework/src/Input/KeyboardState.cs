using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Microsoft.Xna.Framework.Input
{
    /// <summary>
    /// Current state of a keyboard.
    /// </summary>
    public struct KeyboardState
    {
        private static readonly Keys[] emptyKeys = new Keys[] { };
        /// <summary>
        /// Null in a default-constructed state, which both readers treat as no keys pressed.
        /// </summary>
        private readonly Keys[] pressedKeys;

        /// <summary>
        /// Initializes a keyboard state with information about what keys are 
        /// currently pressed.
        /// </summary>
        /// <param name="pressedKeys">The keys to initialize the KeyboardState with.</param>
        internal KeyboardState(Keys[] pressedKeys)
        {
            this.pressedKeys = pressedKeys;
        }

        /// <summary>
        /// Gets the state of a specific key.
        /// </summary>
        /// <param name="key">The key to check.</param>
        /// <returns>True if the specified key is pressed.</returns>
        public bool IsKeyDown(Keys key)
        {
            // A linear search, so a key listed twice still just reads as pressed.
            return new ReadOnlyCollection<Keys>(pressedKeys ?? emptyKeys).Contains(key);
        }

        /// <summary>
        /// Get an array of Keys structures that are currently pressed.
        /// </summary>
        /// <returns>An array of pressed Keys structures.</returns>
        public Keys[] GetPressedKeys()
        {
            // Returns the stored array itself, not a copy, so changes the caller makes show up in
            // this state.
            return pressedKeys ?? emptyKeys;
        }
    }
}
