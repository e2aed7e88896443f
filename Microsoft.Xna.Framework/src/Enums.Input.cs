namespace Microsoft.Xna.Framework
{
	#region PlayerIndex
	/// <summary>
	/// Indexes Player one through four.
	/// </summary>
	public enum PlayerIndex
	{
		One,
		Two,
		Three,
		Four,
	}
	#endregion
}

namespace Microsoft.Xna.Framework.Input
{
	#region ButtonState
	/// <summary>
	/// Released has value zero, so a default ButtonState reads as released.
	/// </summary>
	public enum ButtonState
	{
		Released,
		Pressed,
	}
	#endregion
}
