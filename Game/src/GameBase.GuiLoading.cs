/*
 * Runs the per-draw GUI logic of a level and builds each level's controls from the text of its
 * ".gui" content file. Each call of HandleDrawGame fades out silenced sounds and turns keyboard
 * and mouse input into speed changes, Start, Escape and the end of a level. New presses are found
 * by comparing the current state with lastKeyState and lastMouseState, which HandleLastStates
 * refreshes between calls. Setting Result opens the end-level phase: it freezes the level and
 * queues a DrawEnds handler that loads the won or lost GUI level. LoadGUI puts one control on each
 * matching decorative tile and wires it through scope objects that share the style, sounds, spots
 * and once state of that load. The fields controls, speedButtons, start, restart, menu,
 * exit_level, speed and EscapePressed tie the loader to the per-draw code.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace Game
{
	public abstract partial class GameBase : Game
	{
		/// <summary>
		/// Order matters in this method: the sound fading and resuming come first, then speed
		/// input, Enter and Escape, the end-level input check, and last the FPS overlay. Every
		/// "newly pressed" test is a change against lastKeyState or lastMouseState, so a press
		/// counts in only one call as long as HandleLastStates runs between calls.
		/// </summary>
		private void HandleDrawGame(Microsoft.Xna.Framework.GameTime gameTime)
		{
            // The zoom mode is taken from LevelSettings again on every call, so a change there
            // applies at the next draw.
            UseZoom = LevelSettings.Zoom_None_Screen_Mouse_Auto;

			// unPause is cleared only when no additive overlay is loaded, that is when
			// LoadAdditiveCount is 0 or less.
			if(LoadAdditiveCount <= 0)
			{
				if(unPause)
					unPause = false;
			}
			// Each silenced sound loses the elapsed seconds from its volume, so a sound at volume
			// 1 fades out in one second; at volume 0.5 and 0.02 s per draw it takes 25 draws. At 0
			// it is stopped, disposed and removed, and s is decremented so the entry that shifts
			// into slot s is not skipped.
			for(int s = 0; s < silence.Count; s++)
			{
				Microsoft.Xna.Framework.Audio.SoundEffectInstance sound = silence[s].Value;
				if(sound != null && sound.Volume > 0)
					sound.Volume = (float)Math.Max(0, sound.Volume - gameTime.ElapsedGameTime.TotalSeconds);
				if(sound != null && sound.Volume <= 0)
				{
					sound.Stop();
					sound.Dispose();
					// Only the local is cleared; the null check below then removes the list entry.
					// Null entries already in the list are removed the same way.
					sound = null;
				}
				if(sound == null)
				{
					silence.RemoveAt(s);
					--s;
				}
			}
			// Paused sounds resume only once every fading sound is gone. Sounds listed in
			// notIsActivePaused stay paused.
			if(silence.Count == 0)
			{
				foreach(var csound in currentSounds)
					if(csound.Value != null && csound.Value.State == Microsoft.Xna.Framework.Audio.SoundState.Paused && !notIsActivePaused.Contains(csound.Value))
						csound.Value.Resume();
			}
			// Up gives +1 and Down gives -1 on the draw they are first pressed; with both newly
			// pressed, Up wins.
			if(speedButtons.Count > 0)
			{
				int speedButtonsChange =
					Input.Keyboard.GetState().IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Up) && !lastKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Up) ? 1 :
					Input.Keyboard.GetState().IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Down) && !lastKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Down) ? -1 : 0;
				if(speedButtonsChange != 0)
				{
					// Finds the visible button whose texture name ends in "_Active" and moves the
					// active mark to its neighbour in the given direction. When the neighbour is
					// out of range or disabled, nothing changes.
					for(int activeSpeedButton = 0; activeSpeedButton < speedButtons.Count; ++activeSpeedButton)
					{
						if(speedButtons[activeSpeedButton].Visible && Game.EndsWith(speedButtons[activeSpeedButton].Texture.Name, "_Active"))
						{
							// The loop counter becomes the target index; the break after the swap
							// keeps the loop from going on with it.
							activeSpeedButton += speedButtonsChange;
							if(activeSpeedButton < 0 || activeSpeedButton >= speedButtons.Count)
								break;
							if(!speedButtons[activeSpeedButton].Enabled)
								break;
							// The speed is clamped to the last entry of Settings.Speeds, and is 1
							// when that list is empty. With speeds {1, 2, 4} and target button 3,
							// the index becomes min(3, 2) = 2 and the speed 4.
							SimulationStepsPerSecond = Settings.Speeds.Count > 0 ? Settings.Speeds[Math.Min(activeSpeedButton, Settings.Speeds.Count - 1)] : 1;
							SetAnimationSpeed(GameState == GameStates.Start ? SimulationStepsPerSecond : 0);
							// The new Over, Push and Disabled textures are loaded from the name
							// that Texture has after this assignment, so for a texture "X" they
							// are "X_Active_Over", "X_Active_Push" and "X_Active_Disabled".
							speedButtons[activeSpeedButton].Texture = ContentLoad<Microsoft.Xna.Framework.Graphics.TextureSections>(speedButtons[activeSpeedButton].Texture.Name + "_Active");
							speedButtons[activeSpeedButton].TextureOver = ContentLoad<Microsoft.Xna.Framework.Graphics.TextureSections>(speedButtons[activeSpeedButton].Texture.Name + "_Over");
							speedButtons[activeSpeedButton].TexturePush = ContentLoad<Microsoft.Xna.Framework.Graphics.TextureSections>(speedButtons[activeSpeedButton].Texture.Name + "_Push");
							speedButtons[activeSpeedButton].TextureDisabled = ContentLoad<Microsoft.Xna.Framework.Graphics.TextureSections>(speedButtons[activeSpeedButton].Texture.Name + "_Disabled");
							// The previously active button sits at target minus direction. Its
							// "_Active" suffix is removed and its other textures are loaded from
							// the plain name.
							speedButtons[activeSpeedButton - speedButtonsChange].Texture = ContentLoad<Microsoft.Xna.Framework.Graphics.TextureSections>(speedButtons[activeSpeedButton - speedButtonsChange].Texture.Name.Replace("_Active", ""));
							speedButtons[activeSpeedButton - speedButtonsChange].TextureOver = ContentLoad<Microsoft.Xna.Framework.Graphics.TextureSections>(speedButtons[activeSpeedButton - speedButtonsChange].Texture.Name + "_Over");
							speedButtons[activeSpeedButton - speedButtonsChange].TexturePush = ContentLoad<Microsoft.Xna.Framework.Graphics.TextureSections>(speedButtons[activeSpeedButton - speedButtonsChange].Texture.Name + "_Push");
							speedButtons[activeSpeedButton - speedButtonsChange].TextureDisabled = ContentLoad<Microsoft.Xna.Framework.Graphics.TextureSections>(speedButtons[activeSpeedButton - speedButtonsChange].Texture.Name + "_Disabled");
							break;
						}
					}
				}
			}
			else if(speed != null && speed.Visible && speed.Enabled)
			{
				// Without speed buttons the speed slider steps by 0.1. Holding a key repeats the
				// step whenever 0.25 s have passed since the last step, and a change in the Up or
				// Down state steps at once. Holding both keys gives +0.1 and -0.1, so the value
				// stays the same.
				if(gameTime.TotalGameTime.TotalSeconds - lastSpeedChange > 0.25 || lastKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Up) != Input.Keyboard.GetState().IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Up) ||
					lastKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Down) != Input.Keyboard.GetState().IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Down))
				{
					if(Input.Keyboard.GetState().IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Up))
					{
						speed.Value += 0.1f;
						lastSpeedChange = (float)gameTime.TotalGameTime.TotalSeconds;
					}
					if(Input.Keyboard.GetState().IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Down))
					{
						speed.Value -= 0.1f;
						lastSpeedChange = (float)gameTime.TotalGameTime.TotalSeconds;
					}
				}
			}
			// Enter starts the level only on the draw it goes down. This needs no pending
			// end-level phase, no loaded overlay and an interactive game mode.
			if(Input.Keyboard.GetState().IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Enter) && double.IsNaN(endLevelGUI) && LoadAdditiveCount <= 0 && LevelSettings.GameMode != GameModes.NonInteractive)
			{
				if(lastKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Enter) != Input.Keyboard.GetState().IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Enter))
				{
					if(start != null && start.Enabled)
						Start(null);
				}
			}
			// Escape calls the EscapePressed hook that the Back and Menu controls set, but only
			// before the level has ended.
			if(double.IsNaN(endLevelGUI))
			{
				if(Input.Keyboard.GetState().IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Escape) && !lastKeyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Escape) && EscapePressed != null)
					EscapePressed(null);
			}
			// A number in endLevelGUI marks the end-level phase. Outside that phase the mouse mask
			// is cleared, so each phase starts with no buttons recorded.
			if(!double.IsNaN(endLevelGUI))
			{
				// The end-level input is checked when there is no enabled restart button, or when
				// restart and start are both enabled after a loss.
				if(restart == null || !restart.Enabled || (restart != null && restart.Enabled && start != null && start.Enabled && Result == Results.Lost))
				{
					bool allow = false;
					// Input is switched on while the states are read. Further down it is switched
					// off again when neither start nor restart is enabled.
					Input.Enabled = true;
					if(IsActive)
					{
						var mstate = Input.Mouse.GetState();
						// Buttons 0, 1 and 2 are left, middle and right, with mask bits 1, 2 and
						// 4. A release counts only if its press was recorded during this phase, so
						// a button already held when the level ended does not close the GUI. After
						// a win with start enabled, only a left release over or on start counts.
						for(int btn = 0; btn < 3; ++btn)
						{
							var eMS = btn == 0 ? mstate.LeftButton : btn == 1 ? mstate.MiddleButton : mstate.RightButton;
							var dMS = btn == 0 ? lastMouseState.LeftButton : btn == 1 ? lastMouseState.MiddleButton : lastMouseState.RightButton;
							if(eMS == Microsoft.Xna.Framework.Input.ButtonState.Released && dMS == Microsoft.Xna.Framework.Input.ButtonState.Pressed && (endLevelGUIMouseButtons & 1 << btn) != 0)
							{
								allow = true;
								if(start != null && start.Enabled && Result >= Results.Won)
									allow = ((start.Pushed || start.Over) && btn == 0);
							}
							// The press bit is set after the release test, so a press and its
							// release must come in different draws.
							if(eMS == Microsoft.Xna.Framework.Input.ButtonState.Pressed && dMS == Microsoft.Xna.Framework.Input.ButtonState.Released)
								endLevelGUIMouseButtons |= 1 << btn;
						}
						// Any newly pressed key also allows going on, except after a win with
						// start enabled, where a key cancels it.
						if(!allow)
						{
							foreach(var key in Input.Keyboard.GetState().GetPressedKeys())
							{
								if(!lastKeyState.IsKeyDown(key))
								{
									allow = true;
									if(start != null && start.Enabled && Result >= Results.Won)
									{
										allow = false;
										break;
									}
								}
							}
						}
					}
					if((restart == null || !restart.Enabled) && (start == null || !start.Enabled))
						Input.Enabled = false;
					// endLevelGUI starts from Settings.EndLevelLatency in the Result setter and
					// must be 0 or less before input is accepted.
					if(allow && endLevelGUI <= 0)
					{
						// The queued DrawEnds handler pushes restart, or else start, and marks
						// EndLevelHandled. EndLevel is assigned before the handler first runs, so
						// the flag becomes true. It is not removed from DrawEnds here; on its
						// tenth call, with count at 0, it throws Game.Rewind(true).
						int count = 10;
						System.Action<Microsoft.Xna.Framework.GameTime> EndLevel = null;
						DrawEnds += EndLevel = gt =>
							{
								Input.Enabled = true;
								if(restart != null && restart.Enabled && (start == null || !start.Enabled || Result == Results.Won))
									restart.DoPush();
								else if(start != null && start.Enabled)
									start.DoPush();
								EndLevelHandled = EndLevelHandled || EndLevel != null;
								if(--count == 0)
									throw new Game.Rewind(true);
							}
						;
					}
				}
			}
			else
				endLevelGUIMouseButtons = 0;
			// The debug overlay needs a default font, Frequency above -1, and no animated static
			// background.
			if(Sprite.DefaultFont != null)
			{
				if(Frequency > -1)
				{
					if(StaticBackground == null || StaticBackground.FrameCount == 0)
					{
						// fixedFps is the fixed step rate. A TargetElapsedTime of 0.02 s gives 50,
						// and with a fixed time step an FPLS of 50 or more shows as "50+".
						int fixedFps = (int)(1 / TargetElapsedTime.TotalSeconds);
						Sprite.DrawString(Sprite.DefaultFont, "FPS: " + (IsFixedTimeStep && FPLS >= fixedFps ? fixedFps.ToString() + "+" : FPLS.ToString()), Microsoft.Xna.Framework.Vector2.Zero, Sprite.HorizontalAlignment.Left, Sprite.VerticalAlignment.Top, Microsoft.Xna.Framework.Color.Red, 0, 2 * Microsoft.Xna.Framework.Vector2.One, GUI);
						// The spaces push the worst FPS and the sample data to the right of the
						// first line's text.
						Sprite.DrawString(Sprite.DefaultFont, "                 (" + WorstFPS + ")" + Game.Sample.GetAll(), Microsoft.Xna.Framework.Vector2.Zero, Sprite.HorizontalAlignment.Left, Sprite.VerticalAlignment.Top, Microsoft.Xna.Framework.Color.Red, 0, 2 * Microsoft.Xna.Framework.Vector2.One, GUI);
						// The worst FPLS is placed after "FPS: ", measured twice as wide because
						// of the scale of 2. It is left empty when it is 0 or at least the fixed
						// rate.
						Sprite.DrawString(Sprite.DefaultFont, WorstFPLS == 0 || WorstFPLS >= fixedFps ? "" : WorstFPLS.ToString(), 2 * Sprite.DefaultFont.MeasureString("FPS: ") * Microsoft.Xna.Framework.Vector2.UnitX, Sprite.HorizontalAlignment.Left, Sprite.VerticalAlignment.Top, Microsoft.Xna.Framework.Color.Red, 0, 2 * Microsoft.Xna.Framework.Vector2.One, GUI);
						if(Microsoft.Xna.Framework.Graphics.TextureSections.TextureMapsMemory != 0 || Microsoft.Xna.Framework.Graphics.TextureSections.ImagesMemory != 0)
						{
							// Memory is shown in whole MiB (integer division by 2^20), on rows 2,
							// 4 and 6 line heights down, doubled for the scale of 2. The ratio is
							// TM/IM - 1: 120 MiB of maps over 100 MiB of images shows 0.2. An IM
							// of 0 makes the double division give Infinity instead of throwing.
							Sprite.DrawString(Sprite.DefaultFont, "TM: " + (Microsoft.Xna.Framework.Graphics.TextureSections.TextureMapsMemory / 1048576), 2 * Sprite.DefaultFont.MeasureString(" ").Y * Microsoft.Xna.Framework.Vector2.UnitY, Sprite.HorizontalAlignment.Left, Sprite.VerticalAlignment.Top, Microsoft.Xna.Framework.Color.Red, 0, 2 * Microsoft.Xna.Framework.Vector2.One, GUI);
							Sprite.DrawString(Sprite.DefaultFont, "IM: " + (Microsoft.Xna.Framework.Graphics.TextureSections.ImagesMemory / 1048576), 4 * Sprite.DefaultFont.MeasureString(" ").Y * Microsoft.Xna.Framework.Vector2.UnitY, Sprite.HorizontalAlignment.Left, Sprite.VerticalAlignment.Top, Microsoft.Xna.Framework.Color.Red, 0, 2 * Microsoft.Xna.Framework.Vector2.One, GUI);
							Sprite.DrawString(Sprite.DefaultFont, "Ratio: " + string.Format("{0:F1}", (double)Microsoft.Xna.Framework.Graphics.TextureSections.TextureMapsMemory / Microsoft.Xna.Framework.Graphics.TextureSections.ImagesMemory - 1), 6 * Sprite.DefaultFont.MeasureString(" ").Y * Microsoft.Xna.Framework.Vector2.UnitY, Sprite.HorizontalAlignment.Left, Sprite.VerticalAlignment.Top, Microsoft.Xna.Framework.Color.Red, 0, 2 * Microsoft.Xna.Framework.Vector2.One, GUI);
						}
					}
				}
			}
		}
		/// <summary>
		/// Only emitters whose particle system uses game time, and orphan particles that use game
		/// time, get the new speed; 0 freezes them. Other particles keep their own speed.
		/// </summary>
		private void SetAnimationSpeed(float speed)
		{
			foreach(Particle.Emitter emitter in Particle.Emitters)
				if(emitter.ParticleSystem.UsesGameTime)
					emitter.AnimationSpeed = speed;
			foreach(Particle particle in Particle.Orphans)
				if(particle.UsesGameTime)
					particle.AnimationSpeed = speed;
		}
		/// <summary>
		/// The setter acts only when the value changes. None ends the end-level phase. Any other
		/// result either opens the end-level GUI in interactive modes, or reloads the level without
		/// a fade.
		/// </summary>
		public Results Result
		{
			get
			{
				return _result;
			}
			set
			{
				if(_result != value)
				{
					_result = value;
					if(Result == Results.None)
						endLevelGUI = double.NaN;
					else
					{
						if(LevelSettings.GameMode != GameModes.NonInteractive)
						{
							var preEndLevelGUIControls = new { disabled = new List<Button>() };
							if(double.IsNaN(endLevelGUI))
							{
								// A negative latency is clamped to 0, so input can be accepted at
								// once.
								endLevelGUI = Math.Max(0, Settings.EndLevelLatency);
								if(restart == null || !restart.Enabled)
									Input.Enabled = false;
								// The setting key is "WonGUI" for any result from Won up and
								// "LostGUI" otherwise. A successful lookup replaces assignment
								// with the GUI level's name.
								string assignment = Result >= Results.Won ? GroupsDescription.LevelState.Won.ToString() : "Lost";
								if(Settings.Assignments.TryGetValue(assignment + "GUI", out assignment))
								{
									assignment = assignment.EndsWith(".lvl") ? assignment.Substring(0, assignment.Length - ".lvl".Length) : assignment;
									int current = -1;
									int e = -1;
									var preEndLevelGUIsElement = new { preEndLevelGUIs = new List<KeyValuePair<string, KeyValuePair<int, float>>>() };
									// For results above Won a numbered GUI is tried first: with
									// Result = Won + 1 the suffix is "2", so "<name>2.lvl" is
									// looked up before "<name>.lvl". e is not reset between the
									// two passes.
									foreach(string suffix in Result > Results.Won ? new string[] { "" + (int)(Result - Results.Won + 1), "", }  : new string[] { "" })
									{
										// Scans levels for the current level and the GUI level,
										// written plain or with a "..\" prefix. The handler is
										// queued on the first index at which both are known.
										for(int i = 0; i < levels.Count; ++i)
										{
											if(level == levels[i])
												current = i;
											if(assignment + suffix + ".lvl" == levels[i] || ("..\\" + assignment + suffix + ".lvl") == levels[i])
												e = i;
											if(current != -1 && e != -1)
											{
												var action = new { preEndLevelGUIsElement, preEndLevelGUIControls, self = this };
												string sAssignment = null;
												// Extra GUIs can show before the end-level GUI:
												// "PreWonGUI" for results above Won, and
												// "AchievementCompletedGUI" after a completed
												// achievement. They are queued with level index -1
												// for now.
												if(Result > Results.Won && Settings.Assignments.TryGetValue("PreWonGUI", out sAssignment))
													action.preEndLevelGUIsElement.preEndLevelGUIs.Add(new KeyValuePair<string, KeyValuePair<int, float>>(sAssignment, new KeyValuePair<int, float>(-1, -1)));
												string achAssignment = null;
												if(achievementCompleted && Settings.Assignments.TryGetValue("AchievementCompletedGUI", out achAssignment))
													action.preEndLevelGUIsElement.preEndLevelGUIs.Add(new KeyValuePair<string, KeyValuePair<int, float>>(achAssignment, new KeyValuePair<int, float>(-1, -1)));
												if(action.preEndLevelGUIsElement.preEndLevelGUIs.Count > 0)
												{
													for(int j = 0; j < action.preEndLevelGUIsElement.preEndLevelGUIs.Count; ++j)
													{
														var t = action.preEndLevelGUIsElement.preEndLevelGUIs[j];
														// Each value must be "<level> <number>": the level
														// gets ".lvl" if it lacks it, and the second word is
														// parsed with the invariant culture.
														var split = t.Key.Split();
														if(!split[0].EndsWith(".lvl"))
															split[0] += ".lvl";
														action.preEndLevelGUIsElement.preEndLevelGUIs[j] = new KeyValuePair<string, KeyValuePair<int, float>>(split[0], new KeyValuePair<int, float>(-1, float.Parse(split[1], System.Globalization.CultureInfo.InvariantCulture)));
													}
													// Gives each entry the index of its level in levels.
													// Entries found nowhere keep -1 and are dropped when
													// the handler runs.
													for(int l = 0; l < levels.Count; ++l)
													{
														for(int j = 0; j < action.preEndLevelGUIsElement.preEndLevelGUIs.Count; ++j)
														{
															var t = action.preEndLevelGUIsElement.preEndLevelGUIs[j];
															if(t.Value.Key == -1)
															{
																if(action.preEndLevelGUIsElement.preEndLevelGUIs[j].Key != levels[l] && ("..\\" + action.preEndLevelGUIsElement.preEndLevelGUIs[j].Key) != levels[l])
																	continue;
																action.preEndLevelGUIsElement.preEndLevelGUIs[j] = new KeyValuePair<string, KeyValuePair<int, float>>(action.preEndLevelGUIsElement.preEndLevelGUIs[j].Key, new KeyValuePair<int, float>(l, action.preEndLevelGUIsElement.preEndLevelGUIs[j].Value.Value));
															}
														}
													}
												}
												// 0 when the end-level GUI is the current level.
												int delta = e - current;
												// preEndLevelGUIControlsStart stays -1, so the
												// removal loop in the handler starts at Math.Max(0,
												// -1) = 0 and empties the whole list.
												int preEndLevelGUIsElementsStart = -1;
												int preEndLevelGUIControlsStart = -1;
												System.Action<Microsoft.Xna.Framework.GameTime> ShowEndLevelGUI = null;
												// The delegate is stored in ShowEndLevelGUI before
												// it first runs, so its last lines can remove that
												// same delegate from DrawEnds.
												DrawEnds += ShowEndLevelGUI = new Action<Microsoft.Xna.Framework.GameTime>(gameTime =>
													{
														// Runs once at the end of a draw. It drops the
														// level's button references and shows the
														// end-level GUI.
														restart = null;
														exit_level = null;
														menu = null;
														speed = null;
														start = null;
														Simulated = false;
														if(Result != Results.None)
														{
															StaticBackground = null;
															// The level's controls are turned off while the
															// end-level GUI shows; its own controls come later.
															foreach(var control in new List<Sprite>(controls))
															{
																if(control is Control)
																{
																	if(control is Button && ((Button)control).Enabled)
																		preEndLevelGUIControls.disabled.Add(control as Button);
																	((Control)control).Enabled = false;
																}
															}
															// Entries with no level, or a negative value, are
															// dropped. The first remaining one shows before the
															// end-level GUI.
															action.preEndLevelGUIsElement.preEndLevelGUIs.RemoveAll(t => t.Value.Key < 0 || t.Value.Value < 0);
															// GoToGUI changes level, so it is restored after
															// each call. That way level still names the level
															// that was played.
															var keepLevel = level;
															if(action.preEndLevelGUIsElement.preEndLevelGUIs.Count > 0)
															{
																GoToGUI(action.preEndLevelGUIsElement.preEndLevelGUIs[0].Key);
																level = keepLevel;
															}
															// With delta 0 the end-level GUI is the level itself.
															if(delta != 0)
															{
																GoToGUI(levels[e]);
																level = keepLevel;
															}
															action.preEndLevelGUIsElement.preEndLevelGUIs.Clear();
														}
														else if((uint)CurrentProfile < Profiles.Count)
															UpdateProfileCanvas(Profiles[(int)(uint)CurrentProfile]);
														for(int j = preEndLevelGUIControls.disabled.Count - 1; j >= Math.Max(0, preEndLevelGUIControlsStart); --j)
															preEndLevelGUIControls.disabled.RemoveAt(j);
														Input.Enabled = true;
														DrawEnds -= ShowEndLevelGUI;
														ShowEndLevelGUI = null;
													}
												);
												// Leaves the levels scan; the check below then
												// leaves the suffix loop, so at most one handler is
												// queued.
												break;
											}
										}
										if(current != -1 && e != -1)
											break;
									}
								}
							}
							// After a win the speed controls and start are hidden. After a loss
							// they stay in view but are disabled, and the disabled speed buttons
							// are added to the list that the handler clears.
							if(Result >= Results.Won)
							{
								foreach(var control in speedButtons)
									control.Visible = false;
								if(speed != null)
									speed.Visible = false;
								if(start != null)
									start.Visible = false;
							}
							else
							{
								foreach(var control in speedButtons)
								{
									GroupsDescription.LevelState[] val = null;
									buttonStates.TryGetValue(control, out val);
									if(val != null && val.Length > 0)
										val[0] = (GroupsDescription.LevelState)(-1);
									if(control.Enabled)
									{
										preEndLevelGUIControls.disabled.Add(control);
										control.Enabled = false;
									}
								}
								if(restart != null)
								{
									GroupsDescription.LevelState[] val = null;
									buttonStates.TryGetValue(restart, out val);
									if(val != null && val.Length > 0)
										val[0] = GroupsDescription.LevelState.Unvisited;
								}
								if(start != null)
									start.Enabled = false;
							}
							// In interactive modes every non-None result freezes game-time
							// animations and stops the simulation.
							SetAnimationSpeed(0);
							Simulating = false;
							// For a grouped level not launched from the editor, a win hides
							// exit_level and restart, and a loss disables menu.
							if(!editorLaunched && !string.IsNullOrEmpty(level) && GroupedLevelWon != null)
							{
								if(Result >= Results.Won)
								{
									if(exit_level != null)
										exit_level.Visible = false;
									if(restart != null)
										restart.Visible = false;
								}
								else
								{
									if(menu != null)
										menu.Enabled = false;
								}
							}
						}
						else
						{
							// Non-interactive games restart the level at once: FadeDuration is set
							// to 0 only for the ChangeLevel call, then put back.
							float fadeDuration = Settings.FadeDuration;
							Settings.FadeDuration = 0;
							ChangeLevel(0);
							Settings.FadeDuration = fadeDuration;
						}
						// start's text is set only if it has one. The name of the Start state is
						// translated, with underscores turned into spaces.
						GameState = GameBase.GameStates.Start;
						if(start != null && !string.IsNullOrEmpty(start.Text))
							start.Text = Localization.Translate(GameState.ToString()).Replace("_", " ");
					}
				}
			}
		}
		/// <summary>
		/// Maps a level name to its replay file. "..\Intro.lvl" opens Slot + "Intro.rpl" in
		/// storage. An exception while opening is swallowed. In Open mode a missing file falls back
		/// to the content bytes of "..\Intro.rpl", which keep the prefix. Other modes return null
		/// when storage fails. A name without an extension just gets ".rpl" added.
		/// </summary>
		private System.IO.Stream OpenLevelStorageStream(string l, System.IO.FileMode mode)
		{
			string n = l.StartsWith("..\\") ? l.Substring(3) : l;
			n = n.Substring(0, n.Length - System.IO.Path.GetExtension(n).Length) + ".rpl";
			System.IO.Stream result = null;
			try
			{
				result = Game.OpenStorageStream(Slot + n, mode);
			}
			catch
			{
			}
			if(result == null && mode == System.IO.FileMode.Open)
				result = new System.IO.MemoryStream(ContentLoad<byte[]>(l.Substring(0, l.Length - System.IO.Path.GetExtension(l).Length) + ".rpl"));
			return result;
		}
		/// <summary>
		/// Stores this draw's input states; every "newly pressed" test compares against them.
		/// </summary>
		private void HandleLastStates()
		{
			lastMouseState = Input.Mouse.GetState();
			lastKeyState = Input.Keyboard.GetState();
		}

		/// <summary>
		/// For each "Control &lt;host&gt;" line, the first time a host name appears, it collects
		/// the decorative tiles from index d on whose last path segment is the host name plus any
		/// extension. "Menu\Play.png" gives the segment "\Play.png", which matches host "Play".
		/// Each list is sorted in the same order as CompareTiles.
		/// </summary>
		private void LoadGUI()
		{
			var d = 0;
			System.IO.TextReader stream = null;
			byte[] buffer = null;
			buffer = ContentLoad<byte[]>(level.Substring(0, level.Length - System.IO.Path.GetExtension(level).Length) + ".gui");
			stream = buffer != null ? new System.IO.StreamReader(new System.IO.MemoryStream(buffer)) : null;
			if(stream != null)
			{
				var hosts = new Dictionary<string, List<DecorativeTile>>();
				string line = null;
				while((line = stream.ReadLine()) != null)
				{
					if(line.TrimStart().StartsWith("Control"))
					{
						line = line.TrimStart().Substring("Control".Length).TrimStart();
						string host = line.Split()[0];
						line = line.Substring(host.Length).TrimStart();
						List<DecorativeTile> list = null;
						if(!hosts.TryGetValue(host, out list))
						{
							list = new List<DecorativeTile>();
							hosts.Add(host, list);
							for(int i = d; i < DecorativeTile.DecorativeTiles.Count; ++i)
							{
								string path = '\\' + DecorativeTile.DecorativeTiles[i].Name;
								if(path.Substring(path.LastIndexOf('\\')) == '\\' + host + System.IO.Path.GetExtension(path.Substring(path.LastIndexOf('\\'))))
									list.Add(DecorativeTile.DecorativeTiles[i]);
							}
							list.Sort((lhs, rhs) => lhs.Position.Y != rhs.Position.Y ? lhs.Position.Y.CompareTo(rhs.Position.Y) : lhs.Position.X != rhs.Position.X ? lhs.Position.X.CompareTo(rhs.Position.X) : lhs.Layer.CompareTo(rhs.Layer));
						}
					}
				}
			}
		}
		/// <summary>
		/// The level's GUI lines become controls on the tiles this load added, from
		/// firstDecorativeTile on; level is the level as named before the load. The menus create
		/// them here: until then a level shows its decorations without controls.
		/// </summary>
		private void LoadGUI(int firstDecorativeTile, string level)
		{
			if(string.IsNullOrEmpty(LoadAdditiveTo))
			{
				// A new screen: the last screen's controls and hooks go.
				foreach(var old in controls)
					old.Dispose();
				controls.Clear();
				speedButtons.Clear();
				generics.Clear();
				start = restart = menu = exit_level = null;
				speed = null;
				EscapePressed = null;
				// A new screen restarts the overlay count.
				LoadAdditiveCount = 0;
			}
			// A level without a ".gui" file gets no controls. When this is not an overlay, the old
			// controls are already gone at this point.
			var buffer = ContentLoad<byte[]>(level.Substring(0, level.Length - System.IO.Path.GetExtension(level).Length) + ".gui");
			if(buffer == null)
				return;
			// The root scope keeps the state from before this load: EscapePressed, the control
			// count and the controls this overlay disables. startButtonSearch is the first tile of
			// this load.
			var root = new RootScope { game = this, level = level, disabled = new List<Sprite>(), keepEscapePressed = EscapePressed, previousControlsCount = controls.Count, startButtonSearch = firstDecorativeTile };
			if(!string.IsNullOrEmpty(LoadAdditiveTo))
			{
				// An overlay: the controls below it wait until it closes (GuiControlScope.GoBack), hidden.
				++LoadAdditiveCount;
				var hidden = new List<Sprite>();
				foreach(var below in controls)
				{
					if(below.Enabled)
					{
						below.Enabled = false;
						root.disabled.Add(below);
					}
					if(below.Visible)
						hidden.Add(below);
				}
				// show sets the visibility of the controls that were visible, and of the host
				// tiles of XControls. They reappear when the overlay's first tile is disposed. If
				// the load added no tiles, no Disposed hook is attached.
				Action<bool> show = visible => hidden.ForEach(below => { below.Visible = visible; if(below is XControl) ((XControl)below).Host.Visible = visible; });
				show(false);
				if(firstDecorativeTile < DecorativeTile.DecorativeTiles.Count)
					DecorativeTile.DecorativeTiles[firstDecorativeTile].Disposed += (sender, e) => show(true);
			}
			var sounds = new SoundsScope();
			var spots = new SpotsScope();
			var once = new OnceScope();
			var style = new StyleScope { root = root };
			List<uint> subScreens = null;
			// The default style lines go through the same parser before any line of the file.
			foreach(var line in Settings.ControlDefaults)
				style.ParseStyleLine(line.Split());
			using(var reader = new System.IO.StreamReader(new System.IO.MemoryStream(buffer)))
				for(string line; (line = reader.ReadLine()) != null;)
				{
					// "Control <host> <definition> [<function> <arguments>...]": one control on each
					// tile of this load named <host>; other lines style the controls after them.
					var word = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
					if(word.Length == 0 || style.ParseStyleLine(word))
						continue;
					if(word[0] == "PostIntro")
						postIntro = levels.IndexOf(level);
					if(word[0] == "Timeout")
						timeout = idleTimeout = -double.Parse(word[1], System.Globalization.CultureInfo.InvariantCulture);
					if(word[0].StartsWith("AutoloadOnce"))
					{
						// "AutoloadOnce<number> <level>": the level loads after this screen's first
						// draw, and the profile's AutoloadOnce list records it.
						autoloadOnce = line.Trim();
						var autoload = new AutoloadOnceScope { style = style, once = once, spots = spots, sounds = sounds, root = root };
						// The same delegate is kept in LoadAutoloadOnce, since removing a handler
						// from DrawEnds needs an equal delegate.
						DrawEnds += autoload.LoadAutoloadOnce = autoload.LoadAutoloadLevel;
					}
					if(word[0] == "SubScreen")
					{
						// The controls after it belong to these sub-screens (none: to all).
						subScreens = new List<uint>();
						// The list stays in force for all later lines until the next "SubScreen"
						// line. A bare "SubScreen" leaves it empty, which puts later controls on
						// every sub-screen.
						for(var i = 1; i < word.Length; ++i)
							subScreens.Add(uint.Parse(word[i]));
					}
					// Keyword lines also end here unless they are Control lines with at least a
					// host and a definition.
					if(word[0] != "Control" || word.Length < 3)
						continue;
					// Hosts are matched by exact Name, and only among the tiles of this load, so
					// an overlay never puts controls on the tiles below it. Each matching tile
					// gets its own control, in CompareTiles order.
					var hosts = new List<DecorativeTile>();
					for(var i = firstDecorativeTile; i < DecorativeTile.DecorativeTiles.Count; ++i)
						if(DecorativeTile.DecorativeTiles[i].Name == word[1])
							hosts.Add(DecorativeTile.DecorativeTiles[i]);
					hosts.Sort(CompareTiles);
					foreach(var host in hosts)
					{
						CreateGUIControl(new LineScope { word = word }, host, root, sounds, spots, once, style);
						if(subScreens != null && subScreens.Count > 0 && controls.Count > 0)
						{
							// Shown only on its sub-screens: when it shows elsewhere it hides again.
							var control = (Control)controls[controls.Count - 1];
							// The entry holds the sub-screen list, the control's visibility at
							// creation with false, and the control. The scope finds it by its
							// index in style.subScreen.
							style.subScreen.Add(new KeyValuePair<List<uint>, KeyValuePair<KeyValuePair<bool, bool>, KeyValuePair<Control, IDrawable>>>(subScreens, new KeyValuePair<KeyValuePair<bool, bool>, KeyValuePair<Control, IDrawable>>(new KeyValuePair<bool, bool>(control.Visible, false), new KeyValuePair<Control, IDrawable>(control, null))));
							var hide = new SubScreenControlScope { element = new SubScreenElementScope { style = style, once = once, spots = spots, sounds = sounds, root = root, subScreenElement = style.subScreen.Count - 1 }, style = style, once = once, spots = spots, sounds = sounds, root = root };
							control.VisibleChanged += hide.hideForNonCurrentSubScreen = hide.element.HideControlOffSubScreen;
							control.Disposed += hide.UnhookControlHide;
							if(control is XControl)
								control.VisibleChanged += (sender, e) => host.Visible = control.Visible;
						}
					}
				}
			// Once all lines are read, DefaultSubScreen is shown if any control belongs to a
			// sub-screen.
			if(style.subScreen.Count > 0)
				new SubScreenTabScope { style = style, root = root, subScreenIndex = DefaultSubScreen }.ShowSubScreen(null);
		}
		/// <summary>
		/// Makes a text control from the host tile and the whole definition word.
		/// </summary>
		private void CreateGUIControl(string line, DecorativeTile controlHost, ref Control control)
		{
			control = new XControl(controlHost, line);
		}
		/// <summary>
		/// Makes the control of one GUI line on one host tile: a text (XControl) with no function, a
		/// slider for the slider functions, else a button with the tile's textures; the tile itself
		/// is then hidden. The function hooks its handler, then the OnControlCreated hooks run.
		/// </summary>
		private void CreateGUIControl(LineScope line, DecorativeTile host, RootScope root, SoundsScope sounds, SpotsScope spots, OnceScope once, StyleScope style)
		{
			// Words: 0 "Control", 1 host, 2 definition, 3 function id, 4 and on the arguments.
			var word = line.word;
			var id = word.Length > 3 ? word[3] : "";
			var arguments = new List<string>();
			for(var i = 4; i < word.Length; ++i)
				arguments.Add(word[i]);
			// A parametrized text ("Parametrized|<id>|<text>") keeps its bars.
			var parametrized = word[2].IndexOf("|Parametrized|");
			// Text follows the last bar, and the bars before it hold modifiers. "Big|Red|Play"
			// gives textStart 8, text "Play" and modifiers "Big" and "Red", since the empty last
			// piece is removed. Without a bar the text is the whole word and there are no
			// modifiers.
			var textStart = (parametrized != -1 ? parametrized : word[2].LastIndexOf('|')) + 1;
			var text = word[2].Substring(textStart);
			var modifiers = new List<string>(word[2].Substring(0, textStart).Split('|'));
			modifiers.RemoveAt(modifiers.Count - 1);
			var name = host.ContentFolder + host.Name;
			// The six slider ids make a Slider with base, disabled and handle textures. Any other
			// non-empty id except "Item" makes a Button from the tile's texture set. No id, or
			// "Item", makes a text control, and for those button is null.
			var slider = Array.IndexOf(new[] { "MusicVolume", "SoundsVolume", "AmbientVolume", "EffectsVolume", "Difficulty", "ScrollCanvas" }, id) != -1;
			Control control = null;
			if(slider)
				control = new Slider(ContentLoad<TextureSections>(name), ContentLoad<TextureSections>(name + "_Disabled"), ContentLoad<TextureSections>(name + "_Handle"));
			else if(id != "" && id != "Item")
				control = new Button(ContentLoad<TextureSections>(name), ContentLoad<TextureSections>(name + "_Disabled"), ContentLoad<TextureSections>(name + "_Over"), ContentLoad<TextureSections>(name + "_Push"), null, null, null, null, null);
			else
				CreateGUIControl(word[2], host, ref control);
			var handler = new HandlerScope { line = line, style = style, once = once, spots = spots, sounds = sounds, root = root, control = control, pos = 3, fromTemplate = true, UpdateAchievements = UpdateAchievements };
			var scope = new GuiControlScope { function = new ButtonFunctionScope(), handler = handler, line = line, style = style, once = once, spots = spots, sounds = sounds, root = root, loadAdditiveTo = LoadAdditiveTo };
			var button = control as Button;
			if(control is XControl)
			{
				// Texts follow the language; the definition's functions (ProfileName ...) apply again.
				Action retranslate = () => { ((XControl)control).Text = null; ((XControl)control).Parse(word[2]); };
				Localization.LanguageChanged += retranslate;
				control.Disposed += (sender, e) => Localization.LanguageChanged -= retranslate;
			}
			else
			{
				// A button or slider takes the tile's layer, position and rotation and draws in
				// its place, so the tile is hidden.
				control.Layer = host.Layer;
				control.Position = host.Position;
				control.Rotation = host.Rotation;
				host.Visible = false;
				if(text != "")
				{
					var translation = new TranslationScope { handler = handler, line = line, style = style, once = once, spots = spots, sounds = sounds, root = root, textToTranslate = text, controlToTranslate = control, initialTextScale = new Vector2(float.NaN) };
					// UpdateTranslation holds the delegate that LanguageChanged gets, so
					// UnhookTranslation can remove an equal one.
					translation.UpdateTranslation = translation.TranslateText;
					translation.TranslateText();
					Localization.LanguageChanged += translation.UpdateTranslation;
					control.Disposed += translation.UnhookTranslation;
				}
			}
			// The style of the lines before: fonts, colours, sounds and particles of each state.
			var particles = style.ApplyStyle(control);
			switch(id)
			{
				case "Load":
					// The level gets ".lvl" if it lacks it. int.TryParse writes 0 on failure, so
					// only a number in the last argument is kept: "Menu 3 Additive" leaves
					// bonusLevels at 0, and "Menu Additive 3" sets it to 3.
					handler.load = arguments.Count > 0 ? (EndsWith(arguments[0], ".lvl") ? arguments[0] : arguments[0] + ".lvl") : "";
					handler.additive = arguments.Contains("Additive");
					handler.noFade_ = arguments.Contains("NoFade");
					handler.loadHighestFrom = arguments.Contains("Highest");
					foreach(var argument in arguments)
						int.TryParse(argument, out handler.bonusLevels);
					button.Push += handler.LoadLevel = handler.LoadLevelOrFolder;
					// A name that is not a listed level, plain or with "..\", is a folder. It
					// becomes a spot of the screen's first group.
					if(!levels.Contains(handler.load) && !levels.Contains("..\\" + handler.load))
					{
						// A folder: a spot of the screen's group, with its levels' states from the
						// profile's progress ("<spot> <states>" lines).
						if(spots.groups.Count == 0)
							spots.groups.Add(new GroupsDescription.Group(level));
						var spot = new GroupsDescription.Group.Spot(handler.load.Substring(0, handler.load.Length - ".lvl".Length), handler.bonusLevels, button, handler.LoadLevel);
						try
						{
							// Any failure to read or parse the profile's progress is ignored, and
							// the spot keeps its default states.
							foreach(var progress in ((ProgressWrapper)LoadSettings(OpenStorageStream(Slot + PlayerInfo, System.IO.FileMode.Open), new ProgressWrapper())).Progress)
								if(progress.Split()[0] == spot.Name)
									spot.LevelsStates = ulong.Parse(progress.Split()[1]);
						}
						catch
						{
						}
						spots.groups[0].Spots.Add(spot);
						// The first folder spot of the screen sets the next/previous spot handler.
						if(style.selectNextPreviousSpot == null)
							style.selectNextPreviousSpot = handler.SelectNextPreviousSpot;
					}
					break;
				case "Generic":
					// The button is kept with its particle lists, the same array that the omit
					// step may empty later.
					generics.Add(new KeyValuePair<Button, string[][]>(button, particles));
					break;
				case "NextSpot":
					button.Push += style.SelectNextSpot;
					break;
				case "PreviousSpot":
					button.Push += style.SelectPreviousSpot;
					break;
				case "LoadSelected":
					button.Push += style.LoadSelectedLevel;
					break;
				case "Back":
					// On an overlay it closes the overlay.
					handler.additive = !string.IsNullOrEmpty(LoadAdditiveTo);
					button.Push += scope.GoBack;
					EscapePressed = scope.GoBack;
					break;
				case "Exit":
					var exit = new ExitScope { scope = scope, function = scope.function, handler = handler, line = line, style = style, once = once, spots = spots, sounds = sounds, root = root };
					// Exit asks first: it opens the "ExitGameConfirmationGUI" screen with the exit
					// action.
					button.Push += which => CreateConfirmationGUI(() => exit.ExitGame(which), "ExitGameConfirmationGUI");
					break;
				case "Start":
					start = button;
					button.Push += Start;
					break;
				case "Restart":
					restart = button;
					button.Push += RestartLevel;
					break;
				case "Menu":
					menu = button;
					button.Push += HandleMenu;
					// Escape opens the pause menu too.
					EscapePressed = HandleMenu;
					break;
				case "MainMenu":
					exit_level = button;
					button.Push += MainMenu;
					break;
				case "Speed":
					// speedButtons is what HandleDrawGame steps through with Up and Down.
					speedButtons.Add(button);
					button.Push += style.ChangeSpeed;
					control.Disposed += handler.RemoveSpeedButton;
					break;
				case "MusicVolume":
					((Slider)control).Value = UserSettings.MusicVolume;
					((Slider)control).ValueChanged += SetMusicVolume;
					control.Disposed += style.ScheduleSaveOnMusicSliderDisposed;
					break;
				case "SoundsVolume":
					((Slider)control).Value = UserSettings.SoundsVolume;
					((Slider)control).ValueChanged += SetSoundsVolume;
					control.Disposed += style.ScheduleSaveOnSoundsSliderDisposed;
					break;
				case "AmbientVolume":
					((Slider)control).Value = UserSettings.AmbientVolume;
					((Slider)control).ValueChanged += SetAmbientVolume;
					control.Disposed += style.ScheduleSaveOnAmbientSliderDisposed;
					break;
				case "EffectsVolume":
					((Slider)control).Value = UserSettings.SoundsVolume;
					((Slider)control).ValueChanged += SetEffectsVolume;
					control.Disposed += style.ScheduleSaveOnEffectsSliderDisposed;
					break;
				case "Difficulty":
					speed = (Slider)control;
					// The slider shows SimulationStepsPerSecond divided by 10. Without speed
					// buttons, HandleDrawGame's Up and Down step it by 0.1.
					speed.Value = SimulationStepsPerSecond / 10;
					speed.ValueChanged += HandleDifficultySlider;
					control.Disposed += style.ScheduleSaveOnDifficultySliderDisposed;
					break;
				case "ToggleFullScreen":
				case "UseCustomMouseCursor":
					// Arguments: the on and off suffixes and the textures' prefix.
					scope.function.buttonFunction = (ButtonFunctions)Enum.Parse(typeof(ButtonFunctions), id);
					var toggle = new SettingToggleScope { scope = scope, function = scope.function, handler = handler, line = line, style = style, once = once, spots = spots, sounds = sounds, root = root, toggle = button, states = arguments.ToArray() };
					button.Push += toggle.ToggleSetting;
					toggle.Show();
					control.Disposed += style.ScheduleSaveOnToggleDisposed;
					break;
				case "Language":
					// Arguments: the step, then the languages' folder names.
					var language = new LanguageScope { scope = scope, function = scope.function, handler = handler, line = line, style = style, once = once, spots = spots, sounds = sounds, root = root, direction = int.Parse(arguments[0]) };
					style.languages.Key.Clear();
					style.languages.Key.AddRange(arguments.GetRange(1, arguments.Count - 1));
					button.Push += language.ChangeLanguage;
					break;
				case "Canvas":
					// The tile that the scrolled items fill; with "Profiles" the profile list.
					style.scrollableCanvas = host;
					host.Disposed += new CanvasScope { style = style, root = root, candidate = host }.ClearScrollableCanvas;
					if(!arguments.Contains("Profiles"))
						break;
					var profiles = new ProfileCanvasScope { scope = scope, function = scope.function, handler = handler, line = line, style = style, once = once, spots = spots, sounds = sounds, root = root, isAdditive = !string.IsNullOrEmpty(LoadAdditiveTo) };
					// Profile updates go to this canvas. When the control is disposed,
					// ResetProfileCanvas turns them into no-ops.
					UpdateProfileCanvas = profiles.AddProfileToCanvas;
					// The list fills with the profiles once the screen stands.
					var fill = new ProfileListFillScope { scope = scope, function = scope.function, handler = handler, line = line, style = style, once = once, spots = spots, sounds = sounds, root = root };
					DrawEnds += fill.adjustScrollCanvas = fill.FillProfileList;
					control.Disposed += ResetProfileCanvas;
					// With no profile yet, the new-profile dialog opens at the end of the next
					// draw.
					if(Profiles.Count == 0)
					{
						var dialog = new NewProfileDialogScope { scope = scope, function = scope.function, handler = handler, line = line, style = style, once = once, spots = spots, sounds = sounds, root = root };
						DrawEnds += dialog.ShowNewProfileDialog = dialog.OpenNewProfileDialog;
					}
					break;
				case "Profile":
					// An item of the profile list: it selects its profile.
					style.scrollableCanvasItems.Add(new ScrollableCanvasItem(control));
					button.Push += handler.SelectProfile;
					control.Disposed += handler.RemoveProfileItem;
					break;
				case "Item":
					// A text of the scrolled canvas, drawn only inside the canvas.
					style.scrollableCanvasItems.Add(new ScrollableCanvasItem(host));
					if(style.scrollableCanvas != null)
						host.ClipRectangle = new Rectangle((int)style.scrollableCanvas.Position.X, (int)style.scrollableCanvas.Position.Y, (int)style.scrollableCanvas.Width, (int)style.scrollableCanvas.Height);
					host.Disposed += new ScrollableItemScope { style = style, root = root, dispose = host }.RemoveScrollableItem;
					break;
				case "TextDisplay":
					// Arguments: the rank (the order of the texts) and the text, typed out page by
					// page in the tile's bounds; a key or click skips.
					var page = new Page { rank = int.Parse(arguments[0]), leftTopBorder = Vector2.Zero };
					page.pages = MultilineTextDisplay.GetPages(style.font[0] ?? Sprite.DefaultFont, style.textScale[0] ?? Vector2.One, arguments[1], host, Vector2.Zero, Vector2.Zero);
					// Tiles with the same rank are grouped in spots.textDisplayRanks, and a list
					// is created on the first use of a rank.
					if(!spots.textDisplayRanks.TryGetValue(page.rank, out page.rankDecorativeTiles))
						spots.textDisplayRanks[page.rank] = page.rankDecorativeTiles = new List<DecorativeTile>();
					page.rankDecorativeTiles.Add(host);
					var typewriter = new TextDisplayScope { page = page, placement = new TextPlacementScope { textPlacementWidthHeight = host }, handler = handler, line = line, style = style, once = once, spots = spots, sounds = sounds, root = root, decorativeTile = host, currentLine = 1, lastTextDisplayRank = -1, _font = style.font[0] ?? Sprite.DefaultFont, _textColor = style.textColor[0] ?? Color.White, _textScale = style.textScale[0] ?? Vector2.One };
					DrawEnds += typewriter.ShowText = typewriter.UpdateTextDisplay;
					host.Disposed += typewriter.DetachTextDisplay;
					break;
				case "Goto":
					// A plain level change that the main menu's return remembers.
					button.Push += new GotoScope { scope = scope, function = scope.function, handler = handler, line = line, style = style, once = once, spots = spots, sounds = sounds, root = root, loadLevel = EndsWith(arguments[0], ".lvl") ? arguments[0] : arguments[0] + ".lvl" }.GotoLevel;
					break;
				case "Slot":
					// Argument: the slot folder; the next level that no other slot button takes
					// follows.
					var slot = new SlotScope { scope = scope, function = scope.function, handler = handler, line = line, style = style, once = once, spots = spots, sounds = sounds, root = root, slot = arguments[0] + "\\", continuation = -1 };
					// The slot's level index counts on from this level: at index 5, the first Slot
					// button gets 6 and the second 7. A level missing from levels starts at 0.
					style.slots.Add(new KeyValuePair<Control, int>(control, levels.IndexOf(level) + style.slots.Count + 1));
					button.Push += slot.ChooseSlot;
					break;
				case "SkipIcon":
					// A profile that has its icon goes on past the icon screen.
					if(OpenStorageStream(Slot + "Icon", System.IO.FileMode.Open) != null)
					{
						// The skip counts two update ends before it acts.
						var skip = new SkipSlotIconScope { slotIcon = new SlotIconScope { root = root }, scope = scope, style = style, root = root, skipChooseSlotIconCount = 2 };
						UpdateEnds += skip.SkipChooseSlotIcon = skip.CountDownToSkipIcon;
					}
					break;
				case "WikiForward":
				case "WikiBackward":
					scope.function.buttonFunction = (ButtonFunctions)Enum.Parse(typeof(ButtonFunctions), id);
					// Wiki buttons do nothing unless a wiki page is open; ResetWikiPage clears it.
					if(currentWikiPage != null)
						button.Push += new WikiButtonScope { scope = scope, function = scope.function, handler = handler, style = style, root = root, reload = level, loadAdditiveTo_ = LoadAdditiveTo }.ChangeWikiPage;
					break;
				case "ProgressBar":
					// Argument: the filled share; the bar shrinks to it from its right end.
					var bar = new ProgressBarScope { handler = handler, style = style, root = root, amount = float.Parse(arguments[0], System.Globalization.CultureInfo.InvariantCulture), move = host };
					// The bar's tile was hidden above, so it is shown again to be drawn as the
					// bar.
					host.Visible = true;
					DrawEnds += bar.adjustProgressBar = bar.ShrinkProgressBar;
					control.Disposed += new TrophyProgressBarScope { middle = new TrophyProgressBarMiddleScope(), handler = handler, root = root, trophyProgressBarText = button }.DisposeTrophyProgressBar;
					break;
				case "Preload":
					// Loads the sounds and images of the content, then the next level.
					var files = new PreloadFilesScope { textureNames = Array.AsReadOnly(Array.ConvertAll(GetFiles("", "png"), file => file.Substring(0, file.Length - ".png".Length))) };
					var preload = new PreloadScope { files = files, line = line, style = style, once = once, spots = spots, sounds = sounds, root = root, soundNames = Array.AsReadOnly(GetFiles("", "wav")), txsIndex = -1 };
					DrawEnds += preload.Preload = preload.PreloadFiles;
					break;
				case "Continue":
					// The next level follows at once, without a fade.
					var next = new ContinueScope { style = style, once = once, spots = spots, sounds = sounds, root = root };
					DrawEnds += next.Load = next.ContinueWithoutFade;
					break;
				case "Parallax":
					// Arguments: the layers' size (width height), the border and speed of edge
					// scrolling (0 0: follow the mouse), then the layers.
					var parallax = new ParallaxScope { line = line, style = style, once = once, spots = spots, sounds = sounds, root = root, smoothedElapsedSeconds = new System.Collections.Generic.LinkedList<double>(),
						size = new Vector2(float.Parse(arguments[0], System.Globalization.CultureInfo.InvariantCulture), float.Parse(arguments[1], System.Globalization.CultureInfo.InvariantCulture)),
						borderA = new[] { float.Parse(arguments[2], System.Globalization.CultureInfo.InvariantCulture), float.Parse(arguments[2], System.Globalization.CultureInfo.InvariantCulture) },
						speedA = new[] { float.Parse(arguments[3], System.Globalization.CultureInfo.InvariantCulture), float.Parse(arguments[3], System.Globalization.CultureInfo.InvariantCulture) },
						layers = arguments.GetRange(4, arguments.Count - 4).ConvertAll(int.Parse).AsReadOnly() };
					DrawEnds += parallax.handleParallax = parallax.UpdateParallax;
					OnNewLevel += parallax.detach = parallax.DetachParallax;
					break;
				case "Tab":
					button.Push += new SubScreenTabScope { scope = scope, function = scope.function, handler = handler, line = line, style = style, once = once, spots = spots, sounds = sounds, root = root, subScreenIndex = uint.Parse(arguments[0]) }.ShowSubScreen;
					break;
				case "ScrollCanvas":
					style.scrollCanvas = (Slider)control;
					style.scrollCanvas.Direction = arguments.Contains("Vertical") ? Slider.DirectionValue.Vertical : Slider.DirectionValue.Horizontal;
					style.scrollCanvas.ValueChanged += new ScrollCanvasScope { scope = scope, function = scope.function, handler = handler, line = line, style = style, once = once, spots = spots, sounds = sounds, root = root }.ScrollItems;
					// The items stand at their start.
					style.scrollCanvas.Value = 0;
					control.Disposed += handler.ClearScrollCanvas;
					break;
				case "TextInput":
					// Typed text, at most the argument's count of characters (-1: any), with a cursor.
					var input = new TextInputScope { handler = handler, line = line, style = style, once = once, spots = spots, sounds = sounds, root = root, max = arguments.Count > 0 ? int.Parse(arguments[0]) : -1, cursor = new DecorativeTile(host.ContentFolder + "TextCursor") { Layer = host.Layer, Position = host.Position } };
					control.Text = style.textInput = "";
					DrawEnds += input.HandleTextCursor = input.TypeText;
					control.Disposed += input.DetachTextInput;
					control.Disposed += (sender, e) => input.cursor.Dispose();
					break;
				case "NewProfile":
					// Makes a profile of the typed name, also on Enter.
					var create = new NewProfileScope { scope = scope, function = scope.function, handler = handler, line = line, style = style, once = once, spots = spots, sounds = sounds, root = root };
					button.Push += create.Confirm = create.CreateProfile;
					// The same delegate stays in WatchConfirmKey so UnhookConfirmKey can remove it
					// from DrawEnds.
					DrawEnds += create.WatchConfirmKey = create.ConfirmOnEnter;
					control.Disposed += create.UnhookConfirmKey;
					break;
				case "DeleteProfile":
					button.Push += handler.DeleteProfile;
					break;
				case "ProfileName":
					// The control's text, a format, shows the current profile's name.
					var profileName = new ProfileNameScope { scope = scope, function = scope.function, handler = handler, line = line, style = style, once = once, spots = spots, sounds = sounds, root = root, text = control };
					profileName.adjustText = profileName.ShowProfileName;
					profileName.ShowProfileName();
					OnProfileChanged += profileName.adjustText;
					control.Disposed += profileName.UnhookProfileName;
					break;
				case "SlotIcon":
					// Chooses the profile's icon, then goes on to the next level.
					button.Push += new SlotIconScope { scope = scope, function = scope.function, handler = handler, line = line, style = style, once = once, spots = spots, sounds = sounds, root = root, icon = arguments[0] }.ChooseSlotIcon;
					break;
			}
			// A generic button joins the controls when a folder's level takes it (HandlerScope.LoadLevelOrFolder).
			if(id != "Generic")
				controls.Add(control);
			var omit = false;
			// The hooks (the shop's, the shooter's, a confirmation's) may take the control over:
			// then it shows none of the style's particles.
			if(OnControlCreated != null)
				OnControlCreated(control, id, arguments.AsReadOnly(), host, ref omit, modifiers.AsReadOnly());
			Shop.OnControlCreated(control, id, arguments.AsReadOnly(), host, ref omit, modifiers.AsReadOnly());
			if(omit)
				for(var i = 0; i < particles.Length; ++i)
					particles[i] = new string[0];
		}
		/// <summary>
		/// Drops a leading "&lt;RootDirectory&gt;\" from each path before the ordinal comparison.
		/// With root "Content", "Content\B.png" and "A.png" compare as "B.png" and "A.png", which
		/// gives a positive result.
		/// </summary>
		private int CompareContentPaths(string lhs, string rhs)
		{
			lhs = lhs.StartsWith(Content.RootDirectory + '\\') ? lhs.Substring((Content.RootDirectory + '\\').Length) : lhs;
			rhs = rhs.StartsWith(Content.RootDirectory + '\\') ? rhs.Substring((Content.RootDirectory + '\\').Length) : rhs;
			return string.CompareOrdinal(lhs, rhs);
		}
		private static void NoOperation()
		{
		}
		/// <summary>
		/// Reloads the current level; ChangeLevel(0) is also what non-interactive games use when a
		/// result is set.
		/// </summary>
		private void RestartLevel(Button which)
		{
			ChangeLevel(0);
		}
		/// <summary>
		/// Stores "&lt;level&gt; &lt;number&gt;" with the number padded to four digits, so 7
		/// becomes "0007". If an entry for the same level, compared by first word, exists already,
		/// it returns false and writes nothing. Otherwise the entry goes first in the list and the
		/// profile is saved.
		/// </summary>
		private static bool AddAutoloadOnce(string load, int number)
		{
			if(load.EndsWith(".lvl"))
				load = load.Substring(0, load.Length - 4);
			string num = number.ToString();
			while(num.Length < 4)
				num = "0" + num;
			load = load + " " + num;
			AutoloadOnceWrapper loaded = new AutoloadOnceWrapper();
			LoadSettings(OpenStorageStream(Slot + PlayerInfo, System.IO.FileMode.Open), loaded);
			foreach(string l in loaded.AutoloadOnce)
				if(!string.IsNullOrEmpty(l) && !string.IsNullOrEmpty(load) && l.Split()[0] == load.Split()[0])
					return false;
			loaded.AutoloadOnce.Insert(0, load);
			WriteSettings(Slot + PlayerInfo, loaded);
			return true;
		}
		/// <summary>
		/// Uses the same clamp as the Up/Down handler: with speeds {1, 2, 4}, button 5 gets 4, and
		/// an empty list gives 1.
		/// </summary>
		private float GetSpeed(int speedButton)
		{
			return (float)(Settings.Speeds.Count > 0 ? Settings.Speeds[Math.Min(speedButton, Settings.Speeds.Count - 1)] : 1);
		}
		private static void StepLevel(bool next)
		{
		}
		/// <summary>
		/// Sets every achievement count to 0 while keeping each Value, then reads one uint per line
		/// into successive entries. A line that fails to parse is skipped without moving on to the
		/// next entry. Lines past the array's end throw and are caught in the same way. A missing
		/// file leaves all counts at 0.
		/// </summary>
		private static void LoadAchievements()
		{
			Action load = null;
			load = new Action(
				delegate
				{
					try
					{
						for(int i = 0; i < achievements.Length; ++i)
							achievements[i] = new KeyValuePair<uint, uint>(0, achievements[i].Value);
						using(System.IO.StreamReader settings = new System.IO.StreamReader(OpenStorageStream(Slot + "Achievements", System.IO.FileMode.Open)))
						{
							int i = 0;
							string line = null;
							while((line = settings.ReadLine()) != null)
							{
								try
								{
									achievements[i] = new KeyValuePair<uint, uint>(uint.Parse(line), achievements[i].Value);
									++i;
								}
								catch
								{
								}
							}
						}
					}
					catch
					{
					}
				}
			);
			load();
		}
		/// <summary>
		/// Sorts top to bottom, then left to right, then by layer: tiles at (10, 5) and (0, 8)
		/// order by Y, so (10, 5) comes first.
		/// </summary>
		private static int CompareTiles(DecorativeTile lhs, DecorativeTile rhs)
		{
			return lhs.Position.Y != rhs.Position.Y ? lhs.Position.Y.CompareTo(rhs.Position.Y) : lhs.Position.X != rhs.Position.X ? lhs.Position.X.CompareTo(rhs.Position.X) : lhs.Layer.CompareTo(rhs.Layer);
		}
		private void ResetProfileCanvas(object sender, System.EventArgs e)
		{
			// After the profile canvas is gone, calls to UpdateProfileCanvas do nothing.
			UpdateProfileCanvas = profile =>
				{
				}
			;
		}
		private void OnEscapeButton(Button which)
		{
			// EscapePressed must be set, since calling a null delegate throws
			// NullReferenceException.
			EscapePressed(which);
		}
		private void ResetWikiPage(object sender, System.EventArgs e)
		{
			// With no page, Wiki buttons made later are not wired.
			currentWikiPage = null;
		}
		private static void IgnoreButton(Button dummy)
		{
		}
		private void SetAmbientVolume(Slider slider)
		{
			UserSettings.AmbientVolume = AmbientVolume = slider.Value;
		}
		private void SetEffectsVolume(Slider slider)
		{
			// Effects stands for both the sounds and ambient volumes, in the user settings and in
			// the live values.
			UserSettings.AmbientVolume = UserSettings.SoundsVolume = AmbientVolume = SoundsVolume = slider.Value;
		}
		private void SetMusicVolume(Slider slider)
		{
			UserSettings.MusicVolume = MusicVolume = slider.Value;
		}
		private void SetSoundsVolume(Slider slider)
		{
			UserSettings.SoundsVolume = SoundsVolume = slider.Value;
		}
	}
}
