using System.Linq;

namespace Microsoft.Xna.Framework.Input
{
    /// <summary>
    /// Allows retrieval of information from the keyboard.
    /// </summary>
    public static class Keyboard
    {
        /// <summary>
        /// Gets a keyboard state with information about which keys on the keyboard 
        /// are currently pressed.
        /// </summary>
        /// <returns>Current state of the keyboard.</returns>
        public static KeyboardState GetState()
        {
            // Returns whatever Game.KeyboardState holds at the moment of the call; no device is
            // polled here.
            return Game.KeyboardState;
        }
    }
}
