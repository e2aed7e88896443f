/*
 * Nested scope classes hold the state and handlers for GUI controls: the profile name text, the
 * profile list, level-jump buttons, sub-screen tabs, setting toggles, wiki paging, a scrolling
 * canvas, content preloading, parallax layers and one-shot level loads. They share state through
 * the same StyleScope, OnceScope and RootScope objects, and most work goes through root.game. Many
 * handlers are attached to root.game.DrawEnds and remove their own delegate first, so they run on
 * a single draw end; the preload handler stays attached until its work is done. Level jumps find
 * the current and target indices in root.game.levels and pass their difference to ChangeLevel.
 */
namespace Game
{
	public abstract partial class GameBase : Game
	{
		private sealed partial class ProfileNameScope
		{
			/// <summary>
			/// Builds the format lazily on the first call. If the line has a word after
			/// handler.pos, the text's own content becomes the format; otherwise it is "{0}". The
			/// format is cached because every later call overwrites the sprite text with the
			/// formatted name.
			/// </summary>
			public void ShowProfileName()
			{
				if (format == null)
				{
					format = "{0}";
					if (line.word.Length > handler.pos + 1)
						format = ((Sprite) text).Text;
				}
				var name = "";
				// The uint cast turns a negative CurrentProfile into a huge value, so one
				// comparison rejects both negative and too-large indices. For example, -1 becomes
				// 4294967295, fails the test, and the name stays empty.
				if ((uint) root.game.CurrentProfile < root.game.Profiles.Count) name = root.game.Profiles[(int) (uint) root.game.CurrentProfile].Name;
				var formattedName = string.Format(format, name);
				// Assigns only on change, so the sprite text is not rewritten with the same string
				// on every call.
				if (((Sprite) text).Text != formattedName)
					((Sprite) text).Text = formattedName;
			}

			public void UnhookProfileName(object sender, System.EventArgs e)
			{
				// Removes adjustText from OnProfileChanged, so profile changes no longer drive
				// this scope once the sender is done.
				root.game.OnProfileChanged -= adjustText;
			}
		}

		private sealed class NewProfileDialogScope
		{
			public ProfileNameScope profileName;
			public GuiControlScope scope;
			public ButtonFunctionScope function;
			public HandlerScope handler;
			public LineScope line;
			public StyleScope style;
			public OnceScope once;
			public SpotsScope spots;
			public SoundsScope sounds;
			public RootScope root;

			/// <summary>
			/// Holds the exact delegate added to DrawEnds, so OpenNewProfileDialog can remove that
			/// same instance.
			/// </summary>
			public System.Action<Microsoft.Xna.Framework.GameTime> ShowNewProfileDialog;

			/// <summary>
			/// Looks up the level name under "NewProfileDialog" in Settings.Assignments and adds
			/// ".lvl" when missing. It then scans the level list and loads the target additively on
			/// top of the current level. A level entry matches whether or not it carries a "..\\"
			/// prefix.
			/// </summary>
			public void OpenNewProfileDialog(Microsoft.Xna.Framework.GameTime gameTime)
			{
// gameTime (not used)
				root.game.DrawEnds -= ShowNewProfileDialog;
				// When the assignment is absent, TryGetValue returns false and nothing is loaded.
				string loadLevel = null;
				if (root.game.Settings.Assignments.TryGetValue("NewProfileDialog", out loadLevel))
				{
					if (!Game.EndsWith(loadLevel, ".lvl"))
						loadLevel += ".lvl";
					// Both indices start at -1 and the jump waits until both are found. For
					// example, current level at index 3 and target at index 7 gives
					// ChangeLevel(4).
					var loadLevelId = -1;
					var levelId = -1;
					for (var i = 0; i < root.game.levels.Count; i++)
					{
						if (root.game.level == root.game.levels[i])
							levelId = i;
						if (loadLevel == root.game.levels[i] || "..\\" + loadLevel == root.game.levels[i])
							loadLevelId = i;
						// Not over itself: on the profiles screen the ProfileName text may have opened it.
						if (levelId != -1 && loadLevelId != -1 && levelId != loadLevelId)
						{
							// LoadAdditiveTo is set only for the duration of the ChangeLevel call
							// and then cleared, so later level changes load normally.
							root.game.LoadAdditiveTo = root.game.level;
							root.game.ChangeLevel(loadLevelId - levelId);
							root.game.LoadAdditiveTo = null;
							break;
						}
					}
				}
			}
		}

