/*
 * Returns the mouse state stored in Game's static MouseState member.
 */
namespace Microsoft.Xna.Framework.Input
{
	public static class Mouse
	{
		public static MouseState GetState()
		{
		    return Game.MouseState;
		}
	}
}
