/*
 * Game application that hands a new GameSettingsValue to every base constructor, letting the game
 * add its own setting fields.
 */
namespace Game
{
    public class GameApp : GameBase
    {
        /// <summary>
        /// Chains with an empty argument array rather than null.
        /// </summary>
        public GameApp() : this( new string[] { } ) { }
        public GameApp( string[] args ) : base( args, new GameSettingsValue() ) { }
        public GameApp( bool fullScreen, Microsoft.Xna.Framework.Vector2 windowedSize, bool editorLaunched, string[] args ) : base( fullScreen, windowedSize, editorLaunched, args, new GameSettingsValue() ) { }

        /// <summary>
        /// Hides the base property; the as-cast yields null if the base holds another settings
        /// type.
        /// </summary>
        protected new GameSettingsValue Settings
        {
            get { return base.Settings as GameSettingsValue; }
        }

        public class GameSettingsValue : SettingsValue
        {
            public string MyGameSpecificKey;

            public GameSettingsValue()
            {
            }
        }
    }
}