		private sealed class ProfileListFillScope
		{
			public GuiControlScope scope;
			public ButtonFunctionScope function;
			public HandlerScope handler;
			public LineScope line;
			public StyleScope style;
			public OnceScope once;
			public SpotsScope spots;
			public SoundsScope sounds;
			public RootScope root;

			/// <summary>
			/// Holds the delegate added to DrawEnds, so FillProfileList can detach it on its single
			/// run.
			/// </summary>
			public System.Action<Microsoft.Xna.Framework.GameTime> adjustScrollCanvas;

			/// <summary>
			/// Copies profile names into the existing canvas items and hides any extra items. It
			/// disables the item of the current profile. It also caps the scroll measurement at the
			/// profile count through ScrollableCanvasItemsLimitCount.
			/// </summary>
			public void FillProfileList(Microsoft.Xna.Framework.GameTime gameTime)
			{
// gameTime (not used)
				root.game.DrawEnds -= adjustScrollCanvas;
				style.ScrollableCanvasItemsLimitCount = (uint) root.game.Profiles.Count;
				for (var i = 0; i < style.scrollableCanvasItems.Count; i++)
				{
					if (i < root.game.Profiles.Count)
						style.scrollableCanvasItems[i].Text = root.game.Profiles[i].Name;
					else
						style.scrollableCanvasItems[i].Visible = false;
					// The comparison uses the uint value of CurrentProfile, so a negative current
					// profile matches no index and no item is disabled.
					if (i == (uint) root.game.CurrentProfile)
						style.scrollableCanvasItems[i].Enabled = false;
				}
				// Maps the current profile to a 0..1 slider value. For example, 5 profiles with
				// current 2 gives 2 / 4 = 0.5. With one profile this is 0 / 0, which is NaN, and
				// ScrollItems resets NaN to 0.
				if (style.scrollCanvas != null)
					style.scrollCanvas.Value = (float) (uint) root.game.CurrentProfile / (style.ScrollableCanvasItemsLimitCount - 1);
			}
		}

		private sealed class GotoScope
		{
			public GuiControlScope scope;
			public ButtonFunctionScope function;
			public HandlerScope handler;
			public LineScope line;
			public StyleScope style;
			public OnceScope once;
			public SpotsScope spots;
			public SoundsScope sounds;
			public RootScope root;
			/// <summary>
			/// Level file name this button jumps to, compared with and without a "..\\" prefix.
			/// </summary>
			public string loadLevel;

			/// <summary>
			/// Finds the current and target indices in one pass and changes by their difference. It
			/// then stores root.level in postAutoloadOnce. Nothing happens if either level is not
			/// in the list.
			/// </summary>
			public void GotoLevel(Button which)
			{
// which (not used)
				var loadLevelId = -1;
				var levelId = -1;
				for (var i = 0; i < root.game.levels.Count; i++)
				{
					if (root.game.level == root.game.levels[i])
						levelId = i;
					if (loadLevel == root.game.levels[i] || "..\\" + loadLevel == root.game.levels[i])
						loadLevelId = i;
					if (levelId != -1 && loadLevelId != -1)
					{
						root.game.ChangeLevel(loadLevelId - levelId);
						root.game.postAutoloadOnce = root.level;
						break;
					}
				}
			}
		}

		private sealed class SubScreenTabScope
		{
			public GuiControlScope scope;
			public ButtonFunctionScope function;
			public HandlerScope handler;
			public LineScope line;
			public StyleScope style;
			public OnceScope once;
			public SpotsScope spots;
			public SoundsScope sounds;
			public RootScope root;
			/// <summary>
			/// The tab's index; each sub-screen element lists the indices it belongs to.
			/// </summary>
			public uint subScreenIndex;

