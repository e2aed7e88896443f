namespace Microsoft.Xna.Framework.Input.Touch
{
    /// <summary>
    /// Reports touch locations from a touch screen.
    /// </summary>
    public static class TouchPanel
    {
        /// <summary>
        /// Gets the current state from the touch screen.
        /// </summary>
        /// <returns>The TouchCollection from the last Update.</returns>
        public static TouchCollection GetState()
        {
            // Returns Game's collection itself, not a copy, so a caller that modifies it changes
            // what other callers see.
            return Game.Touches;
        }
    }
}
