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
		#region Nested type: aw

		private sealed partial class aw
		{
			public void rv(GameTime gameTime)
			{
				KeyboardState s = Input.Keyboard.GetState();

				// An input disabled under an overlay takes no keys.
				foreach (Keys i in s.GetPressedKeys())
					if (!lastKeyState.IsKeyDown(i) && ro.control.Enabled)
					{
						char c = '\u0001';

						switch (i)
						{
							case Keys.Back: // delete back
								if (current > 0)
									((Sprite)ro.control).Text = ((Sprite)ro.control).Text.Remove(--current, 1);
								break;

							case Keys.Space:
								c = ' ';
								break;

							case Keys.D0:	case Keys.NumPad0:	c = '0';	break;
							case Keys.Delete:
								if (current < ((Sprite)ro.control).Text.Length)
									((Sprite)ro.control).Text = ((Sprite)ro.control).Text.Remove(current, 1);
								break;

							case Keys.Home:
								current = 0;
								break;

							case Keys.End:
								current = ((Sprite)ro.control).Text.Length;
								break;

							case Keys.Left:
								current = Math.Max(0, current - 1);
								break;

							case Keys.Right:
								current = Math.Min(((Sprite)ro.control).Text.Length, current + 1);
								break;

							default:
								c = '\0';

								if (i >= Keys.D1 && i <= Keys.D9)
									c = (char)('1' + ((int)i - (int)Keys.D1));
								else if (i >= Keys.NumPad1 && i <= Keys.NumPad9)
									c = (char)('1' + ((int)i - (int)Keys.NumPad1));
								else
								{
									string str = i.ToString();

									if (str.Length == 1 && char.IsLetterOrDigit(str[0]))
									{
										c = str[0];

										if(char.IsUpper(c) && !s.IsKeyDown(Keys.LeftShift) && !s.IsKeyDown(Keys.RightShift))
										  c = char.ToLowerInvariant(c);
									}
								}
								break;
						}

						switch (c)
						{
							// Ignored keys skip the textInput and caret update below.
							case '\0':	continue;
							case '\u0001':	break;
							default:
								// A max of -1 means no length limit. Otherwise typing stops once
								// the text reaches max characters.
								if (max == -1 || ((Sprite)ro.control).Text.Length < max)
									((Sprite)ro.control).Text = ((Sprite)ro.control).Text.Insert(current++, "" + c);
								break;
						}

						rq.textInput = ((Sprite)ro.control).Text;

						// The label is drawn centred, so the caret sits at the width of the text
						// before it minus half the full width, scaled by the smaller
						// viewport-to-base ratio. For example, a 1280x720 viewport on a 640x480
						// base gives min(2, 1.5) = 1.5, and a 100-wide text with a 30-wide prefix
						// gives (30 - 50) * 1.5 = -30 before Scale and TextScale. Subtracting the
						// transformed zero leaves only the linear part of FromViewport.
						if ((((Sprite)ro.control).Font ?? Sprite.DefaultFont) != null)
							cursor.Position = new Vector2((((Sprite)ro.control).Position + (Vector2.Transform(Math.Min(ru.ml.GraphicsDevice.Viewport.Width / ((GameBase)Game.Instance).Settings.BaseSize.X, ru.ml.GraphicsDevice.Viewport.Height / ((GameBase)Game.Instance).Settings.BaseSize.Y) * ((-0.5f * (((Sprite)ro.control).Font ?? Sprite.DefaultFont).MeasureString(((Sprite)ro.control).Text) + (((Sprite)ro.control).Font ?? Sprite.DefaultFont).MeasureString(((Sprite)ro.control).Text.Substring(0, current))) * ((Sprite)ro.control).Scale * ((Sprite)ro.control).TextScale), Sprite.Layers[cursor.Layer].FromViewport) - Vector2.Transform(Vector2.Zero, Sprite.Layers[cursor.Layer].FromViewport))).X, cursor.Position.Y);
					}

				// The state is saved after the loop, so a held key is handled once.
				this.lastKeyState = s;
			}

			public void rw(Object sender, EventArgs e)
			{
				rq.textInput = "";

				ru.ml.DrawEnds -= this.HandleTextCursor;
			}
		}

		#endregion

		#region Nested type: ax

		private sealed class ax
		{
			public GameBase.ah rx;

			public GameBase.ag ry;

			public GameBase.ae rz;

			public GameBase.ad sa;

			public GameBase.ac sb;

			public GameBase.ab sc;

			public GameBase.aa sd;

			public String textToTranslate;

			public Control controlToTranslate;

			public String translatedText;

			public Vector2 initialTextScale;

			public Action	UpdateTranslation;

			// The id of a parametrized text other than AchievementSummary; its values are asked
			// for at each translation.
			public String parametrizedId;

			public void se()
			{
				// NaN marks the first call. The original TextScale is captured once so that later
				// resizes start from it.
				if (float.IsNaN(this.initialTextScale.X))
					this.initialTextScale = ((Sprite)this.controlToTranslate).TextScale;

				// The text is only retranslated while it still shows what was last written here.
				// Text replaced from elsewhere is left alone.
				if (this.translatedText == ((Sprite)this.controlToTranslate).Text)
				{
					Object[] replaceParameters = new Object[] { };

					String key = null;

					if (this.textToTranslate.StartsWith("Parametrized|AchievementSummary|"))
					{
						// Achievements are loaded once and shared. A missing file leaves an empty
						// array, not null, so it is not retried.
						if (GameBase.achievements == null)
						{
							List<KeyValuePair<uint, uint>> tmp = new List<KeyValuePair<uint, uint>>();
							{
								TextReader tr = null;

								byte[] s = null;

								if ((s = this.sd.ml.ContentLoad<byte[]>(Game.PathGetDirectoryName(this.sd.ml.level) + "\\Achievements.txt")) != null)
									tr = new StreamReader(new MemoryStream(s));

								if (tr != null)
								{
									while ((this.rz.line = tr.ReadLine()) != null)
										if (!String.IsNullOrEmpty(this.rz.line))
										{
											try
											{
												// Only the first whitespace-separated token is used,
												// as the target. Progress (Key) starts at 0, and
												// lines that fail to parse are skipped.
												tmp.Add(new KeyValuePair<uint, uint>(0, uint.Parse(this.rz.line.Split()[0])));
												++this.rz.dynamicListItemRepeatTarget;
											}
											catch { }
										}

									this.rz.dynamicListItemRepeatTarget -= 2;

									tr.Close();
								}
							}
							GameBase.achievements = tmp.ToArray();

							this.rx.UpdateAchievements();
						}

						uint achievedAchievements = 0;
						foreach (KeyValuePair<uint, uint> i in GameBase.achievements)
							if (i.Key >= i.Value)
								++achievedAchievements;

						replaceParameters = new Object[] { achievedAchievements, GameBase.achievements.Length };

						this.rz.dynamicListItemRepeatTarget = GameBase.achievements.Length - 2;

						key = this.textToTranslate.Substring("Parametrized|AchievementSummary|".Length);
					}
					else if (this.textToTranslate.StartsWith("Parametrized|"))
					{
						this.parametrizedId = this.textToTranslate.Split('|')[1];
						this.textToTranslate = this.textToTranslate.Substring(("Parametrized|" + this.parametrizedId + "|").Length);
					}

					if (this.parametrizedId != null && this.sd.ml.OnParametrizedText != null)
						this.sd.ml.OnParametrizedText(this.parametrizedId, ref replaceParameters);

					if (this.textToTranslate.StartsWith("ProfileName") && this.textToTranslate.Length > "ProfileName".Length)
					{
						String[] tmp = this.textToTranslate.Split();
											
						// Drops the first word and the whitespace before the second token. For
						// example, "ProfileName Foo Bar" becomes "Foo Bar".
						this.textToTranslate = this.textToTranslate.Substring(tmp[0].Length);
						this.textToTranslate = this.textToTranslate.Substring(this.textToTranslate.IndexOf(tmp[1]));
					}

					String tmp2 = Localization.Translate(key ?? this.textToTranslate).Replace('_', ' ');

					if(replaceParameters != null && replaceParameters.Length > 0)
						try
						{
							// If the translation's placeholders don't fit the parameters, the
							// unformatted text is kept.
							tmp2 = String.Format(tmp2, replaceParameters);
						}
						catch{}

					this.translatedText = ((Sprite)this.controlToTranslate).Text = tmp2;

					// MeasureString throws on characters the font lacks. The fallback keeps only
					// measurable characters and turns tabs into four spaces.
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

					if (!this.rx.fromTemplate || this.rx.scaleToText)
						if ((((Sprite)this.controlToTranslate).Font ?? Sprite.DefaultFont) != null)
						{
							// twh is the measured text size relative to the control size. Scale is
							// multiplied and TextScale divided by it, so the drawn text keeps its
							// size while the control box fits it. For example, text measuring
							// 200x40 in a 100x40 control with initial scale 1 gives twh (2,1).
							Vector2 twh = this.initialTextScale * ((((Sprite)this.controlToTranslate).Font ?? Sprite.DefaultFont).MeasureString(((Sprite)this.controlToTranslate).Text) / new Vector2(((Sprite)this.controlToTranslate).Width, ((Sprite)this.controlToTranslate).Height)) / (this.rx.scaleToText ? Sprite.Layers[((Sprite)this.controlToTranslate).Layer].Base.Scale : Vector2.One);

							((Sprite)this.controlToTranslate).Scale *= twh;
							((Sprite)this.controlToTranslate).TextScale = Vector2.One / twh * ((Sprite)this.controlToTranslate).TextScale;
						}
				}
			}

			public void sf(Object sender, EventArgs e)
			{
				// Unhooking from the static event stops this control from being retranslated and
				// kept alive by it.
				Localization.LanguageChanged -= this.UpdateTranslation;
			}
		}

		#endregion

		#region Nested type: ay

		private sealed class ay
		{
			public GameBase.ButtonFunctions buttonFunction;
		}

		#endregion

		#region Nested type: az

		private sealed partial class az
		{
			public GameBase.ay							sg;

			public GameBase.ah sh;

			public GameBase.ag si;

			public GameBase.ae sj;

			public GameBase.ad sk;

			public GameBase.ac sl;

			public GameBase.ab sm;

			public GameBase.aa sn;

			public String loadAdditiveTo;

			public void so(Button	which)
			{
				Control b = this.sh.control;

				// While the exit button is on screen, its enabled state decides whether back is
				// allowed.
				if(this.sj.exitButton != null && this.sn.ml.controls.Contains(this.sj.exitButton))
					b = this.sj.exitButton;

				if (b.Enabled)
				{
					bool isSoundNextOrRestore = false;

					// A pending restore sound becomes the first next sound, and it is consumed.
					if (!String.IsNullOrEmpty(this.sm.restoreSounds[0]))
					{
						this.sl.nextSounds[0] = this.sm.restoreSounds[0];
						this.sm.restoreSounds[0] = null;

						isSoundNextOrRestore = true;
					}

					if (this.sm.restoreSounds.Count > 1)
					{
						// Entries after index 0 that the restore list also holds are dropped. --i
						// keeps the following item from being skipped.
						for (int i = 1; i < this.sl.nextSounds.Count; ++i)
							if (this.sm.restoreSounds.Contains(this.sl.nextSounds[i]))
							{
								this.sl.nextSounds.RemoveAt(i);
								--i;
							}

						// Only restore entries marked with '@' are queued, without the marker.
						for (int i = 1; i < this.sm.restoreSounds.Count; ++i)
							if (this.sm.restoreSounds[i].StartsWith("@"))
								this.sl.nextSounds.Add(this.sm.restoreSounds[i].Substring(1));

						// The restore list is cut back to its first slot.
						String tmp = this.sm.restoreSounds[0];
						this.sm.restoreSounds.Clear();
						this.sm.restoreSounds.Add(tmp);

						isSoundNextOrRestore = true;
					}

					if (isSoundNextOrRestore)
						this.sm.HandleSounds(this.sl.nextSounds);

					if (this.sh.additive)
					{
						// Closing an additive overlay. When the last one closes and an unpause is
						// pending, simulation and sound resume.
						--this.sn.ml.LoadAdditiveCount;

						if (this.sn.ml.LoadAdditiveCount <= 0 && this.sn.ml.unPause && !this.sn.ml.Simulating)
						{
							this.sn.ml.unPause = false;
							this.sn.ml.Simulating = true;
							this.sn.ml.SetAnimationSpeed(this.sn.ml.SimulationStepsPerSecond);
							AudibleSortedSpriteBatch.Sounds.Pause = false;
						}

						// Controls added since the overlay opened are removed from the end.
						// Shortcut references are cleared first so none point at a disposed
						// control. XControl instances are removed but not disposed.
						while (this.sn.ml.controls.Count > this.sn.previousControlsCount)
						{
							if (this.sn.ml.controls[this.sn.ml.controls.Count - 1] == this.sn.ml.restart)
								this.sn.ml.restart = null;

							if (this.sn.ml.controls[this.sn.ml.controls.Count - 1] == this.sn.ml.exit_level)
								this.sn.ml.exit_level = null;

							if (this.sn.ml.controls[this.sn.ml.controls.Count - 1] == this.sn.ml.menu)
								this.sn.ml.menu = null;

							if (this.sn.ml.controls[this.sn.ml.controls.Count - 1] == this.sn.ml.speed)
								this.sn.ml.speed = null;

							if (this.sn.ml.controls[this.sn.ml.controls.Count - 1] == this.sn.ml.start)
								this.sn.ml.start = null;

							for (int i = 0; i < this.sn.ml.speedButtons.Count; ++i)
								if (this.sn.ml.controls[this.sn.ml.controls.Count - 1] == this.sn.ml.speedButtons[i])
								{
									this.sn.ml.speedButtons.RemoveAt(i);
									--i;
									break;
								}

							if (!(this.sn.ml.controls[this.sn.ml.controls.Count - 1] is GameBase.XControl))
								this.sn.ml.controls[this.sn.ml.controls.Count - 1].Dispose();

							this.sn.ml.controls.RemoveAt(this.sn.ml.controls.Count - 1);
						}

						foreach (Sprite j in this.sn.disabled)
							j.Enabled = true;

						// Dispose has to take the tile out of DecorativeTiles, or this loop never
						// ends.
						while (DecorativeTile.DecorativeTiles.Count > this.sn.startButtonSearch)
							DecorativeTile.DecorativeTiles[DecorativeTile.DecorativeTiles.Count - 1].Dispose();

						this.sn.ml.level = this.loadAdditiveTo;

						this.sn.ml.EscapePressed = this.sn.keepEscapePressed;
					}
					else
					{
						// Without a post-intro level, the escape target is the first later level
						// outside the current level's directory.
						if (this.sn.ml.postIntro == -1)
						{
							String levelDir = null;

							for (int i = 0; i < this.sn.ml.levels.Count; ++i)
								if (levelDir == null)
								{
									if (this.sn.ml.level == this.sn.ml.levels[i])
									{
										levelDir = this.sn.ml.level;
										// The "..\\" prefix is set aside while the directory is
										// taken, then restored. The trailing backslash makes
										// StartsWith match whole directory names only.
										String tmp = "..\\";
										if(!levelDir.StartsWith(tmp))
											tmp = "";
										levelDir = levelDir.Substring(tmp.Length);
										levelDir = Game.PathGetDirectoryName(levelDir);
										levelDir = tmp + levelDir + "\\";
									}
								}
								else if (!this.sn.ml.levels[i].StartsWith(levelDir))
								{
									this.sn.ml.EscapeToLevel = this.sn.ml.levels[i];
									break;
								}
						}

						if (this.sn.ml.postIntro != -1 && this.sn.ml.level == this.sn.ml.levels[this.sn.ml.postIntro])
						{
							// Only a button press asks to confirm exiting. Escape with a null
							// button does nothing here.
							if(which != null)
								this.sn.ml.CreateConfirmationGUI(this.sp, "ExitGameConfirmationGUI");
						}
						else
						{
							// The current level is popped from the history so going back never
							// returns to it.
							if (this.sn.ml.levelsHistory.Count > 0 && this.sn.ml.levelsHistory[this.sn.ml.levelsHistory.Count - 1] == this.sn.ml.Level)
								this.sn.ml.levelsHistory.RemoveAt(this.sn.ml.levelsHistory.Count - 1);

							if (String.IsNullOrEmpty(this.sn.ml.EscapeToLevel))
							{
								if (this.sn.ml.levelsHistory.Count == 0 || this.sn.ml.levelsHistory[this.sn.ml.levelsHistory.Count - 1] == this.sn.ml.Level)
								{
									// With no target and no usable history, go to the post-intro
									// level, or level 0, relative to the current index.
									for (int i = 0; i < this.sn.ml.levels.Count; ++i)
										if (this.sn.ml.levels[i] == this.sn.ml.level)
										{
											this.sn.ml.ChangeLevel(Math.Max(0, this.sn.ml.postIntro) - i);
											break;
										}

									return;
								}
							}

							String ets = this.sn.ml.EscapeToLevel;
							this.sn.ml.EscapeToLevel = "";

							if (String.IsNullOrEmpty(ets))
								ets = this.sn.ml.levelsHistory[this.sn.ml.levelsHistory.Count - 1];

							// Level names are stored with ".lvl" and matched with or without
							// "..\\".
							if (!Game.EndsWith(ets, ".lvl"))
								ets += ".lvl";

							int from = -1,
								to	 = -1;

							for (int i = 0; i < this.sn.ml.levels.Count; ++i)
							{
								if (this.sn.ml.level == this.sn.ml.levels[i])
									from = i;

								if (ets == this.sn.ml.levels[i] || "..\\" + ets == this.sn.ml.levels[i])
									to = i;

								// ChangeLevel takes an offset. If either level is not found,
								// nothing changes.
								if (from != -1 && to != -1)
								{
									this.sn.ml.ChangeLevel(to - from);

									break;
								}
							}
						}
					}
				}
			}
		}

		#endregion

		#region Nested type: ba

		private sealed class ba
		{
			public GameBase.az						sq;

			public GameBase.ay						sr;

			public GameBase.ah ss;

			public GameBase.ag st;

			public GameBase.ae su;

			public GameBase.ad sv;

			public GameBase.ac sw;

			public GameBase.ab sx;

			public GameBase.aa sy;

			public bool disabledExitButton;

			public Action<Button>	Confirm;

			public KeyboardState lastKeyState;

			public Action<GameTime>	WatchConfirmKey;

			public void sz(Button	which)
			{
				// Names must be non-empty and unique by exact comparison.
				if (!String.IsNullOrEmpty(this.su.textInput) && this.sy.ml.Profiles.TrueForAll(profile => profile.Name != this.su.textInput))
				{
					GameBase.Profile		profile		=
						new GameBase.Profile(this.su.textInput);

					this.sy.ml.Profiles.Add(profile);
					// The new profile is the last one, so its slot folder is "Slot" plus Count -
					// 1.
					GameBase.Slot =
						"Slot" + (this.sy.ml.CurrentProfile = (GameBase.CurrentProfileWrapper)(uint)(this.sy.ml.Profiles.Count - 1)) + "\\";

					this.ss.UpdateAchievements();

					if (this.sy.ml.ix != null)
						this.sy.ml.ix();

					GameBase.CurrentProfileWrapper	c						=
						new GameBase.CurrentProfileWrapper();
					
					// Settings.ini is only rewritten when its stored profile differs.
					c = (GameBase.CurrentProfileWrapper)Game.LoadSettings(Game.OpenStorageStream("Settings.ini", FileMode.Open), c);
					
					if((uint)c != (uint)this.sy.ml.CurrentProfile)
						Game.WriteSettings("Settings.ini", this.sy.ml.CurrentProfile);

					Game.WriteSettings(GameBase.Slot + GameBase.PlayerInfo, profile);

					if (this.su.scrollableCanvas == null && this.sy.ml.EscapePressed != null)
					{
						if (this.disabledExitButton)
							this.su.exitButton.Enabled = true;

						this.sy.ml.EscapePressed(null);
					}

					this.sy.ml.UpdateProfileCanvas(profile);
				}
			}

			public void ta(GameTime gameTime)
			{
				KeyboardState newKeyState = Input.Keyboard.GetState();

				// Enter acts on the press edge only, so holding it confirms once.
				if (newKeyState.IsKeyDown(Keys.Enter) && this.lastKeyState.IsKeyDown(Keys.Enter) == false)
					this.Confirm((Button)this.ss.control);

				this.lastKeyState = newKeyState;
			}

			public void tb(Object sender, EventArgs e)
			{
				this.sy.ml.DrawEnds -= this.WatchConfirmKey;
			}
		}

		#endregion

		#region Nested type: bb

		private sealed class bb
		{
			public GameBase.az						td;

			public GameBase.ay						te;

			public GameBase.ah tf;

			public GameBase.ag tg;

			public GameBase.ae th;

			public GameBase.ad ti;

			public GameBase.ac tj;

			public GameBase.ab tk;

			public GameBase.aa tl;

			public String slot;

			public double continuationTimeout;

			public int						continuation;

			public void tm(Button	which)
			{
				GameBase.Slot = this.slot;

				int controlLevelIndex = -1;
				// The search starts at the level after the current one and takes the first index
				// that no slot holds.
				for (int i = 0; i < this.tl.ml.levels.Count; ++i)
				{
					if (this.tl.ml.level == this.tl.ml.levels[i])
					{
						controlLevelIndex = i;
						++i;
					}

					if (controlLevelIndex != -1)
					{
						bool isAvailable = true;
						for (int ii = 0; ii < this.th.slots.Count; ++ii)
							if (i == this.th.slots[ii].Value)
							{
								isAvailable = false;
								break;
							}

						if (isAvailable)
						{
							int delta = i - controlLevelIndex;

							// The continuation level loads first with input blocked. The real
							// change happens once the timeout runs out.
							if (this.continuationTimeout > 0 && this.continuation != -1)
							{
								this.tl.ml.LoadAdditiveTo = this.tl.ml.level;
								this.tl.ml.IsMouseVisible = false;
								this.tl.ml.ChangeLevel(this.continuation - controlLevelIndex);
								this.tl.ml.LoadAdditiveCount = 0;
								this.tl.ml.LoadAdditiveTo = null;
								this.tl.ml.level = this.tl.l;
								Input.Enabled = false;

								// The delegate is declared before it is assigned so the lambda can
								// unhook itself.
								Action<GameTime>	Timeout = null;
								Timeout =
									gameTime =>
									{
										if ((this.continuationTimeout -= gameTime.ElapsedGameTime.TotalSeconds) <= 0)
										{
											this.tl.ml.DrawEnds -= Timeout;

											this.tl.ml.ChangeLevel(delta);
										}
									};
								this.tl.ml.DrawEnds += Timeout;
							}
							else
								this.tl.ml.ChangeLevel(delta);

							break;
						}
					}
				}
			}
		}

		#endregion

		#region Nested type: be

		private sealed class be
		{
			public Particle.Emitter			trophyProgressBarMiddle;
		}
		#endregion

		#region Nested type: bf

		private sealed class bf
		{
			public GameBase.be ua;

			public GameBase.bb ub;

			public GameBase.az uc;

			public GameBase.ay ud;

			public GameBase.ah ue;

			public GameBase.ag uf;

			public GameBase.ae ug;

			public GameBase.ad uh;

			public GameBase.ac ui;

			public GameBase.ab uj;

			public GameBase.aa uk;

			public Particle.Emitter			trophyProgressBarBeginning,
											trophyProgressBarEnd;
			public Button					trophyProgressBarText;

			public void ul(Object sender, EventArgs e)
			{
				// Every item is disposed and nulled, so a repeated call does nothing.
				if (this.ua.trophyProgressBarMiddle != null)
					this.ua.trophyProgressBarMiddle.Dispose();
				this.ua.trophyProgressBarMiddle = null;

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

		#region Nested type: bg

		private sealed class bg
		{
			public GameBase.az um;

			public GameBase.ay un;

			public GameBase.ah uo;

			public GameBase.ag up;

			public GameBase.ae uq;

			public GameBase.ad ur;

			public GameBase.ac us;

			public GameBase.ab ut;

			public GameBase.aa uu;

			public String icon;

			public void uv(Button	which)
			{
				// The icon file in the current slot is overwritten with the chosen name.
				using (StreamWriter w = new StreamWriter(Game.OpenStorageStream(GameBase.Slot + "Icon", FileMode.Create)))
				{
					w.WriteLine(this.icon);
				}

				this.uu.ml.ChangeLevel(1);
			}
		}

		#endregion

		#region Nested type: bh

		private sealed class bh
		{
			public GameBase.bg			uw;

			public GameBase.az ux;

			public GameBase.ay uy;

			public GameBase.ah uz;

			public GameBase.ag va;

			public GameBase.ae vb;

			public GameBase.ad vc;

			public GameBase.ac vd;

			public GameBase.ab ve;

			public GameBase.aa vf;

			public Action<GameTime>			SkipChooseSlotIcon;

			public int						skipChooseSlotIconCount;

			public void vg(GameTime gameTime)
			{
				// The change runs on the call that finds the count at 0, so it fires after
				// skipChooseSlotIconCount + 1 updates.
				if (this.skipChooseSlotIconCount-- == 0)
				{
					this.vf.ml.UpdateEnds -= this.SkipChooseSlotIcon;

					float	wantedFadeDuration	= this.vf.ml.Settings.FadeDuration;
											
					// The fade is off only for this change, then restored.
					this.vf.ml.Settings.FadeDuration = 0;
					this.vf.ml.ChangeLevel(1);
					this.vf.ml.Settings.FadeDuration = wantedFadeDuration;
				}
			}
		}

		#endregion

		#region Nested type: bi

		private sealed class bi
		{
			public GameBase.az			vh;

			public GameBase.ay vi;

			public GameBase.ah vj;

			public GameBase.ag vk;

			public GameBase.ae vl;

			public GameBase.ad vm;

			public GameBase.ac vn;

			public GameBase.ab vo;

			public GameBase.aa vp;

			public bool isAdditive;

			public void vq(GameBase.Profile		profile)
			{
				if (this.vp.ml.Profiles.Count <= this.vl.scrollableCanvasItems.Count)
				{
					foreach (ScrollableCanvasItem j in this.vl.scrollableCanvasItems)
						j.Enabled = true;

					// The newest profile fills the list item at Count - 1, and the next spare item
					// is shown disabled.
					this.vl.scrollableCanvasItems[this.vp.ml.Profiles.Count - 1].Text = this.vp.ml.Profiles[this.vp.ml.Profiles.Count - 1].Name;
					this.vl.scrollableCanvasItems[(int)this.vl.ScrollableCanvasItemsLimitCount].Enabled = false;
					this.vl.scrollableCanvasItems[(int)this.vl.ScrollableCanvasItemsLimitCount].Visible = true;
					++this.vl.ScrollableCanvasItemsLimitCount;

					if (this.vl.scrollCanvas != null)
					{
						this.vl.scrollCanvas.Enabled = true;
						// Setting 0 and then 1 makes sure the value really changes.
						this.vl.scrollCanvas.Value = 0;
						this.vl.scrollCanvas.Value = 1;
					}
				}
				else if (this.vl.scrollableCanvas != null)
					if (this.vp.ml.EscapePressed != null)
					{
						String	level					= this.vp.ml.level;
						float	wantedFadeDuration		= this.vp.ml.Settings.FadeDuration;
						
						// With the list full, escape is taken and the same level reloads at once
						// so the list is rebuilt.
						this.vp.ml.Settings.FadeDuration = 0;
						this.vp.ml.EscapePressed(null);

						int from = -1,
							to	 = -1;

						for (int b = 0; b < this.vp.ml.levels.Count; ++b)
						{
							if (this.vp.ml.level == this.vp.ml.levels[b])
								from = b;

							if (level == this.vp.ml.levels[b] || @"..\" + level == this.vp.ml.levels[b])
								to = b;

							if (from != -1 && to != -1)
							{
								if (this.isAdditive)
									this.vp.ml.LoadAdditiveTo = this.vp.ml.level;

								this.vp.ml.ChangeLevel(to - from);

								break;
							}
						}

						this.vp.ml.Settings.FadeDuration = wantedFadeDuration;
					}
			}
		}

		#endregion

		#region Nested type: bj

		private sealed class bj
		{
			public GameBase.az			vr;

			public GameBase.ay vs;

			public GameBase.ah vt;

			public GameBase.ag vu;

			public GameBase.ae vv;

			public GameBase.ad vw;

			public GameBase.ac vx;

			public GameBase.ab vy;

			public GameBase.aa vz;

			public int direction;

			public void wa(Button which)
			{
				int i		= 0;

				// An unknown current language is treated as index 0. Stepping wraps at both ends.
				for (uint j = 0; j < this.vv.languages.Key.Count; ++j)
					if (this.vz.ml.Language == "Languages\\" + this.vv.languages.Key[(int)j] + "\\")
					{
						i = (int)j;
						break;
					}

				i += this.direction;

				if (i < 0)
					i = this.vv.languages.Key.Count - 1;

				if (i >= this.vv.languages.Key.Count)
					i = 0;

				this.vz.ml.Language = "Languages\\" + (GameBase.UserSettings.Language = this.vv.languages.Key[i]) + "\\";

				if (this.vv.languages.Value != null)
				{
					((Sprite)this.vv.languages.Value).Texture = this.vz.ml.ContentLoad<MGF.TextureSections>(this.vz.ml.Language + "Language") ?? this.vz.ml.ContentLoad<MGF.TextureSections>("Language");

					if (this.vv.languages.Value as Button != null)
						((Button)this.vv.languages.Value).TexturePush = ((Button)this.vv.languages.Value).TextureOver = ((Sprite)this.vv.languages.Value).Texture;
				}

				Localization.Reload();
			}
		}

		#endregion

		#region Nested type: bk

		private sealed class bk
		{
			public GameBase.az			wb;

			public GameBase.ay wc;

			public GameBase.ah wd;

			public GameBase.ag we;

			public GameBase.ae wf;

			public GameBase.ad wg;

			public GameBase.ac wh;

			public GameBase.ab wi;

			public GameBase.aa wj;

			public String link;

			public void wk(Button	which)
			{
				// OnExiting is raised by hand before Exit.
				this.wj.ml.OnExiting(this.wj.ml, new EventArgs());
				this.wj.ml.Exit();
			}

		}
		#endregion

		#region Nested type: bl

		private sealed partial class bl
		{
			public GameBase.az								wl;

			public GameBase.ay								wm;

			public GameBase.ah wn;

			public GameBase.ag wo;

			public GameBase.ae wp;

			public GameBase.ad wq;

			public GameBase.ac wr;

			public GameBase.ab ws;

			public GameBase.aa wt;

			public String					format;

			public Control					text;

			public Action					adjustText;
		}
		#endregion
	}
}