			/// <summary>
			/// Each style.subScreen entry pairs a set of tab indices with visibility flags
			/// (control, drawable) for when that tab is shown, plus the control and the drawable
			/// themselves. Elements not in the chosen tab get (false, false). A subscriber to
			/// OnSubScreenVisibleChanged can set the ref flag to true to take over, and then the
			/// default Visible assignment is skipped.
			/// </summary>
			public void ShowSubScreen(Button which)
			{
// which (not used)
				style.currentSubScreen = subScreenIndex;
				foreach (var subScreenElement in style.subScreen)
				{
					var subScreenVisible = subScreenElement.Key.Contains(subScreenIndex) ? subScreenElement.Value.Key : new System.Collections.Generic.KeyValuePair<bool, bool>(false, false);
					// Only elements whose visibility actually differs are touched, so the callback
					// fires only for real changes.
					if (subScreenElement.Value.Value.Key != null && subScreenElement.Value.Value.Key.Visible != subScreenVisible.Key)
					{
						var @ref = false;
						if (root.game.OnSubScreenVisibleChanged != null)
							root.game.OnSubScreenVisibleChanged(subScreenElement.Value.Value.Key, subScreenVisible.Key, ref @ref);
						if (!@ref)
							subScreenElement.Value.Value.Key.Visible = subScreenVisible.Key;
					}
					if (subScreenElement.Value.Value.Value != null && ((OrderedDrawableGameComponent) subScreenElement.Value.Value.Value).Visible != subScreenVisible.Value)
					{
						var @ref = false;
						if (root.game.OnSubScreenVisibleChanged != null)
							root.game.OnSubScreenVisibleChanged(subScreenElement.Value.Value.Value, subScreenVisible.Value, ref @ref);
						if (!@ref)
							((OrderedDrawableGameComponent) subScreenElement.Value.Value.Value).Visible = subScreenVisible.Value;
					}
				}
			}
		}

		private sealed class SettingToggleScope
		{
			public GuiControlScope scope;
			public ButtonFunctionScope function;
			public HandlerScope handler;
			public LineScope line;
			public StyleScope style;
			public OnceScope once;
			public SpotsScope spots;
			public SoundsScope sounds;
			public RootScope root;
			public Button toggle;
			/// <summary>
			/// Index 0 and 1 are texture name suffixes for the on and off states; index 2 is the
			/// prefix they are appended to.
			/// </summary>
			public string[] states;

			/// <summary>
			/// Flips either fullscreen or the custom mouse cursor, depending on the button
			/// function. The cursor flag is written to both UserSettings and the game. Show then
			/// swaps the texture to match.
			/// </summary>
			public void ToggleSetting(Button which)
			{
// which (not used)
				if (function.buttonFunction == ButtonFunctions.ToggleFullScreen)
					root.game.ToggleFullScreen();
				else
					root.game.UseCustomMouseCursor = UserSettings.UseCustomMouseCursor = !UserSettings.UseCustomMouseCursor;
				Show();
			}

			/// <summary>
			/// Shows the setting's on or off texture: after a push, and when the screen opens.
			/// </summary>
			public void Show()
			{
				// State 0 means the setting is on and 1 means off. For example, fullscreen on
				// loads states[2] + states[0].
				var state = (function.buttonFunction == ButtonFunctions.ToggleFullScreen ? UserSettings.IsFullScreen : UserSettings.UseCustomMouseCursor) ? 0 : 1;
				// Skips reloading when the current texture name already ends with the wanted
				// suffix.
				if (!Game.EndsWith(((Sprite) toggle).Texture.Name, states[state]))
				{
					((Sprite) toggle).Texture = root.game.ContentLoad<Microsoft.Xna.Framework.Graphics.TextureSections>(states[2] + states[state]);
					// Over, push and disabled textures are found by appending "_Over", "_Push" and
					// "_Disabled" to the loaded base texture name.
					toggle.TextureOver = root.game.ContentLoad<Microsoft.Xna.Framework.Graphics.TextureSections>(((Sprite) toggle).Texture.Name + "_Over");
					toggle.TexturePush = root.game.ContentLoad<Microsoft.Xna.Framework.Graphics.TextureSections>(((Sprite) toggle).Texture.Name + "_Push");
					((Control) toggle).TextureDisabled = root.game.ContentLoad<Microsoft.Xna.Framework.Graphics.TextureSections>(((Sprite) toggle).Texture.Name + "_Disabled");
				}
			}
		}

		private sealed class WikiButtonScope
		{
			public GuiControlScope scope;
			public ButtonFunctionScope function;
			public HandlerScope handler;
			public LineScope line;
			public StyleScope style;
			public OnceScope once;
			public SpotsScope spots;
			public SoundsScope sounds;
			public RootScope root;
			public string reload;
			public string loadAdditiveTo_;

