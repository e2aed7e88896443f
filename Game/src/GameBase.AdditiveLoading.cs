/*
 * Runs the load-time steps of GameBase: per-load resets, tile-set config lines, auto-zoom after a
 * level loads, and additive loading of help and GUI levels on top of the base level.
 * HandleLoadAdditivesNOTNEWGUI finds each extra level in the levels list and loads it through
 * ChangeLevel while LoadAdditiveTo holds the base level name, then takes over the decorative tiles
 * and controls that load added. HandlePostLoadLevelNOTNEWGUI measures tile bounds for
 * AdjustViewportTo, which picks a zoom snapped to the configured steps; otherwise
 * ResetLayersScaleAndMove applies the level's plain zoom. LoadAdditiveTo being empty is how
 * several methods here tell a base load from an additive one.
 */
namespace Game
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Audio;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Input;

public abstract partial class GameBase : Game
{
    public event Action<Results, Results> OnResultImproved;

    void InitializeTimeoutNOTNEWGUI()
    {
    	// NaN rather than a number, so any comparison against the timeout is false.
    	this.timeout = Double.NaN;
    }

    void InitializeSimulatingNOTNEWGUI()
    {
    	// NonInteractive levels keep their current Simulating value.
    	if (LevelSettings.GameMode != GameModes.NonInteractive)
    	{
    		this.Simulating = false;
    	}
    }

/// <summary>
/// Returns the value held before the reset so the caller can still act on it once; both fields
/// become empty strings, not null.
/// </summary>
String InitializeAutoloadOnceNOTNEWGUI()
{
	// RESET AutoLoadOnce //
	String previousAutoloadOnce = this.autoloadOnce;

	this.postAutoloadOnce = "";
	this.autoloadOnce = "";

	return previousAutoloadOnce;
}

void Debug0NOTNEWGUI()
{
	// Counters are only zeroed for a base load, so time spent loading additive levels adds to the
	// base level's totals.
	if (String.IsNullOrEmpty(this.LoadAdditiveTo))
	{
		LoadingTicks = 0L;
		BuildingTicks = 0L;
	}

	var unused = ElapsedTicks;
}

/// <summary>
/// Returns true when the line was consumed. Once a SpecificTileSets line has created the
/// dictionary, every later line of a base load is read as "x y name", e.g. "3 4 forest set" maps
/// (3,4) to "forest set"; numbers use the invariant culture so "1.5" parses in any locale.
/// </summary>
Boolean HandleSpecificTileSets0NOTNEWGUI(String line, String[] word)
{
	if (this.specificTileSets != null && String.IsNullOrEmpty(this.LoadAdditiveTo))
	{
		this.specificTileSets.Add(new Vector2(Single.Parse(word[0], CultureInfo.InvariantCulture), Single.Parse(word[1], CultureInfo.InvariantCulture)), line.Substring((word[0] + " " + word[1] + " ").Length));
	}
	else if (word[0] == "TileContentFolder")
	{
		// An empty char array makes TrimStart strip leading whitespace.
		this.tileContentFolder = line.Substring("TileContentFolder".Length).TrimStart(new Char[] {});
	}
	else
	{
		if (word[0] == "SpecificTileSets")
		{
			this.specificTileSets = new Dictionary<Vector2, String>();
		}
		else
		{
			return false;
		}
	}

	return true;
}

/// <summary>
/// Ensures the dictionary exists even when no SpecificTileSets line was read.
/// </summary>
void HandleSpecificTileSets1NOTNEWGUI()
{
	if (this.specificTileSets == null)
	{
		this.specificTileSets = new Dictionary<Vector2, String>();
	}
}

void HandleStartNOTNEWGUI()
{
	if (LevelSettings.GameMode == GameModes.NonInteractive && this.IsGame) Start(null);
}

void HandlePostLoadLevelNOTNEWGUI()
{
	var zoom = LevelSettings.Zoom;

	if (LevelSettings.GameMode != GameModes.NonInteractive && IsGame && LevelSettings.Zoom_None_Screen_Mouse_Auto == Zoom.Auto)
	{
		LevelSettings.Zoom = 1.0f;
	}

	LevelSettings.Zoom = zoom;

	// SET ANIMATION SPEED //
	SetAnimationSpeed(LevelSettings.DefaultSpeed);

	// FIT ZOOM TO SIZE OF FIELD //

	var minmax = new Vector2(Single.PositiveInfinity, Single.PositiveInfinity);
	// minmax stays at positive infinity unless auto-zoom runs and finds at least one tile, which
	// decides the reset branch below.
	if (LevelSettings.GameMode != GameModes.NonInteractive)
	{
		if (IsGame && LevelSettings.Zoom_None_Screen_Mouse_Auto == Zoom.Auto)
		{
			var max = new Vector2(Single.NegativeInfinity, Single.NegativeInfinity);

			foreach (var @object in GameObject.GameObjects)
			{
				// Bounds use centre plus or minus half size: a tile at (2,3) of size 1x1 spans
				// 1.5..2.5 by 2.5..3.5.
				if (@object is GameObjectTile && @object.Layer < GUI)
				{
					minmax.X = Math.Min(minmax.X, @object.Position.X - 0.5f * @object.Width);
					minmax.Y = Math.Min(minmax.Y, @object.Position.Y - 0.5f * @object.Height);
					max.X = Math.Max(max.X, @object.Position.X + 0.5f * @object.Width);
					max.Y = Math.Max(max.Y, @object.Position.Y + 0.5f * @object.Height);
				}
			}

			if (!Single.IsPositiveInfinity(minmax.X))
			{
				AdjustViewportTo(minmax, max);
			}
		}

		if (this.Settings.FlattenBackground && !this.editorLaunched)
		{
			this.StaticBackground.FrameCount = 1;
		}
	}

	if (Single.IsPositiveInfinity(minmax.X))
	{
		// CAMERA NOT EXPLICITLY AutoZoom //
		ResetLayersScaleAndMove();
	}
}

/// <summary>
/// l is the base level name; it is written back into this.level after each additive load.
/// </summary>
void HandleLoadAdditivesNOTNEWGUI(String l)
{
	// COVER ADDITIVE AND LOAD REMAINDER ONLY ONCE //

	if (LevelSettings.GameMode != GameModes.NonInteractive && String.IsNullOrEmpty(this.LoadAdditiveTo) && IsGame && !this.decorationEditor)
	{
		// CREATE LIST OF FILES TO LOAD - LOCALHELP AND LEVELGUI //

		var autoloadOnces = new List<String>();

		// The local help path puts "\Help\" between the level's directory and file name, after
		// dropping a leading ..\ prefix.
		var helpwithblocks = "";
		if (!editorLaunched)
		{
			helpwithblocks = this.level;
			if (helpwithblocks.StartsWith(@"..\"))
			{
				// REMOVE LEADING ..\ //
				helpwithblocks = helpwithblocks.Substring(@"..\".Length);
			}

			if (!String.IsNullOrEmpty(helpwithblocks))
			{
				helpwithblocks = Game.PathGetDirectoryName(helpwithblocks) + "\\Help\\" + Game.PathGetFileName(helpwithblocks);
				autoloadOnces.Add(helpwithblocks); // LOCALHELP
			}
		}

		String levelgui = null;
		if (this.Settings.Assignments.TryGetValue("LevelGUI", out levelgui))
		{
			autoloadOnces.Add(levelgui); // LEVELGUI (PRE-SPECIFIED) //
		}

		var paused = new List<Control>();

		// .lvl is stripped so a _N suffix can be appended before it is added back below.
		for (var n = 0;  n < autoloadOnces.Count;  n++) // GENERALHELP IS [0] IF NOT IN ATTACHED HELP FOLDER
		{
			if (Game.EndsWith(autoloadOnces[n], ".lvl"))
			{
				autoloadOnces[n] = autoloadOnces[n].Substring(0, autoloadOnces[n].Length - ".lvl".Length);
			}

			var loop = false;

			var fetchedAutoloadOnces = autoloadOnces[n];
			// Repeats while loop is set: once after switching to the general help file, or after
			// picking a _N variant; continue in a do-while jumps to the while check.
			do
			{
				loop = false;
				if (!Game.EndsWith(fetchedAutoloadOnces, ".lvl"))
				{
					fetchedAutoloadOnces = fetchedAutoloadOnces + ".lvl";
				}

				var currentIndex = -1;
				var nextIndex = -1;

				// Both indices are found in one pass; the level matches with or without a ..\
				// prefix. With the current level at 5 and the target at 12, ChangeLevel(7) is
				// called.
				for (var index = 0 ; index < this.levels.Count; index++)
				{
					if (this.level == this.levels[index])
					{
						currentIndex = index;
					}
					if (fetchedAutoloadOnces == this.levels[index] || @"..\" + fetchedAutoloadOnces == this.levels[index])
					{
						nextIndex = index;
					}
					if (currentIndex != -1 && nextIndex != -1)
					{
						// Set before ChangeLevel so the load is additive; the counts taken next
						// mark where the newly added tiles and controls begin.
						this.LoadAdditiveTo = this.level; // REMEMBER BASELEVEL

						var escapePressed = this.EscapePressed; // INTRO OR OUTRO MAY ASSIGN A NEW ONE //

						// REMEMBER DECORATIVE TILE COUNT //

						var decorativeTileCount = DecorativeTile.DecorativeTiles.Count;

						// REMEMBER CONTROL COUNT //

						var countofcontrols = this.controls.Count;

						ChangeLevel(nextIndex - currentIndex);

						if (editorLaunched)
						{
							// ENABLE STANDARD CONTROLS //

							if (this.restart != null)
							{
								this.restart.Enabled = true;
							}

							if (this.speed != null)
							{
								this.speed.Enabled = true;
							}

							if (this.start != null)
							{
								this.start.Enabled = true;
							}
						}

						// FLATTEN HELP.LVL AND PARTICLES //

						if (this.Settings.FlattenBackground)
						{
							for (var d = decorativeTileCount;  d < DecorativeTile.DecorativeTiles.Count;  d++)
							{
								this.StaticBackground.Invisibled.Add(DecorativeTile.DecorativeTiles[d]);
								this.StaticBackground.Preserve.Add(DecorativeTile.DecorativeTiles[d]);
							}
						}

						// ONLY IF USE ATTACHED HELP FILE //

						if (autoloadOnces[n] == helpwithblocks || autoloadOnces[n] + ".lvl" == helpwithblocks)
						{
							// CAPTURE DECORATIONS OF HELP - TOGGLED BY HELP BUTTON //

							List<DecorativeTile> decorativeTilesForHelp = new List<DecorativeTile>();
							// Only tiles visible after loading are captured; the immediate toggle
							// below hides them, and the help button shows them again.
							for (var d = decorativeTileCount;  d < DecorativeTile.DecorativeTiles.Count;  d++)
							{
								if (DecorativeTile.DecorativeTiles[d].Visible) decorativeTilesForHelp.Add(DecorativeTile.DecorativeTiles[d]);
							}

							// FIND CORRESPONDING PARTICLE GENERATOR CODE FROM BUTTON //

							String[][] particles = null;

							void ToggleDecorativeTilesForHelpVisibility(Button button)
							{
								foreach (var decorativeTileForHelp in decorativeTilesForHelp)
								{
									decorativeTileForHelp.Visible = !decorativeTileForHelp.Visible;
								}

								// SEE IF PARTICLE GENERATOR CODE - TOGGLE //

								if (particles != null)
								{
									foreach (var particle in particles)
									{
										// Equal first and second entries select AddToSkip;
										// otherwise AddTileToSkip.
										if (particle[0] == particle[1])
										{
											DecorativeTile.AddToSkip(particle);
										}
										else
										{
											DecorativeTile.AddTileToSkip(particle);
										}
									}

									// REMOVE PARTICLES - NEXT UPDATE (NOT DRAW) PARTICLES ARE NOT CREATED ANYMORE //

									DecorativeTile.Particles.Clear();
								}
							}

							ToggleDecorativeTilesForHelpVisibility(null);

							// MAY HAVE SOME CONTROLS - SAVE LIST TO ENABLE THEM AFTERWARDS //

							for (var c = countofcontrols; c < this.controls.Count; c++)
							{
								if (this.controls[c] is Control)
								{
									paused.Add((Control)this.controls[c]); // ADD TO LIST

									if (this.controls[c] is Button)
									{
										// All subscribed handlers share the one captured particles
										// variable, so they use the array of the last button
										// matched.
										for (var p = 0;  p < this.generics.Count;  p++)
										{
											if (this.generics[p].Key == this.controls[c])
											{
												particles = this.generics[p].Value;

												// TOGGLE DECORATIONS & PARTICLES
												((Button)this.controls[c]).Push += ToggleDecorativeTilesForHelpVisibility;

												break;
											}
										}
									}
								}
							}
						}

						// RESET COUNTER AGAIN AFTER DECO-/ LEVEL-/ HELPFILE READING //

						this.LoadAdditiveCount = 0; // ALLOW INTRO LOOP

						// ERASE REFERENCE //
						this.LoadAdditiveTo = null;

						// RESTORE EscapePressed //
						this.EscapePressed = escapePressed;

						// Keeps the base level as the current level after the additive load.
						this.level = l;

						break;
					}
				}

				// IF LOCAL HELP FILE NOT FOUND, USE GROUP HELP FILE LEVEL //

				if (n == 0 && autoloadOnces.Count > 1)
				{
					// Only for the local help entry when a LevelGUI entry follows. With no usable
					// GeneralHelp, or one already tried, continue ends the do-while because loop
					// is false.
					if (currentIndex == -1 || nextIndex == -1)
					{
						String generalHelp = null;

						if (!this.Settings.Assignments.TryGetValue("GeneralHelp", out generalHelp) || String.IsNullOrEmpty(generalHelp) || autoloadOnces[0] == generalHelp)
						{
							continue;
						}

						autoloadOnces[0] = fetchedAutoloadOnces = helpwithblocks = generalHelp;
						loop = true;
						continue;
					}
				}

				// Looks for name_0, name_1, … as a run of consecutive entries in levels; scanning
				// stops at the first non-match after a match. With Help_0..Help_2 listed together,
				// suffix is 3 and Random.Next(3) picks 0 to 2.
				if (autoloadOnces.Count <= 1 || n == 1)
				{
					if (currentIndex == -1 || nextIndex == -1)
					{
						// CHECK FOR FILE NAME WITH SUFFIX _N //

						var prefix = this.level.StartsWith(@"..\") ? @"..\" : "";

						uint suffix = 0;

						foreach (var k in this.levels)
						{
							if (k == prefix + autoloadOnces[n] + "_" + suffix + ".lvl")
							{
								suffix++;
								continue;
							}
							if (suffix > 0)
							{
								break;
							}
						}
						if (suffix > 0)
						{
							autoloadOnces[n] = fetchedAutoloadOnces = autoloadOnces[n] + "_" + Random.Next((Int32)suffix);
							loop = true;
						}
					}
				}
			}
			while (loop);
		}

		// UNPAUSE LIST //

		foreach (var iunpause in paused)
		{
			// Controls from the help levels are enabled only after every entry has been processed.
			iunpause.Enabled = true;
		}
	}

	// REMEMBER LEVEL AS HISTORY //
	if (this.postIntro != -1 && LevelSettings.GameMode == GameModes.NonInteractive)
	{
		// A level is appended only if it differs from the last entry, so reloads add no
		// consecutive duplicates.
		if (this.levelsHistory.Count == 0 || this.levelsHistory[this.levelsHistory.Count - 1] != Level)
		{
			this.levelsHistory.Add(Level);
		}
	}

	this.LoadMode = LoadModes.Default;
}

/// <summary>
/// Returns true after freezing animation for a fade; a zero duration, the editor, an additive load,
/// a pending autoload or noFade skip it.
/// </summary>
Boolean HandleFadeNOTNEWGUI(String _autoloadOnce)
{
	if (this.Settings.FadeDuration != 0.0f && !this.editorLaunched && String.IsNullOrEmpty(this.LoadAdditiveTo) && String.IsNullOrEmpty(_autoloadOnce) && !noFade)
	{
		// FORCE FREEZE UNTIL LOADED //

		SetAnimationSpeed(0.0f);

		return true;
	}

	return false;
}

/// <summary>
/// Scales the content bounds by FieldSize into the BaseSize frame, shrunk by up to four borders in
/// the order left, top, right, bottom; missing entries leave that side unchanged.
/// </summary>
public void AdjustViewportTo(Vector2 min, Vector2 max)
{
	ResetLayersScaleAndMove();

	// SCALE UP TO WINDOW SIZE //
	min *= this.Settings.FieldSize;
	max *= this.Settings.FieldSize;

	var _min = -0.5f * this.Settings.BaseSize;
	var _max = 0.5f * this.Settings.BaseSize;
	if (this.Settings.AutoZoomBorderLeftTopRightBottom.Count > 0) _min.X += this.Settings.AutoZoomBorderLeftTopRightBottom[0];
	if (this.Settings.AutoZoomBorderLeftTopRightBottom.Count > 1) _min.Y += this.Settings.AutoZoomBorderLeftTopRightBottom[1];
	if (this.Settings.AutoZoomBorderLeftTopRightBottom.Count > 2) _max.X -= this.Settings.AutoZoomBorderLeftTopRightBottom[2];
	if (this.Settings.AutoZoomBorderLeftTopRightBottom.Count > 3) _max.Y -= this.Settings.AutoZoomBorderLeftTopRightBottom[3];

	var center = min + 0.5f * (max - min);
	var _center = _min + 0.5f * (_max - _min);

	// Per-axis ratio of content size to target size; the larger one is used so both axes fit.
	min = (max - min) / (_max - _min);

	var resultzoom = Math.Max(min.X, min.Y);
	var step = new List<Single>();
	// Steps are reciprocals; the zoom snaps to the smallest one not below it. Steps 1, 2, 4 give
	// 0.25, 0.5, 1, so 0.4 becomes 0.5; above 1 it stays unchanged.
	foreach (var i in this.Settings.AutoZoomSteps)
	{
		var reciprocal = (Single)i;

		step.Add(1.0f / reciprocal);
	}
	step.Sort((Single lhs, Single rhs) => { return lhs.CompareTo(rhs); });
	foreach (var i in step)
	{
		var reciprocal = (Single)i;

		if (resultzoom <= reciprocal)
		{
			resultzoom = reciprocal;
			break;
		}
	}

	// Every layer below GUI when AutoZoomDecorationLayers is set, otherwise only layer 0; only
	// layer 0 is offset, by the content centre minus the target centre in BaseSize units.
	foreach (Sprite.LayerValue layer in this.Settings.AutoZoomDecorationLayers ? (IEnumerable)Sprite.Layers : new[] { Sprite.Layers[0] })
	{
		if (layer.Index < GUI) // EXCLUDE GUI LAYER - HUD
		{
			if (layer.Index == 0)
			{
				layer.Viewport.Offset = center / this.Settings.BaseSize;
			}

			layer.Viewport.Scale = resultzoom * Vector2.One;

			if (layer.Index == 0)
			{
				layer.Viewport.Offset -= _center / this.Settings.BaseSize;
			}
		}
	}
}

/// <summary>
/// Each non-GUI layer is reset and given LevelSettings.Zoom, undoing any auto-zoom.
/// </summary>
protected void ResetLayersScaleAndMove()
{
	foreach (var layer in Sprite.Layers)
	{
		if (layer.Index < GUI) // EXCLUDE GUI LAYER - HUD
		{
			// INITIAL MOVE //
			layer.Viewport.Reset();
			// SCALE UP TO WINDOW SIZE //
			layer.Viewport.Scale = LevelSettings.Zoom * Vector2.One;
		}
	}
}
    }
}
