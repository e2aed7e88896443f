/*
 * Runs the per-frame logic of a clickable control that can have several host particles. For each
 * host, it maps touches and the mouse from the viewport into the host's layer and clip area,
 * tracks press and hover changes, plays the matching sounds, and sets the host's animation. The
 * static field pushed is cleared whenever UpdateEnds is raised. Since a release claims pushed only
 * while it is null, at most one control fires onPush between clears. The callback runs after all
 * hosts are processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Random = System.Random;


namespace Game
{
	public abstract partial class GameBase : Game
	{
		#region XButton

		public partial class XControl : Control
		{
			/// <summary>
			/// The handler is attached once, when the type is first used, so the reset applies to
			/// every XControl instance together.
			/// </summary>
			static XControl() => ((GameBase)Instance).UpdateEnds += gameTime => pushed = null;

			#region Extra

			/// <summary>
			/// Holds per-host press, hover and touch-id state that must persist from one frame to
			/// the next.
			/// </summary>
			private class InteractionInfo
			{
				public readonly Particle Host;
				public InteractionInfo(Particle host)
				{
					Host = host;
				}

#pragma warning disable IDE0079
				private bool _pushed;
				public bool _over;
				public bool Pushed
				{
					get => _pushed;
					set => _pushed = value;
				}
				public bool Over
				{
					// The getter reports hover only when the touch panel is off, the raw flag is
					// set, and the host exists and is enabled.
					get => Input.UseTouchPanel ? false : _over ? Host == null ? false : Host.Enabled : false;
					set => _over = value;
				}
#pragma warning restore IDE0079

				public List<int> lastPushedTouchLocations = new List<int>();
				/// <summary>
				/// Holds every touch id from the previous frame, so that a touch which began
				/// elsewhere can be told apart from a new one.
				/// </summary>
				public readonly List<int> lastTouchLocations = new List<int>();
				public bool wasEnabled;
				public bool doPush;
			}

			#endregion

			public override void Draw(GameTime gameTime)
			{
				if (CheckArguments())
					SetArguments();

				base.Draw(gameTime);
			}

			public override void Update(GameTime gameTime)
			{
				var oPush = false;

				foreach (var interactionInfo in Hosts)
				{
					// Captures the previous frame's hover before it is reset, so enter and leave
					// can be detected below.
					bool over = interactionInfo._over && Enabled;
					interactionInfo.Over = false;
					if (Game.IsActive)
					{
						var touches = new List<int>();
						if (Visible && Enabled)
						{
							foreach (var loc in Input.TouchLocations)
							{
								// A touch counts only if it is new or the host is already pushed.
								// A finger dragged onto an unpushed host therefore does not press
								// it.
								if ((loc.State == TouchLocationState.Pressed || loc.State == TouchLocationState.Moved)
									&& (!interactionInfo.lastTouchLocations.Contains(loc.Id) || interactionInfo.Pushed)
									&& interactionInfo.Host.Contains(Vector2.Transform(loc.Position, Sprite.Layers[interactionInfo.Host.Layer].FromViewport))
									&& ClipRectangleContains(interactionInfo.Host, Vector2.Transform(loc.Position, Sprite.Layers[interactionInfo.Host.Layer].FromViewport)))
									touches.Add(loc.Id);
							}
							if (Input.TouchLocations.Count == 0)
							{

								if (Input.Enabled)
									interactionInfo.wasEnabled = true;

								var mouse = Input.Mouse.GetState();
								if (interactionInfo.Host.Contains(Vector2.Transform(new Vector2(mouse.X, mouse.Y), Sprite.Layers[interactionInfo.Host.Layer].FromViewport))
									&& ClipRectangleContains(interactionInfo.Host, Vector2.Transform(new Vector2(mouse.X, mouse.Y), Sprite.Layers[interactionInfo.Host.Layer].FromViewport)))
									interactionInfo.Over = true;
							}

							interactionInfo.lastTouchLocations.Clear();
							foreach (var loc in Input.TouchLocations)
								interactionInfo.lastTouchLocations.Add(loc.Id);

							if (touches.Count > 0 || interactionInfo.doPush)
							{
								if (!interactionInfo.Pushed)
								{
									if (SoundEffectPush != null)
										SoundEffectPush.Play(Button.Volume, 0, 0);
								}
							}

							var released = false;
							if (touches.Count == 0 || interactionInfo.doPush)
							{
								if (interactionInfo.Pushed)
								{
									var ff = false;

									// If any touch that was pushing still exists (e.g. id 3 slid
									// off the host), ff becomes true and this counts as a cancel:
									// it plays the unpush sound and does not fire onPush.
									if (!interactionInfo.doPush)
										for (var n = interactionInfo.lastPushedTouchLocations.Count - 1; n >= 0; n--)
										{
											var loc = interactionInfo.lastPushedTouchLocations[n];
											if (interactionInfo.lastTouchLocations.Contains(loc))
											{
												ff = true;
												break;
											}
										}

									if (!ff)
									{
										// If there is no handler, or another control already
										// claimed this frame, the release is treated as a cancel.
										if (onPush != null && pushed == null)
										{
											pushed = this;
											oPush = true;
										}
										else
											ff = true;
									}

									if (ff && SoundEffectUnpush != null)
										SoundEffectUnpush.Play(Button.Volume, 0, 0);

									interactionInfo.doPush = false;
									released = true;
								}
							}

							if (!released && !Input.UseTouchPanel)
							{
								if (interactionInfo.Over)
								{
									if (!over)
									{
										if (SoundEffectOver != null)
											SoundEffectOver.Play(Button.Volume, 0, 0);
									}
								}
								else
								{
									if (over)
									{
										if (SoundEffectUnover != null && Input.TouchLocations.Count == 0)
											SoundEffectUnover.Play(Button.Volume, 0, 0);
									}
								}
							}

							interactionInfo.lastPushedTouchLocations = touches;
						}
						// wasEnabled is only set on a frame with no touches while Input is
						// enabled, so a host cannot become pushed before such a frame has
						// occurred.
						interactionInfo.Pushed = (touches.Count > 0 || interactionInfo.doPush) && interactionInfo.wasEnabled;
					}

					// Uses the Pushed animation name, falling back to Over when that name is
					// empty. Uses Over when hovered, otherwise null. Empty names become null so
					// the comparison below avoids redundant SetAnimation calls.
					var hostAnimation = interactionInfo.Pushed ? string.IsNullOrEmpty(Pushed) ? Over : Pushed : interactionInfo.Over ? Over : null;
					if (string.IsNullOrEmpty(hostAnimation))
						hostAnimation = null;
					if (interactionInfo.Host.Animation != hostAnimation)
						interactionInfo.Host.SetAnimation(hostAnimation, 1, 0, 1, true);
				}

				// The callback and action sound are deferred until every host has been updated.
				if (oPush)
				{
					onPush(this);
					if (SoundEffectAction != null)
						SoundEffectAction.Play(Button.Volume, 0, 0);
				}

				base.Update(gameTime);
			}
		}

		public class XButton : XControl
		{
			/// <summary>
			/// Because these fields are declared here, inside XButton they hide the inherited
			/// Pushed and Over that Update reads as animation names.
			/// </summary>
			public readonly bool Pushed, Over;

			public TextureSections TextureOver;
			public TextureSections TexturePush;

			public XButton(TextureSections texture, TextureSections textureDisabled, TextureSections textureOver, TextureSections texturePush, SoundEffect soundEffectOver, SoundEffect soundEffectUnover, SoundEffect soundEffectPush, SoundEffect soundEffectUnpush, SoundEffect soundEffectAction) : base(null, "")
			{
			}

			public void DoPush()
			{
			}
		}

		#endregion
	}
}