			/// <summary>
			/// Acts only while an EscapePressed handler is set. It moves to the Next or Previous
			/// page. A null link keeps the current page, so at either end nothing changes.
			/// Otherwise it invokes EscapePressed(null) before switching and reloads the reload
			/// level, matched exactly, with LoadAdditiveTo set to loadAdditiveTo_ for that call.
			/// </summary>
			public void ChangeWikiPage(Button which)
			{
// which (not used)
				if (root.game.EscapePressed != null)
				{
					var wikiPageLink = function.buttonFunction == ButtonFunctions.WikiForward ? root.game.currentWikiPage.Next : root.game.currentWikiPage.Previous;
					if (wikiPageLink == null)
						wikiPageLink = root.game.currentWikiPage;
					var wikiPage = wikiPageLink;
					if (wikiPage != root.game.currentWikiPage)
					{
						root.game.EscapePressed(null);
						root.game.currentWikiPage = wikiPage;
						var loadLevelId = -1;
						var levelId = -1;
						for (var i = 0; i < root.game.levels.Count; i++)
						{
							if (root.game.level == root.game.levels[i])
								levelId = i;
							if (reload == root.game.levels[i])
								loadLevelId = i;
							if (levelId != -1 && loadLevelId != -1)
							{
								root.game.LoadAdditiveTo = loadAdditiveTo_;
								root.game.ChangeLevel(loadLevelId - levelId);
								root.game.LoadAdditiveTo = null;
								break;
							}
						}
					}
				}
			}
		}

		private sealed class ScrollCanvasScope
		{
			public GuiControlScope scope;
			public ButtonFunctionScope function;
			public HandlerScope handler;
			public LineScope line;
			public StyleScope style;
			public OnceScope once;
			public SpotsScope spots;
			public SoundsScope sounds;
			public RootScope root;
			/// <summary>
			/// Snapshot of item positions, taken once after sorting; every scroll offsets from
			/// these rather than from the moved positions.
			/// </summary>
			public Microsoft.Xna.Framework.Vector2[] scrollableCanvasItemsInitialPositions;

