/*
 * Runs per-frame camera and screen upkeep for the game and the editor, and also handles
 * confirmation dialogs and achievement progress. HandleDraw0, HandleDraw1 and HandleDraw2 share
 * state across a frame. When FlattenBackground is on, HandleDraw0 points drawing at
 * StaticBackground's render target and hides live objects. HandleDraw2 later shows them again,
 * disposes the baked tiles and returns to the back buffer, and both steps wait for FrameCount to
 * be 3. HandleDraw2 also runs an idle timeout that advances the level, runs wheel zoom and edge
 * scrolling that move layers below GUI and then clamp the view, and saves the mouse, keyboard and
 * wheel states that the next frame compares against. Achievement progress only rises and is
 * rewritten to storage on each change, and a confirmation dialog is an assigned level loaded
 * additively whose answer button runs the caller's action.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using Color = Microsoft.Xna.Framework.Color;
using System.Globalization;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Game
{
    public abstract partial class GameBase : Game
    {
        /// <summary>
        /// Achievements are refreshed by reloading them through LoadAchievements.
        /// </summary>
        private void UpdateAchievements()
        {
            LoadAchievements();
        }

        /// <summary>
        /// Loads the level assigned to confirmationGUI with LoadAdditiveTo set to the current
        /// level, and runs onConfirmation when its confirming button is pushed. With no assignment, no
        /// matching level or no confirming control, onConfirmation runs at once.
        /// </summary>
        public void CreateConfirmationGUI(Action onConfirmation, string confirmationGUI)
        {
            var simulating = Simulating;
            // The control hook below captures this flag. It becomes true only when a control with
            // an answer text is created, and at the end it decides whether onConfirmation must run
            // at once.
            var success = false;

            // The lookup replaces confirmationGUI with the mapped level name. On a miss the method
            // goes straight to the final check and runs onConfirmation directly.
            if (Settings.Assignments.TryGetValue(confirmationGUI, out confirmationGUI))
            {
                // Names are compared against levels with the extension, so a name without it gets
                // ".lvl" appended.
                if (!confirmationGUI.EndsWith(".lvl"))
                    confirmationGUI = confirmationGUI + ".lvl";

                // i is the index of the current level in levels and j the index of the dialog
                // level. Both stay -1 until found, and nothing is loaded unless both are found.
                var i = -1;
                var j = -1;
                for (var k = 0; k < levels.Count; k++)
                {
                    if (level == levels[k])
                        i = k;

                    // An entry also matches when it is stored with a leading parent-folder prefix.
                    if (confirmationGUI == levels[k] || "..\\" + confirmationGUI == levels[k])
                        j = k;

                    // The dialog is loaded once, on the first iteration where both indices are
                    // known, and the loop then breaks.
                    if (i != -1 && j != -1)
                    {
                        // level is restored after the additive load below, so the current level
                        // name stays that of the level being played.
                        var keepLevel = level;
                        // LoadAdditiveTo is set only for the duration of the single ChangeLevel
                        // call and is cleared right after it.
                        LoadAdditiveTo = level;

                        // The explicit ActionRef type is needed because an anonymous delegate with
                        // a ref parameter cannot be typed by var. Holding it in a local lets the
                        // same instance be removed from OnControlCreated afterward.
                        var lam = default(ActionRef<Control, string, ReadOnlyCollection<string>, Particle.Emitter, bool, ReadOnlyCollection<string>>);

                        // Called for each control created while the hook is attached. visible is
                        // passed by ref so the hook can hide the control being created.
                        lam = 
                            delegate(Control control, string text, ReadOnlyCollection<string> assignments, Particle.Emitter particleEmitter, ref bool visible, ReadOnlyCollection<string> postAssignments)
                            {
                                // These two texts mark a confirming answer. The match is exact,
                                // including the leading quote character.
                                if (text == "\"Yes." || text == "\"Walk away from the device.")
                                {
                                    // The dialog closes and the action runs when the answer is pushed.
                                    success = true;
                                    // The push handler is attached only to Button controls. A
                                    // matching non-button still sets success, which stops the call
                                    // at the end even though no action is wired.
                                    if (onConfirmation != null && control is Button)
                                        ((Button)control).Push += which => { EscapePressed(null); onConfirmation(); };
                                }
                                // Once an answer has been seen while level is the dialog level,
                                // that control and each later one created during the load start
                                // hidden.
                                if (level == levels[j] && success)
                                {
                                    visible = false;
                                    if (control is Button || text.EndsWith(".sprite"))
                                    {
                                        postAssignments = postAssignments.ToReadOnlyCollection(s => s != "Close");
                                    }
                                }
                            };

                        // The hook is attached only around this ChangeLevel call, so controls
                        // created by other loads are not affected.
                        OnControlCreated += lam;

                        // ChangeLevel takes a relative step. With the current level at index 2 and
                        // the dialog at index 5 it gets 3, and a dialog listed before the current
                        // level gives a negative step.
                        ChangeLevel(j - i);

                        OnControlCreated -= lam;

                        // Clearing LoadAdditiveTo and restoring level undoes the temporary state,
                        // so later level changes start from the level that was showing.
                        LoadAdditiveTo = null;
                        level = keepLevel;

                        break;
                    }
                }
            }

            // Reached when there is no assignment, no matching pair of levels, or no answer
            // control in the dialog. The action then runs synchronously with no prompt.
            if (!success && onConfirmation != null)
                onConfirmation();
        }

        /// <summary>
        /// Returns an achievement's current progress, or 0 when achievements are not loaded or the
        /// index is past the end.
        /// </summary>
        public static uint GetAchievement(uint achievementNumber)
        {
            if (achievements == null || achievementNumber >= achievements.Length)
                return 0;
            // Each entry holds its progress in Key and its goal in Value.
            return achievements[achievementNumber].Key;
        }

        public static void SetAchievement(uint achievementNumber, uint value)
        {
            // Progress only rises. A value not above the current Key, an out-of-range index or
            // unloaded achievements leave everything unchanged.
            if (achievements != null && achievementNumber < achievements.Length && value > achievements[achievementNumber].Key)
            {
                var level = achievements[achievementNumber].Key;
                // The new progress is capped at the goal: with Key 3, goal 5 and value 7, the
                // entry becomes 5.
                achievements[achievementNumber] = new KeyValuePair<uint, uint>(Math.Min(value, achievements[achievementNumber].Value), achievements[achievementNumber].Value);
                // Nothing is written when the cap leaves progress unchanged, for example when it
                // is already at goal 5 and 7 is passed.
                if (level != achievements[achievementNumber].Key)
                {
                    try
                    {
                        // Every progress value is rewritten, one Key per line in array order, to a
                        // storage file named after the slot, replacing the previous file. Any
                        // write failure is swallowed, so the in-memory progress still stands.
                        using (var output = new StreamWriter(OpenStorageStream(Slot + "Achievements", FileMode.Create)))
                        {
                            foreach (var tuple in achievements)
                                output.WriteLine(tuple.Key);
                        }
                    }
                    catch
                    {
                    }
                    // achievementCompleted is raised only on the call that moves progress from
                    // below the goal to at or above it. Going from 3 to 5 with goal 5 sets it, and
                    // later calls do not.
                    if (level < achievements[achievementNumber].Value && achievements[achievementNumber].Key >= achievements[achievementNumber].Value)
                        achievementCompleted = true;
                }
            }
        }

        void ShowIAP(string name)
        {
        }

        /// <summary>
        /// Appends tile-set sections to a decoration file, each after a blank line, and writes
        /// nothing for settings left at their defaults.
        /// </summary>
        void HandleTileSets(TextWriter decorationFile)
        {
            // The folder line is written only when it differs from Settings.DefaultTileSet.
            if (tileContentFolder != Settings.DefaultTileSet)
            {
                decorationFile.WriteLine();
                decorationFile.WriteLine("TileContentFolder " + tileContentFolder);
            }
            if (specificTileSets.Count > 0)
            {
                decorationFile.WriteLine();
                decorationFile.WriteLine("SpecificTileSets");
                // One line per entry, as "X Y name". The coordinates use the invariant culture so
                // the text reads the same whatever the machine's locale.
                foreach (var pair in specificTileSets)
                    decorationFile.WriteLine(pair.Key.X.ToString(CultureInfo.InvariantCulture) + " " + pair.Key.Y.ToString(CultureInfo.InvariantCulture) + " " + pair.Value);
            }
        }

        /// <summary>
        /// First per-frame draw step: runs a deferred level load, starts the background capture and
        /// keeps the focus object inside the focus border.
        /// </summary>
        void HandleDraw0()
        {
            // A DeferLaunch value of 2 is used up here, so the deferred LoadLevel runs once, on
            // the first call after the value is set.
            if (DeferLaunch == 2)
            {
                DeferLaunch = 0;
                LoadLevel();
            }

            if (Settings.FlattenBackground)
            {
                // The static background object is created lazily, on the first frame that needs
                // it.
                if (StaticBackground == null)
                    StaticBackground = new StaticBackgroundClass(this);
                // FrameCount stays 0 until something raises it. From then each call advances it
                // and the capture runs when it reaches 3, so a count of 1 triggers the capture on
                // the second call after.
                if (StaticBackground.FrameCount > 0)
                    StaticBackground.FrameCount++;
                if (StaticBackground.FrameCount == 3)
                {
                    // From here until HandleDraw2 resets it, drawing goes to the static
                    // background's render target instead of the screen.
                    GraphicsDevice.SetRenderTarget(StaticBackground.RenderTarget);

                    // The black overlay is hidden so it is not baked into the background.
                    if (black != null)
                        ((OrderedDrawableGameComponent)black).Visible = false;

                    // Each visible game object is recorded in Invisibled so it can be hidden for
                    // the capture and shown again in HandleDraw2.
                    foreach (var gameObject in GameObject.GameObjects)
                        if (gameObject.Visible)
                            StaticBackground.Invisibled.Add(gameObject);

                    // Visible tiles on layers 0 and up are disposed, unless Preserve lists them,
                    // in which case they are kept and hidden with the objects. Tiles on negative
                    // layers stay visible and are what gets drawn into the render target.
                    for (var i = 0; i < DecorativeTile.DecorativeTiles.Count; i++)
                        if (DecorativeTile.DecorativeTiles[i].Layer >= 0 && DecorativeTile.DecorativeTiles[i].Visible)
                        {
                            if (!StaticBackground.Preserve.Contains(DecorativeTile.DecorativeTiles[i]))
                            {
                                // Stepping i back relies on Dispose taking the tile out of
                                // DecorativeTiles, so the tile that moves into slot i is checked
                                // next.
                                DecorativeTile.DecorativeTiles[i].Dispose();
                                i--;
                            }
                            else
                                StaticBackground.Invisibled.Add(DecorativeTile.DecorativeTiles[i]);
                        }

                    // Hides each recorded sprite and emitter. Emitters that are already hidden are
                    // dropped from the list so the restore pass does not show them.
                    for (var i = 0; i < StaticBackground.Invisibled.Count; i++)
                    {
                        if (StaticBackground.Invisibled[i] is Sprite)
                            ((OrderedDrawableGameComponent)(Sprite)StaticBackground.Invisibled[i]).Visible = false;
                        if (StaticBackground.Invisibled[i] is Particle.Emitter)
                            if (((Particle.Emitter)StaticBackground.Invisibled[i]).Visible)
                                ((Particle.Emitter)StaticBackground.Invisibled[i]).Visible = false;
                            else
                            {
                                // The removal shifts later entries down, which is why i steps
                                // back.
                                StaticBackground.Invisibled.RemoveAt(i);
                                i--;
                            }
                    }
                }
            }

            ///////////////////////////////////////////////////////////////////// FOLLOW THE FOCUS OBJECT
            if (IsGame && FocusObject != null)
            {
                // The focus object's layer supplies the base size, the isometric scale and the
                // viewport transform used to place the object on screen.
                var focusLayer = Sprite.Layers[FocusObject.Layer];
                // focusPosition is the object's centre in screen space, relative to the screen
                // centre. It is rescaled by the layer's base scale over the fit factor of the base
                // in the window, so it can be compared with FocusBorder.
                var focusPosition = (Vector2.Transform(FocusObject.Position + 0.5f * new Vector2(focusLayer.Base.Width, focusLayer.Base.Height) / new Vector2(focusLayer.Viewport.IsometricTranslation.X.X, focusLayer.Viewport.IsometricTranslation.Y.Y), Matrix.Invert(focusLayer.FromViewport)) - 0.5f * new Vector2(GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height)) * (focusLayer.Base.Scale / Math.Min(GraphicsDevice.Viewport.Width / focusLayer.Base.Width, GraphicsDevice.Viewport.Height / focusLayer.Base.Height));

                // FocusBorder holds a centre in X,Y and a size in Z,W, and this turns it into
                // left, top, right and bottom edges. For example, (0, 0, 100, 50) gives (-50, -25,
                // 50, 25).
                var border = new Vector4(FocusBorder.X - 0.5f * FocusBorder.Z, FocusBorder.Y - 0.5f * FocusBorder.W, FocusBorder.X + 0.5f * FocusBorder.Z, FocusBorder.Y + 0.5f * FocusBorder.W);
                // Min and Max keep the edges in order even when a size is negative.
                border = new Vector4(Math.Min(border.X, border.Z), Math.Min(border.Y, border.W), Math.Max(border.X, border.Z), Math.Max(border.Y, border.W));
                // A border with zero width or height is widened by a tiny amount on each side so
                // it has a nonzero extent.
                if (border.X == border.Z)
                {
                    border.X -= 0.00001f;
                    border.Z += 0.00001f;
                }
                if (border.Y == border.W)
                {
                    border.Y -= 0.00001f;
                    border.W += 0.00001f;
                }

                // shift is how far the focus lies outside the border on each axis. With a right
                // edge of 50 and the focus at x = 80, shift.X is 30. Inside the border shift stays
                // zero and the camera does not move.
                var shift = Vector2.Zero;
                if (focusPosition.X < border.X)
                    shift.X += focusPosition.X - border.X;
                if (focusPosition.Y < border.Y)
                    shift.Y += focusPosition.Y - border.Y;
                if (focusPosition.X > border.Z)
                    shift.X += focusPosition.X - border.Z;
                if (focusPosition.Y > border.W)
                    shift.Y += focusPosition.Y - border.W;

                if (shift != Vector2.Zero)
                {
                    // The pixel shift is turned into base units and applied to layers below GUI,
                    // so the GUI stays put while the world follows the focus.
                    shift /= Settings.BaseSize;
                    foreach (var layerValue in Sprite.Layers)
                        if (layerValue.Index < GUI)
                            layerValue.Viewport.Offset += shift;
                }
            }
        }

        /// <summary>
        /// Editor overlay: writes the current level name near the bottom left while the mouse is
        /// over the base area.
        /// </summary>
        void HandleDraw1()
        {
            // Skipped in non-interactive levels and while drawFnc is DrawGame.
            if (LevelSettings.GameMode != GameModes.NonInteractive && drawFnc != DrawGame)
            {
                var mousePosition = new Vector2(lastMouseState.X, lastMouseState.Y) - 0.5f * new Vector2(GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height);
                // borders is half the base area as drawn in the window. With BaseSize 800x600 and
                // a 1600x900 window the divisor is max(0.5, 0.667) = 0.667, which gives
                // half-extents of 600 by 450 around the window centre.
                var borders = 0.5f * (Settings.BaseSize / Math.Max(Settings.BaseSize.X / GraphicsDevice.Viewport.Width, Settings.BaseSize.Y / GraphicsDevice.Viewport.Height));
                if (mousePosition.X >= -borders.X && mousePosition.X <= borders.X && mousePosition.Y >= -borders.Y && mousePosition.Y <= borders.Y)
                {
                    var newLevel = "";
                    // Each character is measured on its own. A character the default font cannot
                    // measure throws and is replaced by '?', so the name can still be drawn.
                    foreach (var c in level)
                    {
                        try
                        {
                            Sprite.DefaultFont.MeasureString("" + c);
                            newLevel += c;
                        }
                        catch
                        {
                            newLevel += "?";
                        }
                    }
                    // An empty level name draws an empty string. The text sits three line heights
                    // above the bottom, left-aligned, in red on the EDITORGUI layer.
                    Sprite.DrawString(Sprite.DefaultFont, (!string.IsNullOrEmpty(newLevel) ? ("Current Level: " + newLevel) : ""), 3 * new Vector2(0, -Sprite.DefaultFont.MeasureString(" ").Y), Sprite.HorizontalAlignment.Left, Sprite.VerticalAlignment.Bottom, Color.Red, 0, Vector2.One, EDITORGUI);
                }
            }
        }

        /// <summary>
        /// Last per-frame draw step: idle timeout, camera zoom and scrolling, the saved input
        /// snapshot, and the end of a background capture.
        /// </summary>
        void HandleDraw2(GameTime gameTime)
        {
            // timeout holds an absolute deadline in game seconds, and NaN or positive infinity
            // switches the idle check off.
            if (!double.IsNaN(timeout) && !double.IsPositiveInfinity(timeout))
            {
                // Without an EscapePressed handler the cursor is hidden while the countdown runs.
                if (IsMouseVisible && EscapePressed == null)
                    IsMouseVisible = false;

                // A negative timeout is a length still to be turned into a deadline: -30 at 100
                // seconds becomes 130.
                if (timeout < 0)
                    timeout = gameTime.TotalGameTime.TotalSeconds - timeout;

                // Input is checked only while the window is active, but the deadline below is
                // checked every frame.
                if (IsActive)
                {
                    bool resetTimeout = false;

                    // This state is compared with lastMouseState, which the previous call saved,
                    // so only changes in button state count.
                    var mouseState = Input.Mouse.GetState();

                    // Buttons are checked in the order left, middle, right.
                    for (var button = 0; button < 3; button++)
                    {
                        var pressed = button == 0 ? mouseState.LeftButton : button == 1 ? mouseState.MiddleButton : mouseState.RightButton;
                        var prev = button == 0 ? lastMouseState.LeftButton : button == 1 ? lastMouseState.MiddleButton : lastMouseState.RightButton;
                        if (pressed == ButtonState.Pressed && prev == ButtonState.Released)
                        {
                            // Only a newly pressed button counts, and only the first one found. A
                            // left click on an enabled, visible control under the cursor does not
                            // count, but on a menu, where any input restarts the countdown.
                            resetTimeout = true;
                            if (button == 0)
                                foreach (var item in controls)
                                    if (((OrderedDrawableGameComponent)item).Enabled && ((OrderedDrawableGameComponent)item).Visible && item.Contains(Vector2.Transform(new Vector2(mouseState.X, mouseState.Y), Sprite.Layers[item.Layer].FromViewport)))
                                    {
                                        resetTimeout = EscapePressed != null;
                                        break;
                                    }
                            break;
                        }
                    }

                    // A newly pressed key also counts, but keys are checked only when no button
                    // already did.
                    if (!resetTimeout)
                    {
                        var keyState = Input.Keyboard.GetState();
                        foreach (var pressedKey in keyState.GetPressedKeys())
                            if (!lastKeyState.IsKeyDown(pressedKey))
                            {
                                resetTimeout = true;
                                break;
                            }
                    }

                    // A timeout of 0 makes the deadline check below pass in this same frame. On a
                    // menu (a screen with a Back) input restarts the countdown instead.
                    if (resetTimeout)
                        timeout = EscapePressed != null ? gameTime.TotalGameTime.TotalSeconds - idleTimeout : 0;
                }

                // When the deadline passes, the cursor is shown, every control is disabled and the
                // game advances by one level.
                if (timeout <= gameTime.TotalGameTime.TotalSeconds)
                {
                    IsMouseVisible = true;
                    foreach (var item in controls)
                        ((OrderedDrawableGameComponent)item).Enabled = false;
                    ChangeLevel(1);
                }
            }


            ///////////////////////////////////////////////////////////////////// MOVE THE CAMERA
            var mouseState2 = Microsoft.Xna.Framework.Input.Mouse.GetState();
            // The wheel is read from the framework mouse directly and saved in
            // lastScrollWheelValue at the end of this method, so each frame reacts only to the
            // change since the previous frame.
            var scrollWheelValue = mouseState2.ScrollWheelValue;
            // Zoom and scroll run only when input is enabled, outside non-interactive game levels,
            // while unPause is not set, and when UseZoom asks for manual zoom.
            if (Input.Enabled && (LevelSettings.GameMode != GameModes.NonInteractive || !IsGame) && !unPause && UseZoom != Zoom.None && UseZoom != Zoom.Auto)
            {
                var scale = 1f;
                var direction = Vector2.Zero;
                // In the editor either Control key must be held. Any wheel change counts as one
                // step, whatever its size: a drop in the wheel value multiplies the scale by 10/9,
                // and a rise multiplies it by 9/10.
                if (IsGame || Input.Keyboard.GetState().IsKeyDown(Keys.LeftControl) || Input.Keyboard.GetState().IsKeyDown(Keys.RightControl))
                    if (lastScrollWheelValue != scrollWheelValue)
                        scale = (lastScrollWheelValue - scrollWheelValue > 0) ? 10f / 9 : 9f / 10;
                var mousePosition = new Vector2(mouseState2.X, mouseState2.Y) - 0.5f * new Vector2(GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height);
                var borders = 0.5f * new Vector2(GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height);
                if (IsGame || Input.Keyboard.GetState().IsKeyDown(Keys.LeftControl) || Input.Keyboard.GetState().IsKeyDown(Keys.RightControl))
                    if (mousePosition.X >= -borders.X && mousePosition.X <= borders.X && mousePosition.Y >= -borders.Y && mousePosition.Y <= borders.Y)
                    {
                        // Edge scrolling uses the outer tenth of each half of the window. In a
                        // 1280-wide window the half-width of 640 shrinks to 576, so a mouse 600
                        // pixels right of centre scrolls right.
                        borders = 0.9f * borders;
                        if (mousePosition.X < -borders.X)
                            direction += -Vector2.UnitX;
                        if (mousePosition.X > borders.X)
                            direction += Vector2.UnitX;
                        if (mousePosition.Y < -borders.Y)
                            direction += -Vector2.UnitY;
                        if (mousePosition.Y > borders.Y)
                            direction += Vector2.UnitY;
                    }
                if (scale != 1 || direction != Vector2.Zero)
                {
                    // Zoom.Mouse zooms around the cursor, and every other mode zooms around the
                    // window centre.
                    var anchor = UseZoom == Zoom.Mouse ? mousePosition : UseZoom == Zoom.Screen ? Vector2.Zero : Vector2.Zero;
                    var first = true;
                    // Only layers below GUI move. A pure scroll skips layers already at the
                    // maximum zoom-out scale, while a zoom step applies to all of them.
                    foreach (var layerValue in Sprite.Layers)
                        if (layerValue.Index < GUI && (scale != 1 || direction != Vector2.Zero && layerValue.Viewport.Scale != Settings.MaxZoomOut * Vector2.One))
                        {
                            if (direction != Vector2.Zero)
                            {
                                // A 10-pixel step is turned into layer units by dividing by the
                                // layer's base size times the fit factor of that base in the
                                // window.
                                layerValue.Viewport.Offset += 10 * direction / (new Vector2(layerValue.Base.Width, layerValue.Base.Height) * Math.Min(GraphicsDevice.Viewport.Width / layerValue.Base.Width, GraphicsDevice.Viewport.Height / layerValue.Base.Height));
                                // In the editor, the first layer moved also adds the change,
                                // scaled back to pixels, into LevelSettings.Offset, so the level's
                                // saved view follows the camera.
                                if (first && !IsGame)
                                    LevelSettings.Offset += layerValue.Viewport.Scale * 10 * direction;
                            }
                            if (scale != 1)
                            {
                                // The offset is moved by the anchor, the scale is changed, and the
                                // offset is moved back by the same pixel amount, so the rescale is
                                // taken about the anchor.
                                layerValue.Viewport.Offset += anchor / (new Vector2(layerValue.Base.Width, layerValue.Base.Height) * Math.Min(GraphicsDevice.Viewport.Width / layerValue.Base.Width, GraphicsDevice.Viewport.Height / layerValue.Base.Height));
                                if (first && !IsGame)
                                    LevelSettings.Offset += layerValue.Viewport.Scale * anchor;
                                // The scale is capped on each axis at MaxZoomOut, so zooming out
                                // stops there.
                                layerValue.Viewport.Scale = Vector2.Min(Settings.MaxZoomOut * Vector2.One, scale * layerValue.Viewport.Scale);
                                layerValue.Viewport.Offset -= anchor / (new Vector2(layerValue.Base.Width, layerValue.Base.Height) * Math.Min(GraphicsDevice.Viewport.Width / layerValue.Base.Width, GraphicsDevice.Viewport.Height / layerValue.Base.Height));
                                if (first && !IsGame)
                                    LevelSettings.Offset += layerValue.Viewport.Scale * -anchor;
                                // The editor stores the larger scale component as the level's
                                // zoom.
                                if (!IsGame)
                                    LevelSettings.Zoom = Math.Max(layerValue.Viewport.Scale.X, layerValue.Viewport.Scale.Y);
                            }
                            // Clamping search: nudges the offset until the visible area stays
                            // inside the layer. lastVector is the best correction found so far,
                            // and finalVector is the one currently applied.
                            var lastPoint = 0;
                            var lastMin = float.MaxValue;
                            var lastVector = Vector2.Zero;
                            var finalVector = Vector2.Zero;
                            for (var step = 0; step < 100; step++)
                            {
                                // topLeft and bottomRight are the visible corners in layer
                                // coordinates. They are then rescaled about the layer centre by
                                // MaxZoomOut, so overshoot is measured against the area allowed at
                                // maximum zoom-out.
                                var topLeft = Vector2.Transform(Vector2.Zero, layerValue.FromViewport) - 0.5f * layerValue.Viewport.Scale * (1f / Math.Max(Settings.FieldSize.X, Settings.FieldSize.Y)) * (Settings.BaseSize - new Vector2(GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height) / Math.Min(GraphicsDevice.Viewport.Width / (Settings.FieldSize.X * layerValue.Base.Width), GraphicsDevice.Viewport.Height / (Settings.FieldSize.Y * layerValue.Base.Height)));
                                var bottomRight = Vector2.Transform(0.5f * (Settings.BaseSize * Math.Min(GraphicsDevice.Viewport.Width / Settings.BaseSize.X, GraphicsDevice.Viewport.Height / Settings.BaseSize.Y) + new Vector2(GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height)), layerValue.FromViewport);

                                topLeft = (topLeft - 0.5f * new Vector2(layerValue.Base.Width, layerValue.Base.Height)) / Settings.MaxZoomOut + 0.5f * new Vector2(layerValue.Base.Width, layerValue.Base.Height);
                                bottomRight = (bottomRight - 0.5f * new Vector2(layerValue.Base.Width, layerValue.Base.Height)) / Settings.MaxZoomOut + 0.5f * new Vector2(layerValue.Base.Width, layerValue.Base.Height);

                                // decs holds how far the view extends past the left, top, right
                                // and bottom edges, each at least 0.
                                var decs = new float[] { Math.Max(-topLeft.X, 0), Math.Max(-topLeft.Y, 0), Math.Max(bottomRight.X - layerValue.Base.Width, 0), Math.Max(bottomRight.Y - layerValue.Base.Height, 0) };
                                // Despite its name, min is the largest of the four overshoots.
                                var min = Math.Max(decs[0], Math.Max(decs[1], Math.Max(decs[2], decs[3])));
                                // When no edge overshoots, the correction now applied is kept.
                                // Zeroing both vectors makes the adjustment after the loop do
                                // nothing.
                                if (min < 0.000001f)
                                {
                                    lastVector = finalVector = Vector2.Zero;
                                    break;
                                }
                                // A smaller overshoot records the current correction as the best.
                                // The first ten improvements also restart the step count, so the
                                // search can run past 100 iterations.
                                if (lastMin > min)
                                {
                                    if (lastPoint++ < 10)
                                        step = 0;
                                    lastVector = finalVector;
                                    lastMin = min;
                                }

                                // The current correction is taken off, grown inward by each
                                // overshoot times FieldSize, and put back, so the offset always
                                // carries exactly one finalVector.
                                layerValue.Viewport.Offset -= finalVector / (new Vector2(layerValue.Base.Width, layerValue.Base.Height) * Math.Min(GraphicsDevice.Viewport.Width / layerValue.Base.Width, GraphicsDevice.Viewport.Height / layerValue.Base.Height));
                                if (first && !IsGame)
                                    LevelSettings.Offset += layerValue.Viewport.Scale * -finalVector;

                                finalVector += new Vector2(Settings.FieldSize.X * decs[0], Settings.FieldSize.Y * decs[1]);
                                finalVector += new Vector2(-Settings.FieldSize.X * decs[2], -Settings.FieldSize.Y * decs[3]);

                                layerValue.Viewport.Offset += finalVector / (new Vector2(layerValue.Base.Width, layerValue.Base.Height) * Math.Min(GraphicsDevice.Viewport.Width / layerValue.Base.Width, GraphicsDevice.Viewport.Height / layerValue.Base.Height));
                                if (first && !IsGame)
                                    LevelSettings.Offset += layerValue.Viewport.Scale * finalVector;
                            }

                            // If the search ends without fitting, the last correction is swapped
                            // for the best one recorded.
                            layerValue.Viewport.Offset -= finalVector / (new Vector2(layerValue.Base.Width, layerValue.Base.Height) * Math.Min(GraphicsDevice.Viewport.Width / layerValue.Base.Width, GraphicsDevice.Viewport.Height / layerValue.Base.Height));
                            layerValue.Viewport.Offset += lastVector / (new Vector2(layerValue.Base.Width, layerValue.Base.Height) * Math.Min(GraphicsDevice.Viewport.Width / layerValue.Base.Width, GraphicsDevice.Viewport.Height / layerValue.Base.Height));
                            if (first && !IsGame)
                                LevelSettings.Offset += layerValue.Viewport.Scale * (lastVector - finalVector);

                            // Only the first layer moved writes into LevelSettings.Offset.
                            first = false;
                        }
                }
                // A middle-button press in the editor resets the saved zoom and offset, and the
                // layers' scale and position.
                if (!IsGame && UseZoom != Zoom.Auto && mouseState2.MiddleButton != lastMouseState.MiddleButton && mouseState2.MiddleButton == ButtonState.Pressed)
                {
                    LevelSettings.Zoom = 1f;
                    LevelSettings.Offset = Vector2.Zero;
                    ResetLayersScaleAndMove();
                }
            }

            // While an end-level GUI is up and Input is disabled, Input is enabled just for the
            // snapshot below and then disabled again, so the saved states are read from an enabled
            // Input.
            bool restoreInput = false;
            if (!Input.Enabled && !double.IsNaN(endLevelGUI))
            {
                restoreInput = true;
                Input.Enabled = true;
            }

            // These snapshots are what the next frame compares against to find newly pressed
            // buttons and keys.
            lastMouseState = Input.Mouse.GetState();
            lastKeyState = Input.Keyboard.GetState();

            if (restoreInput)
                Input.Enabled = false;

            // Second half of the background capture, on the same frame in which HandleDraw0
            // started it.
            if (Settings.FlattenBackground && StaticBackground != null && StaticBackground.FrameCount == 3)
            {
                // Visible tiles that are not preserved, including the negative-layer tiles just
                // drawn into the render target, are disposed. The step back of i again relies on
                // Dispose removing the tile.
                for (var i = 0; i < DecorativeTile.DecorativeTiles.Count; i++)
                    if (DecorativeTile.DecorativeTiles[i].Visible && !StaticBackground.Preserve.Contains(DecorativeTile.DecorativeTiles[i]))
                    {
                        DecorativeTile.DecorativeTiles[i].Dispose();
                        i--;
                    }

                // Preserve applies to only one capture and is emptied afterward.
                StaticBackground.Preserve.Clear();

                if (black != null)
                    ((OrderedDrawableGameComponent)black).Visible = true;

                // Everything hidden for the capture is shown again.
                foreach (var invisibled in StaticBackground.Invisibled)
                {
                    if (invisibled is Sprite)
                        ((OrderedDrawableGameComponent)(Sprite)invisibled).Visible = true;
                    if (invisibled is Particle.Emitter)
                        ((Particle.Emitter)invisibled).Visible = true;
                }

                StaticBackground.Invisibled.Clear();
                // Drawing returns to the back buffer and FrameCount to 0, so no capture runs until
                // FrameCount is raised again.
                GraphicsDevice.SetRenderTarget(null);
                StaticBackground.FrameCount = 0;
            }

            // Manual zoom stays off on the next frame unless UseZoom is set again before this
            // method runs.
            UseZoom = Zoom.None;
            lastScrollWheelValue = scrollWheelValue;
        }
    }
}
