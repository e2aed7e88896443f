/*
 * Declares nested types for GameBase: timed playback records, a component that shows a render
 * target behind everything else, level groups with states packed into a ulong, small profile and
 * progress wrappers, and a helper that draws paged multiline text onto a decorative tile. Every
 * playback record has a Time; most also carry an object index or a duration, and each prints
 * itself through ToString. For text, SetText stores the border and the pages, and the private
 * Draw, hooked on the game's UpdateEnds event, draws the first page in full through the static
 * DrawText. DrawText and GetLineOffset convert sizes from viewport to layer space the same way, so
 * borders and line spacing share units. ChangeState reads and rewrites one four-bit slot of a
 * spot's packed level states and refuses downgrades.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Game
{
    public abstract partial class GameBase : Game
    {
        public partial class Playback
        {
            /// <summary>
            /// Base of all timed playback records; ToString pads Time to four integer digits and
            /// two decimals, so 3.5 prints as "0003.50: ".
            /// </summary>
            private abstract class Entry
            {
                public readonly double Time;

                public Entry(double time)
                {
                    Time = time;
                }

                public override string ToString()
                {
                    return Time.ToString("0000.00") + ": ";
                }
            }
            /// <summary>
            /// Records that act on one playback object, addressed by Index.
            /// </summary>
            private abstract class IndexedEntry : Entry
            {
                public readonly uint Index;

                public IndexedEntry(double time, uint index)
                    : base(time)
                {
                    Index = index;
                }
            }
            /// <summary>
            /// Creates an object named Name under Index; the other indexed records refer to that
            /// number.
            /// </summary>
            private sealed class Create : IndexedEntry
            {
                public readonly string Name;

                public Create(double time, uint index, string name)
                    : base(time, index)
                {
                    Name = name;
                }

                public override string ToString()
                {
                    return base.ToString() + typeof(Create).Name + " \"" + Name + "\" as #" + Index;
                }
            }
            /// <summary>
            /// Sets object Index to position To; the constructor overwrites the Zero initializer.
            /// </summary>
            private sealed class Set : IndexedEntry
            {
                public readonly Vector2 To = Vector2.Zero;

                public Set(double time, uint index, Vector2 to)
                    : base(time, index)
                {
                    To = to;
                }

                public override string ToString()
                {
                    return base.ToString() + typeof(Set).Name + " #" + Index + " to " + To;
                }
            }
            private sealed class Dispose : IndexedEntry
            {
                public Dispose(double time, uint index)
                    : base(time, index)
                {
                }

                public override string ToString()
                {
                    return base.ToString() + typeof(Dispose).Name + " #" + Index;
                }
            }
            /// <summary>
            /// Here Index numbers the move task itself, the number that
            /// AttachToMoveTask.MoveTaskIndex and EndMoveTask's Index refer to, and Speed is its
            /// velocity.
            /// </summary>
            private sealed class StartMoveTask : IndexedEntry
            {
                public readonly Vector2 Speed = Vector2.Zero;

                public StartMoveTask(double time, uint index, Vector2 speed)
                    : base(time, index)
                {
                    Speed = speed;
                }

                public override string ToString()
                {
                    return base.ToString() + typeof(StartMoveTask).Name + " #" + Index + " with speed " + Speed;
                }
            }
            private sealed class ChangeVisibility : IndexedEntry
            {
                public readonly bool Visible;

                public ChangeVisibility(double time, uint index, bool visible)
                    : base(time, index)
                {
                    Visible = visible;
                }

                public override string ToString()
                {
                    // Prints Show or Hide in place of the type name.
                    return base.ToString() + (Visible ? "Show" : "Hide") + " #" + Index;
                }
            }
            private sealed class ChangeClipRectangle : IndexedEntry
            {
                public readonly Rectangle ClipRectangle = Rectangle.Empty;

                public ChangeClipRectangle(double time, uint index, Rectangle clipRectangle)
                    : base(time, index)
                {
                    ClipRectangle = clipRectangle;
                }

                public override string ToString()
                {
                    return base.ToString() + typeof(ChangeClipRectangle).Name + " of #" + Index + " to " + ClipRectangle;
                }
            }
            /// <summary>
            /// The only constructor assigns every field, so these initializers never survive
            /// construction.
            /// </summary>
            private sealed class ChangeAnimation : IndexedEntry
            {
                public readonly string Name = "";
                public readonly float LengthInSeconds = 1;
                public readonly float Start;
                public readonly float End = 1;
                public readonly bool Loop = true;

                public ChangeAnimation(double time, uint index, string name, float lengthInSeconds, float start, float end, bool loop)
                    : base(time, index)
                {
                    Name = name;
                    LengthInSeconds = lengthInSeconds;
                    Start = start;
                    End = end;
                    Loop = loop;
                }

                public override string ToString()
                {
                    return base.ToString() + typeof(ChangeAnimation).Name + " of #" + Index + " to " + Name;
                }
            }
            /// <summary>
            /// Ties object Index to the move task numbered MoveTaskIndex.
            /// </summary>
            private sealed class AttachToMoveTask : IndexedEntry
            {
                public readonly uint MoveTaskIndex;

                public AttachToMoveTask(double time, uint index, uint moveTaskIndex)
                    : base(time, index)
                {
                    MoveTaskIndex = moveTaskIndex;
                }

                public override string ToString()
                {
                    return base.ToString() + "Attach #" + Index + " to MoveTask #" + MoveTaskIndex;
                }
            }
            private sealed class EndMoveTask : IndexedEntry
            {
                public EndMoveTask(double time, uint index)
                    : base(time, index)
                {
                }

                public override string ToString()
                {
                    return base.ToString() + "End MoveTask #" + Index;
                }
            }
            /// <summary>
            /// Runtime state of a move task rather than a record: Members pairs each attached
            /// emitter with a Vector2, Offset is the only mutable field, and Speed is fixed at
            /// construction.
            /// </summary>
            private sealed class MoveTask
            {
                public readonly LinkedList<KeyValuePair<Particle.Emitter, Vector2>> Members = new LinkedList<KeyValuePair<Particle.Emitter, Vector2>>();
                public Vector2 Offset = Vector2.Zero;
                public readonly Vector2 Speed = Vector2.Zero;

                public MoveTask(Vector2 speed)
                {
                    Speed = speed;
                }
            }
            /// <summary>
            /// Marks the playback end time; it carries no index.
            /// </summary>
            private sealed class End : Entry
            {
                public End(double time)
                    : base(time)
                {
                }

                public override string ToString()
                {
                    return base.ToString() + typeof(End).Name;
                }
            }
            /// <summary>
            /// Records whose effect spans Duration from Time; ToString prints it after "within".
            /// </summary>
            private abstract class DurationEntry : Entry
            {
                public readonly double Duration;

                public DurationEntry(double time, double duration)
                    : base(time)
                {
                    Duration = duration;
                }
            }
            private sealed class Focus : DurationEntry
            {
                public readonly Vector2 To = Vector2.Zero;

                public Focus(double time, Vector2 to, double duration)
                    : base(time, duration)
                {
                    To = to;
                }

                public override string ToString()
                {
                    return base.ToString() + typeof(Focus).Name + " to " + To + " within " + Duration;
                }
            }
            /// <summary>
            /// Zoom toward factor To over Duration; the constructor overwrites the initializer of
            /// 1.
            /// </summary>
            private sealed class Zoom : DurationEntry
            {
                public readonly float To = 1;

                public Zoom(double time, float to, double duration)
                    : base(time, duration)
                {
                    To = to;
                }

                public override string ToString()
                {
                    return base.ToString() + typeof(Zoom).Name + " to " + To + " within " + Duration;
                }
            }
        }

        /// <summary>
        /// Shows a viewport-sized region of RenderTarget on screen while FrameCount is zero.
        /// </summary>
        private class StaticBackgroundClass : DrawableGameComponent
        {
            public readonly RenderTarget2D RenderTarget;
            private readonly SpriteBatch SpriteBatch;
            private Rectangle Rectangle = new Rectangle();
            public int FrameCount = 0;


            public readonly List<object> Invisibled = new List<object>();
            public readonly List<DecorativeTile> Preserve = new List<DecorativeTile>();

            public StaticBackgroundClass(Game game)
                : base(game)
            {
                // int.MinValue makes this component draw before every component with a higher
                // DrawOrder.
                DrawOrder = int.MinValue;
                Initialize();
                game.Components.Add(this);
                // Each side is rounded up to a power of two: a 1280x720 viewport gives log2 values
                // 10.32 and 9.49, ceilings 11 and 10, so a 2048x1024 target; an exact power such
                // as 1024 stays as it is.
                RenderTarget = new RenderTarget2D(GraphicsDevice, (int)Math.Pow(2, Math.Ceiling(Math.Log(GraphicsDevice.Viewport.Width, 2))), (int)Math.Pow(2, Math.Ceiling(Math.Log(GraphicsDevice.Viewport.Height, 2))));
                SpriteBatch = new SpriteBatch(GraphicsDevice);
            }

            public override void Draw(GameTime gameTime)
            {
                // Skipped in NonInteractive mode and on frames where FrameCount is non-zero;
                // DrawText makes the same FrameCount check.
                if (LevelSettings.GameMode != GameModes.NonInteractive && FrameCount == 0)
                {
                    // The source rectangle is the viewport size clipped to the target and centred
                    // in it: with 2048x1024 and 1280x720 it is 1280x720 at (384, 152).
                    Rectangle.Width = (int)Math.Min(GraphicsDevice.Viewport.Width, RenderTarget.Width);
                    Rectangle.Height = (int)Math.Min(GraphicsDevice.Viewport.Height, RenderTarget.Height);
                    Rectangle.X = (RenderTarget.Width - Rectangle.Width) / 2;
                    Rectangle.Y = (RenderTarget.Height - Rectangle.Height) / 2;
                    SpriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null, Matrix.Identity);
                    // With the rectangle's centre as origin, placed at the viewport centre at
                    // scale one, the region maps one-to-one onto the screen.
                    SpriteBatch.Draw(RenderTarget, 0.5f * new Vector2(GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height), Rectangle, Color.White, 0, 0.5f * new Vector2(Rectangle.Width, Rectangle.Height), Vector2.One, SpriteEffects.None, 0);
                    SpriteBatch.End();
                }
                base.Draw(gameTime);
            }
        }

        private static class GroupsDescription
        {
            public class Group
            {
                public class Spot
                {
                    public readonly string Name;
                    public readonly int BonusLevels = 0;
                    public bool Available = true;
                    /// <summary>
                    /// Packed per-level states, in the four-bit slots that ChangeState reads and
                    /// writes.
                    /// </summary>
                    public ulong LevelsStates;
                    /// <summary>
                    /// -1 is LevelState.Locked.
                    /// </summary>
                    public LevelState State = (LevelState)(-1);
                    public LevelState[] ModeState = new LevelState[1];
                    public readonly Button Button;
                    public readonly Action<Button> ButtonAction;

                    public Spot(string name, int bonusLevels, Button button, Action<Button> buttonAction)
                    {
                        Name = name;
                        BonusLevels = bonusLevels;
                        Button = button;
                        ButtonAction = buttonAction;
                    }
                }
                public int FirstUnsolvedSpot;
                public readonly string Source = "";
                public readonly List<Spot> Spots = new List<Spot>();
                public string IAP = "";

                public Group(string source)
                {
                    Source = source;
                }
            }
            /// <summary>
            /// Null means nothing is selected; SelectedWrapper then writes 0 for both group and
            /// spot.
            /// </summary>
            public static GroupAndSpot SelectedGroupAndSpot = null;
            public static int SelectedLevel = 0;

            public class GroupAndSpot
            {
                public readonly int Group;
                public readonly int Spot;

                public GroupAndSpot(int group, int spot)
                {
                    Group = group;
                    Spot = spot;
                }
            }
            /// <summary>
            /// Captures the selection once, at construction, as "group spot level": group 2, spot
            /// 5, level 3 gives "2 5 3"; no selection at level 0 gives "0 0 0". Later selection
            /// changes leave an existing instance as it was.
            /// </summary>
            public class SelectedWrapper
            {
                public readonly string Selected = (SelectedGroupAndSpot != null ? SelectedGroupAndSpot.Group : 0) + " " + (SelectedGroupAndSpot != null ? SelectedGroupAndSpot.Spot : 0) + " " + SelectedLevel;
            }
            public static string LastLoadedSpot = "";
            public enum LevelState
            {
                Unvisited = 0,
                Visited = 1,
                JokerSet = 2,
                Won = 3,
                /// <summary>
                /// End is 15, so Won through 14 gives twelve values, the range that ChangeState
                /// never lowers.
                /// </summary>
                End = 3 + 12,
                /// <summary>
                /// The states of level buttons. Locked is -1, the read-only value of ChangeState.
                /// A selected button's state is moved below NotInGroup by Diamond - Tumbleweed
                /// (19), which drawing adds back. Diamond names End's value only there.
                /// </summary>
                Locked = -1,
                JokerInvisibleAndSet = -2,
                NotInGroup = -3,
                Tumbleweed = -4,
                /// <summary>
                /// Diamond has End's value, 15; the shop values follow at 16 and 17.
                /// </summary>
                Diamond = End,
                Shop_Visible = End + 1,
                Shop_Visible_Disabled = End + 2,
            }

            /// <summary>
            /// Passing Locked as newState only reads: it returns that slot's value by itself, not
            /// the packed word. Any other newState returns the packed word with the slot replaced,
            /// after the downgrade rules below.
            /// </summary>
            public static ulong ChangeState(ulong oldStates, int index, LevelState newState, Action<Results, Results> onResultImproved = null)
            {
                // ceil(log2(15)) is 4, so the mask is 15 and slot index covers bits 4*index to
                // 4*index+3: index 0 is bits 0-3, index 1 is bits 4-7, sixteen slots in all.
                int stride = (int)Math.Ceiling(Math.Log((int)LevelState.End, 2));
                LevelState oldState = (LevelState)((oldStates >> (stride * index)) & (ulong)(Math.Pow(2, stride) - 1));

                if (newState == (LevelState)(-1)) return (ulong)oldState;

                // A visit never lowers a slot that holds JokerSet or any Won-range value; the old
                // state is kept.
                if (newState == LevelState.Visited && (oldState == LevelState.JokerSet || (oldState >= LevelState.Won && oldState < LevelState.End))) newState = oldState;
                // Within the Won range a lower value never replaces a higher one: old 7 with new 5
                // stays 7.
                if (newState >= LevelState.Won && newState < LevelState.End && oldState >= LevelState.Won && oldState < LevelState.End && newState < oldState) newState = oldState;

                // Only a real rise into the Won range, End excluded, counts as an improvement.
                // Both values are cast to Results; those below PurchasedOrCompleted become
                // Unknown, and the rest shift so PurchasedOrCompleted maps to Completed. The
                // callback gets new first and old second. With no callback, an attached debugger
                // breaks here.
                if (newState != LevelState.End && newState >= LevelState.Won && newState > oldState)
                {
                    if (onResultImproved != null)
                    {
                        var results = (new[] { (Results)newState, (Results)oldState }).Select(r => r >= Results.PurchasedOrCompleted ? r - Results.PurchasedOrCompleted + Results.Completed : Results.Unknown).ToArray();
                        onResultImproved(results[0], results[1]);
                    }
                    else if (Debugger.IsAttached) Debugger.Break();
                }

                // Subtracting the old bits and adding the new ones rewrites only this slot;
                // multiplication binds tighter than <<, so the shift is stride * index. Example:
                // oldStates 0, index 2, newState Won gives 3 << 8 = 0x300.
                return oldStates - ((ulong)oldState << stride * index) + ((ulong)newState << stride * index);
            }
        }
        private class Profile
        {
            public readonly String Name;

            public Profile(String name)
            {
                Name = name;
            }
        }
        /// <summary>
        /// Wraps a profile number and converts to and from uint implicitly.
        /// </summary>
        private struct CurrentProfileWrapper : IEquatable<CurrentProfileWrapper>, IComparable<CurrentProfileWrapper>
        {
            public readonly uint CurrentProfile;

            public static implicit operator CurrentProfileWrapper(uint value) { return new CurrentProfileWrapper(value); }
            public static implicit operator uint(CurrentProfileWrapper wrapper) { return wrapper.CurrentProfile; }

            private CurrentProfileWrapper(uint currentProfile)
            {
                CurrentProfile = currentProfile;
            }

            public override string ToString()
            {
                return CurrentProfile.ToString();
            }

            public override int GetHashCode()
            {
                return CurrentProfile.GetHashCode();
            }

            public override bool Equals(object other)
            {
                // A boxed uint equal to CurrentProfile also counts as equal; any other type gives
                // false.
                return (other is CurrentProfileWrapper) ? CurrentProfile.Equals(((CurrentProfileWrapper)other).CurrentProfile)
                    : (other is uint) ? CurrentProfile.Equals((uint)other)
                    : false;
            }

            public bool Equals(CurrentProfileWrapper other)
            {
                return CurrentProfile.Equals(other.CurrentProfile);
            }

            public int CompareTo(CurrentProfileWrapper other)
            {
                return CurrentProfile.CompareTo(other.CurrentProfile);
            }
        }
        private class ProgressWrapper
        {
            public readonly List<string> Progress = new List<string>();
        }
        private class AutoloadOnceWrapper
        {
            public readonly List<string> AutoloadOnce = new List<string>();
        }

        /////////////////////////////////////////////
        // Helper stuff to display multiline texts //
        /////////////////////////////////////////////

        class Wiki : GUIFunction
        {
            /// <summary>
            /// Each created control takes the next section of the current wiki page.
            /// currentWikiPageSection falls back to the page's First; its Value is parsed into the
            /// control, and then it moves to Next. Once Next yields null, the ?? makes the next
            /// control start again at First.
            /// </summary>
            public void OnControlCreated(XControl control, String arguments)
            {
                if (((GameBase)Game.Instance).currentWikiPage != null && ((GameBase)Game.Instance).currentWikiPage.Value != null)
                {
                    control.Parse((((GameBase)Game.Instance).currentWikiPageSection = ((GameBase)Game.Instance).currentWikiPageSection ?? ((GameBase)Game.Instance).currentWikiPage.Value.First).Value);
                    ((GameBase)Game.Instance).currentWikiPageSection = ((GameBase)Game.Instance).currentWikiPageSection.Next;
                }
            }
        }

        private partial class MultilineTextDisplay
        {
            /// <summary>
            /// At every use, null falls back to Sprite.DefaultFont.
            /// </summary>
            public SpriteFontWrapper Font = null;
            public Color TextColor = Color.White;
            public Vector2 TextScale = Vector2.One;

            public Sprite.HorizontalAlignment HorizontalAlignment;
            public Sprite.VerticalAlignment VerticalAlignment;
            private Vector2 leftTopBorder = Vector2.Zero;

            /// <summary>
            /// Each page is a list of lines; Draw only ever shows page 0.
            /// </summary>
            private List<List<string>> pages = new List<List<string>>();

            /// <summary>
            /// Stays null if the constructor finds no matching tile, and then Draw is never hooked.
            /// </summary>
            private readonly DecorativeTile decorativeTile;

            public MultilineTextDisplay(string decorativeTileName) : this(decorativeTileName, null) { }
            public MultilineTextDisplay(DecorativeTile decorativeTile) : this(null, decorativeTile) { }
            private MultilineTextDisplay(string decorativeTileName, DecorativeTile decorativeTileInstance)
            {
                // Takes the first tile that is the given instance, or whose Name equals
                // decorativeTileName or ends with a backslash followed by it.
                foreach (var decorativeTile in DecorativeTile.DecorativeTiles)
                    if ((decorativeTileInstance != null && decorativeTileInstance == decorativeTile) || (!String.IsNullOrEmpty(decorativeTileName) && (decorativeTile.Name == decorativeTileName || Game.EndsWith(decorativeTile.Name, '\\' + decorativeTileName))))
                    {
                        // Removing before adding keeps this handler subscribed once. It is removed
                        // again when the tile is disposed, so drawing stops along with the tile.
                        this.decorativeTile = decorativeTile;
                        ((GameBase)Game.Instance).UpdateEnds -= Draw;
                        ((GameBase)Game.Instance).UpdateEnds += Draw;
                        decorativeTile.Disposed += (sender, e) => ((GameBase)Game.Instance).UpdateEnds -= Draw;
                        break;
                    }
            }

            private void Draw(GameTime gameTime)
            {
                // Draws page 0 in full: all of its lines, using the last line's whole length as
                // the character count.
                if (pages.Count > 0)
                    DrawText(Font ?? Sprite.DefaultFont, TextColor, TextScale, pages, HorizontalAlignment, VerticalAlignment, decorativeTile, leftTopBorder, 0, pages[0].Count, pages[0][pages[0].Count - 1].Length);
            }

            /// <summary>
            /// Line height in the tile layer's units, used for spacing and for vertical alignment
            /// in DrawText.
            /// </summary>
            private static float GetLineOffset(SpriteFontWrapper font, Vector2 scale, DecorativeTile decorativeTile)
            {
                float lineOffsetMultiplier = 0;
                // A font missing from LineOffsetMultipliers uses multiplier 1.
                if (!SettingsValue.FontSpacingInfo.LineOffsetMultipliers.TryGetValue((font ?? Sprite.DefaultFont), out lineOffsetMultiplier)) lineOffsetMultiplier = 1;

                // The measured height of a space, scaled by the smaller viewport-to-BaseSize
                // ratio, goes through FromViewport. The transform of zero is subtracted so only
                // the size converts, not a position. The result is multiplied by the isometric X.X
                // / Y.Y ratio, then by the multiplier and scale.Y.
                return lineOffsetMultiplier * scale.Y * (Vector2.Transform(Math.Min(((Microsoft.Xna.Framework.Game)Game.Instance).GraphicsDevice.Viewport.Width / ((GameBase)Game.Instance).Settings.BaseSize.X, ((Microsoft.Xna.Framework.Game)Game.Instance).GraphicsDevice.Viewport.Height / ((GameBase)Game.Instance).Settings.BaseSize.Y) * (font ?? Sprite.DefaultFont).MeasureString(" "), Sprite.Layers[decorativeTile.Layer].FromViewport) - Vector2.Transform(Vector2.Zero, Sprite.Layers[decorativeTile.Layer].FromViewport)).Y * (Sprite.Layers[decorativeTile.Layer].Viewport.IsometricTranslation.X.X / Sprite.Layers[decorativeTile.Layer].Viewport.IsometricTranslation.Y.Y);
            }

            public static void DrawText(SpriteFontWrapper font, Color color, Vector2 scale, List<List<string>> pages, Sprite.HorizontalAlignment horizontalAlignment, Sprite.VerticalAlignment verticalAlignment, DecorativeTile decorativeTile, Vector2 leftTopBorder, int currentPage, int currentLine, int currentCharacter)
            {
                if (((GameBase)Game.Instance).StaticBackground != null && ((GameBase)Game.Instance).StaticBackground.FrameCount != 0) return; // optimization
                // Layers -10 through 10 are left alone. On any other layer with a non-unit
                // viewport scale, any text at all (several pages, several lines, or one non-empty
                // line) resets that layer's scale to one, and the scale of the layer above, where
                // the text is drawn.
                if (decorativeTile.Layer >= -10 && decorativeTile.Layer <= 10) { }
                else if (Sprite.Layers[decorativeTile.Layer].Viewport.Scale != Vector2.One) if (pages.Count > 1 || (pages.Count == 1 && pages[0].Count > 1) || (pages.Count == 1 && pages[0].Count == 1 && !String.IsNullOrEmpty(pages[0][0]))) { Sprite.Layers[decorativeTile.Layer].Viewport.Scale = Vector2.One; Sprite.Layers[decorativeTile.Layer + 1].Viewport.Scale = Vector2.One; } // optimization

                if (decorativeTile != null && decorativeTile.Visible && pages.Count > 0)
                {
                    Color originalColor = decorativeTile.Color;
                    // Each text colour channel is multiplied by the tile's and turned into a 0-1
                    // float: tile red 255 with text red 128 gives 128/255, about 0.5.
                    color = new Color(originalColor.R * color.R / 255f / 255f, decorativeTile.Color.G * color.G / 255f / 255f, decorativeTile.Color.B * color.B / 255f / 255f, decorativeTile.Color.A * color.A / 255f / 255f);

                    // The left-top border gets the same viewport-to-layer conversion as
                    // GetLineOffset, so both are in one unit.
                    var converted = (Vector2.Transform(Math.Min(((Microsoft.Xna.Framework.Game)Game.Instance).GraphicsDevice.Viewport.Width / ((GameBase)Game.Instance).Settings.BaseSize.X, ((Microsoft.Xna.Framework.Game)Game.Instance).GraphicsDevice.Viewport.Height / ((GameBase)Game.Instance).Settings.BaseSize.Y) * leftTopBorder, Sprite.Layers[decorativeTile.Layer].FromViewport) - Vector2.Transform(Vector2.Zero, Sprite.Layers[decorativeTile.Layer].FromViewport)) * (Sprite.Layers[decorativeTile.Layer].Viewport.IsometricTranslation.X.X / Sprite.Layers[decorativeTile.Layer].Viewport.IsometricTranslation.Y.Y);

                    var lineOffset = GetLineOffset(font, scale, decorativeTile);
                    // Top alignment adds no offset. Otherwise the offset is the tile height less
                    // half the page's line count times lineOffset, floored at zero; the half
                    // matches the 0.5 that also scales line positions below.
                    var verticalBorder = verticalAlignment == Sprite.VerticalAlignment.Top ? 0 : Math.Max(0, decorativeTile.Height - (0.5f * pages[currentPage].Count * lineOffset));
                    // Draws lines up to currentLine and cuts the last of them to currentCharacter
                    // characters, so part of the text can be shown. That line is skipped if it is
                    // shorter than currentCharacter, which keeps Substring within range.
                    for (int line = 0; line < currentLine; line++)
                        if (line != currentLine - 1 || pages[currentPage][line].Length >= currentCharacter)
                        {
                            string visiblePortion = line == currentLine - 1 ? pages[currentPage][line].Substring(0, currentCharacter) : pages[currentPage][line];
                            float hiddenPortionWidth = 0;
                            if (scale != Vector2.One)
                            {
                                // At a non-unit scale the line moves left in proportion to its
                                // measured width and to 1 - scale.X; when scale.X is 1 the shift
                                // is zero.
                                hiddenPortionWidth = 0.005f * (font ?? Sprite.DefaultFont).MeasureString(visiblePortion).X * (1.05f * (1 - scale.X));
                            }
                            // The 0.5 covers the whole vector, so lines sit lineOffset/2 apart
                            // here. The base term is half the difference between the layer base
                            // and the tile size; the border, vertical offset and line position are
                            // added to it.
                            var linePosition = -hiddenPortionWidth * Vector2.UnitX + converted + 0.5f * new Vector2(Sprite.Layers[decorativeTile.Layer].Base.Width - decorativeTile.Width, Sprite.Layers[decorativeTile.Layer].Base.Height - Sprite.Layers[decorativeTile.Layer].Viewport.IsometricTranslation.X.X / Sprite.Layers[decorativeTile.Layer].Viewport.IsometricTranslation.Y.Y * decorativeTile.Height + verticalBorder + line * lineOffset);
                            // Centred text drops the horizontal border and the shift.
                            if (horizontalAlignment == Sprite.HorizontalAlignment.Center) linePosition.X = 0;
                            // Text is drawn one layer above the tile, with the tile's rotation,
                            // the combined scale and the tile's clip rectangle.
                            Sprite.DrawString(font ?? Sprite.DefaultFont, visiblePortion, decorativeTile.Position + linePosition, horizontalAlignment, Sprite.VerticalAlignment.Top, color, decorativeTile.Rotation, scale * decorativeTile.Scale, decorativeTile.Layer + 1, 0, decorativeTile != null ? decorativeTile.ClipRectangle : Rectangle.Empty);
                        }
                }
            }

            public void SetText(string text, Vector2 leftTopBorder, Vector2 rightBottomBorder, params object[] args)
            {
                this.leftTopBorder = leftTopBorder;
                // If GetPages returns null, the previous pages stay and the old text keeps
                // showing.
                pages = GetPages(Font, TextScale, text, decorativeTile, leftTopBorder, rightBottomBorder, args) ?? pages;
            }
        }
    }
}
