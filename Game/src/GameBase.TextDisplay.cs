/*
 * Shared-state scope objects behind the level menu's callbacks and the scripted, typewriter-style
 * text displays. Each scope holds references to common scopes such as root, spots, style and
 * folder, and its methods are installed as delegates or event handlers (EscapePressed,
 * GroupedLevelWon, UpdateEnds, DrawEnds), several of which remove themselves when they run. A spot
 * level starts through StartSpotLevel, and its outcome returns through RecordSpotLevelResult,
 * which rewrites the stored per-spot progress and moves the game back to the grouped menu level.
 * AutoLoadScope then loads a queued level after a countdown. Text displays share their rank, sound
 * and detach state through spots, so every display at one rank advances and finishes together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using static Game.Particle;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace Game
{
  public abstract partial class GameBase : Game
  {
    #region -- MENU -------------------------------------------------
    private sealed partial class HandlerScope
    {
      /// <summary>
      /// Menu state shared by the spot-level, escape and auto-load scopes; selectedGroupAndSpot may
      /// be null when no spot is selected, which StartSpotLevel checks.
      /// </summary>
      internal sealed class MenuScope
      {
        public GroupsDescription.GroupAndSpot selectedGroupAndSpot;
        public string groupedLevelMenu;
        /// <summary>
        /// Action and argument pair; CountDownToAutoLoad invokes Key with Value once its countdown
        /// expires.
        /// </summary>
        public KeyValuePair<Action<Button>, Button> autoLoadSpotLevelFnc;
        public bool highestLevel;
      }
      internal sealed class EscapeScope
      {
        /// <summary>
        /// Handler that HandleEscapePressed reinstalls on the game when Escape comes from anywhere
        /// but the folder-levels button.
        /// </summary>
        public Action<Button> parentEscapePressed;
      }
      internal sealed class EscapeHandlerScope
      {
        public HandlerScope.EscapeScope escape;
        public HandlerScope.MenuScope menu;
        public HandlerScope.FolderScope folder;
        public HandlerScope handler;
        public LineScope line;
        public StyleScope style;
        public OnceScope once;
        public SpotsScope spots;
        public SoundsScope sounds;
        public RootScope root;
        public Action<Button> childEscapePressed;

        /// <summary>
        /// Picks the handler first, stores it as the game's EscapePressed, then calls it with the
        /// same button, so later Escape presses go straight to the chosen handler without passing
        /// through this scope again.
        /// </summary>
        public void HandleEscapePressed(Button forward)
        {
          if ((object)forward != style.wentToLevelsInFolder)
          {
            root.game.EscapePressed = escape.parentEscapePressed;
          }
          else
          {
            root.game.EscapePressed = childEscapePressed;
          }
          root.game.EscapePressed(forward);
        }
      }
      internal sealed class SpotLevelScope
      {
        public HandlerScope.MenuScope menu;
        public HandlerScope.FolderScope folder;
        public HandlerScope handler;
        public LineScope line;
        public StyleScope style;
        public OnceScope once;
        public SpotsScope spots;
        public SoundsScope sounds;
        public RootScope root;
        public string loadLevel;
        public string spot;
        public int spotLevelIndex;
        public Action<Button> LoadSpotLevel;

        /// <summary>
        /// Registers RecordSpotLevelResult as GroupedLevelWon and sets handler.load before calling
        /// LoadLevel, so the result of this level comes back to this scope.
        /// </summary>
        public void StartSpotLevel(Button b)
        {
          int historyLevelsOffset;
          if (menu.selectedGroupAndSpot == null) historyLevelsOffset = 0;
          else
            historyLevelsOffset = (int)GroupsDescription.ChangeState(spots.groups[menu.selectedGroupAndSpot.Group].Spots[menu.selectedGroupAndSpot.Spot].LevelsStates,
              spotLevelIndex, (GroupsDescription.LevelState)(-1), null);
          handler.load = loadLevel;
          root.game.GroupedLevelWon = RecordSpotLevelResult;
          handler.LoadLevel(b);
        }

        /// <summary>
        /// A null button, or one without states, always takes the select path; only a button whose
        /// first state is -1 skips it, though onLevelSelected is still notified.
        /// </summary>
        public void SelectSpotLevel(Button pushed)
        {
          GroupsDescription.LevelState[] states = null;
          if (pushed != null) root.game.buttonStates.TryGetValue(pushed, out states);
          if (pushed == null || states == null || states.Length == 0 || states[0] != (GroupsDescription.LevelState)(-1))
          {
            // Selection is marked by moving the first state down by (Diamond - Tumbleweed), below
            // Tumbleweed. The previously selected button, if still in that lowered range, is moved
            // back up by the same amount, so only one button is lowered at a time.
            if (states != null && states.Length > 0 && states[0] >= GroupsDescription.LevelState.Tumbleweed)
            {
              if (root.game.selectedButtons[1] != null)
              {
                GroupsDescription.LevelState[] oldSelected = null;
                root.game.buttonStates.TryGetValue(root.game.selectedButtons[1], out oldSelected);
                if (oldSelected != null && oldSelected.Length > 0 && oldSelected[0] < GroupsDescription.LevelState.Tumbleweed)
                {
                  oldSelected[0] += (GroupsDescription.LevelState.Diamond - GroupsDescription.LevelState.Tumbleweed);
                }
              }
              states[0] -= (GroupsDescription.LevelState.Diamond - GroupsDescription.LevelState.Tumbleweed);
              root.game.selectedButtons[1] = pushed;
            }
            // Once set, loadSelected marks that the level was started from a selection, which
            // RecordSpotLevelResult uses to step to the next level or spot.
            style.loadSelected = LoadSpotLevel;
          }
          if (root.game.onLevelSelected != null)
          {
            // The listener gets the bare level name: "..\\cave.lvl" loses its prefix and extension
            // and becomes "cave".
            string replace = loadLevel;
            if (replace.StartsWith("..\\")) replace = replace.Substring("..\\".Length);
            if (Game.EndsWith(replace, ".lvl")) replace = replace.Substring(0, replace.Length - ".lvl".Length);
            root.game.onLevelSelected(replace);
          }
        }

        /// <summary>
        /// Returns true only when the level that just ended is this scope's loadLevel. It then
        /// folds the result into the stored progress line for this spot, may queue the next level
        /// for auto-load, and asks the game to change back to the grouped menu level.
        /// </summary>
        public bool RecordSpotLevelResult(Results result)
        {
          bool found = false;
          if (root.game.level == loadLevel)
          {
            found = true;
            // Working copy of the index, so advancing to the next level for the saved selection
            // leaves spotLevelIndex unchanged.
            int _spotLevelIndex = spotLevelIndex;
            bool quest = false;
            ulong spotStates = 0;
            // With no groups defined, progress is neither read nor written; only the return to the
            // menu level below runs.
            if (spots.groups.Count > 0)
            {
              bool notDone = true;
              ProgressWrapper progressWrapper = new ProgressWrapper();
              bool found_spot = false;
              GroupsDescription.LevelState currentLevelState = GroupsDescription.LevelState.Unvisited;
              // Results at or after LostChanged_Restart map onto states counted from Won,
              // keeping their distance. Result = LostChanged_Restart + 2 gives Won + 2. Any
              // lower result gives Visited.
              GroupsDescription.LevelState endLevelState = (GroupsDescription.LevelState)(root.game.Result >= Results.LostChanged_Restart ? (int)(root.game.Result - Results.LostChanged_Restart + (int)GroupsDescription.LevelState.Won) : (int)GroupsDescription.LevelState.Visited);
              ProgressWrapper progress = new ProgressWrapper();
              // Any failure while reading (for example, no stored file yet) is swallowed. progress
              // then stays as the empty wrapper, and progressWrapper keeps whatever lines were
              // copied before the failure.
              try
              {
                progress = (ProgressWrapper)Game.LoadSettings(Game.OpenStorageStream(Slot + PlayerInfo, FileMode.Open), progress);
                for (int i = 0; i < progress.Progress.Count; i++)
                {
                  style.line = progress.Progress[i];
                  // Each stored line is "<spot> <packed states>", split on whitespace; the packed
                  // ulong holds one state per level index of the spot.
                  string[] segments = style.line.Split();
                  if (segments[0] == spot)
                  {
                    found_spot = true;
                    // A state field of "-1" leaves the line unchanged and sets notDone to false,
                    // so no next level is auto-loaded for this spot.
                    if (segments[1] == (-1).ToString())
                    {
                      notDone = false;
                    }
                    else
                    {
                      currentLevelState = (GroupsDescription.LevelState)(int)GroupsDescription.ChangeState(
                        ulong.Parse(segments[1]), spotLevelIndex, (GroupsDescription.LevelState)(-1), null);
                      // notDone records whether this level had never been finished before the
                      // current result was applied.
                      notDone = currentLevelState == GroupsDescription.LevelState.Unvisited || currentLevelState == GroupsDescription.LevelState.Visited;
                      spotStates = GroupsDescription.ChangeState(
                        ulong.Parse(segments[1]), spotLevelIndex, endLevelState, root.game.OnResultImproved);
                      style.line = segments[0] + " " + spotStates;
                    }
                  }
                  // Every non-empty line, changed or not, is copied into the new wrapper, so the
                  // rewrite keeps all other spots.
                  if (!string.IsNullOrEmpty(style.line))
                  {
                    progressWrapper.Progress.Add(style.line);
                  }
                }
              }
              catch { }
              // A spot with no stored line gets a new one: its level is set to the end state, and
              // index levelsInFolder.Count gets End as a terminator. For a three-level folder and
              // index 1, level 1 holds the result and slot 3 holds End.
              if (!found_spot)
              {
                spotStates = GroupsDescription.ChangeState(
                  GroupsDescription.ChangeState(0ul, spotLevelIndex, endLevelState, root.game.OnResultImproved), folder.levelsInFolder.Count,
                  GroupsDescription.LevelState.End, null);
                progressWrapper.Progress.Add(spot + " " + spotStates);
              }
              // Both wrappers are serialized into memory and compared as UTF-8 text, and storage
              // is rewritten only when they differ; GetBuffer with Position limits the comparison
              // to the bytes actually written.
              MemoryStream msx = null, msy = null;
              Game.WriteSettings(msx = new MemoryStream(), progress);
              Game.WriteSettings(msy = new MemoryStream(), progressWrapper);
              if (Encoding.UTF8.GetString(msx.GetBuffer(), 0, (int)msx.Position) !=
                  Encoding.UTF8.GetString(msy.GetBuffer(), 0, (int)msy.Position))
              {
                Game.WriteSettings(Slot + PlayerInfo, progressWrapper);
              }
              // Only results at or after LostChanged_Restart count as a finished level here; quest
              // stays true only if every level before the End terminator is past Visited.
              if (root.game.Result >= Results.LostChanged_Restart)
              {
                quest = true;
                // The loop stops only at End or at the first level still Unvisited or Visited.
                for (int i = 0; ; i++)
                {
                  GroupsDescription.LevelState levelState =
                    (GroupsDescription.LevelState)(int)GroupsDescription.ChangeState(spotStates, i, (GroupsDescription.LevelState)(-1), null);
                  if (levelState == GroupsDescription.LevelState.End)
                  {
                    break;
                  }
                  else if (levelState == GroupsDescription.LevelState.Unvisited ||
                      levelState == GroupsDescription.LevelState.Visited)
                  {
                    // Auto-loading is queued only when the played level was newly finished,
                    // WinToNextLevel is on, there are no bonus levels, and the first unfinished
                    // level is the one right after it.
                    if (notDone && root.game.Settings.WinToNextLevel &&
                        handler.bonusLevels == 0 && i == _spotLevelIndex + 1 &&
                        folder.levelsInFolder.Count > i)
                    {
                      root.game.autoLoadSpotLevel = folder.levelsInFolder[i];
                    }
                    quest = false;
                    break;
                  }
                }
                // A level started from a selection moves the saved selection forward: to the next
                // level in the folder, or else to level 0 of the next spot in the same group,
                // where "@" is queued as the auto-load target.
                if (style.loadSelected != null)
                {
                  if (_spotLevelIndex + 1 < folder.levelsInFolder.Count)
                  {
                    _spotLevelIndex++;
                    if (root.game.Settings.WinToNextLevel)
                    {
                      root.game.autoLoadSpotLevel = folder.levelsInFolder[_spotLevelIndex];
                    }
                  }
                  else if (menu.selectedGroupAndSpot.Spot + 1 < spots.groups[menu.selectedGroupAndSpot.Group].Spots.Count)
                  {
                    menu.selectedGroupAndSpot = new GroupsDescription.GroupAndSpot(menu.selectedGroupAndSpot.Group, menu.selectedGroupAndSpot.Spot + 1);
                    _spotLevelIndex = 0;
                    if (root.game.Settings.WinToNextLevel)
                    {
                      root.game.autoLoadSpotLevel = "@";
                    }
                  }
                }
                else if (quest)
                {
                  // When the whole spot is done and the level was newly finished, the spot
                  // selection is cleared.
                  if (notDone)
                  {
                    menu.selectedGroupAndSpot = null;
                  }
                }
              }
              // A folder with one level never keeps a spot selection.
              if (folder.levelsInFolder.Count == 1)
              {
                menu.selectedGroupAndSpot = null;
              }
            }
            // Finds both the current level and the grouped menu level in the game's level list;
            // the loop stops as soon as both positions are known.
            int index = -1, groupedPosition = -1;
            for (int i = 0; i < root.game.levels.Count; i++)
            {
              if (root.game.level == root.game.levels[i])
              {
                index = i;
              }
              if (menu.groupedLevelMenu == root.game.levels[i])
              {
                groupedPosition = i;
                // Trims levelsHistory back to the latest entry naming the menu level, with or
                // without the "..\\" prefix. The scan stops before index 0, so the first entry is
                // never checked or removed.
                for (int j = root.game.levelsHistory.Count - 1; j != 0; j--)
                {
                  if (root.game.levelsHistory[j] + ".lvl" == menu.groupedLevelMenu ||
                      "..\\" + root.game.levelsHistory[j] + ".lvl" == menu.groupedLevelMenu)
                  {
                    while (root.game.levelsHistory.Count > j + 1)
                    {
                      root.game.levelsHistory.RemoveAt(root.game.levelsHistory.Count - 1);
                    }
                    break;
                  }
                }
              }
              if (index != -1 && groupedPosition != -1)
              {
                // A negative SelectedLevel is reset to 0 instead of recording the selection. The
                // selection is saved to storage only for levels started from a selection, and
                // write errors are ignored.
                if (GroupsDescription.SelectedLevel >= 0)
                {
                  GroupsDescription.SelectedGroupAndSpot = menu.selectedGroupAndSpot;
                  GroupsDescription.SelectedLevel = _spotLevelIndex;
                  if (style.loadSelected != null)
                  {
                    try
                    {
                      Game.WriteSettings(Slot + PlayerInfo, new GroupsDescription.SelectedWrapper());
                    }
                    catch { }
                  }
                }
                else
                {
                  GroupsDescription.SelectedLevel = 0;
                }
                // spotJustWon is set only when the spot is fully done and no auto-load is queued.
                if (quest && string.IsNullOrEmpty(root.game.autoLoadSpotLevel))
                {
                  root.game.spotJustWon = spot;
                }
                // The change is relative: current level at position 7 and menu at position 2 gives
                // ChangeLevel(-5).
                root.game.ChangeLevel(groupedPosition - index);
                break;
              }
            }
          }
          else
          {
            found = false;
          }
          return found;
        }
      }
      internal sealed class ButtonAdditionScope
      {
        public HandlerScope.SpotLevelScope spotLevel;
        public HandlerScope.MenuScope menu;
        public HandlerScope.FolderScope folder;
        public HandlerScope handler;
        public LineScope line;
        public StyleScope style;
        public OnceScope once;
        public SpotsScope spots;
        public SoundsScope sounds;
        public RootScope root;
        public Emitter buttonAddition;

        /// <summary>
        /// Event-handler signature; the emitter is disposed whatever the sender is.
        /// </summary>
        public void DisposeButtonAddition(object sender, EventArgs e)
        {
          buttonAddition.Dispose();
        }
      }
      internal sealed class AutoLoadScope
      {
        public HandlerScope.MenuScope menu;
        public HandlerScope.FolderScope folder;
        public HandlerScope handler;
        public LineScope line;
        public StyleScope style;
        public OnceScope once;
        public SpotsScope spots;
        public SoundsScope sounds;
        public RootScope root;
        public Action<GameTime> AutoLoadSpotLevel;
        public int autoLoadSpotLevelCount;

        /// <summary>
        /// Post-decrement: a count of N runs the load on the (N+1)th update, after which the
        /// handler removes itself from UpdateEnds.
        /// </summary>
        public void CountDownToAutoLoad(GameTime gameTime)
        {
          if (autoLoadSpotLevelCount-- == 0)
          {
            root.game.UpdateEnds -= AutoLoadSpotLevel;
            float fadeDuration = root.game.Settings.FadeDuration;
            // && binds before ||, so the fade is skipped for WinToNextLevel in multi-level
            // folders, or whenever highestLevel is set. The original duration is restored right
            // after the call.
            if (root.game.Settings.WinToNextLevel && folder.levelsInFolder.Count != 1 || menu.highestLevel)
            {
              root.game.Settings.FadeDuration = 0;
            }
            menu.autoLoadSpotLevelFnc.Key(menu.autoLoadSpotLevelFnc.Value);
            root.game.Settings.FadeDuration = fadeDuration;
          }
        }
      }
    }
    private sealed class TextPlacementScope
    {
      public DecorativeTile textPlacementWidthHeight;
    }
    /// <summary>
    /// Text pages for one display: pages holds pages of lines, rank orders displays, and
    /// rankDecorativeTiles is refilled from spots.textDisplayRanks for this rank.
    /// </summary>
    private sealed class Page
    {
      public int rank;
      public List<DecorativeTile> rankDecorativeTiles;
      public Vector2 leftTopBorder;
      public List<List<string>> pages;
    }
    private sealed class ProgressBarScope
    {
      public Page page;
      public TextPlacementScope placement;
      public HandlerScope handler;
      public LineScope line;
      public StyleScope style;
      public OnceScope once;
      public SpotsScope spots;
      public SoundsScope sounds;
      public RootScope root;
      public float amount;
      public DecorativeTile move;
      public Action<GameTime> adjustProgressBar;

      // position calculation
      public void ShrinkProgressBar(GameTime gameTime)
      {
        // Removes itself first, so the resize runs on one draw only.
        root.game.DrawEnds -= adjustProgressBar;
        // The tile moves left by half the width it loses and is scaled horizontally by amount;
        // with amount 0.25 and Width 200 it moves 75 left at quarter width, which keeps the left
        // edge in place when Position is the centre.
        move.Position -= 0.5f * (1f - amount) * move.Width * Vector2.UnitX;
        move.Scale = new Vector2(amount, 1f);
      }
    }
    private sealed class ScrollableItemScope
    {
      public Page page;
      public TextPlacementScope placement;
      public HandlerScope handler;
      public LineScope line;
      public StyleScope style;
      public OnceScope once;
      public SpotsScope spots;
      public SoundsScope sounds;
      public RootScope root;
      public Emitter dispose;

      public void RemoveScrollableItem(object sender, EventArgs e)
      {
        // Matches by reference and removes only the first entry wrapping this emitter.
        for (int i = 0; i < style.scrollableCanvasItems.Count; i++)
        {
          if (style.scrollableCanvasItems[i].Wrapped == (object)dispose)
          {
            style.scrollableCanvasItems.RemoveAt(i);
            return;
          }
        }
      }
    }
    private sealed class TextDisplayScope
    {
      public Page page;
      public TextPlacementScope placement;
      public HandlerScope handler;
      public LineScope line;
      public StyleScope style;
      public OnceScope once;
      public SpotsScope spots;
      public SoundsScope sounds;
      public RootScope root;
      public bool detach;
      public DecorativeTile decorativeTile;
      public int currentPage;
      public int currentLine;
      public int currentCharacter;
      /// <summary>
      /// Seconds gathered since the last character step; reset to 0 on each step, so any fractional
      /// remainder is dropped.
      /// </summary>
      public double charactersPerSecondThreshold;
      public KeyboardState lastKeyState;
      public MouseState lastMouseState;
      /// <summary>
      /// Set by the first Escape in non-interactive mode when no level is pending; the next update
      /// then finishes the display.
      /// </summary>
      public DecorativeTile checkedFirst;
      public int lastTextDisplayRank;
      public Action<GameTime> ShowText;
      public SpriteFontWrapper _font;
      public Color _textColor;
      public Vector2 _textScale;
      public Sprite.HorizontalAlignment horizontalAlignment;
      public Sprite.VerticalAlignment verticalAlignment;

      /// <summary>
      /// Only sets a flag; the actual teardown happens in the next UpdateTextDisplay call.
      /// </summary>
      public void DetachTextDisplay(object sender, EventArgs e)
      {
        detach = true;
      }

      // text display:
      public void UpdateTextDisplay(GameTime gameTime)
      {
        // Tile visibility and sounds are refreshed unless the displays are finished in interactive
        // mode; int.MaxValue in currentTextDisplayRank means every rank is done.
        if (spots.currentTextDisplayRank != int.MaxValue || LevelSettings.GameMode != GameModes.NonInteractive)
        {
          // Slot 0 holds the primary sound: index 0 of the last visible file that has one wins.
          // Later slots collect the other sounds without duplicates.
          List<string> sounds = new List<string>(new string[1]);
          foreach (KeyValuePair<string, KeyValuePair<List<int>, List<DecorativeTile>>> file in style.addedDecorativeTilesFiles)
          {
            bool visible = file.Value.Key.Contains(spots.currentTextDisplayRank);
            foreach (DecorativeTile tile in file.Value.Value)
            {
              if (tile.Visible != visible)
              {
                tile.Visible = visible;
              }
            }
            List<string> levelSounds;
            if (visible && root.game.soundsByLevel.TryGetValue(file.Key, out levelSounds))
            {
              for (int i = 0; i < levelSounds.Count; i++)
              {
                if (!string.IsNullOrEmpty(levelSounds[i]))
                {
                  if (i == 0)
                  {
                    sounds[0] = levelSounds[0];
                  }
                  else
                  {
                    bool contained = false;
                    for (int j = 1; j < sounds.Count; j++)
                    {
                      if (sounds[j] == levelSounds[i])
                      {
                        contained = true;
                        break;
                      }
                    }
                    if (!contained)
                    {
                      sounds.Add(levelSounds[i]);
                    }
                  }
                }
              }
            }
          }
          // Sounds are handed over only when the rank has changed since the last call, in
          // non-interactive mode.
          if (LevelSettings.GameMode == GameModes.NonInteractive && lastTextDisplayRank != spots.currentTextDisplayRank)
          {
            this.sounds.HandleSounds(sounds);
          }
          lastTextDisplayRank = spots.currentTextDisplayRank;
        }
        // After the last rank, the final page's text keeps being drawn, with default alignment,
        // while a file tied to that rank still has tiles.
        if (spots.currentTextDisplayRank == int.MaxValue && LevelSettings.GameMode == GameModes.NonInteractive && page.rank == spots.finalTextDisplayRank)
        {
          foreach (KeyValuePair<string, KeyValuePair<List<int>, List<DecorativeTile>>> file in style.addedDecorativeTilesFiles)
          {
            if (file.Value.Key.Contains(spots.finalTextDisplayRank))
            {
              if (file.Value.Value.Count > 0)
              {
                MultilineTextDisplay.DrawText(_font, _textColor, _textScale, page.pages, default(Sprite.HorizontalAlignment), default(Sprite.VerticalAlignment),
                  placement.textPlacementWidthHeight, page.leftTopBorder, currentPage, currentLine, currentCharacter);
                break;
              }
            }
          }
        }
        bool simulating = false;
        // detachAll tears down every display and marks the game as simulating for this frame; a
        // single detach only hides this tile and stops the text loop sound.
        if (detach || spots.detachAll)
        {
          if (spots.detachAll)
          {
            simulating = true;
            if (spots.textDisplayDecorativeTile != null)
            {
              spots.textDisplayDecorativeTile.Dispose();
              spots.textDisplayDecorativeTile = null;
            }
          }
          decorativeTile.Visible = false;
          if (spots.textLoop != null)
          {
            spots.textLoop.Dispose();
            spots.textLoop = null;
          }
          root.game.DrawEnds -= ShowText;
        }
        else
        {
          // While the start button is visible, the level controls are hidden so they don't show
          // over the text.
          if (root.game.start != null && ((OrderedDrawableGameComponent)root.game.start).Visible)
          {
            if (root.game.exit_level != null)
            {
              ((OrderedDrawableGameComponent)root.game.exit_level).Visible = false;
            }
            if (root.game.menu != null)
            {
              ((OrderedDrawableGameComponent)root.game.menu).Visible = false;
            }
            if (root.game.restart != null)
            {
              ((OrderedDrawableGameComponent)root.game.restart).Visible = false;
            }
            foreach (Button speedButton in root.game.speedButtons)
            {
              ((OrderedDrawableGameComponent)speedButton).Visible = false;
            }
            if (root.game.speed != null)
            {
              ((OrderedDrawableGameComponent)root.game.speed).Visible = false;
            }
            if (root.game.start != null)
            {
              ((OrderedDrawableGameComponent)root.game.start).Visible = false;
            }
          }
          if (spots.currentTextDisplayRank == int.MaxValue)
          {
            Input.Enabled = true;
          }
          // Input is switched on only to sample keyboard and mouse, then left off; the finish and
          // escape paths turn it back on.
          KeyboardState keyState = Input.Keyboard.GetState();
          MouseState mouseState = Input.Mouse.GetState();
          Input.Enabled = true;
          keyState = Input.Keyboard.GetState();
          mouseState = Input.Mouse.GetState();
          Input.Enabled = false;
          // The second update after the first Escape finishes the display: non-interactive mode
          // goes to the main menu with the result briefly forced to Won, and interactive mode
          // detaches everything.
          if (checkedFirst != null && checkedFirst == decorativeTile && spots.textDisplayLoad == null)
          {
            if (LevelSettings.GameMode == GameModes.NonInteractive)
            {
              spots.textDisplayLoad = decorativeTile;
              Results savedResult = root.game._result;
              if (Debugger.IsAttached)
              {
                Debugger.Break();
              }
              root.game._result = Results.Won;
              root.game.MainMenu(null);
              root.game._result = savedResult;
            }
            else
            {
              Input.Enabled = true;
              spots.detachAll = true;
            }
          }
          // Escape is edge-detected against the previous frame. A pending handler.load is loaded,
          // and textDisplayLoad is set only when loading succeeded.
          if (keyState.IsKeyDown(Keys.Escape) && !lastKeyState.IsKeyDown(Keys.Escape) && spots.textDisplayLoad == null && LevelSettings.GameMode == GameModes.NonInteractive)
          {
            if (!string.IsNullOrEmpty(handler.load))
            {
              handler.LoadLevel(null);
              spots.textDisplayLoad = spots.loadSuccessful ? decorativeTile : null;
            }
            else if (checkedFirst == null)
            {
              checkedFirst = decorativeTile;
            }
          }
          // Only displays whose page rank matches the current rank are shown and advanced; the
          // rest are hidden.
          if (page.rank == spots.currentTextDisplayRank)
          {
            decorativeTile.Visible = true;
            bool skip = false;
            // A lone "_" page starts at character 2, past its single character, so it counts as
            // fully typed at once.
            if (currentCharacter == 1 && page.pages != null && page.pages.Count == 1 && page.pages[0].Count == 1 && page.pages[0][0] == "_")
            {
              currentCharacter = 2;
            }
            // Skipping is possible only after the first character, with no load pending and the
            // window active: a mouse button released this frame, or any newly pressed key.
            if (currentLine > 1 || currentCharacter > 1)
            {
              if (spots.textDisplayLoad == null && ((Microsoft.Xna.Framework.Game)root.game).IsActive)
              {
                if (mouseState.LeftButton == ButtonState.Released && lastMouseState.LeftButton == ButtonState.Pressed ||
                    mouseState.MiddleButton == ButtonState.Released && lastMouseState.MiddleButton == ButtonState.Pressed ||
                    mouseState.RightButton == ButtonState.Released && lastMouseState.RightButton == ButtonState.Pressed)
                {
                  skip = true;
                }
                if (!skip)
                {
                  foreach (Keys key in keyState.GetPressedKeys())
                  {
                    if (!lastKeyState.IsKeyDown(key))
                    {
                      // Escape counts as a skip only when no other tile is registered for this
                      // rank. It is copied to the game's lastKeyState, so the game sees that press
                      // as already held.
                      if (key != Keys.Escape || page.rankDecorativeTiles.Count == 0)
                      {
                        skip = true;
                        if (key != Keys.Escape)
                        {
                          break;
                        }
                        root.game.lastKeyState = keyState;
                        break;
                      }
                    }
                  }
                }
              }
            }
            // The page is still typing while the line index is below the line count or the last
            // visible line is not fully shown.
            if (currentLine < page.pages[currentPage].Count || currentCharacter < page.pages[currentPage][currentLine - 1].Length)
            {
              if (spots.textDisplayLoad != null)
              {
                if (spots.textLoop != null)
                {
                  spots.textLoop.Dispose();
                  spots.textLoop = null;
                }
              }
              else
              {
                string textLoopSound = null;
                // The loop sound from the TextLoopSound setting starts once typing has passed the
                // first character, and stops while a level load is pending.
                if (spots.textLoop == null && currentCharacter > 1 && root.game.Settings.Assignments.TryGetValue("TextLoopSound", out textLoopSound))
                {
                  spots.textLoop = new DecorativeTile(textLoopSound);
                }
              }
              // A skip jumps straight to the last character of the page's last line.
              if (skip)
              {
                currentLine = page.pages[currentPage].Count;
                currentCharacter = page.pages[currentPage][currentLine - 1].Length;
              }
              else
              {
                if (spots.textDisplayDecorativeTile != null)
                {
                  spots.textDisplayDecorativeTile.Dispose();
                  spots.textDisplayDecorativeTile = null;
                }
                charactersPerSecondThreshold += gameTime.ElapsedGameTime.TotalSeconds;
                // At 30 characters per second, each step needs 1/30 s: at 60 frames per second,
                // one character every second frame, and a 0.1 s frame adds 3 characters at once.
                // Infinite speed shows the whole line.
                if (charactersPerSecondThreshold >= 1f / root.game.Settings.TextCharactersPerSecond)
                {
                  if (float.IsPositiveInfinity(root.game.Settings.TextCharactersPerSecond))
                  {
                    currentCharacter = page.pages[currentPage][currentLine - 1].Length + 1;
                  }
                  else
                  {
                    currentCharacter += (int)(charactersPerSecondThreshold * root.game.Settings.TextCharactersPerSecond);
                  }
                  charactersPerSecondThreshold = 0;
                  // Past the end of the line, typing moves to the next line at character 0; past
                  // the last line, it clamps to the last line fully shown.
                  if (page.pages[currentPage][currentLine - 1].Length < currentCharacter)
                  {
                    currentCharacter = 0;
                    currentLine++;
                    if (currentLine > page.pages[currentPage].Count)
                    {
                      currentLine--;
                      currentCharacter = page.pages[currentPage][currentLine - 1].Length;
                    }
                  }
                }
              }
            }
            else
            {
              // The display removes itself from its rank's list every frame once its page is
              // complete; the rank moves on only when the list is empty, so all displays at a rank
              // finish together.
              spots.textDisplayRanks.TryGetValue(page.rank, out page.rankDecorativeTiles);
              page.rankDecorativeTiles.Remove(decorativeTile);
              if (page.rankDecorativeTiles.Count == 0)
              {
                if (spots.textLoop != null)
                {
                  spots.textLoop.Dispose();
                  spots.textLoop = null;
                }
                // The shared indicator tile is built from the template, with its layer, position
                // and rotation, once per finished rank.
                if (spots.textDisplayDecorativeTile == null && style.textDisplayDecorativeTileTemplate != null)
                {
                  spots.textDisplayDecorativeTile = new DecorativeTile(style.textDisplayDecorativeTileTemplate.Name);
                  spots.textDisplayDecorativeTile.Layer = style.textDisplayDecorativeTileTemplate.Layer;
                  spots.textDisplayDecorativeTile.Position = style.textDisplayDecorativeTileTemplate.Position;
                  spots.textDisplayDecorativeTile.Rotation = style.textDisplayDecorativeTileTemplate.Rotation;
                }
                if (skip)
                {
                  // A skip on a finished page moves to the next page and re-registers this tile,
                  // so the rank stays active.
                  if (page.pages.Count > currentPage + 1)
                  {
                    page.rankDecorativeTiles.Add(decorativeTile);
                    currentPage++;
                    currentLine = 1;
                    currentCharacter = 0;
                  }
                  else
                  {
                    // After the last page, a pending handler.load is run, and the rank advances
                    // only if no load started.
                    if (spots.textDisplayLoad == null && !string.IsNullOrEmpty(handler.load))
                    {
                      handler.LoadLevel(null);
                      spots.textDisplayLoad = spots.loadSuccessful ? decorativeTile : null;
                    }
                    if (spots.textDisplayLoad == null)
                    {
                      bool nextRank = false;
                      // The next rank is the first key in the enumeration of textDisplayRanks that
                      // is larger than the current one.
                      foreach (int rank in spots.textDisplayRanks.Keys)
                      {
                        if (rank > spots.currentTextDisplayRank)
                        {
                          nextRank = true;
                          spots.currentTextDisplayRank = rank;
                          break;
                        }
                      }
                      // With no larger rank left, the last rank is recorded as final and the
                      // sentinel int.MaxValue marks the displays as finished.
                      if (!nextRank)
                      {
                        spots.finalTextDisplayRank = spots.currentTextDisplayRank;
                        spots.currentTextDisplayRank = int.MaxValue;
                        if (spots.textDisplayDecorativeTile != null)
                        {
                          spots.textDisplayDecorativeTile.Dispose();
                          spots.textDisplayDecorativeTile = null;
                        }
                        if (LevelSettings.GameMode == GameModes.NonInteractive)
                        {
                          Results savedResult = root.game._result;
                          if (Debugger.IsAttached)
                          {
                            Debugger.Break();
                          }
                          root.game._result = Results.Won;
                          root.game.MainMenu(null);
                          root.game._result = savedResult;
                        }
                        else
                        {
                          // In interactive mode the level controls hidden earlier are restored,
                          // input is enabled and every display detaches.
                          if (root.game.exit_level != null)
                          {
                            ((OrderedDrawableGameComponent)root.game.exit_level).Visible = true;
                          }
                          if (root.game.menu != null)
                          {
                            ((OrderedDrawableGameComponent)root.game.menu).Visible = true;
                          }
                          if (root.game.restart != null)
                          {
                            ((OrderedDrawableGameComponent)root.game.restart).Visible = true;
                          }
                          foreach (Button speedButton in root.game.speedButtons)
                          {
                            ((OrderedDrawableGameComponent)speedButton).Visible = true;
                          }
                          if (root.game.speed != null)
                          {
                            ((OrderedDrawableGameComponent)root.game.speed).Visible = true;
                          }
                          if (root.game.start != null)
                          {
                            ((OrderedDrawableGameComponent)root.game.start).Visible = true;
                          }
                          Input.Enabled = true;
                          spots.detachAll = true;
                        }
                      }
                    }
                  }
                }
              }
            }
            // Text is drawn only while the tile has particles.
            if (decorativeTile.ParticlesCount > 0)
            {
              MultilineTextDisplay.DrawText(_font, _textColor, _textScale, page.pages, horizontalAlignment, verticalAlignment,
                placement.textPlacementWidthHeight, page.leftTopBorder, currentPage, currentLine, currentCharacter);
            }
            // Previous states are stored only for the active display, so edge detection compares
            // frames in which this display was shown.
            lastKeyState = keyState;
            lastMouseState = mouseState;
          }
          else
          {
            decorativeTile.Visible = false;
          }
        }
        // Simulating is set only when it differs from the value this frame needs.
        if (root.game.Simulating != simulating)
        {
          root.game.Simulating = simulating;
        }
        // A wikiPagePreset ending in the marker checked here forces every text display to detach.
        if (!string.IsNullOrEmpty(root.game.wikiPagePreset) && Game.EndsWith(root.game.wikiPagePreset, "\0!"))
        {
          spots.detachAll = true;
        }
      }
    }
    private sealed class CanvasScope
    {
      public TextPlacementScope placement;
      public HandlerScope handler;
      public LineScope line;
      public StyleScope style;
      public OnceScope once;
      public SpotsScope spots;
      public SoundsScope sounds;
      public RootScope root;
      public DecorativeTile candidate;

      public void ClearScrollableCanvas(object sender, EventArgs e)
      {
        // Cleared only while the canvas is still this candidate, so a canvas that has since been
        // replaced stays set.
        if ((object)style.scrollableCanvas == candidate)
        {
          style.scrollableCanvas = null;
        }
      }
    }
    #endregion -------------------------------------------------
    #region -- typewriter / scripted text display / animated text ---
    // text cursor
    private sealed partial class TextInputScope
    {
      public TextPlacementScope placement;
      public HandlerScope handler;
      public LineScope line;
      public StyleScope style;
      public OnceScope once;
      public SpotsScope spots;
      public SoundsScope sounds;
      public RootScope root;
      /// <summary>
      /// Cursor tile; current and max are plain counters for the cursor handler.
      /// </summary>
      public DecorativeTile cursor;
      public int current;
      public int max;
      /// <summary>
      /// Separate previous-keyboard state for the cursor's own edge detection.
      /// </summary>
      public KeyboardState lastKeyState;
      /// <summary>
      /// Per-frame handler slot of the same delegate type as ShowText and AutoLoadSpotLevel.
      /// </summary>
      public Action<GameTime> HandleTextCursor;
    }
    #endregion ---------------------------------------
  }
}