			/// <summary>
			/// On the first call it sorts items by centre along the slider axis and records their
			/// positions. Then it shifts every item by the slider value times the content overflow.
			/// </summary>
			public void ScrollItems(Slider slider)
			{
				if (float.IsNaN(slider.Value))
				{
					slider.Value = 0;
					return;
				}
				// With zero or one item there is nothing to scroll.
				if (style.scrollableCanvasItems.Count > 1)
				{
					if (scrollableCanvasItemsInitialPositions == null)
					{
						style.scrollableCanvasItems.Sort((lhs, rhs) =>
						{
							if (slider.Direction == Slider.DirectionValue.Horizontal)
								return lhs.Position.X.CompareTo(rhs.Position.X);
							else
								return lhs.Position.Y.CompareTo(rhs.Position.Y);
						});
						// limit[0] tracks the item with the smallest leading edge and limit[1] the
						// largest trailing edge. Positions are centres, so edges are Position
						// minus or plus half the size.
						int[] limit = new int[2];
						for (var i = 0; i < style.scrollableCanvasItems.Count; i++)
						{
							var leadingEdgeOffset = style.scrollableCanvasItems[i].Position - .5f * new Microsoft.Xna.Framework.Vector2(style.scrollableCanvasItems[i].Width, style.scrollableCanvasItems[i].Height) - (style.scrollableCanvasItems[limit[0]].Position - .5f * new Microsoft.Xna.Framework.Vector2(style.scrollableCanvasItems[limit[0]].Width, style.scrollableCanvasItems[limit[0]].Height));
							var trailingEdgeOffset = style.scrollableCanvasItems[i].Position + .5f * new Microsoft.Xna.Framework.Vector2(style.scrollableCanvasItems[i].Width, style.scrollableCanvasItems[i].Height) - (style.scrollableCanvasItems[limit[1]].Position + .5f * new Microsoft.Xna.Framework.Vector2(style.scrollableCanvasItems[limit[1]].Width, style.scrollableCanvasItems[limit[1]].Height));
							// Zeroing the cross-axis component makes the comparison use only the
							// scroll direction.
							if (slider.Direction == Slider.DirectionValue.Horizontal)
								leadingEdgeOffset.Y = trailingEdgeOffset.Y = 0f;
							else
								leadingEdgeOffset.X = trailingEdgeOffset.X = 0f;
							if (leadingEdgeOffset.X + leadingEdgeOffset.Y < 0f)
								limit[0] = i;
							if (trailingEdgeOffset.X + trailingEdgeOffset.Y > 0f)
								limit[1] = i;
						}
						// Sorting by centre does not put a wider item's edge first, so the extreme
						// items are moved to the ends. Index 0 then holds the true leading edge
						// used below.
						if (limit[0] != 0)
						{
							var minPosItem = style.scrollableCanvasItems[limit[0]];
							style.scrollableCanvasItems.RemoveAt(limit[0]);
							style.scrollableCanvasItems.Insert(0, minPosItem);
						}
						if (limit[1] != style.scrollableCanvasItems.Count - 1)
						{
							var maxPosItem = style.scrollableCanvasItems[limit[1]];
							style.scrollableCanvasItems.RemoveAt(limit[1]);
							style.scrollableCanvasItems.Add(maxPosItem);
						}
						scrollableCanvasItemsInitialPositions = new Microsoft.Xna.Framework.Vector2[style.scrollableCanvasItems.Count];
						for (var i = 0; i < style.scrollableCanvasItems.Count; i++)
							scrollableCanvasItemsInitialPositions[i] = style.scrollableCanvasItems[i].Position;
					}
					// A limit of 0 means use all items; otherwise the smaller count. For example,
					// 10 items with a limit of 4 measure only the first 4.
					var realScrollableCanvasItemsCount = (int) (style.ScrollableCanvasItemsLimitCount != 0 ? System.Math.Min(style.ScrollableCanvasItemsLimitCount, style.scrollableCanvasItems.Count) : style.scrollableCanvasItems.Count);
					// Span from the first item's leading edge to the last counted item's trailing
					// edge, in canvas sizes, minus one. For example, content 300 wide in a 200
					// wide canvas gives 1.5 - 1 = 0.5.
					var maxDisplacement = new Microsoft.Xna.Framework.Vector2((style.scrollableCanvasItems[realScrollableCanvasItemsCount - 1].Position.X + .5f * style.scrollableCanvasItems[realScrollableCanvasItemsCount - 1].Width - (style.scrollableCanvasItems[0].Position.X - .5f * style.scrollableCanvasItems[0].Width)) / style.scrollableCanvas.Width, (style.scrollableCanvasItems[realScrollableCanvasItemsCount - 1].Position.Y + .5f * style.scrollableCanvasItems[realScrollableCanvasItemsCount - 1].Height - (style.scrollableCanvasItems[0].Position.Y - .5f * style.scrollableCanvasItems[0].Height)) / style.scrollableCanvas.Height) - Microsoft.Xna.Framework.Vector2.One;
					if (slider.Direction == Slider.DirectionValue.Horizontal)
						maxDisplacement.Y = 0;
					else
						maxDisplacement.X = 0;
					// Continuing the example, slider value 1 moves every item by 0.5 * 200 = 100
					// toward the leading side.
					for (var i = 0; i < style.scrollableCanvasItems.Count; i++)
						style.scrollableCanvasItems[i].Position = scrollableCanvasItemsInitialPositions[i] - slider.Value * maxDisplacement * new Microsoft.Xna.Framework.Vector2(style.scrollableCanvas.Width, style.scrollableCanvas.Height);
					if (slider.Value != 0)
					{
						// A negative overflow means the content fits the canvas, so the slider is
						// reset to 0 and disabled.
						if (maxDisplacement.X < 0 || maxDisplacement.Y < 0)
						{
							slider.Value = 0;
							((OrderedDrawableGameComponent) slider).Enabled = false;
						}
					}
				}
			}
		}

		private sealed class PreloadFilesScope
		{
			public System.Collections.ObjectModel.ReadOnlyCollection<string> textureNames;
		}

		private sealed class PreloadScope
		{
			public PreloadFilesScope files;
			public LineScope line;
			public StyleScope style;
			public OnceScope once;
			public SpotsScope spots;
			public SoundsScope sounds;
			public RootScope root;
			public System.Collections.ObjectModel.ReadOnlyCollection<string> soundNames;
			/// <summary>
			/// txsIndex and wavIndex are cursors kept across frames. txsIndex at -1 holds the
			/// loading loop off.
			/// </summary>
			public int txsIndex;

			public int wavIndex;

			public System.Action<Microsoft.Xna.Framework.GameTime> Preload;

