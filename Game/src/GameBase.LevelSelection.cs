/*
 * Handles a level-selection press inside a nested handler scope. If the target name matches a
 * level, it jumps straight there through ChangeLevel with a relative index. Otherwise it collects
 * the levels stored directly in the folder that the name points at, sorts them naturally and
 * additively loads a menu level. It then builds one button per level, with locked or visited
 * state, state-specific textures and optional image emitters. Helper scopes get the same shared
 * references (menu, folder, style, spots, root), so later pushes, Escape and the per-update
 * auto-load countdown all act on this state. The file also deletes the current profile's slot
 * folder and renumbers the later ones, and steps the selection to a neighbouring spot.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

using System.Xml.Serialization;

namespace Game
{
	public abstract partial class GameBase: Game
	{
		partial class HandlerScope
		{
			/// <summary>
			/// which may be null, in which case the locked check, the button lookups and the
			/// selection swap are skipped. The field load names the target and may carry the form
			/// "AutoloadOnce&lt;n&gt; &lt;first&gt; &lt;second&gt;". For example, "AutoloadOnce2
			/// intro.lvl menu.lvl" loads intro.lvl while CheckAutoloadOnce("intro.lvl", 2) holds,
			/// and loads menu.lvl after that.
			/// </summary>
			public void LoadLevelOrFolder(Button which)
			{
				if (!root.game.editorLaunched)
				{
					// With loadSelected set, nothing happens for a null which or for the button
					// already in selectedButtons[0].
					if (style.loadSelected == null || (which != null && root.game.selectedButtons[0] != which))
					{
						GroupsDescription.LevelState[] states;
						// A button whose first state is Locked is ignored.
						if (which == null || !(root.game.buttonStates.TryGetValue(which, out states) && states != null && states.Length > 0 && states[0] == GroupsDescription.LevelState.Locked))
						{
							var folder = new FolderScope();
							var postAutoload = "";
							if (load.StartsWith("AutoloadOnce"))
							{
								var onceId = 0;
								// The digits after "AutoloadOnce" in the first token become the
								// id, and a parse failure gives 0.
								if (!int.TryParse(load.Split()[0].Substring("AutoloadOnce".Length), out onceId))
								{
									onceId = 0;
								}
								if (once.CheckAutoloadOnce(load.Split()[1], onceId))
								{
									var target = load.Split()[2];
									for (var levelIndex = 0; levelIndex < root.game.levels.Count; levelIndex++)
									{
										// Level names may be stored with a leading "..\\", so both
										// forms are compared here and in the later lookups.
										if (target == root.game.levels[levelIndex] || "..\\" + target == root.game.levels[levelIndex])
										{
											postAutoload = target;
											break;
										}
									}
									// This runs only when the second target is not a known level.
									// It then records the current level plus the pressed button's
									// group and spot indices, such as "menu.lvl 1 3".
									for (var groupIndex = 0; groupIndex < spots.groups.Count && string.IsNullOrEmpty(postAutoload); groupIndex++)
									{
										for (var spotIndex = 0; spotIndex < spots.groups[groupIndex].Spots.Count; spotIndex++)
										{
											if (spots.groups[groupIndex].Spots[spotIndex].Button == which)
											{
												postAutoload = root.game.level + " " + groupIndex + " " + spotIndex;
												break;
											}
										}
									}
									load = load.Split()[1];
								}
								else
								{
									load = load.Split()[2];
								}
							}
							spots.loadSuccessful = false;
							// The last four characters (the extension) are cut and a backslash is
							// appended, so "World1.lvl" gives the folder prefix "World1\\".
							var folderPrefix = load.Substring(0, load.Length - 4) + '\\';
							if (EndsWith(folderPrefix, "\\\\"))
							{
								folderPrefix = folderPrefix.Substring(0, folderPrefix.Length - 1);
							}
							folder.levelsInFolder = new List<string>();
							var currentIndex = -1;
							var targetIndex = -1;
							// A single pass finds the current and target indices. As soon as both
							// are known, the direct load happens and the loop stops.
							for (var levelIndex = 0; levelIndex < root.game.levels.Count; levelIndex++)
							{
								if (root.game.level == root.game.levels[levelIndex])
								{
									currentIndex = levelIndex;
								}
								if (load == root.game.levels[levelIndex] || "..\\" + load == root.game.levels[levelIndex])
								{
									targetIndex = levelIndex;
								}
								if (currentIndex != -1 && targetIndex != -1)
								{
									spots.loadSuccessful = true;
									if (noFade_)
									{
										root.game.noFade = true;
									}
									if (additive)
									{
										root.game.LoadAdditiveTo = root.game.level;
									}
									// Both names lose "..\\", ".lvl" and any trailing digits
									// before they are compared. "..\\Cave3.lvl" and "Cave12.lvl"
									// both become "Cave", so the change runs without a fade.
									if (style.passNoFade)
									{
										var names = new string[] { root.game.level, load };
										for (var nameIndex = 0; nameIndex < names.Length; nameIndex++)
										{
											if (names[nameIndex].StartsWith("..\\"))
											{
												names[nameIndex] = names[nameIndex].Substring("..\\".Length);
											}
											if (EndsWith(names[nameIndex], ".lvl"))
											{
												names[nameIndex] = names[nameIndex].Substring(0, names[nameIndex].Length - ".lvl".Length);
											}
											for (var charIndex = names[nameIndex].Length - 1; charIndex >= 0; charIndex--)
											{
												if (names[nameIndex][charIndex] < '0' || names[nameIndex][charIndex] > '9')
												{
													break;
												}
												names[nameIndex] = names[nameIndex].Substring(0, names[nameIndex].Length - 1);
											}
										}
										if (names[0] == names[1])
										{
											root.game.noFade = true;
										}
									}
									if (loadHighestFrom)
									{
										GroupsDescription.SelectedGroupAndSpot = new GroupsDescription.GroupAndSpot(-1, -1);
										GroupsDescription.SelectedLevel = -1;
									}
									// ChangeLevel takes an offset from the current level, not an
									// index. The flags it reads are reset right after it returns,
									// and postAutoload is handed on.
									root.game.ChangeLevel(targetIndex - currentIndex);
									root.game.noFade = false;
									root.game.postAutoloadOnce = postAutoload;
									root.game.LoadAdditiveTo = null;
									break;
								}
								// A level belongs to the folder only if it sits directly inside
								// it. "World1\\A.lvl" matches the prefix "World1\\", but
								// "World1\\Sub\\A.lvl" does not, because its file name "A.lvl"
								// rebuilds to "World1\\A.lvl".
								foreach (var prefix in new string[] { "", "..\\" })
								{
									if (prefix + folderPrefix + PathGetFileName(root.game.levels[levelIndex]) == root.game.levels[levelIndex])
									{
										folder.levelsInFolder.Add(root.game.levels[levelIndex]);
									}
								}
							}
							if (folder.levelsInFolder.Count > 0)
							{
								var menu = new MenuScope();
								// The natural order compares digit runs as numbers and other
								// characters by code. After a digit run, the index steps back one
								// so that the loop increment lands after the run. "L2.lvl" against
								// "L10.lvl" compares 2 with 10 and returns -8, so L2 comes first.
								// Ties put the shorter name first.
								folder.levelsInFolder.Sort((string lhs, string rhs) =>
								{
									var min = System.Math.Min(lhs.Length, rhs.Length);
									var s = new string[] { lhs, rhs };
									var i = new int[] { 0, 0 };
									for (; i[0] < min && i[1] < min; i[0]++, i[1]++)
									{
										var others = new int[] { s[0][i[0]], s[1][i[1]] };
										for (var j = 0; j < 2; j++)
										{
											var oth = "";
											while (i[j] < min && s[j][i[j]] >= '0' && s[j][i[j]] <= '9')
											{
												oth += s[j][i[j]];
												others[j] = int.Parse(oth);
												i[j]++;
											}
											if (!string.IsNullOrEmpty(oth))
											{
												i[j]--;
											}
										}
										if (others[0] != others[1])
										{
											return others[0] - others[1];
										}
									}
									return lhs.Length - rhs.Length;
								});
								spots.loadSuccessful = true;
								menu.selectedGroupAndSpot = null;
								// Finds the group and spot of the pressed button. The result stays
								// null if which is null or the button belongs to no spot.
								for (var groupIndex = 0; which != null && groupIndex < spots.groups.Count; groupIndex++)
								{
									for (var spotIndex = 0; spotIndex < spots.groups[groupIndex].Spots.Count; spotIndex++)
									{
										if (spots.groups[groupIndex].Spots[spotIndex].Button == which)
										{
											menu.selectedGroupAndSpot = new GroupsDescription.GroupAndSpot(groupIndex, spotIndex);
											break;
										}
									}
									if (menu.selectedGroupAndSpot != null)
									{
										break;
									}
								}
								menu.groupedLevelMenu =
									string.IsNullOrEmpty(root.game.defaultGroupedLevelMenu) ?
									root.level : root.game.defaultGroupedLevelMenu;
								// LastLoadedSpot keeps the target name without "..\\" and ".lvl".
								GroupsDescription.LastLoadedSpot = load;
								if (GroupsDescription.LastLoadedSpot.StartsWith("..\\"))
								{
									GroupsDescription.LastLoadedSpot =
										GroupsDescription.LastLoadedSpot.Substring("..\\".Length);
								}
								if (EndsWith(GroupsDescription.LastLoadedSpot, ".lvl"))
								{
									GroupsDescription.LastLoadedSpot =
										GroupsDescription.LastLoadedSpot.Substring(0, GroupsDescription.LastLoadedSpot.Length - ".lvl".Length);
								}
								// The menu level's name is built from the target's directory, the
								// current level's file stem and the folder's level count. For a
								// target "Maps\\World1.lvl", a current level "Menu.lvl" and 3
								// levels, the name is "Maps\\Menu3.lvl".
								var firstLevel = PathGetDirectoryName(load) + '\\' + PathGetFileNameWithoutExtension(root.game.level) + folder.levelsInFolder.Count + ".lvl";
								var currentLevelIndex = -1;
								var firstLevelIndex = -1;
								for (var levelIndex = 0; levelIndex < root.game.levels.Count; levelIndex++)
								{
									if (root.game.level == root.game.levels[levelIndex])
									{
										currentLevelIndex = levelIndex;
									}
									if (firstLevel == root.game.levels[levelIndex] || "..\\" + firstLevel == root.game.levels[levelIndex])
									{
										firstLevelIndex = levelIndex;
									}
									if (currentLevelIndex != -1 && firstLevelIndex != -1)
									{
										var escape = new EscapeScope();
										List<Sprite> enabledControls = null;
										// With loadSelected set, the controls that are enabled now
										// are remembered, and any of them left disabled after the
										// level change are enabled again.
										if (style.loadSelected != null)
										{
											enabledControls = new List<Sprite>();
											foreach (var sprite in root.game.controls)
											{
												if (sprite.Enabled)
												{
													enabledControls.Add(sprite);
												}
											}
											// An earlier folder visit is closed first by calling
											// the current Escape handler with the button saved
											// then.
											if (style.wentToLevelsInFolder != null && root.game.EscapePressed != null)
											{
												root.game.EscapePressed(style.wentToLevelsInFolder as Button);
												style.wentToLevelsInFolder = null;
											}
										}
										// LoadAdditiveTo makes ChangeLevel load the menu on top of
										// the current level. Afterwards level is set back, so it
										// still names the level that was current before the call.
										var previousLevel = root.game.level;
										root.game.LoadAdditiveTo = root.game.level;
										escape.parentEscapePressed = root.game.EscapePressed;
										root.game.ChangeLevel(firstLevelIndex - currentLevelIndex);
										root.game.LoadAdditiveTo = null;
										root.game.level = previousLevel;
										// Without loadSelected there is no Escape chaining and no
										// selection marking.
										if (enabledControls == null)
										{
											break;
										}
										// The new Escape handler holds both the handler from
										// before the menu load (parent) and the one installed by
										// the load (child), and then takes over EscapePressed.
										var escapeHandler = new EscapeHandlerScope();
										escapeHandler.escape = escape;
										escapeHandler.menu = menu;
										escapeHandler.folder = folder;
										escapeHandler.handler = this;
										escapeHandler.line = line;
										escapeHandler.style = style;
										escapeHandler.once = once;
										escapeHandler.spots = spots;
										escapeHandler.sounds = sounds;
										escapeHandler.root = root;
										style.wentToLevelsInFolder = control;
										escapeHandler.childEscapePressed = root.game.EscapePressed;
										root.game.EscapePressed = new Action<Button>(escapeHandler.HandleEscapePressed);
										foreach (var sprite in enabledControls)
										{
											if (root.game.controls.Contains(sprite) && !sprite.Enabled)
											{
												sprite.Enabled = true;
											}
										}
										if (which == null)
										{
											break;
										}
										GroupsDescription.LevelState[] whichStates;
										// Selection is encoded by shifting a state by 19. States
										// of -3 or more are unselected, and lower ones are
										// selected. A state of 5 becomes -14, and the previously
										// selected button gets +19 back, so its value is restored.
										if (root.game.buttonStates.TryGetValue(which, out whichStates) && whichStates != null && whichStates.Length > 0 && (int)whichStates[0] >= -3)
										{
											GroupsDescription.LevelState[] selectedStates;
											if (root.game.selectedButtons[0] != null && root.game.buttonStates.TryGetValue(root.game.selectedButtons[0], out selectedStates) && selectedStates != null && selectedStates.Length > 0 && (int)selectedStates[0] < -3)
											{
												selectedStates[0] += 19;
											}
											whichStates[0] -= 19;
											root.game.selectedButtons[0] = which;
										}
										break;
									}
								}
								menu.autoLoadSpotLevelFnc = new KeyValuePair<Action<Button>, Button>(null, null);
								for (var levelIndex = 0; levelIndex < folder.levelsInFolder.Count; levelIndex++)
								{
									Action<Button> loadSelectedLevel = null;
									var spotLevel = new SpotLevelScope();
									spotLevel.menu = menu;
									spotLevel.folder = folder;
									spotLevel.handler = this;
									spotLevel.line = line;
									spotLevel.style = style;
									spotLevel.once = once;
									spotLevel.spots = spots;
									spotLevel.sounds = sounds;
									spotLevel.root = root;
									Button button = null;
									// The caption is the translated file stem with underscores
									// turned into spaces, so "Level_One" reads "Level One".
									var caption = Localization.Translate(PathGetFileNameWithoutExtension(folder.levelsInFolder[levelIndex])).Replace('_', ' ');
									if (root.game.generics.Count > 0)
									{
										// This takes the first pre-made generic button and removes
										// it from generics, which is safe because the loop breaks
										// at once. Any text the button already has is kept.
										foreach (var generic in root.game.generics)
										{
											button = generic.Key;
											if (string.IsNullOrEmpty(button.Text))
											{
												button.Text = caption;
											}
											root.game.generics.Remove(generic);
											break;
										}
									}
									else
									{
										// With no generic button left, a text-only button is built
										// from empty textures and the sounds at style.sound
										// indices 1, 2 and 0.
										button = new Button(
											Sprite.EmptyTexture,
											Sprite.EmptyTexture,
											Sprite.EmptyTexture,
											Sprite.EmptyTexture,
											root.game.ContentLoad<SoundEffect>(style.sound[1] ?? ""),
											null,
											root.game.ContentLoad<SoundEffect>(style.sound[2] ?? ""),
											root.game.ContentLoad<SoundEffect>(style.sound[0] ?? ""),
											null);
										button.Font = style.font[0];
										button.TextColor = style.textColor[0].Value;
										button.TextScale = style.textScale[0].Value;
										button.Layer = GUI;
										button.Text = caption;
										// fit is the measured text size, scaled, relative to the
										// button size. For text of 200x40 at scale 1 on a 100x20
										// button, fit is (2,2), so the button scale doubles and
										// the text scale halves.
										var fit = button.TextScale * ((button.Font ?? Sprite.DefaultFont).MeasureString(button.Text) / new Vector2(button.Width, button.Height));
										button.Scale = fit * button.Scale;
										button.TextScale = Vector2.One / fit * button.TextScale;
										// The buttons are stacked vertically and centred on 0.
										// Three buttons of height 40 sit at -40, 0 and 40.
										button.Position = new Vector2(0, levelIndex * button.Height - 0.5f * (folder.levelsInFolder.Count - 1) * button.Height);
										style.ApplyStyle(button);
										// A lone level gets no visible button. The count==1 case
										// further down still picks it for auto-load.
										if (folder.levelsInFolder.Count == 1)
										{
											button.Visible = false;
										}
									}
									spotLevel.loadLevel = folder.levelsInFolder[levelIndex];
									var locked = false;
									if (menu.selectedGroupAndSpot != null)
									{
										int firstOpen;
										// firstOpen is the first index whose state is Unvisited or
										// Visited. Reaching End means none is open, and
										// int.MaxValue then keeps every level unlocked. Only End
										// stops this loop.
										for (firstOpen = 0; true; firstOpen++)
										{
											var state = (GroupsDescription.LevelState)(int)GroupsDescription.ChangeState(
													spots.groups[menu.selectedGroupAndSpot.Group].Spots[menu.selectedGroupAndSpot.Spot].LevelsStates,
													firstOpen,
													GroupsDescription.LevelState.Locked);
											if (state == GroupsDescription.LevelState.End)
											{
												firstOpen = int.MaxValue;
												break;
											}
											if (state == GroupsDescription.LevelState.Unvisited || state == GroupsDescription.LevelState.Visited)
											{
												break;
											}
										}
										var levelState = (GroupsDescription.LevelState)(int)GroupsDescription.ChangeState(
												spots.groups[menu.selectedGroupAndSpot.Group].Spots[menu.selectedGroupAndSpot.Spot].LevelsStates,
												levelIndex,
												GroupsDescription.LevelState.Locked);
										locked = false;
										// Levels after firstOpen are locked, except the last
										// bonusLevels entries. With 5 levels, bonusLevels 1 and
										// firstOpen 2, only index 3 is locked.
										if (levelIndex > firstOpen && levelIndex < folder.levelsInFolder.Count - bonusLevels)
										{
											locked = true;
										}
										GroupsDescription.LevelState[] buttonState;
										if (root.game.buttonStates.TryGetValue(button, out buttonState) && buttonState != null && buttonState.Length > 0)
										{
											buttonState[0] = locked ? GroupsDescription.LevelState.Locked : levelState;
											// With no bonus levels, an Unvisited level is shown as
											// Visited.
											if (buttonState[0] == GroupsDescription.LevelState.Unvisited && bonusLevels == 0)
											{
												buttonState[0] = GroupsDescription.LevelState.Visited;
											}
										}
										// Only textured buttons switch their artwork by state.
										if (button.Texture != Sprite.EmptyTexture)
										{
											// The suffix is "_Locked", or "_Won" plus (value - 2)
											// for state values 4 to 14, or otherwise the state's
											// name. A value of 4 gives "_Won2".
											var suffix = "_" + (locked ? "Locked" : (int)levelState > 3 && (int)levelState < 15 ? GroupsDescription.LevelState.Won.ToString() + ((int)levelState - 3 + 1) : levelState.ToString());
											if (!locked && levelState == GroupsDescription.LevelState.Unvisited && bonusLevels == 0)
											{
												suffix = "_" + GroupsDescription.LevelState.Visited;
											}
											var textureName = button.Texture.Name;
											if (!EndsWith(textureName, suffix))
											{
												int stateIndex;
												// An old state suffix is removed by trying "Locked"
												// and then each named state from 0 upward. The
												// search ends when ToString returns a bare number,
												// which means no more named values.
												for (stateIndex = -1; true; stateIndex++)
												{
													var stateName = stateIndex == -1 ? "Locked" : ((GroupsDescription.LevelState)stateIndex).ToString();
													if (stateIndex != -1 && stateName == stateIndex.ToString()) { break; }
													if (EndsWith(textureName, "_" + stateName))
													{
														textureName = textureName.Substring(0, textureName.Length - ("_" + stateName).Length);
														break;
													}
												}
												textureName += suffix;
												button.Texture = root.game.ContentLoad<TextureSections>(textureName);
												button.TextureOver = root.game.ContentLoad<TextureSections>(textureName + "_Over");
												button.TexturePush = root.game.ContentLoad<TextureSections>(textureName + "_Push");
												// Sounds that fail to load, returning null, keep the
												// button's previous sound.
												button.SoundEffectOver = root.game.ContentLoad<SoundEffect>(textureName + "_Overed") ?? button.SoundEffectOver;
												button.SoundEffectUnover = root.game.ContentLoad<SoundEffect>(textureName + "_Unover") ?? button.SoundEffectUnover;
												button.SoundEffectPush = root.game.ContentLoad<SoundEffect>(textureName + "_Pushed") ?? button.SoundEffectPush;
												button.SoundEffectUnpush = root.game.ContentLoad<SoundEffect>(textureName + "_Unpush") ?? button.SoundEffectUnpush;
												button.SoundEffectAction = root.game.ContentLoad<SoundEffect>(textureName + "_Action") ?? button.SoundEffectAction;
											}
										}
										string imagesFolder;
										if (root.game.Settings.Assignments.TryGetValue("LevelNameImagesFolder", out imagesFolder))
										{
											if (!EndsWith(imagesFolder, "\\"))
											{
												imagesFolder += "\\";
											}
											// Variant -1 tries a name with no variant part, such
											// as "Img\\W_A_2_". After that it tries
											// "Img\\W_A_2_0_", "..._1_" and so on. An empty
											// emitter or an exception sets variant to -3, and the
											// increment turns that into -2, which ends the loop.
											for (var variant = -1; variant != -2; variant++)
											{
												try
												{
													var addition = new ButtonAdditionScope();
													addition.spotLevel = spotLevel;
													addition.menu = menu;
													addition.folder = folder;
													addition.handler = this;
													addition.line = line;
													addition.style = style;
													addition.once = once;
													addition.spots = spots;
													addition.sounds = sounds;
													addition.root = root;
													addition.buttonAddition = new Particle.Emitter(
														imagesFolder +
														spots.groups[menu.selectedGroupAndSpot.Group].Spots[menu.selectedGroupAndSpot.Spot].Name.Replace('\\', '_').Replace(Path.DirectorySeparatorChar, '_') +
														'_' + levelIndex + '_' + (variant == -1 ? "" : variant + "_"));
													EventHandler<EventArgs> disposed = null;
													// A non-empty image replaces the button's caption,
													// takes its layer and position, and is disposed
													// together with the button.
													if (addition.buttonAddition.Width != 0 && addition.buttonAddition.Height != 0)
													{
														button.Text = "";
														addition.buttonAddition.Layer = button.Layer;
														addition.buttonAddition.Position = button.Position;
														button.Disposed += disposed ?? (disposed = addition.DisposeButtonAddition);
													}
													else
													{
														variant = -3;
														addition.buttonAddition.Dispose();
													}
												}
												catch { variant = -3; }
											}
										}
									}
									spotLevel.spot = load;
									if (EndsWith(spotLevel.spot, ".lvl"))
									{
										spotLevel.spot = spotLevel.spot.Substring(0, spotLevel.spot.Length - ".lvl".Length);
									}
									spotLevel.spotLevelIndex = levelIndex;
									spotLevel.LoadSpotLevel = new Action<Button>(spotLevel.StartSpotLevel);
									Action<Button> pushAction = null;
									// With loadSelected set, a push only selects the level through
									// SelectSpotLevel. Otherwise a push loads the level.
									if (style.loadSelected != null)
									{
										button.Push += pushAction = loadSelectedLevel ?? (loadSelectedLevel = spotLevel.SelectSpotLevel);
									}
									else
									{
										button.Push += spotLevel.LoadSpotLevel;
									}
									root.game.controls.Add(button);
									// The marker "@" means auto-load the folder's first level, but
									// only when the folder has more than one level.
									if (root.game.autoLoadSpotLevel == "@")
									{
										root.game.autoLoadSpotLevel = "";
										if (folder.levelsInFolder.Count > 1)
										{
											root.game.autoLoadSpotLevel = folder.levelsInFolder[0];
										}
									}
									// Later candidates overwrite earlier ones. A SelectedLevel of
									// -2 keeps the last unlocked select action. A SelectedLevel of
									// -1 keeps the last unlocked load, which is the highest open
									// level. Other values keep the load of the level matching
									// autoLoadSpotLevel, or of a single level.
									if (GroupsDescription.SelectedLevel < 0 || folder.levelsInFolder.Count == 1 ||
										root.game.autoLoadSpotLevel == spotLevel.loadLevel || "..\\" + root.game.autoLoadSpotLevel == spotLevel.loadLevel)
									{
										if (GroupsDescription.SelectedLevel == -2)
										{
											if (!locked)
											{
												menu.autoLoadSpotLevelFnc = new KeyValuePair<Action<Button>, Button>(pushAction, button);
											}
										}
										else if (GroupsDescription.SelectedLevel != -1 || !locked)
										{
											menu.autoLoadSpotLevelFnc = new KeyValuePair<Action<Button>, Button>(spotLevel.LoadSpotLevel, button);
										}
									}
									else if (style.loadSelected != null && levelIndex == GroupsDescription.SelectedLevel)
									{
										pushAction(button);
										GroupsDescription.SelectedLevel = 0;
									}
								}
								menu.highestLevel = GroupsDescription.SelectedLevel == -1;
								if (menu.autoLoadSpotLevelFnc.Key != null)
								{
									// -2 runs the chosen action now. Any other value registers
									// CountDownToAutoLoad on UpdateEnds with a count of 3.
									if (GroupsDescription.SelectedLevel == -2)
									{
										menu.autoLoadSpotLevelFnc.Key(menu.autoLoadSpotLevelFnc.Value);
										GroupsDescription.SelectedLevel = 0;
									}
									else
									{
										var autoLoad = new AutoLoadScope();
										autoLoad.menu = menu;
										autoLoad.folder = folder;
										autoLoad.handler = this;
										autoLoad.line = line;
										autoLoad.style = style;
										autoLoad.once = once;
										autoLoad.spots = spots;
										autoLoad.sounds = sounds;
										autoLoad.root = root;
										autoLoad.AutoLoadSpotLevel = null;
										autoLoad.autoLoadSpotLevelCount = 3;
										autoLoad.AutoLoadSpotLevel = new Action<GameTime>(autoLoad.CountDownToAutoLoad);
										root.game.UpdateEnds += autoLoad.AutoLoadSpotLevel;
									}
								}
								// This stores the same spot-stepping logic as
								// SelectNextPreviousSpot as a delegate on style.
								style.selectNextPreviousSpot = next =>
								{
									foreach (var group in spots.groups)
									{
										int i;
										for (i = 0; i < group.Spots.Count; i++)
										{
											if (group.Spots[i].ButtonAction == LoadLevel)
											{
												break;
											}
										}
										if (i < group.Spots.Count)
										{
											i += next ? 1 : -1;
											i = System.Math.Max(0, System.Math.Min(group.Spots.Count - 1, i));
											if (!group.Spots[i].Available)
											{
												i -= next ? 1 : -1;
											}
											if (group.Spots[i].Button != null)
											{
												group.Spots[i].Button.DoPush();
											}
											break;
										}
									}
								};
								// LevelNumber sprites are numbered consecutively from spot *
								// levelCount + 1. Spot 2 with 4 levels gives 9, 10, 11 and 12.
								if (menu.selectedGroupAndSpot != null &&
									spots.groups.Count > menu.selectedGroupAndSpot.Group &&
									spots.groups[menu.selectedGroupAndSpot.Group].Spots.Count > menu.selectedGroupAndSpot.Spot)
								{
									uint number = 0;
									foreach (var sprite in root.game.controls)
									{
										if (sprite != null && sprite.Enabled && sprite.Visible && sprite.Text == "LevelNumber")
										{
											number = number == 0u ? (uint)(menu.selectedGroupAndSpot.Spot * folder.levelsInFolder.Count + 1) : number;
											if (number == 0u)
											{
												break;
											}
											sprite.Text = (number++).ToString();
										}
									}
								}
							}
						}
					}
				}
			}
			/// <summary>
			/// Removes the first scrollable item whose wrapped control is this scope's control.
			/// </summary>
			public void RemoveProfileItem(object sender, EventArgs e)
			{
				for (var i = 0; i < style.scrollableCanvasItems.Count; i++)
				{
					if (style.scrollableCanvasItems[i].Wrapped == control)
					{
						style.scrollableCanvasItems.RemoveAt(i); break;
					}
				}
			}
			public void DeleteCurrentProfile()
			{
				string path = null;
				// The stream is opened only to learn the real file path, and only a FileStream
				// exposes it.
				using (var stream = OpenStorageStream(Slot + PlayerInfo, FileMode.Open))
					if (stream is FileStream) { path = ((FileStream)stream).Name; }
				if (!string.IsNullOrEmpty(path) && EndsWith(path, Slot.Replace('\\', Path.DirectorySeparatorChar) + PlayerInfo))
				{
					// The path is cut back to the storage root and "Slot" is appended, giving the
					// prefix of the numbered profile folders.
					path = (path.Substring(0, path.Length - (Slot + PlayerInfo).Length) + "Slot").Replace('\\', Path.DirectorySeparatorChar);
					Directory.Delete(path + root.game.CurrentProfile, true);
					var profile = (uint)root.game.CurrentProfile;
					// Later folders each move down one number until Move throws because none is
					// left. Deleting profile 1 moves Slot2 to Slot1 and Slot3 to Slot2, then stops
					// at the missing Slot4.
					try { while (true) Directory.Move(path + ((uint)(profile + 1u)), path + ((uint)(profile++))); }
					catch { }
				}
				// The first disabled item marks the current profile. If that item is the last
				// slot, the previous item becomes current, the slot number goes down by one, and
				// achievements and settings are rewritten before the profile entry is removed.
				for (var index = 0; index < root.game.Profiles.Count; index++)
				{
					if (!style.scrollableCanvasItems[index].Enabled)
					{
						if (index == style.ScrollableCanvasItemsLimitCount - 1u)
						{
							style.scrollableCanvasItems[index].Enabled = true;
							style.scrollableCanvasItems[index - 1].Enabled = false;
							Slot = "Slot" + (root.game.CurrentProfile = (CurrentProfileWrapper)((uint)root.game.CurrentProfile - 1u)) + "\\";
							UpdateAchievements();
							WriteSettings("Settings.ini", root.game.CurrentProfile);
						}
						root.game.Profiles.RemoveAt(index);
						if (root.game.onProfileChanged != null) root.game.onProfileChanged();
						break;
					}
				}
				// After the removal, the slot just past the remaining profiles is hidden and the
				// names are relabelled.
				style.ScrollableCanvasItemsLimitCount = (uint)root.game.Profiles.Count;
				style.scrollableCanvasItems[(int)style.ScrollableCanvasItemsLimitCount].Visible = false;
				for (var index = 0; index < root.game.Profiles.Count; index++)
				{
					style.scrollableCanvasItems[index].Text = root.game.Profiles[index].Name;
				}
				if (style.scrollCanvas != null)
				{
					style.scrollCanvas.Value = 0f;
					style.scrollCanvas.Value = 1f;
					// The scroll position becomes current / (count - 1), so profile 2 of 5 sits at
					// 0.5.
					style.scrollCanvas.Value = (float)(uint)root.game.CurrentProfile / (style.ScrollableCanvasItemsLimitCount - 1u);
				}
			}
			/// <summary>
			/// Same natural comparison as the inline sort in LoadLevelOrFolder.
			/// </summary>
			static int CompareNatural(string lhs, string rhs)
			{
				var min = System.Math.Min(lhs.Length, rhs.Length);
				var s = new string[] { lhs, rhs };
				var i = new int[] { 0, 0 };
				for (; i[0] < min && i[1] < min; i[0]++, i[1]++)
				{
					var others = new int[] { s[0][i[0]], s[1][i[1]] };
					for (var j = 0; j < 2; j++)
					{
						var oth = "";
						// Digit runs stop at the shorter length. "A123" against "A12" reads 12 on
						// both sides, so the length tie-break puts "A12" first.
						while (i[j] < min && s[j][i[j]] >= '0' && s[j][i[j]] <= '9')
						{
							oth += s[j][i[j]];
							others[j] = int.Parse(oth);
							i[j]++;
						}
						if (!string.IsNullOrEmpty(oth))
						{
							i[j]--;
						}
					}
					if (others[0] != others[1])
					{
						return others[0] - others[1];
					}
				}
				return lhs.Length - rhs.Length;
			}
			/// <summary>
			/// Finds the first group that has a spot whose ButtonAction is LoadLevel. It steps one
			/// spot forward or back, clamped to the group's range, and steps back again if that
			/// spot is unavailable, then pushes that spot's button. With 4 spots, "next" from index
			/// 3 clamps to 3 and pushes the same spot again.
			/// </summary>
			public void SelectNextPreviousSpot(bool next)
			{
				foreach (var group in spots.groups)
				{
					int i;
					for (i = 0; i < group.Spots.Count; i++)
					{
						if (group.Spots[i].ButtonAction == LoadLevel)
						{
							break;
						}
					}
					if (i < group.Spots.Count)
					{
						i += next ? 1 : -1;
						i = System.Math.Max(0, System.Math.Min(group.Spots.Count - 1, i));
						if (!group.Spots[i].Available)
						{
							i -= next ? 1 : -1;
						}
						if (group.Spots[i].Button != null)
						{
							group.Spots[i].Button.DoPush();
						}
						break;
					}
				}
			}
			/// <summary>
			/// Holds the sorted folder level list that the helper scopes share.
			/// </summary>
			internal sealed class FolderScope
			{
				public List<string> levelsInFolder;
			}
		}
	}
}
