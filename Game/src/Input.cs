/*
 * Routes keyboard, mouse and touch reading through one Enabled switch. With UseTouchPanel off,
 * TouchLocations turns the left mouse button into one emulated touch. With it on, Mouse.GetState
 * turns one tracked touch into a left-button mouse state. Both emulations keep state between
 * reads, so each read advances that state and should happen once per frame.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using System.Collections.Generic;
using System;

namespace Game
{
	public static class Input
	{
		public static bool UseTouchPanel = false;

		/// <summary>
		/// Wird dies auf false gesetzt, gibt die getState-Methode eines der konstanten EmptyStates zurück.
		/// </summary>
		public static bool Enabled = true;
		
		public static ICollection<TouchLocation> TouchLocations
		{
			get
			{
				if (Enabled)
				{
					if (UseTouchPanel)
						return TouchPanel.GetState();
					else
					{
						var mouseState = Microsoft.Xna.Framework.Input.Mouse.GetState();
						var leftButtonPressed = mouseState.LeftButton == ButtonState.Pressed;
						// A new press takes a random id, a held button keeps the previous id, and
						// a released button gives -1. For example, the frames pressed, pressed,
						// released give id r with Pressed, then r with Moved, then an empty
						// collection.
						var nextID = leftButtonPressed ? lastID == -1 ? Random.Next(int.MaxValue) : lastID : -1;
						var state = lastID != -1 ? TouchLocationState.Moved : TouchLocationState.Pressed;
						lastID = nextID;
						return Array.AsReadOnly(lastID != -1 ? new[] {new TouchLocation(nextID, state, new Vector2(mouseState.X, mouseState.Y))} : new TouchLocation[0]);
					}
				}
				else
					return EmptyTouchLocations;
			}
		}

		private static readonly ICollection<TouchLocation> EmptyTouchLocations = Array.AsReadOnly(new TouchLocation[0]);
		private static readonly GamePadState EmptyGamePadState = new GamePadState();
		private static readonly KeyboardState EmptyKeyboardState = new KeyboardState();
		private static readonly MouseState EmptyMouseState = new MouseState();
		
		private static int lastID = -1;
		private static readonly Random Random = new Random();

		public static class GamePad
		{
			public static GamePadState GetState(PlayerIndex playerIndex)
			{
				return !Input.Enabled ? EmptyGamePadState : EmptyGamePadState;
			}
		}

		public static class Keyboard
		{
			public static KeyboardState GetState()
			{
				return !Input.Enabled ? EmptyKeyboardState : Microsoft.Xna.Framework.Input.Keyboard.GetState();
			}
		}

		public static class Mouse
		{
			public static MouseState GetState()
			{
				if (UseTouchPanel)
				{
					bool pressed = false;
					var touches = TouchPanel.GetState();
					if (touches.Count == 0)
						lastTouchLocationId = -1;
					else
						foreach (var touch in touches)
							if (lastTouchLocationId == -1 || lastTouchLocationId == touch.Id)
							{
								lastTouchLocationPosition = touch.Position;
								lastTouchLocationId = touch.Id;
								pressed = true;
								break;
							}
					
					// Enabled only affects the button here: with input off, the last position is
					// still reported, with the button released.
					return new MouseState((int)lastTouchLocationPosition.X, (int)lastTouchLocationPosition.Y, 0, Enabled && pressed ? ButtonState.Pressed : ButtonState.Released, 0, 0, 0, 0);
				}
				
				return !Enabled ? EmptyMouseState : Microsoft.Xna.Framework.Input.Mouse.GetState();
			}
			
			private static Vector2 lastTouchLocationPosition = new Vector2();
			private static int lastTouchLocationId = -1;
		}
	}
}