			/// <summary>
			/// Runs on each draw end while attached and loads sounds first, then textures. Each
			/// call keeps loading until about 0.04 seconds have passed, so the work is spread over
			/// many frames. When both lists are done it detaches itself and changes to the next
			/// level.
			/// </summary>
			public void PreloadFiles(Microsoft.Xna.Framework.GameTime gameTime)
			{
// gameTime (not used)
				if (Input.Enabled)
				{
					// Loading starts only on a call that finds input enabled. Input is then
					// disabled and the mouse is hidden.
					if (txsIndex == -1)
						txsIndex = 0;
					Input.Enabled = false;
				}
				if (root.game.IsMouseVisible)
					root.game.IsMouseVisible = false;
				if (txsIndex != -1)
				{
					var now = System.DateTime.Now;
					// The do-while loads at least one file per call, even when a single load
					// exceeds the time budget.
					do
					{
						if (wavIndex < soundNames.Count)
						{
							// Skips names starting with "..\\" and names in
							// ExcludeSoundsFromPreload, either in full or with the last four
							// characters dropped. For example, "click.wav" is also checked as
							// "click".
							if (!soundNames[wavIndex].StartsWith("..\\") && !root.game.Settings.ExcludeSoundsFromPreload.Contains(soundNames[wavIndex]) && !root.game.Settings.ExcludeSoundsFromPreload.Contains(soundNames[wavIndex].Substring(0, soundNames[wavIndex].Length - System.Math.Min(soundNames[wavIndex].Length, ".wav".Length))))
							{
								var sound = root.game.ContentLoad<Microsoft.Xna.Framework.Audio.SoundEffect>(soundNames[wavIndex]);
								if (sound != null)
								{
									// Each loaded sound gets an instance that is played, muted and
									// stopped at once.
									var soundInstance = sound.CreateInstance();
									soundInstance.Play();
									soundInstance.Volume = 0f;
									soundInstance.Stop();
								}
							}
							wavIndex++;
						}
						else if (txsIndex < files.textureNames.Count)
						{
							if (!files.textureNames[txsIndex].StartsWith("..\\"))
								root.game.ContentLoad<Microsoft.Xna.Framework.Graphics.TextureSections>(files.textureNames[txsIndex]);
							txsIndex++;
						}
						else
						{
							root.game.DrawEnds -= Preload;
							root.game.ChangeLevel(1);
							break;
						}
					} while ((System.DateTime.Now - now).TotalSeconds < .04);
				}
			}
		}

		private sealed class ContinueScope
		{
			public PreloadFilesScope files;
			public LineScope line;
			public StyleScope style;
			public OnceScope once;
			public SpotsScope spots;
			public SoundsScope sounds;
			public RootScope root;

			public System.Action<Microsoft.Xna.Framework.GameTime> Load;

			/// <summary>
			/// Runs once on a draw end. It zeroes FadeDuration around ChangeLevel(1) and then
			/// restores it, so only this change skips the fade.
			/// </summary>
			public void ContinueWithoutFade(Microsoft.Xna.Framework.GameTime gameTime)
			{
// gameTime (not used)
				root.game.DrawEnds -= Load;
				var fadeDuration = root.game.Settings.FadeDuration;
				root.game.Settings.FadeDuration = 0f;
				root.game.ChangeLevel(1);
				root.game.Settings.FadeDuration = fadeDuration;
			}
		}

		private sealed class ParallaxScope
		{
			public LineScope line;
			public StyleScope style;
			public OnceScope once;
			public SpotsScope spots;
			public SoundsScope sounds;
			public RootScope root;

			public Microsoft.Xna.Framework.Vector2 size;
			/// <summary>
			/// Per-axis values, index 0 for X and 1 for Y; a zero border or speed makes that axis
			/// follow the mouse directly.
			/// </summary>
			public float[] borderA;

			public float[] speedA;

			public System.Collections.ObjectModel.ReadOnlyCollection<int> layers;

			/// <summary>
			/// Kept between calls, so edge scrolling accumulates from frame to frame.
			/// </summary>
			public Microsoft.Xna.Framework.Vector2 amount;

			public System.Collections.Generic.LinkedList<double> smoothedElapsedSeconds;

			public System.Action<Microsoft.Xna.Framework.GameTime> handleParallax;
			public System.Action detach;

