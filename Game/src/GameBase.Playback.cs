/*
 * Builds a cutscene player for a decorative tile from one or more text screenplay files; when no
 * part yields any entry, it instead shows a single particle emitter named by the same string. The
 * constructor parses each readable part into timed entries and merges runs whose times go
 * backwards into one time-ordered list. It then hooks closures to the host's VisibleChanged and
 * Disposed events and to the game's DrawEnds event. While the host is shown, each DrawEnds call
 * runs the entries that have come due, moves emitters attached to move tasks, and eases the layer
 * viewport's zoom and focus, recomputing emitter clip rectangles whenever the viewport changes.
 * Hiding or disposing the host disposes every emitter and restores the viewport's scale, offset
 * and clip rectangle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace Game
{
    /// <summary>
    /// Contains the game logic and basically ties the entire game together
    /// </summary>
    public abstract partial class GameBase : Game
    {
        /// <summary>
        /// Provides playback capabilities for cutscenes
        /// </summary>
        public partial class Playback
        {
            /// <summary>
            /// Creates a new playback
            /// </summary>
            /// <param name="host">The host of the playback instance</param>
            /// <param name="screenplayName">The filename screenplay/particle emitter to use in the playback</param>
            public Playback(DecorativeTile host, string screenplayName)
            {
                // A trailing ".scp" is dropped so that the part number can be put before the
                // extension when the file names are built below.
                if (GameBase.EndsWith(screenplayName, ".scp"))
                    screenplayName = screenplayName.Substring(0, screenplayName.Length - ".scp".Length);

                // Part 0 loads name.scp, and each later part n loads name(n-1).scp, so the
                // sequence is "intro.scp", then "intro0.scp", then "intro1.scp", and so on.
                uint part = 0;
                // Closed runs of entries, each paired with a one-element array that holds the
                // run's current head node; the array lets the merge below move that head forward
                // in place, because a KeyValuePair's Value cannot be reassigned.
                LinkedList<KeyValuePair<LinkedList<Entry>, LinkedList<Entry>.LinkedListNode<Entry>[]>> partialScreenplays = null;
                // The run being filled; it stays open across part files, so a part that continues
                // in time order just extends it.
                LinkedList<Entry> screenplay = null;

                // Highest emitter and move task indices seen in CREATE and START lines; the slot
                // arrays built later are sized one past these.
                uint emitterCount = 0;
                uint moveTaskCount = 0;
                byte[] scpFile;
                do
                {
                    // Cleared on every pass so that a failed load reads as the end of the parts.
                    scpFile = null;

                    try
                    {
                        // A name containing a backslash is resolved from the content root, with a
                        // "..\" prefix when the level path has one; any other name is resolved in
                        // the level's directory. Any exception from loading leaves scpFile null.
                        scpFile = GameBase.Instance.ContentLoad<byte[]>((screenplayName.Contains('\\') ? GameBase.Instance.level.StartsWith("..\\") ? "..\\" : "" : GameBase.PathGetDirectoryName(GameBase.Instance.level) + '\\') + screenplayName + (part == 0 ? "" : (part - 1) + "") + ".scp");
                    }
                    catch
                    {
                    }

                    if (scpFile != null)
                    {
                        using (StreamReader fileStream = new StreamReader(new MemoryStream(scpFile)))
                        {
                            // Each part's clock starts at zero until a TIME line sets it. Every
                            // timed command except FOCUS and ZOOM takes this value, while those
                            // two carry their own AT time.
                            double lastTime = 0;
                            string line;
                            while ((line = fileStream.ReadLine()) != null)
                            {
                                if (string.IsNullOrEmpty(line))
                                    continue;

                                Entry entry = null;

                                // Split() with no arguments splits on whitespace, so tokens sit in
                                // fixed positions that the keyword checks index directly; a line
                                // whose first word matches no branch yields no entry and is
                                // skipped.
                                string[] @params = line.Split();

                                if (@params[0] == "FOCUS")
                                {
                                    // Expected form: FOCUS x|y AT time WITHIN duration.
                                    if (@params[2] != "AT" || @params[4] != "WITHIN")
                                        throw new ArgumentException();

                                    string[] focus = @params[1].Split('|');
                                    entry = new Focus(double.Parse(@params[3], CultureInfo.InvariantCulture), new Vector2(float.Parse(focus[0], CultureInfo.InvariantCulture), float.Parse(focus[1], CultureInfo.InvariantCulture)), double.Parse(@params[5], CultureInfo.InvariantCulture));
                                }
                                else if (@params[0] == "ZOOM")
                                {
                                    // Expected form: ZOOM scale AT time WITHIN duration.
                                    if (@params[2] != "AT" || @params[4] != "WITHIN")
                                        throw new ArgumentException();

                                    entry = new Zoom(double.Parse(@params[3], CultureInfo.InvariantCulture), float.Parse(@params[1], CultureInfo.InvariantCulture), double.Parse(@params[5], CultureInfo.InvariantCulture));
                                }
                                else if (@params[0] == "TIME")
                                {
                                    lastTime = double.Parse(@params[1], CultureInfo.InvariantCulture);
                                }
                                else if (@params[0] == "CREATE")
                                {
                                    // Expected form: CREATE name AS #index. A name listed in
                                    // Settings.ExcludeFromPlayback is replaced with "Empty", so
                                    // the slot is still filled.
                                    if (@params[2] != "AS" || !@params[3].StartsWith("#"))
                                        throw new ArgumentException();
                                    @params[3] = @params[3].Substring(1);

                                    entry = new Create(lastTime, uint.Parse(@params[3]), GameBase.Instance.Settings.ExcludeFromPlayback.Contains(@params[1]) ? "Empty" : @params[1]);
                                    emitterCount = Math.Max(emitterCount, ((IndexedEntry)entry).Index);//set internal index
                                }
                                else if (@params[0] == "SET")
                                {
                                    // Expected form: SET #index TO x|y.
                                    if (@params[2] != "TO" || !@params[1].StartsWith("#"))
                                        throw new ArgumentException();
                                    @params[1] = @params[1].Substring(1);

                                    string[] to = @params[3].Split('|');
                                    // The target is multiplied by layer 0's base scale over the
                                    // host layer's base scale, so screenplay positions are given
                                    // in layer-0 units; with base scales 2 and 4, 100|50 becomes
                                    // 50|25.
                                    entry = new Set(lastTime, uint.Parse(@params[1]), Sprite.Layers[0].Base.Scale / Sprite.Layers[host.Layer].Base.Scale * new Vector2(float.Parse(to[0], CultureInfo.InvariantCulture), float.Parse(to[1], CultureInfo.InvariantCulture)));
                                }
                                else if (@params[0] == "DISPOSE")
                                {
                                    if (!@params[1].StartsWith("#"))
                                        throw new ArgumentException();
                                    @params[1] = @params[1].Substring(1);

                                    entry = new Dispose(lastTime, uint.Parse(@params[1]));
                                }
                                else if (@params[0] == "START")
                                {
                                    // Expected form: START MOVETASK #index WITH SPEED x|y. The
                                    // speed is converted between layers the same way as SET
                                    // positions.
                                    if (@params[1] != "MOVETASK" || @params[3] != "WITH" || @params[4] != "SPEED" || !@params[2].StartsWith("#"))
                                        throw new ArgumentException();
                                    @params[2] = @params[2].Substring(1);

                                    string[] speed = @params[5].Split('|');
                                    entry = new StartMoveTask(lastTime, uint.Parse(@params[2]), Sprite.Layers[0].Base.Scale / Sprite.Layers[host.Layer].Base.Scale * new Vector2(float.Parse(speed[0], CultureInfo.InvariantCulture), float.Parse(speed[1], CultureInfo.InvariantCulture)));
                                    moveTaskCount = Math.Max(moveTaskCount, ((IndexedEntry)entry).Index);//set internal index
                                }
                                else if (@params[0] == "ATTACH")
                                {
                                    // Expected form: ATTACH #emitter TO MOVETASK #task.
                                    if (@params[2] != "TO" || @params[3] != "MOVETASK" || !@params[1].StartsWith("#") || !@params[4].StartsWith("#"))
                                        throw new ArgumentException();
                                    @params[1] = @params[1].Substring(1);
                                    @params[4] = @params[4].Substring(1);

                                    entry = new AttachToMoveTask(lastTime, uint.Parse(@params[1]), uint.Parse(@params[4]));
                                }
                                else if (@params[0] == "END")
                                {
                                    // Expected form: END MOVETASK #index.
                                    if (@params[1] != "MOVETASK" || !@params[2].StartsWith("#"))
                                        throw new ArgumentException();
                                    @params[2] = @params[2].Substring(1);

                                    entry = new EndMoveTask(lastTime, uint.Parse(@params[2]));
                                }
                                else if (@params[0] == "FINISH")
                                {
                                    // FINISH becomes an End entry; reaching it restarts the
                                    // screenplay from its first entry.
                                    entry = new End(lastTime);
                                }
                                else if (@params[0] == "SHOW" || @params[0] == "HIDE")
                                {
                                    if (!@params[1].StartsWith("#"))
                                        throw new ArgumentException();
                                    @params[1] = @params[1].Substring(1);

                                    // SHOW and HIDE share one entry type and differ only in its
                                    // flag.
                                    entry = new ChangeVisibility(lastTime, uint.Parse(@params[1]), @params[0] == "SHOW");
                                }
                                else if (@params[0] == "CLIP")
                                {
                                    // Expected form: CLIP #index word x|y|w|h. The third token is
                                    // not checked, and the four values are parsed as integers.
                                    if (!@params[1].StartsWith("#"))
                                        throw new ArgumentException();
                                    @params[1] = @params[1].Substring(1);

                                    string[] clip = @params[3].Split('|');
                                    entry = new ChangeClipRectangle(lastTime, uint.Parse(@params[1]), new Rectangle(int.Parse(clip[0]), int.Parse(clip[1]), int.Parse(clip[2]), int.Parse(clip[3])));
                                }
                                else if (@params[0] == "ANIMATE")
                                {
                                    // Expected form: ANIMATE #index WITH name OVER length
                                    // SECOND(S) FROM start TO end, optionally followed by LOOPED.
                                    // A twelfth token must read LOOPED, and its presence makes the
                                    // animation loop.
                                    if ((!@params[1].StartsWith("#") || @params[2] != "WITH" || @params[4] != "OVER" || @params[6] != "SECOND(S)" || @params[7] != "FROM" || @params[9] != "TO") || (@params.Length > 11 && @params[11] != "LOOPED"))
                                        throw new ArgumentException();
                                    @params[1] = @params[1].Substring(1);

                                    entry = new ChangeAnimation(lastTime, uint.Parse(@params[1]), @params[3], float.Parse(@params[5], CultureInfo.InvariantCulture), float.Parse(@params[8], CultureInfo.InvariantCulture), float.Parse(@params[10], CultureInfo.InvariantCulture), @params.Length > 11);
                                }

                                if (entry != null)
                                {
                                    // An entry earlier than the last one in the open run closes
                                    // that run and starts a new one, so each run stays in
                                    // nondecreasing time order; times 0, 2, 5 followed by 1 give
                                    // the runs [0,2,5] and [1,...].
                                    if (screenplay != null && screenplay.Count > 0 && entry.Time < screenplay.Last.Value.Time)
                                    {
                                        if (partialScreenplays == null)
                                            partialScreenplays = new LinkedList<KeyValuePair<LinkedList<Entry>, LinkedList<Entry>.LinkedListNode<Entry>[]>>();
                                        partialScreenplays.AddLast(new KeyValuePair<LinkedList<Entry>, LinkedList<Entry>.LinkedListNode<Entry>[]>(screenplay, new LinkedList<Entry>.LinkedListNode<Entry>[] { screenplay.First }));
                                        screenplay = null;
                                    }

                                    if (screenplay == null)
                                        screenplay = new LinkedList<Entry>();
                                    screenplay.AddLast(entry);
                                }
                            }
                        }
                    }

                    // The do loop ends at the first missing part, except that a missing base file
                    // still lets name0.scp be tried.
                    part++;
                }
                while (scpFile != null || part == 1);
                
                // When no part produced any entry, the else branch treats the name as a particle
                // emitter.
                if (partialScreenplays != null || screenplay != null)
                {
                    if (partialScreenplays != null)
                    {
                        // The still-open run joins the closed ones so that all runs are merged
                        // together.
                        if (screenplay != null)
                        {
                            if (partialScreenplays == null)
                                partialScreenplays = new LinkedList<KeyValuePair<LinkedList<Entry>, LinkedList<Entry>.LinkedListNode<Entry>[]>>();
                            partialScreenplays.AddLast(new KeyValuePair<LinkedList<Entry>, LinkedList<Entry>.LinkedListNode<Entry>[]>(screenplay, new LinkedList<Entry>.LinkedListNode<Entry>[] { screenplay.First }));
                        }

                        screenplay = new LinkedList<Entry>();

                        // Each pass finds the smallest head time among the remaining runs and
                        // moves every entry at exactly that time, run by run in list order, into
                        // the merged list; runs [0,2,5] and [1,2] merge to 0,1,2,2,5, with the
                        // first run's 2 placed first.
                        while (partialScreenplays.Count > 0)
                        {
                            double lastTime = double.NaN;
                            LinkedList<LinkedList<KeyValuePair<LinkedList<Entry>, LinkedList<Entry>.LinkedListNode<Entry>[]>>.LinkedListNode<KeyValuePair<LinkedList<Entry>, LinkedList<Entry>.LinkedListNode<Entry>[]>>> entriesAtSameTime = new LinkedList<LinkedList<KeyValuePair<LinkedList<Entry>, LinkedList<Entry>.LinkedListNode<Entry>[]>>.LinkedListNode<KeyValuePair<LinkedList<Entry>, LinkedList<Entry>.LinkedListNode<Entry>[]>>>();
                            for (LinkedList<KeyValuePair<LinkedList<Entry>, LinkedList<Entry>.LinkedListNode<Entry>[]>>.LinkedListNode<KeyValuePair<LinkedList<Entry>, LinkedList<Entry>.LinkedListNode<Entry>[]>> item = partialScreenplays.First; item != null; item = item.Next)
                            {
                                // NaN marks the first run examined. A strictly smaller head time
                                // empties the tie list, and an equal one is added to it.
                                if (double.IsNaN(lastTime) || lastTime >= item.Value.Value[0].Value.Time)
                                {
                                    if (lastTime > item.Value.Value[0].Value.Time)
                                        entriesAtSameTime.Clear();
                                    lastTime = item.Value.Value[0].Value.Time;
                                    entriesAtSameTime.AddLast(item);
                                }
                            }

                            foreach (LinkedList<KeyValuePair<LinkedList<Entry>, LinkedList<Entry>.LinkedListNode<Entry>[]>>.LinkedListNode<KeyValuePair<LinkedList<Entry>, LinkedList<Entry>.LinkedListNode<Entry>[]>> item in entriesAtSameTime)
                            {
                                // A run gives up all of its consecutive entries at this time; once
                                // it is empty it is removed, and the break keeps the loop from
                                // reading its null head.
                                while (item.Value.Value[0].Value.Time == lastTime)
                                {
                                    screenplay.AddLast(item.Value.Value[0].Value);
                                    item.Value.Value[0] = item.Value.Value[0].Next;
                                    if (item.Value.Value[0] == null)
                                    {
                                        partialScreenplays.Remove(item);
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // One slot per emitter index: Key is the emitter and Value is its node in a
                    // move task's member list, or null when it is not attached.
                    KeyValuePair<Particle.Emitter, LinkedList<KeyValuePair<Particle.Emitter, Vector2>>.LinkedListNode<KeyValuePair<Particle.Emitter, Vector2>>>[] emitters = new KeyValuePair<Particle.Emitter, LinkedList<KeyValuePair<Particle.Emitter, Vector2>>.LinkedListNode<KeyValuePair<Particle.Emitter, Vector2>>>[emitterCount + 1];
                    // Stores each task's node in movingTasks, so that END MOVETASK can unlink it
                    // directly.
                    LinkedList<MoveTask>.LinkedListNode<MoveTask>[] moveTasks = new LinkedList<MoveTask>.LinkedListNode<MoveTask>[moveTaskCount + 1];

                    // Tasks whose offsets advance on every frame.
                    LinkedList<MoveTask> movingTasks = new LinkedList<MoveTask>();

                    // NaN means playback starts over on the next process call.
                    double startTime = double.NaN;
                    LinkedList<Entry>.LinkedListNode<Entry> entry = null;

                    // Layer and position are read once, before SetScaleAndOffset starts moving the
                    // host, so ResetScaleAndOffset can restore the original position.
                    int hostLayer = host.Layer;
                    Vector2 hostPosition = host.Position;

                    // The layer's own clip rectangle, put back when playback is hidden.
                    Rectangle viewportClipRectangle = Sprite.Layers[hostLayer].Viewport.ClipRectangle;
                    Action<GameTime> process = null;
                    Action ResetScaleAndOffset = delegate
                    {
                        host.Position = hostPosition;
                        Sprite.Layers[hostLayer].Viewport.Scale = host.Scale = Vector2.One;
                        // The offset is written up to ten times, stopping as soon as it reads back
                        // as zero.
                        for (int i = 0; i < 10; i++)
                            if (Sprite.Layers[hostLayer].Viewport.Offset != Vector2.Zero)
                                Sprite.Layers[hostLayer].Viewport.Offset = Vector2.Zero;
                            else
                                break;
                    };

                    // The zoom and focus in progress, each with its starting value and the game
                    // time it started, used for linear easing in process.
                    Zoom currentZoom = null;
                    float scaleStart = 1;
                    double scaleStartTime = double.NaN;
                    Focus currentFocus = null;
                    Vector2 offsetStart = Vector2.Zero;
                    double offsetStartTime = double.NaN;

                    // Disposes every live emitter and empties all emitter slots and move tasks;
                    // used by FINISH and when the host is hidden.
                    Action ClearScreenplayData = delegate
                    {
                        for (int i = 0; i < emitters.Length; i++)
                        {
                            if (emitters[i].Key != null)
                            {
                                emitters[i].Key.Dispose();
                                emitters[i] = new KeyValuePair<Particle.Emitter, LinkedList<KeyValuePair<Particle.Emitter, Vector2>>.LinkedListNode<KeyValuePair<Particle.Emitter, Vector2>>>(null, null);
                            }
                        }
                        for (int i = 0; i < moveTasks.Length; i++)
                            moveTasks[i] = null;
                        movingTasks.Clear();
                    };
                    // Polls on DrawEnds until the host is visible and has particles, and then
                    // starts playback.
                    Action<GameTime> watch = null;
                    // The viewport scale at zoom 1, derived from the host's on-screen size in
                    // SetVisible(true).
                    float baseScale = 1;
                    // Each emitter's clip rectangle in screenplay units, converted again for the
                    // viewport whenever it changes.
                    LinkedList<KeyValuePair<Particle.Emitter, Rectangle>> clipRectangles = new LinkedList<KeyValuePair<Particle.Emitter, Rectangle>>();
                    Action applyClipRectangles = delegate
                    {
                        foreach (KeyValuePair<Particle.Emitter, Rectangle> item in clipRectangles)
                        {
                            // The position is divided by the viewport scale and reduced by offset
                            // times base scale times layer size, and the size is divided by the
                            // viewport scale; at viewport scale 2 and zero offset, 100,40,200,80
                            // becomes 50,20,100,40.
                            Vector2[] rect = new Vector2[2] { new Vector2(item.Value.X, item.Value.Y) / Sprite.Layers[hostLayer].Viewport.Scale - Sprite.Layers[hostLayer].Viewport.Offset * Sprite.Layers[hostLayer].Base.Scale * new Vector2(Sprite.Layers[hostLayer].Base.Width, Sprite.Layers[hostLayer].Base.Height), new Vector2(item.Value.Width, item.Value.Height) / Sprite.Layers[hostLayer].Viewport.Scale };
                            item.Key.ClipRectangle = new Rectangle((int)Math.Round(rect[0].X), (int)Math.Round(rect[0].Y), (int)Math.Round(rect[1].X), (int)Math.Round(rect[1].Y));
                        }
                    };
                    Action<bool> SetVisible = delegate(bool visible)
                    {
                        // Removing watch first stops it from calling SetVisible again after
                        // playback has started or been torn down.
                        Instance.DrawEnds -= watch;

                        if (visible)
                        {
                            // Makes the next process call run BeginPlayback, so the screenplay
                            // starts from the beginning each time it is shown.
                            startTime = double.NaN;

                            // Corners of the host's box around its captured position, in layer
                            // coordinates.
                            Vector2[] rect = new Vector2[] { hostPosition - 0.5F * new Vector2(host.Width, host.Height), hostPosition + 0.5F * new Vector2(host.Width, host.Height) };
                            for (int i = 0; i < 2; i++)
                            {
                                // Each corner is shifted by half the layer size divided by the
                                // isometric diagonal terms, mapped back through the inverse of
                                // FromViewport, centred on the screen, and scaled by the larger
                                // ratio of BaseSize to the device viewport size.
                                rect[i] = Vector2.Transform(rect[i] + 0.5F * new Vector2(Sprite.Layers[hostLayer].Base.Width, Sprite.Layers[hostLayer].Base.Height) / new Vector2(Sprite.Layers[hostLayer].Viewport.IsometricTranslation.X.X, Sprite.Layers[hostLayer].Viewport.IsometricTranslation.Y.Y), Matrix.Invert(Sprite.Layers[hostLayer].FromViewport));
                                rect[i] -= 0.5F * new Vector2(GameBase.Instance.GraphicsDevice.Viewport.Width, GameBase.Instance.GraphicsDevice.Viewport.Height);
                                rect[i] *= Math.Max(GameBase.Instance.Settings.BaseSize.X / GameBase.Instance.GraphicsDevice.Viewport.Width, GameBase.Instance.Settings.BaseSize.Y / GameBase.Instance.GraphicsDevice.Viewport.Height);
                            }

                            // X and Y hold the centre of the box, not its top-left corner; Width
                            // and Height are its spans.
                            Sprite.Layers[hostLayer].Viewport.ClipRectangle = new Rectangle((int)Math.Round(rect[0].X + 0.5F * (rect[1].X - rect[0].X)), (int)Math.Round(rect[0].Y + 0.5F * (rect[1].Y - rect[0].Y)), (int)Math.Round(rect[1].X - rect[0].X), (int)Math.Round(rect[1].Y - rect[0].Y));

                            // With BaseSize 1280x720 and a 640x320 clip rectangle, baseScale is
                            // max(2, 2.25) = 2.25.
                            baseScale = Math.Max(GameBase.Instance.Settings.BaseSize.X / Sprite.Layers[hostLayer].Viewport.ClipRectangle.Width, GameBase.Instance.Settings.BaseSize.Y / Sprite.Layers[hostLayer].Viewport.ClipRectangle.Height);

                            Instance.DrawEnds += process;
                        }
                        else
                        {
                            // Teardown order: stop process, dispose emitters, reset the view,
                            // apply any remaining clip rectangles against the reset viewport,
                            // restore the layer's clip rectangle, then dispose whatever particles
                            // remain in the layer.
                            Instance.DrawEnds -= process;

                            ClearScreenplayData();
                            ResetScaleAndOffset();
                            applyClipRectangles();
                            Sprite.Layers[hostLayer].Viewport.ClipRectangle = viewportClipRectangle;

                            Particle.DisposeAllInLayer(hostLayer);
                        }
                    };
                    // Starts from the reset state each time, so values never build up. Viewport
                    // and host scale become baseScale / scale, so baseScale 2.25 with ZOOM 1.5
                    // gives 1.5. The viewport offset combines the captured host position, scaled
                    // against BaseSize, with the focus offset over BaseSize.
                    Action<float, Vector2> SetScaleAndOffset = delegate(float scale, Vector2 offset)
                    {
                        ResetScaleAndOffset();

                        // Moves the host to the focus offset, in host-layer units.
                        host.Position = offset / Sprite.Layers[hostLayer].Base.Scale;
                        Sprite.Layers[hostLayer].Viewport.Offset = -hostPosition * (baseScale / scale) * (Sprite.Layers[hostLayer].Base.Scale / GameBase.Instance.Settings.BaseSize) + offset / GameBase.Instance.Settings.BaseSize;
                        host.Scale = Sprite.Layers[hostLayer].Viewport.Scale = (baseScale / scale) * Vector2.One;
                    };

                    {
                        // Current zoom and focus values, shared by BeginPlayback and process and
                        // visible only in this block.
                        float scale = 1;
                        Vector2 offset = Vector2.Zero;
                        Action<GameTime> BeginPlayback = delegate(GameTime gameTime)
                        {
                            currentZoom = null;
                            currentFocus = null;

                            scale = 1;
                            offset = Vector2.Zero;

                            // Rewinds to the first merged entry and resets zoom, focus and
                            // clipping before the clock starts.
                            entry = screenplay.First;

                            SetScaleAndOffset(1, Vector2.Zero);
                            applyClipRectangles();

                            // Entry times are seconds elapsed since this moment.
                            startTime = gameTime.TotalGameTime.TotalSeconds;//begin playing
                        };
                        process = delegate(GameTime gameTime)
                        {
                            // True on the first call after SetVisible(true) and after each restart
                            // request.
                            if (double.IsNaN(startTime))
                                BeginPlayback(gameTime);

                            // Runs every entry that has come due in a single call, so a slow frame
                            // catches up. The loop stops if the host is hidden partway through.
                            while (host.Visible && entry != null && entry.Value.Time <= gameTime.TotalGameTime.TotalSeconds - startTime)
                            {
                                if (entry.Value is End)
                                {
                                    ClearScreenplayData();
                                    // After the restart, entry is the first node and startTime is
                                    // now, so entries at time 0 run in this same call; continue
                                    // skips the advance at the bottom of the loop.
                                    BeginPlayback(gameTime);
                                    continue;
                                }
                                else if (entry.Value is Create)
                                {
                                    Create temp = (Create)entry.Value;
                                    // Reusing an index whose emitter is still alive throws a
                                    // RankException.
                                    if (emitters[temp.Index].Key != null)
                                        throw new RankException();
                                    emitters[temp.Index] = new KeyValuePair<Particle.Emitter, LinkedList<KeyValuePair<Particle.Emitter, Vector2>>.LinkedListNode<KeyValuePair<Particle.Emitter, Vector2>>>(new Particle.Emitter(temp.Name), null);
                                    emitters[temp.Index].Key.Layer = hostLayer;
                                }
                                else if (entry.Value is Set)
                                {
                                    Set temp = (Set)entry.Value;
                                    // SET detaches the emitter from its move task, so the task
                                    // stops overriding the new position.
                                    if (emitters[temp.Index].Value != null)
                                    {
                                        emitters[temp.Index].Value.List.Remove(emitters[temp.Index].Value);
                                        emitters[temp.Index] = new KeyValuePair<Particle.Emitter, LinkedList<KeyValuePair<Particle.Emitter, Vector2>>.LinkedListNode<KeyValuePair<Particle.Emitter, Vector2>>>(emitters[temp.Index].Key, null);
                                    }
                                    // On an empty slot, SET only drops the move task link.
                                    if (emitters[temp.Index].Key != null)
                                        emitters[temp.Index].Key.Position = temp.To;
                                }
                                else if (entry.Value is Dispose)
                                {
                                    Dispose temp = (Dispose)entry.Value;
                                    // DISPOSE relies on a live emitter being in the slot.
                                    emitters[temp.Index].Key.Dispose();
                                    emitters[temp.Index] = new KeyValuePair<Particle.Emitter, LinkedList<KeyValuePair<Particle.Emitter, Vector2>>.LinkedListNode<KeyValuePair<Particle.Emitter, Vector2>>>(null, null);
                                }
                                else if (entry.Value is StartMoveTask)
                                {
                                    StartMoveTask temp = (StartMoveTask)entry.Value;
                                    if (moveTasks[temp.Index] != null)
                                        throw new RankException();
                                    // The node is kept so that END MOVETASK can unlink the task.
                                    moveTasks[temp.Index] = movingTasks.AddLast(new MoveTask(temp.Speed));
                                }
                                else if (entry.Value is ChangeVisibility)
                                {
                                    ChangeVisibility temp = (ChangeVisibility)entry.Value;
                                    emitters[temp.Index].Key.Visible = temp.Visible;
                                }
                                else if (entry.Value is ChangeClipRectangle)
                                {
                                    ChangeClipRectangle temp = (ChangeClipRectangle)entry.Value;
                                    // The rectangle is stored with its emitter and dropped when
                                    // that emitter is disposed, so later updates skip disposed
                                    // emitters.
                                    LinkedList<KeyValuePair<Particle.Emitter, Rectangle>>.LinkedListNode<KeyValuePair<Particle.Emitter, Rectangle>> clipRectangle = clipRectangles.AddLast(new KeyValuePair<Particle.Emitter, Rectangle>(emitters[temp.Index].Key, temp.ClipRectangle));
                                    emitters[temp.Index].Key.Disposed += delegate
                                    {
                                        clipRectangles.Remove(clipRectangle);
                                    };
                                    applyClipRectangles();
                                }
                                else if (entry.Value is ChangeAnimation)
                                {
                                    ChangeAnimation temp = (ChangeAnimation)entry.Value;
                                    // "<null>" is the screenplay's way of writing no animation
                                    // name.
                                    emitters[temp.Index].Key.SetAnimation(temp.Name == "<null>" ? null : temp.Name, temp.LengthInSeconds, temp.Start, temp.End, temp.Loop);
                                }
                                else if (entry.Value is AttachToMoveTask)
                                {
                                    AttachToMoveTask temp = (AttachToMoveTask)entry.Value;
                                    // The member stores the emitter's position relative to the
                                    // task's current offset, so attaching does not make it jump.
                                    // The command is ignored when the task is not running.
                                    if (moveTasks[temp.MoveTaskIndex] != null)
                                        emitters[temp.Index] = new KeyValuePair<Particle.Emitter, LinkedList<KeyValuePair<Particle.Emitter, Vector2>>.LinkedListNode<KeyValuePair<Particle.Emitter, Vector2>>>(emitters[temp.Index].Key, moveTasks[temp.MoveTaskIndex].Value.Members.AddLast(new KeyValuePair<Particle.Emitter, Vector2>(emitters[temp.Index].Key, emitters[temp.Index].Key.Position - moveTasks[temp.MoveTaskIndex].Value.Offset)));
                                }
                                else if (entry.Value is EndMoveTask)
                                {
                                    EndMoveTask temp = (EndMoveTask)entry.Value;
                                    if (moveTasks[temp.Index] != null)
                                    {
                                        int count = moveTasks[temp.Index].Value.Members.Count;
                                    }
                                    // Once removed from movingTasks, the task stops advancing and
                                    // its members keep their last positions.
                                    movingTasks.Remove(moveTasks[temp.Index]);
                                    moveTasks[temp.Index] = null;
                                }
                                else if (entry.Value is Zoom)
                                {
                                    currentZoom = (Zoom)entry.Value;
                                    scaleStart = scale;
                                    // Easing starts from whatever scale is current, at the game
                                    // time the entry is processed rather than its scripted time.
                                    scaleStartTime = gameTime.TotalGameTime.TotalSeconds;
                                }
                                else if (entry.Value is Focus)
                                {
                                    currentFocus = (Focus)entry.Value;
                                    offsetStart = offset;
                                    offsetStartTime = gameTime.TotalGameTime.TotalSeconds;
                                }

                                entry = entry.Next;
                            }

                            // Each member is placed at its relative position plus the task offset,
                            // and then the offset advances by speed times frame seconds; at speed
                            // 10|0 and 0.1 s frames, members move 1 unit per frame, one frame
                            // behind the offset.
                            foreach (MoveTask item in movingTasks)
                            {
                                foreach (KeyValuePair<Particle.Emitter, Vector2> member in item.Members)
                                    member.Key.Position = member.Value + item.Offset;
                                item.Offset += item.Speed * (float)gameTime.ElapsedGameTime.TotalSeconds;
                            }

                            //zoom/focus processing
                            bool dirty = false;

                            if (currentZoom != null)
                            {
                                dirty = true;

                                // A zero duration applies the target at once; otherwise the
                                // fraction is linear in elapsed time. Zooming from 1 to 2 over 4 s
                                // gives 1.25 one second in.
                                double durationPercent = currentZoom.Duration == 0 ? 1 : (gameTime.TotalGameTime.TotalSeconds - scaleStartTime) / currentZoom.Duration;

                                if (durationPercent >= 1)
                                {
                                    scale = currentZoom.To;
                                    currentZoom = null;
                                }
                                else
                                    scale = scaleStart + (float)(durationPercent * (currentZoom.To - scaleStart));

                                // Focus is applied separately below, so when both ease together
                                // SetScaleAndOffset runs twice in one frame, the second time with
                                // both latest values.
                                SetScaleAndOffset(scale, offset);
                            }

                            if (currentFocus != null)
                            {
                                dirty = true;

                                // Same linear easing as zoom, applied to each component of the
                                // offset.
                                double durationPercent = currentFocus.Duration == 0 ? 1 : (gameTime.TotalGameTime.TotalSeconds - offsetStartTime) / currentFocus.Duration;

                                if (durationPercent >= 1)
                                {
                                    offset = currentFocus.To;
                                    currentFocus = null;
                                }
                                else
                                    offset = offsetStart + (float)durationPercent * (currentFocus.To - offsetStart);

                                SetScaleAndOffset(scale, offset);
                            }

                            // Clip rectangles depend on the viewport scale and offset, so they are
                            // reapplied only on frames where zoom or focus changed them.
                            if (dirty)
                                applyClipRectangles();
                        };
                    }

                    // Showing the host starts playback and hiding it tears playback down.
                    host.VisibleChanged += delegate(object sender, EventArgs e)
                        {
                            SetVisible(((DecorativeTile)sender).Visible);
                        };
                    // Disposing the host tears down playback the same way hiding does.
                    host.Disposed += delegate
                        {
                            SetVisible(false);
                        };
                    watch = delegate
                        {
                            if (host.Visible && host.ParticlesCount > 0)
                                SetVisible(true);
                        };
                    // A visible host with particles starts at once; a visible host without
                    // particles waits on watch; a hidden host waits for VisibleChanged.
                    if (host.Visible)
                        if (host.ParticlesCount > 0)
                            SetVisible(true);
                        else
                            Instance.DrawEnds += watch;
                }
                else
                {
                    // Fallback path: the name is treated as a particle emitter.
                    EventHandler<EventArgs> visibleChangedHandler = null,
                        disposedHandler = null;
                    Particle.Emitter emitter = new Particle.Emitter(screenplayName);
                    // An emitter with zero width or height is disposed, and nothing is hooked to
                    // the host.
                    if (emitter.Width == 0 || emitter.Height == 0)
                        emitter.Dispose();
                    else
                    {
                        // Layer and position are copied from the host once; after that, only
                        // visibility and disposal follow the host.
                        emitter.Layer = host.Layer;
                        emitter.Position = host.Position;
                        host.VisibleChanged += visibleChangedHandler ?? (visibleChangedHandler = delegate
                        {
                            emitter.Visible = host.Visible;
                        });
                        host.Disposed += disposedHandler ?? (disposedHandler = delegate
                        {
                            emitter.Dispose();
                        });
                    }
                }
            }
        }
    }
}
