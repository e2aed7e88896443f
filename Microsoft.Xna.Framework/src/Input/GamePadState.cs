namespace Microsoft.Xna.Framework.Input
{
	/// <summary>No game pad is read: every state is the default one, with nothing connected.</summary>
	public struct GamePadState
	{
	}
}