			/// <summary>
			/// Keeps frame timestamps from roughly the last 0.25 seconds, with at least three after
			/// each add. Their span divided by their count gives a smoothed frame time.
			/// </summary>
			public void UpdateParallax(Microsoft.Xna.Framework.GameTime gameTime)
			{
				var seconds = gameTime.TotalGameTime.TotalSeconds;
				while (smoothedElapsedSeconds.Count > 2 && smoothedElapsedSeconds.First.Value < seconds - .25)
					smoothedElapsedSeconds.RemoveFirst();
				smoothedElapsedSeconds.AddLast(seconds);
				var mouseState = root.game.lastMouseState;
				// While input is disabled, as during preloading, it is re-enabled just long enough
				// to read the mouse.
				if (!Input.Enabled)
				{
					Input.Enabled = true;
					mouseState = Input.Mouse.GetState();
					Input.Enabled = false;
				}
				var viewport = ((Microsoft.Xna.Framework.Game) root.game).GraphicsDevice.Viewport;
				var mousePosition = new Microsoft.Xna.Framework.Vector2(mouseState.X, mouseState.Y) - .5f * new Microsoft.Xna.Framework.Vector2(viewport.Width, viewport.Height);
				// Base size scaled to fit the viewport, then halved. For example, base 1920x1080
				// in a 1280x720 viewport gives 640x360, so a mouse 320 pixels right of centre
				// gives an amount of 0.5.
				var halfAutoSize = .5f * (root.game.Settings.BaseSize / System.Math.Max(root.game.Settings.BaseSize.X / viewport.Width, root.game.Settings.BaseSize.Y / viewport.Height));
				var amountA = new float[] {amount.X, amount.Y};
				var viewportSizeA = new float[] {viewport.Width, viewport.Height};
				var mousePositionA = new float[] {mousePosition.X, mousePosition.Y};
				var baseSizeA = new float[] {root.game.Settings.BaseSize.X, root.game.Settings.BaseSize.Y};
				var halfAutoSizeA = new float[] {halfAutoSize.X, halfAutoSize.Y};
				var parallaxPresetA = new float[] {root.game.parallaxPreset.X, root.game.parallaxPreset.Y};
				for (var i = 0; i <= 1; i++)
				{
					if (borderA[i] > 0 && speedA[i] > 0)
					{
						// A parallaxPreset value that is not NaN overrides the mouse for that
						// axis.
						if (!float.IsNaN(parallaxPresetA[i]))
							amountA[i] = parallaxPresetA[i];
						else if (.5f * viewportSizeA[i] >= System.Math.Abs(mousePositionA[i]) && .5f * viewportSizeA[i] - System.Math.Abs(mousePositionA[i]) < viewportSizeA[i] * borderA[i] / baseSizeA[i])
							amountA[i] += (float) ((smoothedElapsedSeconds.Last.Value - smoothedElapsedSeconds.First.Value) / smoothedElapsedSeconds.Count * System.Math.Sign(mousePositionA[i]) * speedA[i] * (viewportSizeA[i] * borderA[i] / baseSizeA[i] - (.5f * viewportSizeA[i] - System.Math.Abs(mousePositionA[i]))) / (viewportSizeA[i] * borderA[i] / baseSizeA[i]));
					}
					else
					{
						amountA[i] = mousePositionA[i] / halfAutoSizeA[i];
					}
				}
				amount = new Microsoft.Xna.Framework.Vector2(amountA[0], amountA[1]);
				amount = Microsoft.Xna.Framework.Vector2.Max(-Microsoft.Xna.Framework.Vector2.One, Microsoft.Xna.Framework.Vector2.Min(Microsoft.Xna.Framework.Vector2.One, amount));
				// After clamping to [-1, 1], the layers shift by up to half the extra size. For
				// example, size 2400 over base 1920 gives at most 0.125 of the base size.
				var displacement = amount * .5f * (size - root.game.Settings.BaseSize) / root.game.Settings.BaseSize;
				foreach (var layer in layers)
					Sprite.Layers[layer].Viewport.Offset = displacement;
			}

			/// <summary>
			/// Removes both the DrawEnds and OnNewLevel delegates, so parallax stops and this runs
			/// once.
			/// </summary>
			public void DetachParallax()
			{
				root.game.DrawEnds -= handleParallax;
				root.game.OnNewLevel -= detach;
			}
		}

		private sealed class SubScreenElementScope
		{
			public StyleScope style;
			public OnceScope once;
			public SpotsScope spots;
			public SoundsScope sounds;
			public RootScope root;
			public int subScreenElement;

			/// <summary>
			/// Used on visibility changes, as the VisibleChanged unhook in SubScreenControlScope
			/// shows. A control that becomes visible while the current tab is not in its set is
			/// hidden again. Hiding it raises no further work, because the element is then
			/// invisible.
			/// </summary>
			public void HideControlOffSubScreen(object sender, System.EventArgs e)
			{
// e (not used)
				var subScreenElementValue = style.subScreen[subScreenElement].Value;
				if (subScreenElementValue.Value.Key.Visible)
				{
					if (!style.subScreen[subScreenElement].Key.Contains(style.currentSubScreen))
						style.subScreen[subScreenElement].Value.Value.Key.Visible = false;
				}
			}

