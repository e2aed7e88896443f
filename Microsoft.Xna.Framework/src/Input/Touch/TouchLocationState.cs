namespace Microsoft.Xna.Framework.Input.Touch
{
	public enum TouchLocationState
	{
		/// <summary>
		/// Invalid is 0, so it is the enum's default value.
		/// </summary>
		Invalid,
		Moved,
		Pressed,
		Released,
	}
}
