using Microsoft.Xna.Framework;

namespace Game
{
	/// <summary>
	/// What Game.MouseCursor can be (a sprite or a particle emitter): it is moved to the mouse in
	/// its layer's coordinates and shown while the custom cursor is in use.
	/// </summary>
	public interface IMouseCursor
	{
		int Layer { get; set; }
		Vector2 Position { get; set; }
		bool Visible { get; set; }
	}
}
