/*
 * A slider whose Value runs from 0 to 1 along a horizontal or vertical axis, set by touch, mouse
 * drag or scroll wheel. Update grabs touches that start on the track or handle. It turns each held
 * touch's position, after undoing the control's rotation, into a Value, and drops touches that
 * leave or lift. Draw renders the track, then the handle at the current Value.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Game;
using System.Xml.Serialization;

namespace Game
{
	public class Slider : Control
	{
		public enum DirectionValue
		{
			Horizontal,
			Vertical
		}

		public event Action<Slider> ValueChanged;

		readonly TextureSections TextureHandle;
		float _value = 0.5f;
		/// <summary>
		/// Ids of touches seen last frame that the slider did not grab; they cannot start a drag
		/// later.
		/// </summary>
		readonly List<int> lastTouchLocations = new List<int>();
		/// <summary>
		/// Touches currently dragging; entries persist across frames until lifted or moved off.
		/// </summary>
		readonly List<int> pushedTouchLocations = new List<int>();
		/// <summary>
		/// Starting wheel position, so the first Update sees no scroll.
		/// </summary>
		int lastScrollWheelValue = Mouse.GetState().ScrollWheelValue;
		/// <summary>
		/// Latched while the left mouse button is held during a drag, so the drag continues even
		/// when the pointer leaves the control.
		/// </summary>
		bool mouseLeftButtonPressed;
		public DirectionValue Direction;
		public float Value
		{
			get
			{
				return _value;
			}
			set
			{
				// Input is clamped to [0,1], and ValueChanged fires only when the clamped value
				// differs; setting 1.4 while already at 1 raises nothing.
				if (_value != MathHelper.Clamp(value, 0, 1))
				{
					_value = MathHelper.Clamp(value, 0, 1);
					if (ValueChanged != null)
						ValueChanged(this);
				}
			}
		}
		public bool Pushed { get; private set; }
		/// <summary>
		/// Amount subtracted from Value in each Update where the wheel moved, by direction only;
		/// zero turns wheel input off.
		/// </summary>
		public float UseMouseScrollWheelAmount;

		public Slider(TextureSections texture, TextureSections textureDisabled, TextureSections textureHandle) :
			base(texture, textureDisabled)
		{
			TextureHandle = textureHandle;
		}

		public override void Update(GameTime gameTime)
		{
			float v = Value;

			Vector2 handleSize = Vector2.Zero;
			Vector2 handleOffset = Vector2.Zero;

			MouseState mouseState = Mouse.GetState();
			int currentScrollWheelValue = mouseState.ScrollWheelValue;

			if (Game.IsActive && Visible && Enabled)
			{
				if (Texture != null && TextureHandle != null)
				{
					// Handle size is the control's size times the handle-to-track texture ratio,
					// halved into a half-extent; handleOffset puts its center at Value along the
					// axis and midway across it.
					handleSize = new Vector2(Width, Height) * new Vector2(TextureHandle.Width, TextureHandle.Height) / new Vector2(Texture.Width, Texture.Height);
					handleOffset = Value * new Vector2(Width, Height);
					if (Direction == DirectionValue.Horizontal)
						handleOffset.Y = 0.5f * Height;
					else
						handleOffset.X = 0.5f * Width;
					handleSize *= 0.5f;
				}

				foreach (TouchLocation touchLocation in Input.TouchLocations)
				{
					// The touch is mapped into layer space and rotated by -Rotation around
					// LeftTop, undoing the control's rotation before the handle box test.
					ContainmentType t = new BoundingBox(new Vector3(LeftTop + handleOffset - handleSize, 0), new Vector3(LeftTop + handleOffset + handleSize, 0)).Contains(new Vector3(global::Game.Game.Rotate(Vector2.Transform(touchLocation.Position, Layers[Layer].FromViewport) - LeftTop, MathHelper.ToRadians(-Rotation)) + LeftTop, 0));
					if (
						touchLocation.State == TouchLocationState.Pressed ||
						touchLocation.State == TouchLocationState.Moved)
					{
						if (!lastTouchLocations.Contains(touchLocation.Id))
						{
							if (Contains(Vector2.Transform(touchLocation.Position, Layers[Layer].FromViewport)) || (handleSize != Vector2.Zero && (t == ContainmentType.Contains || t == ContainmentType.Intersects)))
							{
								if (!pushedTouchLocations.Contains(touchLocation.Id))
									pushedTouchLocations.Add(touchLocation.Id);
							}
						}
					}
				}

				if (UseMouseScrollWheelAmount != 0 && lastScrollWheelValue != currentScrollWheelValue)
				{
					// Only the sign of the wheel delta counts: with an amount of 0.1, any positive
					// wheel change lowers Value by 0.1.
					v -= UseMouseScrollWheelAmount * Math.Sign(currentScrollWheelValue - lastScrollWheelValue);
				}
			}

			// Updated even while inactive, so a scroll made meanwhile is not applied later.
			lastScrollWheelValue = currentScrollWheelValue;

			{
				bool pushed = false;
				for (int i = 0; i < pushedTouchLocations.Count; i++)
				{
					// When set, the id is kept for the next frame; left false, it is removed.
					bool outside = false;
					foreach (TouchLocation touchLocation in Input.TouchLocations)
					{
						if (pushedTouchLocations[i] == touchLocation.Id)
						{
							pushed = true;

							// Position along the axis divided by its length gives the value; x =
							// 75 on a 300-wide slider gives 0.25.
							Vector2 c = global::Game.Game.Rotate(Vector2.Transform(touchLocation.Position, Layers[Layer].FromViewport) - LeftTop, MathHelper.ToRadians(-Rotation));
							if (Direction == DirectionValue.Horizontal)
								v = c.X / Width;
							else
								v = c.Y / Height;

							ContainmentType t = new BoundingBox(new Vector3(LeftTop + handleOffset - handleSize, 0), new Vector3(LeftTop + handleOffset + handleSize, 0)).Contains(new Vector3(global::Game.Game.Rotate(Vector2.Transform(touchLocation.Position, Layers[Layer].FromViewport) - LeftTop, MathHelper.ToRadians(-Rotation)) + LeftTop, 0));

							// A touch now outside both track and handle still sets this frame's
							// value, but is dropped unless the mouse latch holds.
							if (!(Contains(Vector2.Transform(touchLocation.Position, Layers[Layer].FromViewport)) || (handleSize != Vector2.Zero && (t == ContainmentType.Contains || t == ContainmentType.Intersects))))
								break;

							if (mouseState.LeftButton == ButtonState.Pressed)
								mouseLeftButtonPressed = true;
							outside = true;
							break;
						}
					}
					// Ids with no matching current touch are removed too, unless the mouse latch
					// holds.
					if (mouseLeftButtonPressed)
						outside = true;
					if (!outside)
					{
						pushedTouchLocations.RemoveAt(i);
						i--;
					}
				}
				Pushed = pushed;

				if (mouseState.LeftButton != ButtonState.Pressed)
					mouseLeftButtonPressed = false;

				Value = Math.Max(0, Math.Min(1, v));

				lastTouchLocations.Clear();
				// Grabbed touches are left out, so a touch dropped this frame lands here and
				// cannot grab again by sliding back on.
				foreach (TouchLocation touchLocation in Input.TouchLocations)
				{
					if (!pushedTouchLocations.Contains(touchLocation.Id))
						lastTouchLocations.Add(touchLocation.Id);
				}
			}

			base.Update(gameTime);
		}

		public override void Draw(GameTime gameTime)
		{
			TextureSections Texture_ = Texture;

			if (!Enabled && TextureDisabled != null)
				Texture = TextureDisabled;

			base.Draw(gameTime);

			// The handle is offset from the control's center: Value 0 puts it half a length before
			// the center, and 1 half a length after.
			if (TextureHandle != null)
				DrawTextureAtOffset(TextureHandle, (Value - 0.5f) * (Direction == DirectionValue.Horizontal ? Width * Vector2.UnitX : Height * Vector2.UnitY), Color.White);

			Texture = Texture_;
		}
	}
}
