/*
 * A control that turns touch and mouse input into a Push event, with sounds and textures for each
 * state. Update runs once per frame. It collects touches that begin on the control and inside the
 * clip rectangle, plays the push, hover and unhover sounds, and raises Push once no touch presses
 * any more. If a touch that pressed is still held but has slid off, the push is cancelled instead.
 * Draw picks its texture from the Pushed, Over and Enabled state that Update leaves behind.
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
	public class Button : Control
	{
		/// <summary>
		/// Shared by every button: the playback volume passed to each sound effect.
		/// </summary>
		public static float Volume = 1;
		public event Action<Button> Push;

		bool _pushed = false;
		bool _over = false;
		/// <summary>
		/// Touch ids that pressed the button in the previous Update; at release they tell a lifted
		/// finger from one that slid off.
		/// </summary>
		List<int> lastPushedTouchLocations = new List<int>();
		/// <summary>
		/// Ids of every touch not released at the end of the last Update, so a touch that slides
		/// onto the button from elsewhere does not press it.
		/// </summary>
		readonly List<int> lastTouchLocations = new List<int>();
		public TextureSections TextureOver;
		public TextureSections TexturePush;
		public SoundEffect SoundEffectOver;
		public SoundEffect SoundEffectUnover;
		public SoundEffect SoundEffectPush;
		public SoundEffect SoundEffectUnpush;
		public SoundEffect SoundEffectAction;
		/// <summary>
		/// Cleared whenever the control is disabled and set again only in an Update with no touches
		/// while Input is enabled, so no press registers until input has gone quiet.
		/// </summary>
		bool wasEnabled;
		/// <summary>
		/// Request from DoPush, used by Update over two frames: the first shows the button pushed,
		/// the second raises Push.
		/// </summary>
		bool doPush;

		public bool Pushed
		{
			get
			{
				return _pushed;
			}
			private set
			{
				_pushed = value;
			}
		}

		public bool Over
		{
			get
			{
				// Hover is never reported on a touch panel or while disabled.
				return !Input.UseTouchPanel && (_over && Enabled);
			}
			private set
			{
				_over = value;
			}
		}

		public Button(TextureSections texture, TextureSections textureDisabled, TextureSections textureOver, TextureSections texturePush, SoundEffect soundEffectOver, SoundEffect soundEffectUnover, SoundEffect soundEffectPush, SoundEffect soundEffectUnpush, SoundEffect soundEffectAction) :
			base(texture, textureDisabled)
		{
			TextureOver = textureOver;
			TexturePush = texturePush;
			SoundEffectOver = soundEffectOver;
			SoundEffectUnover = soundEffectUnover;
			SoundEffectPush = soundEffectPush;
			SoundEffectUnpush = soundEffectUnpush;
			SoundEffectAction = soundEffectAction;
		}

		protected override void OnEnabledChanged(object sender, EventArgs args)
		{
			base.OnEnabledChanged(sender, args);
			if (!Enabled)
				wasEnabled = false;
		}

		public void DoPush()
		{
			if (Game.IsActive && Visible && Enabled)
			{
				doPush = true;
			}
		}

		bool ClipRectangleContains(Vector2 p)
		{
			// An all-zero clip rectangle means no clipping.
			if (ClipRectangle.X == 0 && ClipRectangle.Y == 0 && ClipRectangle.Width == 0 && ClipRectangle.Height == 0)
				return true;
			// Callers pass a point already mapped by FromViewport; inverting that gives viewport
			// pixels, which are centered and scaled into base units. Example: an 800x600 viewport
			// with a 1600x900 base at scale 1 gives max(2, 1.5) = 2, so (500,300) becomes (200,0).
			p = Vector2.Transform(p, Matrix.Invert(Layers[Layer].FromViewport));
			p -= 0.5f * new Vector2(GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height);
			p *= Math.Max(Layers[Layer].Base.Width * Layers[Layer].Base.Scale.X / GraphicsDevice.Viewport.Width, Layers[Layer].Base.Height * Layers[Layer].Base.Scale.Y / GraphicsDevice.Viewport.Height);
			// ClipRectangle.X and Y are its center, so the corners lie half a width and half a
			// height away.
			Vector2[] r = new Vector2[]
			{
				new Vector2(ClipRectangle.X - 0.5f * ClipRectangle.Width, ClipRectangle.Y - 0.5f * ClipRectangle.Height),
				new Vector2(ClipRectangle.X + 0.5f * ClipRectangle.Width, ClipRectangle.Y + 0.5f * ClipRectangle.Height),
			};
			return (p.X >= r[0].X && p.Y >= r[0].Y && p.X <= r[1].X && p.Y <= r[1].Y);
		}

		public override void Update(GameTime gameTime)
		{
			// Hover of the previous frame, taken before Over is reset, to detect entering and
			// leaving.
			bool lastOver = _over && Enabled;
			Over = false;
			if (Game.IsActive)
			{
				List<int> pushedTouchLocations = new List<int>();

				if (Visible && Enabled)
				{
					foreach (TouchLocation touchLocation in Input.TouchLocations)
					{
						if (touchLocation.State == TouchLocationState.Pressed ||
							touchLocation.State == TouchLocationState.Moved)
						{
							// Only touches new this frame can start a press; once Pushed, a held
							// touch keeps the button down while it stays inside.
							if (!lastTouchLocations.Contains(touchLocation.Id) || Pushed)
							{
								if (Contains(Vector2.Transform(touchLocation.Position, Layers[Layer].FromViewport)) && ClipRectangleContains(Vector2.Transform(touchLocation.Position, Layers[Layer].FromViewport)))
									pushedTouchLocations.Add(touchLocation.Id);
							}
						}
					}
					if (Input.TouchLocations.Count == 0)
					{
						if (Input.Enabled)
							wasEnabled = true;
						MouseState mouseState = Input.Mouse.GetState();
						if (Contains(Vector2.Transform(new Vector2(mouseState.X, mouseState.Y), Layers[Layer].FromViewport)) && ClipRectangleContains(Vector2.Transform(new Vector2(mouseState.X, mouseState.Y), Layers[Layer].FromViewport)))
							Over = true;
					}

					lastTouchLocations.Clear();
					foreach (TouchLocation touchLocation in Input.TouchLocations)
					{
						if (touchLocation.State != TouchLocationState.Released)
							lastTouchLocations.Add(touchLocation.Id);
					}

					if (pushedTouchLocations.Count > 0 || doPush)
					{
						if (!Pushed && SoundEffectPush != null)
							SoundEffectPush.Play(Volume, 0, 0);
					}

					// Release happens when no touch presses any more, or when a DoPush request
					// arrives while the button already shows pushed.
					if ((pushedTouchLocations.Count == 0 || doPush) && Pushed)
					{
						bool pushed = false;
						if (!doPush)
						{
							// A former pressing touch that is still down has slid off the button,
							// which cancels the push.
							foreach (int t in lastPushedTouchLocations)
							{
								if (lastTouchLocations.Contains(t))
								{
									pushed = true;
									break;
								}
							}
						}
						if (!pushed)
						{
							// With no handler the release counts as a cancel, so the unpush sound
							// plays instead of the action sound.
							if (Push != null)
							{
								Push(this);
								if (SoundEffectAction != null)
									SoundEffectAction.Play(Volume, 0, 0);
							}
							else
								pushed = true;
						}

						if (pushed && SoundEffectUnpush != null)
							SoundEffectUnpush.Play(Volume, 0, 0);
						doPush = false;
					}
					else if (!Input.UseTouchPanel)
					{
						if (Over && !lastOver && SoundEffectOver != null)
							SoundEffectOver.Play(Volume, 0, 0);
						else if (!Over && lastOver && SoundEffectUnover != null && Input.TouchLocations.Count == 0)
							SoundEffectUnover.Play(Volume, 0, 0);
					}

					lastPushedTouchLocations = pushedTouchLocations;
				}

				// When hidden or disabled the touch list stays empty, so only a DoPush request can
				// keep Pushed set.
				Pushed = (pushedTouchLocations.Count > 0 || doPush) && wasEnabled;
			}
			base.Update(gameTime);
		}

		public override void Draw(GameTime gameTime)
		{
			// Texture is swapped only for base.Draw and restored afterward; disabled wins over
			// pushed, and pushed wins over hover.
			TextureSections Texture_ = Texture;

			if (Pushed && TexturePush != null)
				Texture = TexturePush;
			else if (!Input.UseTouchPanel && Over && TextureOver != null)
				Texture = TextureOver;

			if (!Enabled && TextureDisabled != null)
				Texture = TextureDisabled;

			base.Draw(gameTime);

			Texture = Texture_;
		}
	}
}
