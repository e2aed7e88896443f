/*
 * Nested scope classes of GameBase hold the state and handlers behind the menu GUI: typing into a
 * text box, translating control text, going back or escaping, creating and picking profiles and
 * slots, changing the language, and exiting. Most scopes keep references to the same handler,
 * style, sounds and root scope objects, so state written by one handler is read by another. For
 * example, TypeText copies the typed text into style.textInput, and CreateProfile reads the new
 * profile's name from there. Per-frame handlers such as TypeText, ConfirmOnEnter and the slot
 * timeout hang on the game's DrawEnds or UpdateEnds events and are unhooked by matching methods.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Microsoft.Xna.Framework;
using MGF = Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Game
{
	public abstract partial class GameBase : Game
	{
		#region Nested type: TextInputScope

		private sealed partial class TextInputScope
		{
			/// <summary>
			/// Call once per frame. A key counts only on the frame it goes down, because it is
			/// compared with lastKeyState. Edits are made to the control's Text at the caret index
			/// current, and then the cursor sprite is moved under the caret.
			/// </summary>
			public void TypeText(GameTime gameTime)
			{
				KeyboardState s = Input.Keyboard.GetState();

				// An input disabled under an overlay takes no keys.
				foreach (Keys i in s.GetPressedKeys())
					if (!lastKeyState.IsKeyDown(i) && handler.control.Enabled)
					{
						char c = '\u0001';

						switch (i)
						{
							case Keys.Back: // delete back
								// Backspace removes the character before the caret and moves the
								// caret back one. At position 0 it does nothing.
								if (current > 0)
									((Sprite)handler.control).Text = ((Sprite)handler.control).Text.Remove(--current, 1);
								break;

							case Keys.Space:
								c = ' ';
								break;

							// Zero has its own case because the D1–D9 and NumPad1–NumPad9 ranges
							// in the default branch start at 1.
							case Keys.D0:	case Keys.NumPad0:	c = '0';	break;
							case Keys.Delete:
								// Delete removes the character under the caret and leaves the
								// caret where it is. At the end of the text it does nothing.
								if (current < ((Sprite)handler.control).Text.Length)
									((Sprite)handler.control).Text = ((Sprite)handler.control).Text.Remove(current, 1);
								break;

							case Keys.Home:
								current = 0;
								break;

							case Keys.End:
								current = ((Sprite)handler.control).Text.Length;
								break;

							case Keys.Left:
								// Arrow keys keep the caret within 0 to Text.Length.
								current = Math.Max(0, current - 1);
								break;

							case Keys.Right:
								current = Math.Min(((Sprite)handler.control).Text.Length, current + 1);
								break;

							default:
								c = '\0';

								// Relies on D1..D9 having consecutive enum values. Keys.D3, for
								// example, gives '1' + 2 = '3'.
								if (i >= Keys.D1 && i <= Keys.D9)
									c = (char)('1' + ((int)i - (int)Keys.D1));
								else if (i >= Keys.NumPad1 && i <= Keys.NumPad9)
									c = (char)('1' + ((int)i - (int)Keys.NumPad1));
								else
								{
									string str = i.ToString();

									// Only keys whose name is one letter or digit, such as A,
									// produce a character. Longer names such as OemComma are
									// dropped.
									if (str.Length == 1 && char.IsLetterOrDigit(str[0]))
									{
										c = str[0];

										// Key names are upper case, so the letter is lowered
										// unless either Shift key is held.
										if(char.IsUpper(c) && !s.IsKeyDown(Keys.LeftShift) && !s.IsKeyDown(Keys.RightShift))
										  c = char.ToLowerInvariant(c);
									}
								}
								break;
						}

						switch (c)
						{
							case '\0':	continue;
							case '\u0001':	break;
							default:
								// A max of -1 means no length limit. Otherwise a character is
								// inserted only while the text is shorter than max, and the caret
								// moves past the inserted character.
								if (max == -1 || ((Sprite)handler.control).Text.Length < max)
									((Sprite)handler.control).Text = ((Sprite)handler.control).Text.Insert(current++, "" + c);
								break;
						}

						// Keeps the shared style.textInput equal to the box text, so CreateProfile
						// sees what was typed.
						style.textInput = ((Sprite)handler.control).Text;

						// The text is drawn centred on the control, so the caret offset is minus
						// half the full text width plus the width of the text before the caret.
						// With a text width of 100 and a prefix width of 30, that gives -50 + 30 =
						// -20. The offset is then scaled by the control's Scale and TextScale and
						// by the viewport-to-BaseSize fit factor, and mapped into the cursor's
						// layer. Subtracting the mapped origin leaves only the layer's scaling.
						// Only X changes.
						if ((((Sprite)handler.control).Font ?? Sprite.DefaultFont) != null)
							cursor.Position = new Vector2((((Sprite)handler.control).Position + (Vector2.Transform(Math.Min(root.game.GraphicsDevice.Viewport.Width / ((GameBase)Game.Instance).Settings.BaseSize.X, root.game.GraphicsDevice.Viewport.Height / ((GameBase)Game.Instance).Settings.BaseSize.Y) * ((-0.5f * (((Sprite)handler.control).Font ?? Sprite.DefaultFont).MeasureString(((Sprite)handler.control).Text) + (((Sprite)handler.control).Font ?? Sprite.DefaultFont).MeasureString(((Sprite)handler.control).Text.Substring(0, current))) * ((Sprite)handler.control).Scale * ((Sprite)handler.control).TextScale), Sprite.Layers[cursor.Layer].FromViewport) - Vector2.Transform(Vector2.Zero, Sprite.Layers[cursor.Layer].FromViewport))).X, cursor.Position.Y);
					}

				// Saved last so that a key held down is not typed again on the next frame.
				this.lastKeyState = s;
			}

			/// <summary>
			/// Clears the shared typed text and stops the per-draw text cursor handler.
			/// </summary>
			public void DetachTextInput(Object sender, EventArgs e)
			{
				style.textInput = "";

				root.game.DrawEnds -= this.HandleTextCursor;
			}
		}

		#endregion

		#region Nested type: TranslationScope

		/// <summary>
		/// Keeps a control's text translated. It remembers the source text, the last translation
		/// written and the original text scale, so TranslateText can be run again through
		/// UpdateTranslation when the language changes.
		/// </summary>
		private sealed class TranslationScope
		{
			public GameBase.HandlerScope handler;

			public GameBase.LineScope line;

			public GameBase.StyleScope style;

			public GameBase.OnceScope once;

			public GameBase.SpotsScope spots;

			public GameBase.SoundsScope sounds;

			public GameBase.RootScope root;

			/// <summary>
			/// Source key, which may carry a Parametrized| or ProfileName prefix. The Parametrized|
			/// prefix is stripped on the first translation.
			/// </summary>
			public String textToTranslate;

			public Control controlToTranslate;

			/// <summary>
			/// Last text this scope wrote to the control, compared against the control's text
			/// before each retranslation.
			/// </summary>
			public String translatedText;

			/// <summary>
			/// An X of NaN means the scale has not been captured yet.
			/// </summary>
			public Vector2 initialTextScale;

			public Action	UpdateTranslation;

			// The id of a parametrized text other than AchievementSummary; its values are asked
			// for at each translation.
			public String parametrizedId;

			public void TranslateText()
			{
				// The control's starting TextScale is captured once and reused on every resize.
				if (float.IsNaN(this.initialTextScale.X))
					this.initialTextScale = ((Sprite)this.controlToTranslate).TextScale;

				// Retranslates only if the control still shows the text this scope last wrote. If
				// other code has replaced the text since, it is left untouched.
				if (this.translatedText == ((Sprite)this.controlToTranslate).Text)
				{
					Object[] replaceParameters = new Object[] { };

					String key = null;

					if (this.textToTranslate.StartsWith("Parametrized|AchievementSummary|"))
					{
						// Achievements are loaded once into the static array and then shared by
						// every scope.
						if (GameBase.achievements == null)
						{
							List<KeyValuePair<uint, uint>> tmp = new List<KeyValuePair<uint, uint>>();
							{
								TextReader tr = null;

								byte[] s = null;

								// The file sits in the level's directory. If ContentLoad returns
								// null, no reader is made and the list stays empty.
								if ((s = this.root.game.ContentLoad<byte[]>(Game.PathGetDirectoryName(this.root.game.level) + "\\Achievements.txt")) != null)
									tr = new StreamReader(new MemoryStream(s));

								if (tr != null)
								{
									// Reads through the shared style.line field. Each non-empty
									// line whose first whitespace-separated token parses as uint
									// adds a pair (0, that number).
									while ((this.style.line = tr.ReadLine()) != null)
										if (!String.IsNullOrEmpty(this.style.line))
										{
											try
											{
												tmp.Add(new KeyValuePair<uint, uint>(0, uint.Parse(this.style.line.Split()[0])));
												// Counted only after a successful Add, so lines that
												// fail to parse are skipped without being counted.
												++this.style.dynamicListItemRepeatTarget;
											}
											catch { }
										}

									this.style.dynamicListItemRepeatTarget -= 2;

									tr.Close();
								}
							}
							// Stored before UpdateAchievements runs, so the handler works on the
							// new array.
							GameBase.achievements = tmp.ToArray();

							this.handler.UpdateAchievements();
						}

						// An entry counts as achieved when Key is at least Value. For (3,5), (5,5)
						// and (0,0), the count is 2; a target of 0 counts at once.
						uint achievedAchievements = 0;
						foreach (KeyValuePair<uint, uint> i in GameBase.achievements)
							if (i.Key >= i.Value)
								++achievedAchievements;

						// In the translated string, {0} is the achieved count and {1} is the
						// total.
						replaceParameters = new Object[] { achievedAchievements, GameBase.achievements.Length };

						// Overwrites the count worked out while loading, so this holds on every
						// call.
						this.style.dynamicListItemRepeatTarget = GameBase.achievements.Length - 2;

						// The localization key is whatever follows the AchievementSummary prefix.
						key = this.textToTranslate.Substring("Parametrized|AchievementSummary|".Length);
					}
					else if (this.textToTranslate.StartsWith("Parametrized|"))
					{
						// "Parametrized|Id|Text" gives parametrizedId "Id" and leaves "Text" to
						// translate.
						this.parametrizedId = this.textToTranslate.Split('|')[1];
						this.textToTranslate = this.textToTranslate.Substring(("Parametrized|" + this.parametrizedId + "|").Length);
					}

					// The game's callback may replace the format arguments through ref.
					if (this.parametrizedId != null && this.root.game.OnParametrizedText != null)
						this.root.game.OnParametrizedText(this.parametrizedId, ref replaceParameters);

					// Drops the leading ProfileName token and the whitespace after it.
					// "ProfileName Hello" becomes " Hello" after the first Substring and "Hello"
					// after the IndexOf step.
					if (this.textToTranslate.StartsWith("ProfileName") && this.textToTranslate.Length > "ProfileName".Length)
					{
						String[] tmp = this.textToTranslate.Split();
											
						this.textToTranslate = this.textToTranslate.Substring(tmp[0].Length);
						this.textToTranslate = this.textToTranslate.Substring(this.textToTranslate.IndexOf(tmp[1]));
					}

					// Underscores in the translation are shown as spaces.
					String translation = Localization.Translate(key ?? this.textToTranslate).Replace('_', ' ');

					if(replaceParameters != null && replaceParameters.Length > 0)
						try
						{
							// If formatting throws, the unformatted translation is kept.
							translation = String.Format(translation, replaceParameters);
						}
						catch{}

					// Set together with the control text so the check above passes next time.
					this.translatedText = ((Sprite)this.controlToTranslate).Text = translation;

					// MeasureString throws when the font cannot draw the text. The fallback
					// rebuilds the text one character at a time, keeping the characters that
					// measure, turning tabs into four spaces and dropping the rest.
					try
					{
						(((Sprite)this.controlToTranslate).Font ?? Sprite.DefaultFont).MeasureString(((Sprite)this.controlToTranslate).Text);
					}
					catch
					{
						String tmp = "";

						foreach (Char j in ((Sprite)this.controlToTranslate).Text)
							try
							{
								(((Sprite)this.controlToTranslate).Font ?? Sprite.DefaultFont).MeasureString("" + j);
								tmp += j;
							}
							catch
							{
								if (j == '\t')
									tmp += "    ";
							}

						((Sprite)this.controlToTranslate).Text = tmp;
					}

					// Resizes the control to fit its text. twh is the measured text size over the
					// control size, times initialTextScale, and divided by the layer's base scale
					// when scaleToText is set. Scale is multiplied by twh and TextScale divided by
					// it, so the glyphs keep their size. With text 200x20, a control 100x40 and
					// initialTextScale 1, twh is (2, 0.5).
					if (!this.handler.fromTemplate || this.handler.scaleToText)
						if ((((Sprite)this.controlToTranslate).Font ?? Sprite.DefaultFont) != null)
						{
							Vector2 twh = this.initialTextScale * ((((Sprite)this.controlToTranslate).Font ?? Sprite.DefaultFont).MeasureString(((Sprite)this.controlToTranslate).Text) / new Vector2(((Sprite)this.controlToTranslate).Width, ((Sprite)this.controlToTranslate).Height)) / (this.handler.scaleToText ? Sprite.Layers[((Sprite)this.controlToTranslate).Layer].Base.Scale : Vector2.One);

							((Sprite)this.controlToTranslate).Scale *= twh;
							((Sprite)this.controlToTranslate).TextScale = Vector2.One / twh * ((Sprite)this.controlToTranslate).TextScale;
						}
				}
			}

			/// <summary>
			/// Has an event-handler signature so it can be subscribed to an event. It stops
			/// language changes from calling UpdateTranslation.
			/// </summary>
			public void UnhookTranslation(Object sender, EventArgs e)
			{
				Localization.LanguageChanged -= this.UpdateTranslation;
			}
		}

		#endregion

		#region Nested type: ButtonFunctionScope

		private sealed class ButtonFunctionScope
		{
			public GameBase.ButtonFunctions buttonFunction;
		}

		#endregion

		#region Nested type: GuiControlScope

		private sealed partial class GuiControlScope
		{
			public GameBase.ButtonFunctionScope							function;

			public GameBase.HandlerScope handler;

			public GameBase.LineScope line;

			public GameBase.StyleScope style;

			public GameBase.OnceScope once;

			public GameBase.SpotsScope spots;

			public GameBase.SoundsScope sounds;

			public GameBase.RootScope root;

			public String loadAdditiveTo;

			/// <summary>
			/// Back action. It runs only while the exit button, or else the handler's control, is
			/// enabled. It first restores sounds, then either unwinds an additive overlay or moves
			/// to an escape level.
			/// </summary>
			public void GoBack(Button	which)
			{
				Control b = this.handler.control;

				if(this.style.exitButton != null && this.root.game.controls.Contains(this.style.exitButton))
					b = this.style.exitButton;

				if (b.Enabled)
				{
					bool isSoundNextOrRestore = false;

					// A pending restore sound in slot 0 becomes the next sound, and the slot is
					// cleared.
					if (!String.IsNullOrEmpty(this.sounds.restoreSounds[0]))
					{
						this.spots.nextSounds[0] = this.sounds.restoreSounds[0];
						this.sounds.restoreSounds[0] = null;

						isSoundNextOrRestore = true;
					}

					// Sounds listed in restoreSounds are removed from nextSounds from index 1 on,
					// entries starting with "@" are added without the "@", and restoreSounds is
					// cut back to slot 0. With restore ["", "a", "@b"] and next ["x", "a"], next
					// becomes ["x", "b"].
					if (this.sounds.restoreSounds.Count > 1)
					{
						for (int i = 1; i < this.spots.nextSounds.Count; ++i)
							if (this.sounds.restoreSounds.Contains(this.spots.nextSounds[i]))
							{
								this.spots.nextSounds.RemoveAt(i);
								--i;
							}

						for (int i = 1; i < this.sounds.restoreSounds.Count; ++i)
							if (this.sounds.restoreSounds[i].StartsWith("@"))
								this.spots.nextSounds.Add(this.sounds.restoreSounds[i].Substring(1));

						String tmp = this.sounds.restoreSounds[0];
						this.sounds.restoreSounds.Clear();
						this.sounds.restoreSounds.Add(tmp);

						isSoundNextOrRestore = true;
					}

					if (isSoundNextOrRestore)
						this.sounds.HandleSounds(this.spots.nextSounds);

					// Additive path: the menu was loaded on top of a level. When the last overlay
					// closes and an unpause is pending, simulation, animation speed and sound
					// resume.
					if (this.handler.additive)
					{
						--this.root.game.LoadAdditiveCount;

						if (this.root.game.LoadAdditiveCount <= 0 && this.root.game.unPause && !this.root.game.Simulating)
						{
							this.root.game.unPause = false;
							this.root.game.Simulating = true;
							this.root.game.SetAnimationSpeed(this.root.game.SimulationStepsPerSecond);
							AudibleSortedSpriteBatch.Sounds.Pause = false;
						}

						// Controls added since the overlay opened are popped from the end. Any
						// game field that points at a popped control is cleared, so no stale
						// reference remains. XControl instances are removed but not disposed.
						while (this.root.game.controls.Count > this.root.previousControlsCount)
						{
							if (this.root.game.controls[this.root.game.controls.Count - 1] == this.root.game.restart)
								this.root.game.restart = null;

							if (this.root.game.controls[this.root.game.controls.Count - 1] == this.root.game.exit_level)
								this.root.game.exit_level = null;

							if (this.root.game.controls[this.root.game.controls.Count - 1] == this.root.game.menu)
								this.root.game.menu = null;

							if (this.root.game.controls[this.root.game.controls.Count - 1] == this.root.game.speed)
								this.root.game.speed = null;

							if (this.root.game.controls[this.root.game.controls.Count - 1] == this.root.game.start)
								this.root.game.start = null;

							// At most one matching speed button is removed for each control
							// popped.
							for (int i = 0; i < this.root.game.speedButtons.Count; ++i)
								if (this.root.game.controls[this.root.game.controls.Count - 1] == this.root.game.speedButtons[i])
								{
									this.root.game.speedButtons.RemoveAt(i);
									--i;
									break;
								}

							if (!(this.root.game.controls[this.root.game.controls.Count - 1] is GameBase.XControl))
								this.root.game.controls[this.root.game.controls.Count - 1].Dispose();

							this.root.game.controls.RemoveAt(this.root.game.controls.Count - 1);
						}

						// Re-enables the sprites that were disabled when the overlay opened.
						foreach (Sprite j in this.root.disabled)
							j.Enabled = true;

						// The loop ends only because Dispose takes the tile out of
						// DecorativeTiles.
						while (DecorativeTile.DecorativeTiles.Count > this.root.startButtonSearch)
							DecorativeTile.DecorativeTiles[DecorativeTile.DecorativeTiles.Count - 1].Dispose();

						this.root.game.level = this.loadAdditiveTo;

						this.root.game.EscapePressed = this.root.keepEscapePressed;
					}
					else
					{
						// With no post-intro level set, the escape target is the first level after
						// the current one whose path is outside the current level's directory. The
						// "..\" prefix is kept. For levels ..\menu\a, ..\menu\b and ..\w1\c,
						// starting from a, the target is ..\w1\c.
						if (this.root.game.postIntro == -1)
						{
							String levelDir = null;

							for (int i = 0; i < this.root.game.levels.Count; ++i)
								if (levelDir == null)
								{
									if (this.root.game.level == this.root.game.levels[i])
									{
										levelDir = this.root.game.level;
										String tmp = "..\\";
										if(!levelDir.StartsWith(tmp))
											tmp = "";
										levelDir = levelDir.Substring(tmp.Length);
										levelDir = Game.PathGetDirectoryName(levelDir);
										levelDir = tmp + levelDir + "\\";
									}
								}
								else if (!this.root.game.levels[i].StartsWith(levelDir))
								{
									this.root.game.EscapeToLevel = this.root.game.levels[i];
									break;
								}
						}

						// On the post-intro level, going back asks for confirmation to exit. This
						// happens only when a button triggered the call.
						if (this.root.game.postIntro != -1 && this.root.game.level == this.root.game.levels[this.root.game.postIntro])
						{
							if(which != null)
								this.root.game.CreateConfirmationGUI(this.ExitGame, "ExitGameConfirmationGUI");
						}
						else
						{
							// Drops the current level from the top of the history before choosing
							// where to go.
							if (this.root.game.levelsHistory.Count > 0 && this.root.game.levelsHistory[this.root.game.levelsHistory.Count - 1] == this.root.game.Level)
								this.root.game.levelsHistory.RemoveAt(this.root.game.levelsHistory.Count - 1);

							if (String.IsNullOrEmpty(this.root.game.EscapeToLevel))
							{
								// With no escape target and no earlier level in history, the game
								// jumps to the post-intro level, or to level 0. From index 5 with
								// postIntro 2, that is ChangeLevel(-3).
								if (this.root.game.levelsHistory.Count == 0 || this.root.game.levelsHistory[this.root.game.levelsHistory.Count - 1] == this.root.game.Level)
								{
									for (int i = 0; i < this.root.game.levels.Count; ++i)
										if (this.root.game.levels[i] == this.root.game.level)
										{
											this.root.game.ChangeLevel(Math.Max(0, this.root.game.postIntro) - i);
											break;
										}

									return;
								}
							}

							// The escape target is used once and cleared. Otherwise the top of the
							// history is used.
							String ets = this.root.game.EscapeToLevel;
							this.root.game.EscapeToLevel = "";

							if (String.IsNullOrEmpty(ets))
								ets = this.root.game.levelsHistory[this.root.game.levelsHistory.Count - 1];

							if (!Game.EndsWith(ets, ".lvl"))
								ets += ".lvl";

							int from = -1,
								to	 = -1;

							// The level change is relative, by index difference. A target entry
							// stored with a "..\" prefix also matches. If either level is not
							// found, nothing happens.
							for (int i = 0; i < this.root.game.levels.Count; ++i)
							{
								if (this.root.game.level == this.root.game.levels[i])
									from = i;

								if (ets == this.root.game.levels[i] || "..\\" + ets == this.root.game.levels[i])
									to = i;

								if (from != -1 && to != -1)
								{
									this.root.game.ChangeLevel(to - from);

									break;
								}
							}
						}
					}
				}
			}
		}

		#endregion

		#region Nested type: NewProfileScope

		private sealed class NewProfileScope
		{
			public GameBase.GuiControlScope						scope;

			public GameBase.ButtonFunctionScope						function;

			public GameBase.HandlerScope handler;

			public GameBase.LineScope line;

			public GameBase.StyleScope style;

			public GameBase.OnceScope once;

			public GameBase.SpotsScope spots;

			public GameBase.SoundsScope sounds;

			public GameBase.RootScope root;

			public bool disabledExitButton;

			public Action<Button>	Confirm;

			public KeyboardState lastKeyState;

			public Action<GameTime>	WatchConfirmKey;

			/// <summary>
			/// Acts only when the typed name is non-empty and no existing profile has it. The new
			/// profile becomes current, and Slot points at its storage folder.
			/// </summary>
			public void CreateProfile(Button	which)
			{
				if (!String.IsNullOrEmpty(this.style.textInput) && this.root.game.Profiles.TrueForAll(profile => profile.Name != this.style.textInput))
				{
					GameBase.Profile		profile		=
						new GameBase.Profile(this.style.textInput);

					this.root.game.Profiles.Add(profile);
					GameBase.Slot =
						"Slot" + (this.root.game.CurrentProfile = (GameBase.CurrentProfileWrapper)(uint)(this.root.game.Profiles.Count - 1)) + "\\";

					this.handler.UpdateAchievements();

					if (this.root.game.onProfileChanged != null)
						this.root.game.onProfileChanged();

					GameBase.CurrentProfileWrapper	c						=
						new GameBase.CurrentProfileWrapper();
					
					// The stored current profile is read from Settings.ini and rewritten only if
					// it differs.
					c = (GameBase.CurrentProfileWrapper)Game.LoadSettings(Game.OpenStorageStream("Settings.ini", FileMode.Open), c);
					
					if((uint)c != (uint)this.root.game.CurrentProfile)
						Game.WriteSettings("Settings.ini", this.root.game.CurrentProfile);

					// Saves the new profile's info inside its slot folder.
					Game.WriteSettings(GameBase.Slot + GameBase.PlayerInfo, profile);

					// Without a scrollable list, the dialog is closed through EscapePressed. If
					// this dialog disabled the exit button, it is re-enabled first.
					if (this.style.scrollableCanvas == null && this.root.game.EscapePressed != null)
					{
						if (this.disabledExitButton)
							this.style.exitButton.Enabled = true;

						this.root.game.EscapePressed(null);
					}

					this.root.game.UpdateProfileCanvas(profile);
				}
			}

			/// <summary>
			/// Enter confirms once per press, on the frame it goes down. The handler's control must
			/// be a Button for the cast.
			/// </summary>
			public void ConfirmOnEnter(GameTime gameTime)
			{
				KeyboardState newKeyState = Input.Keyboard.GetState();

				if (newKeyState.IsKeyDown(Keys.Enter) && this.lastKeyState.IsKeyDown(Keys.Enter) == false)
					this.Confirm((Button)this.handler.control);

				this.lastKeyState = newKeyState;
			}

			public void UnhookConfirmKey(Object sender, EventArgs e)
			{
				this.root.game.DrawEnds -= this.WatchConfirmKey;
			}
		}

		#endregion

		#region Nested type: SlotScope

		/// <summary>
		/// Carries the slot chosen by a button, plus an optional continuation level shown for a
		/// timed period before play moves on.
		/// </summary>
		private sealed class SlotScope
		{
			public GameBase.GuiControlScope						scope;

			public GameBase.ButtonFunctionScope						function;

			public GameBase.HandlerScope handler;

			public GameBase.LineScope line;

			public GameBase.StyleScope style;

			public GameBase.OnceScope once;

			public GameBase.SpotsScope spots;

			public GameBase.SoundsScope sounds;

			public GameBase.RootScope root;

			public String slot;

			public double continuationTimeout;

			public int						continuation;

			/// <summary>
			/// Starting after the current level, it looks for the first level index that no entry
			/// in style.slots uses, then changes by the difference. From index 4, with 5 and 6
			/// taken, it goes +3 to index 7.
			/// </summary>
			public void ChooseSlot(Button	which)
			{
				GameBase.Slot = this.slot;

				int controlLevelIndex = -1;
				for (int i = 0; i < this.root.game.levels.Count; ++i)
				{
					if (this.root.game.level == this.root.game.levels[i])
					{
						controlLevelIndex = i;
						// Skips the current level itself, so the search starts at the next index.
						++i;
					}

					if (controlLevelIndex != -1)
					{
						bool isAvailable = true;
						for (int ii = 0; ii < this.style.slots.Count; ++ii)
							if (i == this.style.slots[ii].Value)
							{
								isAvailable = false;
								break;
							}

						if (isAvailable)
						{
							int delta = i - controlLevelIndex;

							// With a continuation level, that level is loaded first with input
							// disabled and game.level reset to root.level. The chosen level
							// follows when the timeout runs out.
							if (this.continuationTimeout > 0 && this.continuation != -1)
							{
								this.root.game.LoadAdditiveTo = this.root.game.level;
								this.root.game.IsMouseVisible = false;
								this.root.game.ChangeLevel(this.continuation - controlLevelIndex);
								this.root.game.LoadAdditiveCount = 0;
								this.root.game.LoadAdditiveTo = null;
								this.root.game.level = this.root.level;
								Input.Enabled = false;

								Action<GameTime>	Timeout = null;
								// Declared before it is assigned so the lambda can unhook itself.
								// It counts down by elapsed seconds on each draw.
								Timeout =
									gameTime =>
									{
										if ((this.continuationTimeout -= gameTime.ElapsedGameTime.TotalSeconds) <= 0)
										{
											this.root.game.DrawEnds -= Timeout;

											this.root.game.ChangeLevel(delta);
										}
									};
								this.root.game.DrawEnds += Timeout;
							}
							else
								this.root.game.ChangeLevel(delta);

							break;
						}
					}
				}
			}
		}

		#endregion

		#region Nested type: TrophyProgressBarMiddleScope

		private sealed class TrophyProgressBarMiddleScope
		{
			public Particle.Emitter			trophyProgressBarMiddle;
		}
		#endregion

		#region Nested type: TrophyProgressBarScope

		private sealed class TrophyProgressBarScope
		{
			public GameBase.TrophyProgressBarMiddleScope middle;

			public GameBase.SlotScope slot;

			public GameBase.GuiControlScope scope;

			public GameBase.ButtonFunctionScope function;

			public GameBase.HandlerScope handler;

			public GameBase.LineScope line;

			public GameBase.StyleScope style;

			public GameBase.OnceScope once;

			public GameBase.SpotsScope spots;

			public GameBase.SoundsScope sounds;

			public GameBase.RootScope root;

			public Particle.Emitter			trophyProgressBarBeginning,
											trophyProgressBarEnd;
			public Button					trophyProgressBarText;

			/// <summary>
			/// Disposes each bar part that exists and nulls its field, so calling this again does
			/// nothing. The middle part sits in its own scope object and is cleared there.
			/// </summary>
			public void DisposeTrophyProgressBar(Object sender, EventArgs e)
			{
				if (this.middle.trophyProgressBarMiddle != null)
					this.middle.trophyProgressBarMiddle.Dispose();
				this.middle.trophyProgressBarMiddle = null;

				if (this.trophyProgressBarBeginning != null)
					this.trophyProgressBarBeginning.Dispose();
				this.trophyProgressBarBeginning = null;

				if (this.trophyProgressBarEnd != null)
					this.trophyProgressBarEnd.Dispose();
				this.trophyProgressBarEnd = null;

				if (this.trophyProgressBarText != null)
					this.trophyProgressBarText.Dispose();
				this.trophyProgressBarText = null;
			}
		}

		#endregion

		#region Nested type: SlotIconScope

		private sealed class SlotIconScope
		{
			public GameBase.GuiControlScope scope;

			public GameBase.ButtonFunctionScope function;

			public GameBase.HandlerScope handler;

			public GameBase.LineScope line;

			public GameBase.StyleScope style;

			public GameBase.OnceScope once;

			public GameBase.SpotsScope spots;

			public GameBase.SoundsScope sounds;

			public GameBase.RootScope root;

			public String icon;

			/// <summary>
			/// Overwrites the current Slot's Icon file with the chosen icon name, then moves to the
			/// next level. Slot must already be set.
			/// </summary>
			public void ChooseSlotIcon(Button	which)
			{
				using (StreamWriter w = new StreamWriter(Game.OpenStorageStream(GameBase.Slot + "Icon", FileMode.Create)))
				{
					w.WriteLine(this.icon);
				}

				this.root.game.ChangeLevel(1);
			}
		}

		#endregion

		#region Nested type: SkipSlotIconScope

		private sealed class SkipSlotIconScope
		{
			public GameBase.SlotIconScope			slotIcon;

			public GameBase.GuiControlScope scope;

			public GameBase.ButtonFunctionScope function;

			public GameBase.HandlerScope handler;

			public GameBase.LineScope line;

			public GameBase.StyleScope style;

			public GameBase.OnceScope once;

			public GameBase.SpotsScope spots;

			public GameBase.SoundsScope sounds;

			public GameBase.RootScope root;

			public Action<GameTime>			SkipChooseSlotIcon;

			public int						skipChooseSlotIconCount;

			/// <summary>
			/// Post-decrement means a count of n fires on call n+1; a count of 2 fires on the third
			/// call. It then unhooks itself and advances one level with the fade turned off,
			/// restoring the fade afterwards.
			/// </summary>
			public void CountDownToSkipIcon(GameTime gameTime)
			{
				if (this.skipChooseSlotIconCount-- == 0)
				{
					this.root.game.UpdateEnds -= this.SkipChooseSlotIcon;

					float	wantedFadeDuration	= this.root.game.Settings.FadeDuration;
											
					this.root.game.Settings.FadeDuration = 0;
					this.root.game.ChangeLevel(1);
					this.root.game.Settings.FadeDuration = wantedFadeDuration;
				}
			}
		}

		#endregion

		#region Nested type: ProfileCanvasScope

		private sealed class ProfileCanvasScope
		{
			public GameBase.GuiControlScope			scope;

			public GameBase.ButtonFunctionScope function;

			public GameBase.HandlerScope handler;

			public GameBase.LineScope line;

			public GameBase.StyleScope style;

			public GameBase.OnceScope once;

			public GameBase.SpotsScope spots;

			public GameBase.SoundsScope sounds;

			public GameBase.RootScope root;

			public bool isAdditive;

			/// <summary>
			/// If the canvas has room, the newest profile's name goes on its item. The next item,
			/// at the limit index, is shown but disabled, and the limit grows by one.
			/// </summary>
			public void AddProfileToCanvas(GameBase.Profile		profile)
			{
				if (this.root.game.Profiles.Count <= this.style.scrollableCanvasItems.Count)
				{
					foreach (ScrollableCanvasItem j in this.style.scrollableCanvasItems)
						j.Enabled = true;

					this.style.scrollableCanvasItems[this.root.game.Profiles.Count - 1].Text = this.root.game.Profiles[this.root.game.Profiles.Count - 1].Name;
					this.style.scrollableCanvasItems[(int)this.style.ScrollableCanvasItemsLimitCount].Enabled = false;
					this.style.scrollableCanvasItems[(int)this.style.ScrollableCanvasItemsLimitCount].Visible = true;
					++this.style.ScrollableCanvasItemsLimitCount;

					if (this.style.scrollCanvas != null)
					{
						this.style.scrollCanvas.Enabled = true;
						// Setting the value to 0 and then 1 makes the final assignment a change
						// even if the value was already 1.
						this.style.scrollCanvas.Value = 0;
						this.style.scrollCanvas.Value = 1;
					}
				}
				else if (this.style.scrollableCanvas != null)
					if (this.root.game.EscapePressed != null)
					{
						// When the canvas is full, the menu closes without a fade and the
						// remembered level is loaded again by relative index, additively if
						// isAdditive is set. The fade duration is restored afterwards.
						String	level					= this.root.game.level;
						float	wantedFadeDuration		= this.root.game.Settings.FadeDuration;
						
						this.root.game.Settings.FadeDuration = 0;
						this.root.game.EscapePressed(null);

						int from = -1,
							to	 = -1;

						for (int b = 0; b < this.root.game.levels.Count; ++b)
						{
							if (this.root.game.level == this.root.game.levels[b])
								from = b;

							if (level == this.root.game.levels[b] || @"..\" + level == this.root.game.levels[b])
								to = b;

							if (from != -1 && to != -1)
							{
								if (this.isAdditive)
									this.root.game.LoadAdditiveTo = this.root.game.level;

								this.root.game.ChangeLevel(to - from);

								break;
							}
						}

						this.root.game.Settings.FadeDuration = wantedFadeDuration;
					}
			}
		}

		#endregion

		#region Nested type: LanguageScope

		private sealed class LanguageScope
		{
			public GameBase.GuiControlScope			scope;

			public GameBase.ButtonFunctionScope function;

			public GameBase.HandlerScope handler;

			public GameBase.LineScope line;

			public GameBase.StyleScope style;

			public GameBase.OnceScope once;

			public GameBase.SpotsScope spots;

			public GameBase.SoundsScope sounds;

			public GameBase.RootScope root;

			public int direction;

			/// <summary>
			/// Finds the current language's index, defaulting to 0, and steps it by direction with
			/// wraparound. With 3 languages, 0 - 1 becomes 2.
			/// </summary>
			public void ChangeLanguage(Button which)
			{
				int i		= 0;

				for (uint j = 0; j < this.style.languages.Key.Count; ++j)
					if (this.root.game.Language == "Languages\\" + this.style.languages.Key[(int)j] + "\\")
					{
						i = (int)j;
						break;
					}

				i += this.direction;

				if (i < 0)
					i = this.style.languages.Key.Count - 1;

				if (i >= this.style.languages.Key.Count)
					i = 0;

				this.root.game.Language = "Languages\\" + (GameBase.UserSettings.Language = this.style.languages.Key[i]) + "\\";

				// The language button texture comes from the new language folder, or from the root
				// Language asset if that returns null. The push and over textures are set to
				// match.
				if (this.style.languages.Value != null)
				{
					((Sprite)this.style.languages.Value).Texture = this.root.game.ContentLoad<MGF.TextureSections>(this.root.game.Language + "Language") ?? this.root.game.ContentLoad<MGF.TextureSections>("Language");

					if (this.style.languages.Value as Button != null)
						((Button)this.style.languages.Value).TexturePush = ((Button)this.style.languages.Value).TextureOver = ((Sprite)this.style.languages.Value).Texture;
				}

				Localization.Reload();
			}
		}

		#endregion

		#region Nested type: ExitScope

		private sealed class ExitScope
		{
			public GameBase.GuiControlScope			scope;

			public GameBase.ButtonFunctionScope function;

			public GameBase.HandlerScope handler;

			public GameBase.LineScope line;

			public GameBase.StyleScope style;

			public GameBase.OnceScope once;

			public GameBase.SpotsScope spots;

			public GameBase.SoundsScope sounds;

			public GameBase.RootScope root;

			public String link;

			public void ExitGame(Button	which)
			{
				// OnExiting is raised by hand before Exit is called.
				this.root.game.OnExiting(this.root.game, new EventArgs());
				this.root.game.Exit();
			}

		}
		#endregion

		#region Nested type: ProfileNameScope

		private sealed partial class ProfileNameScope
		{
			public GameBase.GuiControlScope								scope;

			public GameBase.ButtonFunctionScope								function;

			public GameBase.HandlerScope handler;

			public GameBase.LineScope line;

			public GameBase.StyleScope style;

			public GameBase.OnceScope once;

			public GameBase.SpotsScope spots;

			public GameBase.SoundsScope sounds;

			public GameBase.RootScope root;

			public String					format;

			public Control					text;

			public Action					adjustText;
		}
		#endregion
	}
}
