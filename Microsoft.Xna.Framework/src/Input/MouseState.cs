namespace Microsoft.Xna.Framework.Input
{
	/// <summary>
	/// An immutable snapshot; the default value has every field zero.
	/// </summary>
	public struct MouseState
	{
		public readonly int X;
		public readonly int Y;
		/// <summary>The wheel's total since the game started.</summary>
		public readonly int ScrollWheelValue;
		public readonly ButtonState LeftButton;
		public readonly ButtonState MiddleButton;
		public readonly ButtonState RightButton;
		public readonly ButtonState XButton1;
		public readonly ButtonState XButton2;

		/// <summary>
		/// To get the wheel's turn between two frames, subtract the earlier state's
		/// ScrollWheelValue.
		/// </summary>
		public MouseState( int x, int y, int scrollWheel, ButtonState leftButton, ButtonState middleButton,
			ButtonState rightButton, ButtonState xButton1, ButtonState xButton2 )
		{
			X = x;
			Y = y;
			ScrollWheelValue = scrollWheel;
			LeftButton = leftButton;
			MiddleButton = middleButton;
			RightButton = rightButton;
			XButton1 = xButton1;
			XButton2 = xButton2;
		}
	}
}
