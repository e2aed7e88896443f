namespace Microsoft.Xna.Framework.Input
{
    public static class GamePad
    {
        private static readonly GamePadState defaultGamePadState = new GamePadState();

        /// <summary>
        /// Reads the current state of the specified gamepad.
        /// </summary>
        /// <param name="playerIndex">Index for which gamepad to poll.</param>
        /// <returns>The state of the specified gamepad.</returns>
        public static GamePadState GetState(PlayerIndex playerIndex)
        {
            // Every player index gets this same shared state; playerIndex is not consulted.
            return defaultGamePadState;
        }

    }
}
