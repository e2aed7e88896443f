/*
 * Gives controls a look per interaction state and holds the click and dispose handlers for the
 * menu controls. ParseStyleLine fills the scope's per-state arrays (font, text color, text scale,
 * sound and particle names) from style lines. ApplyStyle then copies those arrays for one control
 * and hooks a handler onto DrawEnds that, at the end of each drawn frame, picks the control's
 * state and applies font, scale, color, sounds and particle emitters to match. Style lines must be
 * parsed before ApplyStyle, because later edits to the scope do not reach controls already styled.
 * HandlerScope carries the shared scopes and the profile, speed-button and scroll-canvas handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using static Game.Particle;
using Path = System.IO.Path;

namespace Game
{
    public abstract partial class GameBase : Game
    {
        private sealed partial class StyleScope
        {
            public string[][] ApplyStyle(Control control)
            {
                {
                    // The style arrays are copied here, so this control keeps the values the scope
                    // held at this moment. _textColor[0] is cleared so that the first frame fills
                    // it from the control's own TextColor, which becomes the fallback for states
                    // with no color.
                    control.Priority = 1f;
                    SpriteFontWrapper[] _font = new SpriteFontWrapper[font.Length];
                    Color?[] _textColor = new Color?[textColor.Length];
                    Vector2?[] _textScale = new Vector2?[textScale.Length];
                    string[] _sound = new string[6];
                    string[][] _particle = new string[6][];
                    font.CopyTo(_font, 0);
                    textColor.CopyTo(_textColor, 0);
                    _textColor[0] = null;
                    textScale.CopyTo(_textScale, 0);
                    sound.CopyTo(_sound, 0);
                    for (int i = 0; i < particle.Length; i++)
                    {
                        // Each particle row gets its own new array, so _particle shares no row
                        // with the scope. It is also the value returned to the caller.
                        particle[i].CopyTo(_particle[i] = new string[particle[i].Length], 0);
                    }
                    List<Emitter> currentParticles = new List<Emitter>();
                    // A one-element array serves as a shared slot. The entry stored in
                    // buttonStates and the closures below read and write the same element, so a
                    // level state set through the dictionary shows up in the next frame's styling.
                    GroupsDescription.LevelState[] thisButtonState = new GroupsDescription.LevelState[1] { GroupsDescription.LevelState.NotInGroup };
                    if (control is Button)
                    {
                        root.game.buttonStates[(Button)control] = thisButtonState;
                        // Emitters follow the control. Color and position changes are pushed to
                        // every live emitter. These handlers are chained onto any existing
                        // delegate and are not replaced.
                        control.ColorChanged =
                            (Action)Delegate.Combine(
                                control.ColorChanged,
                                (Action)delegate
                                {
                                    foreach (Emitter particle in currentParticles)
                                    {
                                        particle.Color = control.Color;
                                    }
                                }
                            );
                        control.PositionChanged =
                            (Action)Delegate.Combine(
                                control.PositionChanged,
                                (Action)delegate
                                {
                                    foreach (Emitter particle in currentParticles)
                                    {
                                        particle.Position = control.Position;
                                    }
                                }
                            );
                    }
                    // gSingleLineText is captured once when the style is applied. When it is set,
                    // the disabled variants are never chosen.
                    bool singleLineText = gSingleLineText;
                    // Runs on every DrawEnds until the control is disposed. Most setters are
                    // guarded by an inequality check, so a frame with no state change reassigns
                    // nothing.
                    Action<GameTime> HandleButtonStates = (GameTime gameTime) =>
                        {
                            if (!_textColor[0].HasValue)
                            {
                                _textColor[0] = control.TextColor;
                            }
                            // State index: 0 normal, 1 over, 2 pushed; the disabled variants are
                            // the same plus 3, matching the Default/Over/Push and Disabled* line
                            // keys parsed in ParseStyleLine.
                            int v = control is Button && ((Button)control).Pushed ? 2 : control is Button && ((Button)control).Over ? 1 : 0;
                            if (!singleLineText)
                            {
                            // Adds 3 to pick the disabled variant when the level is Locked, or
                            // when the control is outside any group, disabled, and the game mode
                            // is not NonInteractive. For example, a disabled, pushed button
                            // outside a group gets index 5.
                            if (thisButtonState[0] == GroupsDescription.LevelState.Locked || thisButtonState[0] == GroupsDescription.LevelState.NotInGroup && !control.Enabled && LevelSettings.GameMode != GameModes.NonInteractive) v += 3;
                            }
                            string w = null;
                            // w is the name put in place of "%" in particle names. For states
                            // below NotInGroup, the state is shifted by 19 and given an
                            // "_Occupied" suffix. A shifted value from 4 to 14 becomes "Won" plus
                            // value-3+1; for example, 5 gives Won3.
                            if (thisButtonState[0] < GroupsDescription.LevelState.NotInGroup) w = ((int)thisButtonState[0] + 19 > 3 && (int)thisButtonState[0] + 19 < 15 ? GroupsDescription.LevelState.Won.ToString() + ((int)thisButtonState[0] + 19 - 3 + 1) : ((GroupsDescription.LevelState)((int)thisButtonState[0] + 19)).ToString()) + "_Occupied";
                            else
                                w = thisButtonState[0] == GroupsDescription.LevelState.Locked ? "Locked"
                        : thisButtonState[0] == GroupsDescription.LevelState.JokerInvisibleAndSet ? GroupsDescription.LevelState.Visited.ToString() + "_" + GroupsDescription.LevelState.JokerSet.ToString()
                        : thisButtonState[0] == GroupsDescription.LevelState.NotInGroup ? ""
                        : (int)thisButtonState[0] > 3 && (int)thisButtonState[0] < 15 ? GroupsDescription.LevelState.Won.ToString() + ((int)thisButtonState[0] - 3 + 1) : thisButtonState[0].ToString();
                            // An undefined enum value of -3 formats as its number, so that prefix
                            // is rewritten to "Visited_".
                            if (w.StartsWith("-3_")) w = "Visited_" + w.Substring("-3_".Length);
                            if (control is XControl)
                            {
                                XControl x = (XControl)control;
                                // Each state falls back to slot 0 when it has no value of its own.
                                // Fonts are compared by reference, so the same font object is not
                                // set again.
                                if ((object)x.Font != (object)(_font[v] ?? _font[0]))
                                {
                                    x.Font = _font[v] ?? _font[0];
                                }
                                if (x.TextScale != (_textScale[v] ?? _textScale[0]).Value)
                                {
                                    x.TextScale = (_textScale[v] ?? _textScale[0]).Value;
                                }
                            }
                            else
                            {
                                if ((object)control.Font != (object)(_font[v] ?? _font[0]))
                                {
                                    control.Font = _font[v] ?? _font[0];
                                }
                            }
                            if (control.TextColor != (_textColor[v] ?? _textColor[0]))
                            {
                                control.TextColor = (_textColor[v] ?? _textColor[0]).Value;
                            }
                            if (control is Button)
                            {
                                // Sound slots 1 and 2 hold the over and push sounds; slots 4 and 5
                                // hold the disabled ones. In a disabled state the result is
                                // assigned even when nothing loads, which clears the button's
                                // sound. In an enabled state a failed load keeps the previous
                                // sound.
                                int x = v < 3 ? 0 : 3;
                                SoundEffect textureWrapper = null;
                                if ((textureWrapper = root.game.ContentLoad<SoundEffect>(_sound[1 + x] ?? "")) != null || x > 0)
                                {
                                    ((Button)control).SoundEffectOver = textureWrapper;
                                }
                                if ((textureWrapper = root.game.ContentLoad<SoundEffect>(_sound[2 + x] ?? "")) != null || x > 0)
                                {
                                    ((Button)control).SoundEffectPush = textureWrapper;
                                }
                            }
                            // Drops and disposes emitters whose name, after replacing "%" with w,
                            // is not in the current state's list. i is stepped back after RemoveAt
                            // so that the element shifted into slot i is checked.
                            for (int i = 0; i < currentParticles.Count; i++)
                            {
                                bool exists = false;
                                foreach (string particle in _particle[v])
                                {
                                    if (currentParticles[i].Name == particle.Replace("%", w))
                                    {
                                        exists = true;
                                        break;
                                    }
                                }
                                if (!exists)
                                {
                                    currentParticles[i].Dispose();
                                    currentParticles.RemoveAt(i);
                                    i--;
                                }
                            }
                            // Creates any listed emitter that is not yet live and copies the
                            // control's layer, color, position, visibility and clip so that it
                            // starts in step with the control.
                            foreach (string particle in _particle[v])
                            {
                                bool exists = false;
                                for (int i = 0; i < currentParticles.Count; i++)
                                {
                                    if (currentParticles[i].Name == particle.Replace("%", w))
                                    {
                                        exists = true;
                                        break;
                                    }
                                }
                                if (!exists)
                                {
                                    Emitter emitter = new Emitter(particle.Replace("%", w));
                                    emitter.Layer = control.Layer;
                                    emitter.Color = control.Color;
                                    emitter.Position = control.Position;
                                    emitter.Visible = control.Visible;
                                    emitter.ClipRectangle = control.ClipRectangle;
                                    currentParticles.Add(emitter);
                                }
                            }
                            if (control is Slider)
                            {
                                foreach (Emitter particle in currentParticles)
                                {
                                    // On a slider, emitters move horizontally with the value while
                                    // keeping their own Y. Value 0.5 puts them at Position.X, and
                                    // value 1 puts them half a Width to the right.
                                    particle.Position = new Vector2(control.Position.X + (((Slider)control).Value - .5f) * control.Width, particle.Position.Y);
                                }
                            }
                        };
                    root.game.DrawEnds += HandleButtonStates;
                    // Visibility is pushed to the emitters. Layer and clip are copied only when an
                    // emitter is created.
                    control.VisibleChanged +=
                        delegate
                        {
                            foreach (Emitter particle in currentParticles)
                            {
                                particle.Visible = control.Visible;
                            }
                        };
                    // Teardown disposes the emitters, removes the button's state entry and
                    // detaches the per-frame handler. Without this the handler would keep running
                    // for a dead control.
                    control.Disposed +=
                        delegate
                        {
                            foreach (Emitter particle in currentParticles)
                            {
                                particle.Dispose();
                            }
                            currentParticles.Clear();
                            if (control is Button)
                            {
                                root.game.buttonStates.Remove((Button)control);
                            }
                            root.game.DrawEnds -= HandleButtonStates;
                        };
                    return _particle;
                }
            }
            /// <summary>
            /// Returns true when the first word names one of the six state keys, and false
            /// otherwise so that other parsers can try the line. The rest of the line is a sequence
            /// of Font name, Sound name, TextColor r g b [a], TextScale x [y] and Particle name...
            /// tokens.
            /// </summary>
            public bool ParseStyleLine(string[] word)
            {
                // Index order: Default 0, Over 1, Push 2, and their Disabled forms 3 to 5. This is
                // the order ApplyStyle's handler uses.
                int i = word[0] == "DefaultControl" ? 0 : word[0] == "OverControl" ? 1 : word[0] == "PushControl" ? 2 : word[0] == "DisabledDefaultControl" ? 3 : word[0] == "DisabledOverControl" ? 4 : word[0] == "DisabledPushControl" ? 5 : -1;
                if (i != -1)
                {
                    try
                    {
                        List<string> lst = null;
                        bool hasParticles = false;
                        for (int j = 1; j < word.Length; j++)
                        {
                            bool b = false;
                            if (word[j] == "Font")
                            {
                                try
                                {
                                    // A missing word, or one that is itself a keyword, throws into
                                    // the catch, which clears the slot. So "Font" at the end of a
                                    // line resets that state's font to null.
                                    if (word[j + 1] == "Font" || word[j + 1] == "Particle" || word[j + 1] == "Sound") throw new Exception();
                                    font[i] = root.game.ContentLoad<SpriteFontWrapper>(word[j + 1]);
                                    j++;
                                }
                                catch
                                {
                                    font[i] = null;
                                }
                            }
                            else if (word[j] == "Particle")
                            {
                                if (lst == null)
                                {
                                    lst = new List<string>();
                                }
                                // Particle starts or continues collecting names. A second Particle
                                // token later on the line appends to the same list.
                                b = hasParticles = true;
                            }
                            else if (word[j] == "Sound")
                            {
                                try
                                {
                                    if (word[j + 1] == "Font" || word[j + 1] == "Particle" || word[j + 1] == "Sound") throw new Exception();
                                    sound[i] = word[j + 1];
                                    j++;
                                }
                                catch
                                {
                                    sound[i] = null;
                                }
                            }
                            else if (word[j] == "TextColor")
                            {
                                try
                                {
                                    // The RGB form is stored first. Then j moves past the three
                                    // numbers and a fourth word is tried as alpha. For "TextColor
                                    // 255 0 0" with nothing after, the alpha parse throws and the
                                    // opaque red stays set, with j advanced by 3 only.
                                    textColor[i] = new Color(int.Parse(word[j + 1]), int.Parse(word[j + 2]), int.Parse(word[j + 3]));
                                    j += 3;
                                    textColor[i] = new Color(int.Parse(word[j - 2]), int.Parse(word[j - 1]), int.Parse(word[j]), int.Parse(word[j + 1]));
                                    j++;
                                }
                                catch
                                {
                                }
                            }
                            else if (word[j] == "TextScale")
                            {
                                try
                                {
                                    // One number sets both axes. A second number, when present,
                                    // replaces Y, so "TextScale 2" gives (2,2) and "TextScale 2 3"
                                    // gives (2,3). Parsing uses the invariant culture, so "1.5"
                                    // reads the same under any locale.
                                    textScale[i] = new Vector2(float.Parse(word[j + 1], CultureInfo.InvariantCulture), float.Parse(word[j + 1], CultureInfo.InvariantCulture));
                                    j++;
                                    textScale[i] = new Vector2(textScale[i].Value.X, float.Parse(word[j + 1], CultureInfo.InvariantCulture));
                                    j++;
                                }
                                catch
                                {
                                }
                            }
                            else if (hasParticles)
                            {
                                b = true;
                                lst.Add(word[j]);
                            }
                            // Any keyword other than Particle ends the name list. Plain words
                            // after that point are ignored.
                            if (hasParticles && !b) hasParticles = false;
                        }
                        // When Particle appeared at all, the state's list is replaced, even by an
                        // empty array. So "Particle" followed directly by another keyword removes
                        // the state's particles.
                        if (lst != null)
                        {
                            if (lst.Count > 0)
                            {
                                lst.CopyTo(particle[i] = new string[lst.Count]);
                            }
                            else
                            {
                                particle[i] = new string[0];
                            }
                        }
                    }
                    catch
                    {
                    }
                    // Parse errors are swallowed, but the line still counts as handled.
                    return true;
                }
                return false;
            }
            public void SaveSettingsIfChangedOnce(GameTime gameTime)
            {
                // Removes the subscription that the ScheduleSave handlers add, then saves through
                // the game.
                root.game.DrawEnds -= SaveSettingsNextFrameIfChanged;
                root.game.SaveSettingsIfChanged();
            }
            public void ScheduleSaveOnMusicSliderDisposed(object sender, EventArgs e)
            {
                // Removing before adding leaves at most one subscription, even when several
                // sliders are disposed in the same frame.
                root.game.DrawEnds -= SaveSettingsNextFrameIfChanged;
                root.game.DrawEnds += SaveSettingsNextFrameIfChanged;
            }
            public void SelectNextSpot(Button which)
            {
                selectNextPreviousSpot(true);
            }
            public void SelectPreviousSpot(Button which)
            {
                selectNextPreviousSpot(false);
            }
            public void ChangeSpeed(Button which)
            {
                // Clicking the speed button that already shows its "_Active" texture does nothing.
                if (!Game.EndsWith(((Sprite)which).Texture.Name, "_Active"))
                {
                    for (int i = 0; i < root.game.speedButtons.Count; i++)
                    {
                        if (root.game.speedButtons[i] == which)
                        {
                            // The clicked button's index sets the simulation speed and its texture
                            // gains "_Active". Every other button has "_Active" stripped. The
                            // over, push and disabled textures are then rebuilt from each new base
                            // name.
                            root.game.SimulationStepsPerSecond = GetSpeedButtonSpeed(i);
                            ((Sprite)root.game.speedButtons[i]).Texture = root.game.ContentLoad<TextureSections>(((Sprite)root.game.speedButtons[i]).Texture.Name + "_Active");
                        }
                        else
                        {
                            ((Sprite)root.game.speedButtons[i]).Texture = root.game.ContentLoad<TextureSections>(((Sprite)root.game.speedButtons[i]).Texture.Name.Replace("_Active", ""));
                        }
                        root.game.speedButtons[i].TextureOver = root.game.ContentLoad<TextureSections>(((Sprite)root.game.speedButtons[i]).Texture.Name + "_Over");
                        root.game.speedButtons[i].TexturePush = root.game.ContentLoad<TextureSections>(((Sprite)root.game.speedButtons[i]).Texture.Name + "_Push");
                        root.game.speedButtons[i].TextureDisabled = root.game.ContentLoad<TextureSections>(((Sprite)root.game.speedButtons[i]).Texture.Name + "_Disabled");
                    }
                    // Animations only run at simulation speed in Start and while running (Pause); in other states
                    // they are set to 0.
                    root.game.SetAnimationSpeed(root.game.GameState == GameBase.GameStates.Start || root.game.GameState == GameBase.GameStates.Pause ? root.game.SimulationStepsPerSecond : 0f);
                }
            }
            public void ScheduleSaveOnSoundsSliderDisposed(object sender, EventArgs e)
            {
                root.game.DrawEnds -= SaveSettingsNextFrameIfChanged;
                root.game.DrawEnds += SaveSettingsNextFrameIfChanged;
            }
            public void LoadSelectedLevel(Button which)
            {
                // Passes the clicked button on to loadSelected.
                loadSelected(which);
            }
            public void ScheduleSaveOnAmbientSliderDisposed(object sender, EventArgs e)
            {
                root.game.DrawEnds -= SaveSettingsNextFrameIfChanged;
                root.game.DrawEnds += SaveSettingsNextFrameIfChanged;
            }
            public void ScheduleSaveOnEffectsSliderDisposed(object sender, EventArgs e)
            {
                root.game.DrawEnds -= SaveSettingsNextFrameIfChanged;
                root.game.DrawEnds += SaveSettingsNextFrameIfChanged;
            }
            public void ScheduleSaveOnDifficultySliderDisposed(object sender, EventArgs e)
            {
                root.game.DrawEnds -= SaveSettingsNextFrameIfChanged;
                root.game.DrawEnds += SaveSettingsNextFrameIfChanged;
            }
            public void ScheduleSaveOnToggleDisposed(object sender, EventArgs e)
            {
                root.game.DrawEnds -= SaveSettingsNextFrameIfChanged;
                root.game.DrawEnds += SaveSettingsNextFrameIfChanged;
            }
        }
        /// <summary>
        /// Holds the words of the line being processed, for handlers that need them.
        /// </summary>
        private sealed class LineScope
        {
            public string[] word;
        }
        private sealed partial class HandlerScope
        {
            /// <summary>
            /// References to the other scopes let these handlers reach shared game state, style
            /// data and the profile list.
            /// </summary>
            public GameBase.LineScope line;
            public GameBase.StyleScope style;
            public GameBase.OnceScope once;
            public GameBase.SpotsScope spots;
            public GameBase.SoundsScope sounds;
            public GameBase.RootScope root;
            public Action UpdateAchievements;
            public Control control;
            public bool fromTemplate;
            public bool noFade_;
            public bool additive;
            public int pos;
            public string load;
            public Action<Button> LoadLevel;
            public bool scaleToText;
            public int bonusLevels;
            public bool loadHighestFrom;
            public HandlerScope() { }
            public void DeleteProfile(Button which)
            {
                // Deleting needs at least two profiles, so one always remains. The work runs only
                // after the confirmation dialog accepts.
                if (root.game.Profiles.Count > 1)
                {
                    root.game.CreateConfirmationGUI(
                        delegate
                        {
                            string exe = null;
                            // The storage root comes from the real file path of the current slot's
                            // player info. Removing the Slot+PlayerInfo suffix and adding "Slot"
                            // gives the base that numbered profile folders are named after.
                            using (Stream slot = Game.OpenStorageStream(GameBase.Slot + GameBase.PlayerInfo, FileMode.Open))
                            {
                                if (slot is FileStream)
                                    exe = ((FileStream)slot).Name;
                            }
                            if (!string.IsNullOrEmpty(exe) && Game.EndsWith(exe, GameBase.Slot.Replace('\\', Path.DirectorySeparatorChar) + GameBase.PlayerInfo))
                            {
                                exe = (exe.Substring(0, exe.Length - (GameBase.Slot + GameBase.PlayerInfo).Length) + "Slot").Replace('\\', Path.DirectorySeparatorChar);
                                Directory.Delete(exe + root.game.CurrentProfile, true);
                                uint ii = (uint)root.game.CurrentProfile;
                                try
                                {
                                    // Closes the numbering gap. For example, deleting profile 1
                                    // out of Slot0 to Slot3 moves Slot2 to Slot1 and Slot3 to
                                    // Slot2, then stops when Slot4 cannot be moved.
                                    for (; ; )
                                    {
                                        Directory.Move(exe + (ii + 1), exe + ii);
                                        ii++;
                                    }
                                }
                                catch
                                {
                                }
                            }
                            for (int i = 0; i < root.game.Profiles.Count; i++)
                            {
                                // The disabled list item marks the current profile. If it is the
                                // last used item, the previous item becomes current, and Slot and
                                // the settings move down one index before the entry is removed.
                                if (style.scrollableCanvasItems[i].Enabled == false)
                                {
                                    if (i == style.ScrollableCanvasItemsLimitCount - 1)
                                    {
                                        style.scrollableCanvasItems[i].Enabled = true;
                                        style.scrollableCanvasItems[i - 1].Enabled = false;
                                        GameBase.Slot = "Slot" + (root.game.CurrentProfile = (GameBase.CurrentProfileWrapper)((uint)root.game.CurrentProfile - 1)) + "\\";
                                        UpdateAchievements();
                                        Game.WriteSettings("Settings.ini", root.game.CurrentProfile);
                                    }
                                    root.game.Profiles.RemoveAt(i);
                                    if (root.game.onProfileChanged != null)
                                        root.game.onProfileChanged();
                                    break;
                                }
                            }
                            style.ScrollableCanvasItemsLimitCount = (uint)root.game.Profiles.Count;
                            // The item just past the new count is the one left over by the
                            // deletion, so it is hidden.
                            style.scrollableCanvasItems[(int)style.ScrollableCanvasItemsLimitCount].Visible = false;
                            for (int i = 0; i < root.game.Profiles.Count; i++)
                            {
                                style.scrollableCanvasItems[i].Text = root.game.Profiles[i].Name;
                            }
                            if (style.scrollCanvas != null)
                            {
                                // Stepping through 0 and 1 means the final value is always set
                                // after a different value. With three profiles and current profile
                                // 2, the final value is 2/2 = 1.
                                style.scrollCanvas.Value = 0;
                                style.scrollCanvas.Value = 1;
                                style.scrollCanvas.Value = (float)root.game.CurrentProfile / (style.ScrollableCanvasItemsLimitCount - 1);
                            }
                        },
                        "DeleteProfileConfirmationGUI"
                    );
                }
            }
            public void SelectProfile(Button which)
            {
                // The item wrapping the clicked button is disabled to mark it as current, and all
                // others are enabled. Choosing item 2 sets Slot to "Slot2\" and stores the choice
                // in Settings.ini.
                for (int i = 0; i < style.scrollableCanvasItems.Count; i++)
                {
                    if (style.scrollableCanvasItems[i].Wrapped == which)
                    {
                        style.scrollableCanvasItems[i].Enabled = false;
                        GameBase.Slot = "Slot" + (root.game.CurrentProfile = (GameBase.CurrentProfileWrapper)(uint)i) + "\\";
                        UpdateAchievements();
                        if (root.game.onProfileChanged != null)
                            root.game.onProfileChanged();
                        Game.WriteSettings("Settings.ini", root.game.CurrentProfile);
                    }
                    else
                    {
                        style.scrollableCanvasItems[i].Enabled = true;
                    }
                }
            }
            public void RemoveSpeedButton(object sender, EventArgs e)
            {
                // Uses the captured control, not sender, to remove the speed button from the list.
                root.game.speedButtons.Remove((Button)control);
            }
            public void ClearScrollCanvas(object sender, EventArgs e)
            {
                // Clears the shared scroll canvas reference only when it still points at this
                // control.
                if (style.scrollCanvas == control)
                {
                    style.scrollCanvas = null;
                }
            }
        }
    }
}
