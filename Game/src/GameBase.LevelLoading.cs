/*
 * Loads, reloads and saves levels and their settings, moves between the levels in the ordered
 * list, switches between paused and running play, toggles full screen, runs a timed black fade,
 * and pauses sound while the window is inactive. A level comes from three sources: an object
 * stream, a decoration text file, and a settings file. After each non-additive load, copies of all
 * three are kept in levelContent, levelDecorationContent and levelSettingsContent, so that
 * ChangeLevel(0) can replay the level without going back to content. Fade and the window minimizer
 * hook into UpdateEnds, which Update raises every frame after base.Update.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

namespace Game
{
    public abstract partial class GameBase : Game
    {

        #region IOC
        /// <summary>
        /// Backing delegates for the public events below. The class invokes some of them directly:
        /// onLevelLoaded after a non-additive load, and updateEnds once per Update.
        /// </summary>
        Action onLevelLoaded, onProfileChanged, onShouldClearMemory;
        Action<Microsoft.Xna.Framework.GameTime> updateEnds;
        Action<string> onLevelSelected;

        public event Action OnLevelLoaded
        {
            add { onLevelLoaded += value; }
            remove { onLevelLoaded -= value; }
        }

        /// <summary>
        /// move is an offset from the current level's index in levels. If the current level is not
        /// in the list, i stays 0 and the target becomes levels[0]. Past the start, the target
        /// wraps to the last level. Past the end, it goes to postIntro when that is not -1,
        /// otherwise to 0. For example, with 5 levels at index 4, move +1 gives 5, so the target is
        /// postIntro or 0; at index 0, move -1 gives -1, so the target is index 4. A move of 0, or
        /// an empty list, replays the cached copies of the current level.
        /// </summary>
        public void ChangeLevel(int move)
        {
            InitializeTimeoutNOTNEWGUI();
            if (levels.Count == 0)
                move = 0;
            if (move != 0)
            {
                int i = 0;
                for (int j = 0; j < levels.Count; j++)
                    if (level == levels[j])
                    {
                        i = j + move;
                        break;
                    }
                if (i < 0)
                    i = levels.Count - 1;
                if (i > levels.Count - 1)
                {
                    if (postIntro != -1)
                        i = postIntro;
                    else
                        i = 0;
                }
                level = levels[i];
                LoadLevel();
            }
            else
            {
                // The cached byte arrays and text were filled by the last non-additive load. The
                // level name is put back afterwards, so a replay keeps the same name.
                var l = level;
                LoadLevel
                (
                    new MemoryStream(levelContent),
                    new StringReader(levelDecorationContent),
                    new MemoryStream(levelSettingsContent)
                );
                level = l;
            }
            InitializeSimulatingNOTNEWGUI();
        }

        /// <summary>
        /// Resolves the three content items from this.level. Level bytes come from the name itself.
        /// Decorations and settings come from the same path with its extension replaced:
        /// "World1\\A.lvl" gives "World1\\A.dcr" and "World1\\A.stt". Missing settings fall back to
        /// defaultLevelSettingsContent. The local byte[] named level shadows the field, so the
        /// field is always read through this.level.
        /// </summary>
        protected void LoadLevel()
        {
            if (!String.IsNullOrEmpty(level))
            {
                byte[] level = null, decoration = null;
                level = ContentLoad<byte[]>(this.level);
                var levelFile = level == null ? null : new MemoryStream(level);
                decoration = ContentLoad<byte[]>(this.level.Substring(0, this.level.Length - Path.GetExtension(this.level).Length) + ".dcr");
                var decorationFile = decoration == null ? null : new StreamReader(new MemoryStream(decoration));
                var levelSettingsContent = ContentLoad<byte[]>(this.level.Substring(0, this.level.Length - Path.GetExtension(this.level).Length) + ".stt") ?? this.defaultLevelSettingsContent;
                var levelSettingsFile = new MemoryStream(levelSettingsContent);
                if (levelFile != null)
                {
                    var backupLevel = this.level;
                    if (backupLevel.StartsWith("..\\"))
                        backupLevel = backupLevel.Substring("..\\".Length);
                    if (EndsWith(backupLevel, ".lvl"))
                        backupLevel = backupLevel.Substring(0, backupLevel.Length - ".lvl".Length);
                    backupLevel = this.level;
                    // this.level is restored after the load to the full content path that was
                    // loaded.
                    LoadLevel(levelFile, decorationFile, levelSettingsFile);
                    this.level = backupLevel;
                }
                else
                    ChangeLevel(0);
            }
        }

        /// <summary>
        /// Unless LoadAdditiveTo is set, the public Level name is first derived by removing ".lvl"
        /// and then a leading "..\\": "..\\Levels\\A.lvl" becomes "Levels\\A". The real work is
        /// wrapped in task. The task runs either at once or from Fade at the moment the screen is
        /// fully black. In additive mode the task skips NewLevel, the settings, caching and
        /// OnLevelLoaded, and adds decorations and objects on top of what is already loaded.
        /// </summary>
        protected void LoadLevel(Stream file, TextReader decorationFile, Stream levelSettingsFile)
        {
            if (String.IsNullOrEmpty(LoadAdditiveTo))
            {
                var levelName = level;
                if (EndsWith(levelName, ".lvl"))
                    levelName = levelName.Substring(0, levelName.Length - ".lvl".Length);
                if (levelName.StartsWith("..\\"))
                    levelName = levelName.Substring("..\\".Length);
                Level = levelName;
            }
            var loadAutoloadOnce = InitializeAutoloadOnceNOTNEWGUI();
            var task = new Action(() =>
            {
                Debug0NOTNEWGUI();
                // level is captured when the task runs and restored after NewLevel, so the name
                // survives the reset.
                var backupLevel = level;
                if (String.IsNullOrEmpty(LoadAdditiveTo))
                {
                    NewLevel();
                    level = backupLevel;
                    if (levelSettingsFile != null)
                    {
                        // The settings stream is read twice, rewinding to 0 after each read. One
                        // copy feeds LoadSettings. The other becomes levelSettingsContent, which
                        // ChangeLevel(0) replays.
                        var levelSettings = new byte[levelSettingsFile.Length];
                        levelSettingsFile.Read(levelSettings, 0, levelSettings.Length);
                        levelSettingsFile.Position = 0;
                        LoadSettings(new MemoryStream(levelSettings), LevelSettings);
                        levelSettingsContent = new byte[levelSettingsFile.Length];
                        levelSettingsFile.Read(levelSettingsContent, 0, levelSettingsContent.Length);
                        levelSettingsFile.Position = 0;
                    }
                }
                string line = null;
                // Tile count before this load, handed to LoadGUI together with the level name.
                var oldDecorativeTileCount = DecorativeTile.DecorativeTiles.Count;
                if (decorationFile != null) while ((line = decorationFile.ReadLine()) != null)
                        if (!String.IsNullOrEmpty(line))
                        {
                            // An empty separator array splits on whitespace. Expected fields are:
                            // name, X, Y, rotation, layer. Lines that
                            // HandleSpecificTileSets0NOTNEWGUI accepts are not treated as tiles.
                            var wrappings = line.Split(new char[0]);
                            if (!HandleSpecificTileSets0NOTNEWGUI(line, wrappings))
                            {
                                var tileName = wrappings[0];
                                // A leading "@" makes the name relative to the level's folder:
                                // "@Tree" in "World1\\A.lvl" becomes "World1\\Tree".
                                if (tileName.StartsWith("@"))
                                    tileName = String.Concat(PathGetDirectoryName(this.level), '\\', tileName.Substring(1));
                                // Any failure, such as a missing field or an unparsable number,
                                // ends the setup of that line silently, and reading continues with
                                // the next line.
                                try
                                {
                                    var tile = new DecorativeTile(tileName);
                                    var layer = int.Parse(wrappings[4]);
                                    var position = new Vector2(float.Parse(wrappings[1], CultureInfo.InvariantCulture), float.Parse(wrappings[2], CultureInfo.InvariantCulture));
                                    // Outside the editor, listed tiles on a wider screen are
                                    // pushed outward by half the extra width of their layer. For
                                    // example, base 16:9 (1.778) on a 21:9 viewport (2.333) gives
                                    // a ratio of 1.3125, so 0.5 × 0.3125 = 0.15625 of the layer
                                    // width. With a base width of 1280, that is 200 units away
                                    // from 0. Tiles at X = 0 do not move.
                                    if (!editorLaunched && Settings.AdjustToWideAspectRatio.Contains(tileName))
                                    {
                                        var oldRatio = Settings.BaseSize.X / Settings.BaseSize.Y;
                                        var newRatio = (float)GraphicsDevice.Viewport.Width / GraphicsDevice.Viewport.Height;
                                        if (newRatio > oldRatio && position.X != 0)
                                            position.X += (position.X >= 0 ? 1 : -1) * 0.5f * (newRatio / oldRatio - 1) * Sprite.Layers[layer].Base.Width;
                                    }
                                    tile.Position = position;
                                    tile.Rotation = float.Parse(wrappings[3], CultureInfo.InvariantCulture);
                                    tile.Layer = layer;
                                }
                                catch
                                {
                                }
                            }
                        }
                HandleSpecificTileSets1NOTNEWGUI();
                // If the last loaded object is an ObjectsWrapper, it carries the level's Sections
                // as written by SaveLevel. They are copied into LevelSettings.Sections and the
                // wrapper is disposed.
                if (file != null && file.Length > 0)
                {
                    GameObject.GameObjects.Load(file);
                    if (GameObject.GameObjects.Count > 0 && GameObject.GameObjects[GameObject.GameObjects.Count - 1] is ObjectsWrapper)
                    {
                        LevelSettings.Sections.Clear();
                        foreach (var item in ((ObjectsWrapper)GameObject.GameObjects[GameObject.GameObjects.Count - 1]).Wrapped)
                            LevelSettings.Sections.Add(item);
                        GameObject.GameObjects[GameObject.GameObjects.Count - 1].Dispose();
                    }
                }
                LoadGUI();
                LoadGUI(oldDecorativeTileCount, backupLevel);
                // Non-additive loads refresh the replay caches. Decorations are re-serialized from
                // the live tiles, so the cache holds their positions as placed. The object stream
                // is rewound, because Load advanced it, and copied into levelContent.
                if (String.IsNullOrEmpty(LoadAdditiveTo))
                {
                    HandleStartNOTNEWGUI();
                    var sw = new StringWriter();
                    SaveLevel(null, sw, null);
                    levelDecorationContent = sw.ToString();
                    if (file != null)
                    {
                        this.levelContent = new byte[file.Length];
                        file.Position = 0;
                        file.Read(this.levelContent, 0,this.levelContent.Length);
                    }
                    HandlePostLoadLevelNOTNEWGUI();
                    if (onLevelLoaded != null)
                        onLevelLoaded();
                }
                // All three streams are closed here, including those the caller passed in, so the
                // caller must not reuse them.
                if (levelSettingsFile != null)
                {
                    levelSettingsFile.Close();
                    levelSettingsFile = null;
                }
                if (decorationFile != null)
                {
                    decorationFile.Close();
                    decorationFile = null;
                }
                if (file != null)
                {
                    file.Close();
                    file = null;
                }
                HandleLoadAdditivesNOTNEWGUI(backupLevel);
            });
            // When HandleFadeNOTNEWGUI returns true, the task goes to Fade, provided FadeDuration
            // is non-zero and the editor is not running. Otherwise the task runs immediately.
            if (HandleFadeNOTNEWGUI(loadAutoloadOnce))
            {
                if (Settings.FadeDuration != 0 && !editorLaunched)
                    Fade(task);
            }
            else
                task();
        }

        /// <summary>
        /// Entering full screen saves the current viewport as WindowedSize and uses the display
        /// mode's size. Leaving it uses WindowedSize, else WindowedDefaultSize, else infinity,
        /// which Math.Min clamps to the display size. For example, on a 1920×1080 display with no
        /// stored size, leaving full screen gives 1911×1052.
        /// </summary>
        private void ToggleFullScreen()
        {
            if (!UserSettings.IsFullScreen)
            {
                UserSettings.WindowedSize = new Microsoft.Xna.Framework.Vector2(GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height);
                GraphicsDeviceManager.PreferredBackBufferWidth = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Width;
                GraphicsDeviceManager.PreferredBackBufferHeight = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Height;
            }
            else
            {
                var windowSize = UserSettings.WindowedSize == Microsoft.Xna.Framework.Vector2.Zero ? Settings.WindowedDefaultSize != Microsoft.Xna.Framework.Vector2.Zero ? Settings.WindowedDefaultSize : new Microsoft.Xna.Framework.Vector2(float.PositiveInfinity, float.PositiveInfinity) : UserSettings.WindowedSize;
                GraphicsDeviceManager.PreferredBackBufferWidth = (int)Math.Min(GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Width - (GraphicsDeviceManager.IsFullScreen ? 9 : 0), windowSize.X);
                GraphicsDeviceManager.PreferredBackBufferHeight = (int)Math.Min(GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Height - (GraphicsDeviceManager.IsFullScreen ? 28 : 0), windowSize.Y);
            }
            GraphicsDeviceManager.ToggleFullScreen();
            // The state is read back after the toggle. Resizing is allowed only in a window and
            // only when WindowedAllowUserResizing is set.
            UserSettings.IsFullScreen = GraphicsDeviceManager.IsFullScreen;
            Window.AllowUserResizing = !GraphicsDeviceManager.IsFullScreen && Settings.WindowedAllowUserResizing;
        }

        /// <summary>
        /// Each argument is optional, and a null one skips that part. Sections are saved through a
        /// temporary ObjectsWrapper, which LoadLevel expects as the last loaded object. The wrapper
        /// is disposed after the save.
        /// </summary>
        protected void SaveLevel(Stream file, TextWriter decorationFile, Stream levelSettingsFile)
        {
            if (file != null)
            {
                ObjectsWrapper wrapper = null;
                if (LevelSettings.Sections.Count > 0)
                {
                    wrapper = (ObjectsWrapper)new ObjectsWrapper.TypeClass().Create(Vector2.Zero);
                    foreach (var item in LevelSettings.Sections)
                        wrapper.Wrapped.Add(item);
                }
                GameObject.GameObjects.Save(file);
                if (wrapper != null)
                    wrapper.Dispose();
            }
            if (levelSettingsFile != null)
                SaveSettings(levelSettingsFile, LevelSettings);
            if (decorationFile != null)
            {
                // A tile is skipped only when it is named "Empty" and has zero width or height.
                // Each line uses the "name X Y rotation layer" form that LoadLevel parses. Numbers
                // use the invariant culture, so '.' is always the decimal separator.
                foreach (var tile in DecorativeTile.DecorativeTiles)
                    if (tile.Name != "Empty" || tile.Width != 0 && tile.Height != 0)
                        decorationFile.WriteLine(tile.ContentFolder + tile.Name + " " + tile.Position.X.ToString(CultureInfo.InvariantCulture) + " " + tile.Position.Y.ToString(CultureInfo.InvariantCulture) + " " + tile.Rotation.ToString(CultureInfo.InvariantCulture) + " " + tile.Layer);
                HandleTileSets(decorationFile);
            }
        }

        /// <summary>
        /// Writes every public field of settings in name order. Each field gets a "[Name]" line,
        /// then one line per value (one per item for an IList), then a blank line. A Vector2
        /// Gravity of (0, 9.8) is written as "[Gravity]", "0 9.8", "". Text is built in memory, and
        /// only Length bytes of the buffer are copied, because GetBuffer can be larger. The target
        /// is then rewound to 0, so it can be read right away.
        /// </summary>
        protected static void SaveSettings(Stream settingsFile, object settings)
        {
            using (var writer = new StreamWriter(new MemoryStream()))
            {
                var Write = new Action<object>((value) => writer.WriteLine
                (
                    value is Vector2 ? ((Vector2)value).X.ToString(CultureInfo.InvariantCulture) + ' ' + ((Vector2)value).Y.ToString(CultureInfo.InvariantCulture) :
                    value is float ? ((float)value).ToString(CultureInfo.InvariantCulture) :
                    value is double ? ((double)value).ToString(CultureInfo.InvariantCulture) :
                    value.ToString()
                ));
                var fileds = settings.GetType().GetFields();
                Array.Sort(fileds, (lhs, rhs) => lhs.Name.CompareTo(rhs.Name));
                foreach (var field in fileds)
                {
                    writer.WriteLine("[" + field.Name + "]");
                    var value = field.GetValue(settings);
                    if (value is System.Collections.IList)
                        foreach (var item in (System.Collections.IList)value)
                            Write(item);
                    else
                        Write(value);
                    writer.WriteLine();
                }
                writer.Flush();
                settingsFile.Write(((MemoryStream)writer.BaseStream).GetBuffer(), 0, (int)writer.BaseStream.Length);
                settingsFile.Position = 0;
            }
        }

        /// <summary>
        /// Prefix for per-slot storage paths, for example Slot + "IAPs".
        /// </summary>
        public static string Slot { get; private set; }
        private void InitializeSlotNOTNEWGUI()
        {
            Slot = "Slot0\\";
        }

        private void InitializeTextCharactersPerSecondNOTNEWGUI()
        {
            // A value of 0 is replaced by positive infinity.
            if (Settings.TextCharactersPerSecond == 0)
                Settings.TextCharactersPerSecond = float.PositiveInfinity;
        }
        
        /// <summary>
        /// Finds the largest whole scale at which BaseSize fits the viewport, allowing 10 px of
        /// slack. BaseSize is then set to the viewport height at the base aspect ratio, divided by
        /// that scale. For example, with 480×270 on 1366×768, the scale is 2 (3×480 = 1440 &gt;
        /// 1376), so BaseSize becomes (1365.33, 768) / 2 = (682.67, 384).
        /// </summary>
        private void InitializeFractionalScalingNOTNEWGUI()
        {
            if (!Settings.FractionalScaling)
            {
                var scale = 1f;
                while ((scale + 1) * Settings.BaseSize.X <= GraphicsDevice.Viewport.Width + 10 && (scale + 1) * Settings.BaseSize.Y <= GraphicsDevice.Viewport.Height + 10)
                    scale++;
                Settings.BaseSize = new Vector2(GraphicsDevice.Viewport.Height * Settings.BaseSize.X / Settings.BaseSize.Y, GraphicsDevice.Viewport.Height) / scale;
            }
        }

        private void InitializeSmallPixelScaleNOTNEWGUI()
        {
        }

        private void InitializeDefaultTileSetNOTNEWGUI()
        {
            // A trailing backslash lets tile names be appended directly to the folder.
            if (Settings.DefaultTileSet != null && !EndsWith(Settings.DefaultTileSet, "\\"))
                Settings.DefaultTileSet += '\\';
            tileContentFolder = Settings.DefaultTileSet;
        }

        /// <summary>
        /// Outside the editor, reads Slot + "IAPs" from storage and adds each non-empty line to
        /// IAPs. The file is copied to a buffer before parsing, so the storage stream is closed
        /// first. Any failure, such as a missing file, leaves IAPs as it was.
        /// </summary>
        private void InitializeIAPsNOTNEWGUI()
        {
            if (!editorLaunched)
                try
                {
                    byte[] buffer = null;
                    using (var file = OpenStorageStream(Slot + "IAPs", FileMode.Open))
                    {
                        buffer = new byte[file.Length];
                        file.Read(buffer, 0, (int)file.Length);
                    }
                    using (var reader = new StreamReader(new MemoryStream(buffer)))
                    {
                        string text = null;
                        while ((text = reader.ReadLine()) != null)
                            if (!string.IsNullOrEmpty(text))
                                IAPs.Add(text);
                    }
                }
                catch
                {
                }
        }

        /// <summary>
        /// Does nothing in the editor. A hidden button is made visible instead of acting. The Exit
        /// button, matched by its translated text with "_" shown as spaces, fades and then exits.
        /// Otherwise a GroupedLevelWon handler may take over by returning true; if not, play moves
        /// to postIntro, or to the level named in postAutoloadOnce.
        /// </summary>
        private void MainMenu(Button which)
        {
            if (!editorLaunched)
            {
                if (which == null || which.Visible)
                {
                    if (which != null && which.Text == Localization.Translate(ButtonFunctions.Exit.ToString()).Replace("_", " "))
                        Fade(new Action(() => Exit()));
                    else
                    {
                        var useBuildIn = GroupedLevelWon != null ? GroupedLevelWon(Result) : false;
                        if (useBuildIn == false)
                        {
                            var beginAt = postIntro;
                            if (!String.IsNullOrEmpty(postAutoloadOnce))
                            {
                                var tokens = postAutoloadOnce.Split(new char[0]);
                                postAutoloadOnce = "";
                                try
                                {
                                    GroupsDescription.SelectedGroupAndSpot = new GroupsDescription.GroupAndSpot(int.Parse(tokens[1]), int.Parse(tokens[2]));
                                }
                                catch
                                {
                                }
                                for (var i = 0; i < levels.Count; i++)
                                    if ((tokens[0] == levels[i]) || ("..\\" + tokens[0] == levels[i]))
                                    {
                                        beginAt = i;
                                        break;
                                    }
                            }
                            // The move is relative to the current index, and a beginAt of -1
                            // becomes 0. For example, at index 3 with beginAt 1, ChangeLevel(-2)
                            // lands on 1. If the current level is not in the list, nothing
                            // happens.
                            for (var i = 0; i < levels.Count; i++)
                                if (levels[i] == level)
                                {
                                    ChangeLevel(Math.Max(0, beginAt) - i);
                                    break;
                                }
                        }
                    }
                }
                else
                {
                    if (which != null)
                        which.Visible = true;
                }
            }
        }

        /// <summary>
        /// Ignored while endLevelGUI is a number. GameState names the next action: from Start or
        /// Resume it switches to running and becomes Pause; from Pause it stops and becomes Resume.
        /// </summary>
        private void Start(Button which)
        { 
            if (!double.IsNaN(endLevelGUI))
                return;
            var lastState = GameState;
            if (GameState == GameStates.Pause)
            {
                Simulating = false;
                GameState = GameStates.Resume;
                SetAnimationSpeed(0);
                AudibleSortedSpriteBatch.Sounds.Pause = true;
            }
            else
            {
                Simulating = true;
                GameState = GameStates.Pause;
                SetAnimationSpeed(SimulationStepsPerSecond);
                AudibleSortedSpriteBatch.Sounds.Pause = false;
            }
            // Each asset name has the old state's name replaced by the new one, so
            // "StartButtonStart" is looked up as "StartButtonPause". When ContentLoad yields null,
            // the current asset is kept. Non-empty text is replaced by the translated state name.
            if (start != null)
            {
                start.Texture = ContentLoad<TextureSections>((start.Texture != null ? start.Texture.Name : "").Replace(lastState.ToString(), GameState.ToString())) ?? start.Texture;
                start.TextureDisabled = ContentLoad<TextureSections>((start.TextureDisabled != null ? start.TextureDisabled.Name : "").Replace(lastState.ToString(), GameState.ToString())) ?? start.TextureDisabled;
                start.TextureOver = ContentLoad<TextureSections>((start.TextureOver != null ? start.TextureOver.Name : "").Replace(lastState.ToString(), GameState.ToString())) ?? start.TextureOver;
                start.TexturePush = ContentLoad<TextureSections>((start.TexturePush != null ? start.TexturePush.Name : "").Replace(lastState.ToString(), GameState.ToString())) ?? start.TexturePush;
                start.SoundEffectAction = ContentLoad<SoundEffect>((start.SoundEffectAction != null ? start.SoundEffectAction.Name : "").Replace(lastState.ToString(), GameState.ToString())) ?? start.SoundEffectAction;
                start.SoundEffectOver = ContentLoad<SoundEffect>((start.SoundEffectOver != null ? start.SoundEffectOver.Name : "").Replace(lastState.ToString(), GameState.ToString())) ?? start.SoundEffectOver;
                start.SoundEffectPush = ContentLoad<SoundEffect>((start.SoundEffectPush != null ? start.SoundEffectPush.Name : "").Replace(lastState.ToString(), GameState.ToString())) ?? start.SoundEffectPush;
                start.SoundEffectUnover = ContentLoad<SoundEffect>((start.SoundEffectUnover != null ? start.SoundEffectUnover.Name : "").Replace(lastState.ToString(), GameState.ToString())) ?? start.SoundEffectUnover;
                start.SoundEffectUnpush = ContentLoad<SoundEffect>((start.SoundEffectUnpush != null ? start.SoundEffectUnpush.Name : "").Replace(lastState.ToString(), GameState.ToString())) ?? start.SoundEffectUnpush;
                if (!String.IsNullOrEmpty(start.Text))
                    start.Text = Localization.Translate(GameState.ToString()).Replace("_", " ");
            }
        }

        private void NewLevel0NOTNEWGUI()
        {
            ResetLayersScaleAndMove();
            Result = Results.None;
            GameState = GameStates.Start;
        }

        private void NewLevel1NOTNEWGUI()
        {
            achievementCompleted = false;
            wikiPagePreset = null;
        }

        private void NewLevel2NOTNEWGUI()
        {
            tileContentFolder = Settings.DefaultTileSet;
            specificTileSets = null;
        }

        private void NewLevel3NOTNEWGUI()
        {
            // Removing first keeps the handler attached only once, however often this runs.
            DrawEnds -= HandleStartPaused;
            DrawEnds += HandleStartPaused;
        }

        /// <summary>
        /// A one-shot handler that detaches on the first DrawEnds after a new level. Unless the
        /// level starts paused, is not a game, or is non-interactive or of mode -1, it calls
        /// Start(null). With GameState at Start, as NewLevel0NOTNEWGUI leaves it, that turns
        /// simulation on.
        /// </summary>
        private void HandleStartPaused(GameTime gameTime)
        {
            DrawEnds -= HandleStartPaused;
            if (!LevelSettings.StartPaused && IsGame && LevelSettings.GameMode != GameModes.NonInteractive && LevelSettings.GameMode != (GameModes)(-1))
            {
                if (Simulating)
                    Simulating = false;
                Start(null);
            }
        }

        public event Action OnProfileChanged
        {
            add { onProfileChanged += value; }
            remove { onProfileChanged -= value; }
        }

        public event Action OnShouldClearMemory
        {
            add { onShouldClearMemory += value; }
            remove { onShouldClearMemory -= value; }
        }

        public event Action<string> OnLevelSelected
        {
            add { onLevelSelected += value; }
            remove { onLevelSelected -= value; }
        }
        
        protected void DrawGame(Microsoft.Xna.Framework.GameTime gameTime)
        {
            HandleDrawGame(gameTime);
        }

        public event Action<Microsoft.Xna.Framework.GameTime> UpdateEnds
        {
            add { updateEnds += value; }
            remove { updateEnds -= value; }
        }

        /// <summary>
        /// Disables input and hides the mouse, then waits 10 updates. Over FadeDuration seconds,
        /// the black sprite's alpha follows 1 - |1 - 2·fade|, rising from 0 to 1 and back to 0.
        /// hiddenTask runs once as fade crosses 0.5 and is then cleared, even if it throws. At fade
        /// 1 the handler detaches and input returns. For example, with 1 s at 60 fps, the task runs
        /// about 30 frames after the wait.
        /// </summary>
        private void Fade(Action hiddenTask)
        {
            var initBlackSize = Vector2.Zero;
            hiddenTask = hiddenTask != null ? hiddenTask : new Action(() => { });
            var fade = double.NaN;
            var counter = 10;
            var fadeDuration = Settings.FadeDuration;
            Input.Enabled = false;
            IsMouseVisible = false;
            if (black == null)
                black = new Sprite(ContentLoad<TextureSections>("Black"));
            black.Color = new Color(1f, 1f, 1f, 0f);
            black.Layer = FADE;
            initBlackSize = new Vector2(black.Width, black.Height);
            // Declared before assignment, so the delegate can unsubscribe itself.
            var Fade = default(Action<GameTime>);
            Fade = new Action<GameTime>(delegate (GameTime gameTime)
            {
                if (--counter < 0)
                {
                    if (double.IsNaN(fade))
                        fade = 0;
                    var newFade = Math.Min(1, fade + gameTime.ElapsedGameTime.TotalSeconds / fadeDuration);
                    if (fade < .5 && .5 <= newFade)
                        try
                        {
                            hiddenTask();
                        }
                        finally
                        {
                            hiddenTask = null;
                        }
                    fade = newFade;
                    black.Color = new Color(1f, 1f, 1f, (float)(1 - Math.Abs(1 - 2 * fade)));
                    if (fade >= 1)
                    {
                        UpdateEnds -= Fade;
                        Input.Enabled = true;
                        IsMouseVisible = true;
                    }
                }
            });
            UpdateEnds += Fade;
        }

        protected override void Draw(Microsoft.Xna.Framework.GameTime gameTime)
        {
            // Order: HandleDraw0 runs before the base draw of components, then HandleDraw1, then
            // the optional drawFnc, then HandleDraw2.
            HandleDraw0();
            base.Draw(gameTime);
            HandleDraw1();
            if (drawFnc != null) drawFnc(gameTime);
            HandleDraw2( gameTime);
        }

        protected override void Update(Microsoft.Xna.Framework.GameTime gameTime)
        {
            base.Update(gameTime);
            // Per-frame subscribers such as Fade and Minimize run after base.Update.
            if (updateEnds != null) updateEnds(gameTime);
            // Auto-pause applies only outside the editor, with MinimizeWhenInactive set and no
            // debugger attached. A non-empty notIsActivePaused marks that the game paused itself.
            // A null entry keeps it non-empty when nothing was playing.
            if (!editorLaunched && Settings.MinimizeWhenInactive && !Debugger.IsAttached)
                try
                {
                    if (minimizedGet != null && minimizedSet != null)
                    {
                        if (IsActive)
                            if (notIsActivePaused.Count > 0)
                            {
                                // On return to an active, non-minimized window, the saved volume
                                // is restored. Only sounds this code paused, and that are still
                                // paused, are resumed. The list is cleared, and full screen is
                                // toggled when the user setting is on.
                                var minimized = minimizedGet(Window.Handle);
                                if (minimized != null && minimized.Length == 1)
                                    if (!minimized[0])
                                    {
                                        var volume = notIsActivePausedVolume;
                                        AudibleSortedSpriteBatch.Sounds.Volume = volume;
                                        Button.Volume = volume;
                                        AudibleSortedSpriteBatch.Sounds.Pause = false;
                                        foreach (var item in currentSounds)
                                            if (item.Value == null ? false : notIsActivePaused.Contains(item.Value) && item.Value.State == SoundState.Paused)
                                                item.Value.Resume();
                                        notIsActivePaused.Clear();
                                        if (UserSettings.IsFullScreen)
                                            GraphicsDeviceManager.ToggleFullScreen();
                                    }
                            }
                        if (!IsActive)
                            if (notIsActivePaused.Count == 0)
                            {
                                // On losing focus, sounds are paused and muted, and the previous
                                // volume is saved. If the window is not yet minimized, Minimize
                                // calls minimizedSet on every second inactive update, starting
                                // from count 8 so the first call comes on the second update. It
                                // restores borderless mode and detaches once the window is active
                                // again.
                                var minimized = minimizedGet(Window.Handle);
                                if (minimized != null && minimized.Length == 1)
                                {
                                    AudibleSortedSpriteBatch.Sounds.Pause = true;
                                    notIsActivePausedVolume = AudibleSortedSpriteBatch.Sounds.Volume;
                                    float volume = 0;
                                    AudibleSortedSpriteBatch.Sounds.Volume = volume;
                                    Button.Volume = volume;
                                    foreach (var item in currentSounds)
                                        if (item.Value != null && item.Value.State != SoundState.Paused)
                                        {
                                            item.Value.Pause();
                                            notIsActivePaused.Add(item.Value);
                                        }
                                    if (notIsActivePaused.Count == 0)
                                        notIsActivePaused.Add(null);
                                    if (!minimized[0])
                                    {
                                        int count = 8;
                                        var Minimize = default(Action<Microsoft.Xna.Framework.GameTime>);
                                        Minimize = delegate
                                        {
                                            if (!IsActive)
                                            {
                                                if (++count % 2 == 0)
                                                {
                                                    Window.IsBorderless = false;
                                                    minimizedSet(Window.Handle);
                                                }
                                            }
                                            else
                                            {
                                                Window.IsBorderless = Settings.WindowedIsBorderless;
                                                UpdateEnds -= Minimize;
                                            }
                                        };
                                        UpdateEnds += Minimize;
                                    }
                                }
                            }
                    }
                    // While notIsActivePausedVolume is NaN, the first active frame sets it to 0
                    // and tries to bind static Get and Set from MinimizeBF.Minimized in
                    // MinimizeBF.dll. Without them, minimizedGet stays null and the pause block
                    // above is skipped. Every exception in this block is swallowed.
                    if (IsActive && float.IsNaN(notIsActivePausedVolume))
                    {
                        notIsActivePausedVolume = 0;
                        if (File.Exists("MinimizeBF.dll"))
                        {
                            var assembly = Assembly.LoadFrom("MinimizeBF.dll");
                            if (assembly != null)
                            {
                                var type = assembly.GetType("MinimizeBF.Minimized");
                                if (type != null)
                                {
                                    MethodInfo method = null;
                                    if ((method = type.GetMethod("Get")) != null)
                                        this.minimizedGet = (Func<IntPtr, bool[]>)Delegate.CreateDelegate(typeof(Func<IntPtr, bool[]>), method);
                                    if ((method = type.GetMethod("Set")) != null)
                                        this.minimizedSet = (Action<IntPtr>)Delegate.CreateDelegate(typeof(Action<IntPtr>), method);
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
        }

        #endregion
    }
}