			/// <summary>
			/// Same rule as HideControlOffSubScreen, for the element's drawable component.
			/// </summary>
			public void HideDrawableOffSubScreen(object sender, System.EventArgs e)
			{
// e (not used)
				var subScreenElementValue = style.subScreen[subScreenElement].Value;
				if (((OrderedDrawableGameComponent) subScreenElementValue.Value.Value).Visible)
				{
					if (!style.subScreen[subScreenElement].Key.Contains(style.currentSubScreen))
						((OrderedDrawableGameComponent) style.subScreen[subScreenElement].Value.Value.Value).Visible = false;
				}
			}
		}

		private sealed class SubScreenControlScope
		{
			public SubScreenElementScope element;

			public StyleScope style;
			public OnceScope once;
			public SpotsScope spots;
			public SoundsScope sounds;
			public RootScope root;

			public System.EventHandler<System.EventArgs> hideForNonCurrentSubScreen;

			/// <summary>
			/// Detaches the hide handler from the control of the element indexed by the shared
			/// SubScreenElementScope.
			/// </summary>
			public void UnhookControlHide(object sender, System.EventArgs e)
			{
// sender (not used)
// e (not used)
				style.subScreen[element.subScreenElement].Value.Value.Key.VisibleChanged -= hideForNonCurrentSubScreen;
			}
		}

		private sealed class SubScreenDrawableScope
		{
			public SubScreenElementScope element;

			public StyleScope style;
			public OnceScope once;
			public SpotsScope spots;
			public SoundsScope sounds;
			public RootScope root;

			public System.EventHandler<System.EventArgs> hideForNonCurrentSubScreen;

			/// <summary>
			/// Detaches the hide handler from the drawable of the same element.
			/// </summary>
			public void UnhookDrawableHide(object sender, System.EventArgs e)
			{
// sender (not used)
// e (not used)
				((OrderedDrawableGameComponent) style.subScreen[element.subScreenElement].Value.Value.Value).VisibleChanged -= hideForNonCurrentSubScreen;
			}
		}

		private sealed class AutoloadOnceScope
		{
			public StyleScope style;
			public OnceScope once;
			public SpotsScope spots;
			public SoundsScope sounds;
			public RootScope root;

			public System.Action<Microsoft.Xna.Framework.GameTime> LoadAutoloadOnce;

			/// <summary>
			/// autoloadOnce is split on whitespace. The second token names the level, and the first
			/// is "AutoloadOnce" followed by a frame number, which falls back to 0 when it does not
			/// parse. For example, "AutoloadOnce3 menu" gives level "menu.lvl" and frame 3.
			/// </summary>
			public void LoadAutoloadLevel(Microsoft.Xna.Framework.GameTime gameTime)
			{
// gameTime (not used)
				root.game.DrawEnds -= LoadAutoloadOnce;
				var level = root.game.autoloadOnce.Split()[1];
				if (!Game.EndsWith(level, ".lvl"))
					level += ".lvl";
				var frameId = 0;
				if (!int.TryParse(root.game.autoloadOnce.Split()[0].Substring("AutoloadOnce".Length), out frameId))
					frameId = 0;
				// once.CheckAutoloadOnce gets the level and frame before the jump; the jump then
				// follows the same index search as GotoLevel.
				once.CheckAutoloadOnce(level, frameId);
				var loadLevelId = -1;
				var levelId = -1;
				for (var i = 0; i < root.game.levels.Count; i++)
				{
					if (root.game.level == root.game.levels[i])
						levelId = i;
					if (level == root.game.levels[i] || "..\\" + level == root.game.levels[i])
						loadLevelId = i;
					if (levelId != -1 && loadLevelId != -1)
					{
						root.game.ChangeLevel(loadLevelId - levelId);
						root.game.postAutoloadOnce = root.level;
						break;
					}
				}
			}
		}

		private sealed partial class MessageGUIScope
		{
			public StyleScope style;
			public OnceScope once;
			public SpotsScope spots;
			public SoundsScope sounds;
			public RootScope root;

			public System.Converter<string, bool> LoadMessageGUI;

			public bool persistentMessagesElements;

			public System.Action NextMessage;
		}
	}
}
