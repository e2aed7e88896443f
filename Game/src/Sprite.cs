/*
 * Draws textures, frame animations, text and line strips by queuing draw descriptions per numbered
 * layer, then flushing every queue when the game raises DrawEnds. A Sprite is a drawable
 * component. On each Draw it builds or reuses a DrawDescription from its position, alignment,
 * scale, text and animation state, and appends it to its layer's LayerSpriteBatch. The static
 * DrawTexture, DrawString and DrawLine methods queue one-off descriptions the same way. Each layer
 * index maps to a LayerValue (base size, base scale, viewport orientation, offset, rotation and
 * isometric basis) and to an InternalLayerValue that holds the matrices and the queue. The flush
 * walks the layers, restarts the SpriteBatch whenever the blend state or scissor clip changes,
 * then empties each queue.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Game
{
    /// <summary>
    /// Drawable component for one texture or frame animation, with optional wrapped text, placed on
    /// a numbered layer. Its size follows the texture, its own Scale and its layer's base scale.
    /// </summary>
    public class Sprite : OrderedDrawableGameComponent, IMouseCursor
    {
        /// <summary>
        /// While true, the DrawEnds handler does nothing, so queued draw calls stay in their layer
        /// lists until a later flush that runs with this false.
        /// </summary>
        public static bool Suspended = false;

        private string _animation = "";
        private Color _color = Color.White;
        /// <summary>
        /// Raised by the Color setter, and only when the new value differs from the old one.
        /// </summary>
        public Action ColorChanged;
        public HorizontalAlignment HorizontalAlign = HorizontalAlignment.Center;
        public VerticalAlignment VerticalAlign = VerticalAlignment.Center;
        private SpriteFontWrapper _font;
        /// <summary>
        /// Raised by the Position setter, and only when the value actually changes.
        /// </summary>
        public Action PositionChanged;
        /// <summary>
        /// Degrees. LeftTop_ and DrawDescription convert it to radians.
        /// </summary>
        public float Rotation = 0f;
        /// <summary>
        /// Flag values that tell the flush toward which sides the texture repeats to fill the
        /// viewport. None draws one copy.
        /// </summary>
        public TilingHorizontalValue TilingHorizontal;
        public TilingVerticalValue TilingVertical;

        /// <summary>
        /// Null means no text and no lines. The Text setter always rebuilds textLines, even when
        /// word wrap is off.
        /// </summary>
        private string _text = null;
        private Vector2 _position = Vector2.Zero;
        private Vector2 _scale = Vector2.One;
        public Color TextColor = Color.White;
        private Vector2 _textScale = Vector2.One;
        public HorizontalAlignment TextHorizontalAlign = HorizontalAlignment.Center;
        public VerticalAlignment TextVerticalAlign = VerticalAlignment.Center;
        private float _textLineSpacing;
        /// <summary>
        /// Four insets packed into a Rectangle: X is the left inset, Y the top, Width the right and
        /// Height the bottom. Wrapping subtracts X and Width from the available width.
        /// DrawDescription uses all four to place the lines.
        /// </summary>
        private Rectangle _textBordersLeftTopRightBottom = Rectangle.Empty;
        private bool _textWordWrap;
        /// <summary>
        /// Backing value for Layer. The Layer setter refreshes the cached layer and internalLayer
        /// below only when this changes.
        /// </summary>
        private int _layer;

        /// <summary>
        /// Shared by all sprites. Indexing it with a new number creates that layer together with
        /// its internal counterpart.
        /// </summary>
        public readonly static LayerValue.Collection Layers = new LayerValue.Collection();
        /// <summary>
        /// Cached lookups for _layer, so Draw does not search the collections every frame. The
        /// Layer setter keeps them in step.
        /// </summary>
        private LayerValue layer;
        private InternalLayerValue internalLayer;

        /// <summary>
        /// When set, a texture equal to this is never sent to a SpriteBatch. The static Draw only
        /// marks its description processed, and Sprite.Draw leaves its source rectangle unset.
        /// </summary>
        public static TextureSections EmptyTexture = null;

        private TextureSections _texture = null;

        /// <summary>
        /// Multiplier on the per-frame advance of animationPosition in Draw. 1 plays at the rate
        /// SetAnimation derived.
        /// </summary>
        public float AnimationSpeed = 1f;
        private float animationEnd;
        private float animationFramesPerSecond;
        private bool animationLoop;
        /// <summary>
        /// Current playback point in 0..1 over the frames. Draw clamps it to that range after every
        /// step.
        /// </summary>
        private double animationPosition;
        private float animationStart;
        /// <summary>
        /// Clip area in layer units. X and Y are the offset of its center from the layer center,
        /// and Width and Height are its size. A zero width or height means no clip.
        /// </summary>
        public Rectangle ClipRectangle = Rectangle.Empty;
        /// <summary>
        /// Used wherever a sprite or draw call has no font of its own.
        /// </summary>
        public static SpriteFontWrapper DefaultFont = null;

        /// <summary>
        /// Drawn size in layer units: texture size times Scale divided by the layer's base scale,
        /// or zero with no Texture. Only AdjustWidthHeight writes it.
        /// </summary>
        private Vector2 _widthHeight = Vector2.Zero;
        /// <summary>
        /// Lines produced by AdjustTextLines. A new list replaces it on each change, which
        /// CreateDefaultDrawDescription detects by reference.
        /// </summary>
        private LinkedList<string> textLines = new LinkedList<string>();
        private Vector2 animationFrameSize = Vector2.Zero;
        /// <summary>
        /// Frame lists keyed by animation name and shared by all sprites. A name whose files load
        /// nothing still gets an empty entry, so later calls do not search the files again until
        /// ClearCache.
        /// </summary>
        private readonly static Dictionary<string, List<TextureSections>> animations = new Dictionary<string, List<TextureSections>>();

        /// <summary>
        /// Frames of the playing animation, copied from the cache. Empty means Draw shows Texture
        /// instead.
        /// </summary>
        private readonly List<TextureSections> frameAnimationTextures = new List<TextureSections>();
        /// <summary>
        /// Blend settings copied onto every description this sprite queues. A change forces
        /// CreateDefaultDrawDescription to rebuild.
        /// </summary>
        public SpriteBlendState Blending = new SpriteBlendState();

        private Sprite()
            : base(Game.Instance)
        {
            // _layer already starts at 0, so the setter's body does not run here. The next three
            // lines do its work directly for layer 0.
            Layer = 0;

            // Reading Layers[Layer] creates layer 0 if it does not exist yet. Assigning Scale its
            // own value raises nothing, because the setter ignores equal values.
            Layers[Layer].Base.Scale = Layers[Layer].Base.Scale;
            layer = Layers[Layer];
            internalLayer = InternalLayerValue.GetInternalLayer(layer);

            // The event is static and shared by all layers, so each sprite receives every layer's
            // scale change and AdjustWidthHeight filters by its own layer. Dispose removes this
            // handler.
            LayerValue.BaseValue.ScaleChanged += AdjustWidthHeight;
        }

        public Sprite(TextureSections texture)
            : this()
        {
            Texture = texture;
        }

        /// <summary>
        /// Unsubscribes from the static event, which would otherwise keep calling this sprite, and
        /// hides it before the base disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            LayerValue.BaseValue.ScaleChanged -= AdjustWidthHeight;
            Visible = false;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Half the device viewport size as a Vector3 with z = 0. ToViewport uses it to move the
        /// layer center to the screen center.
        /// </summary>
        protected static Vector3 ViewportCenter { get { return 0.5f * new Vector3(Game.Instance.GraphicsDevice.Viewport.Width, Game.Instance.GraphicsDevice.Viewport.Height, 0f); } }

        public new Game Game { get { return (Game)base.Game; } }

        #region Animation

        /// <summary>
        /// Loads or reuses the frames for name and starts them. Null clears the current animation
        /// and returns true; an empty string changes nothing and returns false. start and end are
        /// positions in 0..1 over the frames, played from start toward end, so a start greater than
        /// end plays backward. frameSize is the size of one cell when the frames are one sheet;
        /// Vector2.Zero takes the whole texture. Returns false when no frame could be loaded.
        /// </summary>
        public bool SetAnimation(string name, Vector2 frameSize, float lengthInSeconds, float start, float end, bool loop)
        {
            // Stays false when name is empty, or when no frame at all could be loaded.
            var animationChanged = false;

            if (name == null)
            {
                Animation = "";
                frameAnimationTextures.Clear();
                animationChanged = true;
            }
            else if (!string.IsNullOrEmpty(name))
            {
                // On a cache hit the stored list is reused as is, and only the gap filling below
                // runs again.
                List<TextureSections> textures = null;
                if (!animations.TryGetValue(name, out textures))
                {
                    // Registered before loading, so a name with no loadable files is cached as an
                    // empty list.
                    animations[name] = textures = new List<TextureSections>();
                    var texturesToLoad = new List<KeyValuePair<string, int[]>>();
                    // Each file name that Game.Instance.GetFiles returns for this name is matched
                    // against the name, ignoring case.
                    foreach (var file in Game.Instance.GetFiles(name, null))
                    {
                        var fileLower = file.ToLower();
                        // A file named exactly like the animation becomes a single frame covering
                        // the index range 0..0.
                        if (name.ToLower() == fileLower)
                            texturesToLoad.Add(new KeyValuePair<string, int[]>(name, new int[2]));
                        else
                        {
                            // A trailing "-N" is taken as a second number only if N parses and
                            // prints back to the same text, so "walk_2-5" yields 5 and leaves
                            // "walk_2", while "walk_2-05" is rejected and the number stays -1.
                            var indexStr = fileLower;
                            var rotationAngle = -1;
                            var indexOfDash = indexStr.LastIndexOf('-');
                            if (indexOfDash != -1 && indexStr.Length > indexOfDash + 1 && int.TryParse(indexStr.Substring(indexOfDash + 1), out rotationAngle) && indexStr.Substring(0, indexOfDash + 1) + rotationAngle.ToString() == indexStr)
                                indexStr = indexStr.Substring(0, indexOfDash);
                            else
                                rotationAngle = -1;
                            // The same round-trip check for a trailing "_N", which gives the first
                            // frame index.
                            indexOfDash = indexStr.LastIndexOf('_');
                            var index = -1;
                            if (indexOfDash != -1 && indexStr.Length > indexOfDash + 1 && int.TryParse(indexStr.Substring(indexOfDash + 1), out index) && indexStr.Substring(0, indexOfDash + 1) + index.ToString() == indexStr)
                                if ((name + "_" + index.ToString() + (rotationAngle != -1 ? "-" + rotationAngle.ToString() : "")).ToLower() == fileLower)
                                {
                                    // Without a "-N" part the file covers only its own index.
                                    if (rotationAngle == -1)
                                        rotationAngle = index;
                                    // The content key keeps the caller's spelling of the name plus
                                    // the file's lowercase suffix. The pair holds the covered
                                    // range as min and max, so "walk_5-2" covers frames 2 through
                                    // 5.
                                    texturesToLoad.Add(new KeyValuePair<string, int[]>(name + fileLower.Substring(name.Length), new[] { Math.Min(index, rotationAngle), Math.Max(index, rotationAngle) }));
                                }
                        }
                    }
                    // Sorts by range width, narrowest first. For example, with "walk_2" and
                    // "walk_0-3", slot 2 goes to walk_2 and walk_0-3 fills slots 0, 1 and 3,
                    // because a texture only takes slots that are still null.
                    texturesToLoad.Sort((lhs, rhs) => (lhs.Value[1] - lhs.Value[0]).CompareTo(rhs.Value[1] - rhs.Value[0]));
                    foreach (var textureToLoad in texturesToLoad)
                    {
                        TextureSections currentTexture = null;
                        try
                        {
                            // A file that fails to load is skipped, and the exception is
                            // swallowed.
                            currentTexture = Game.ContentLoad<TextureSections>(textureToLoad.Key);
                        }
                        catch { }
                        if (currentTexture != null)
                        {
                            if (string.IsNullOrEmpty(currentTexture.Name))
                                currentTexture.Name = textureToLoad.Key;

                            // Grows the list with nulls up to the range end, so every index in the
                            // range exists.
                            while (textures.Count <= textureToLoad.Value[1])
                                textures.Add(null);
                            for (var i = textureToLoad.Value[0]; i <= textureToLoad.Value[1]; i++)
                                if (textures[i] == null)
                                    textures[i] = currentTexture;
                        }
                    }
                }
                {
                    // Fills gaps. A null slot takes the next non-null frame after it, or else the
                    // first non-null frame from index 0. For example, [null, A, null, B, null]
                    // becomes [A, A, B, B, A].
                    for (var i = 0; i < textures.Count; i++)
                        if (textures[i] == null)
                        {
                            for (var j = i + 1; j < textures.Count; j++)
                                if (textures[j] != null)
                                {
                                    textures[i] = textures[j];
                                    break;
                                }
                            if (textures[i] == null)
                                for (var j = 0; j < i; j++)
                                    if (textures[j] != null)
                                    {
                                        textures[i] = textures[j];
                                        break;
                                    }
                            // A slot is removed only when no frame exists before or after it,
                            // which happens only when the whole list is null. Such a list ends up
                            // empty.
                            if (textures[i] == null)
                            {
                                textures.RemoveAt(i);
                                i--;
                            }
                        }
                    // With nothing loaded, the sprite keeps whatever animation it was playing
                    // before the call.
                    if (textures.Count > 0)
                    {
                        Animation = name;
                        frameAnimationTextures.Clear();
                        foreach (var texture in textures)
                            frameAnimationTextures.Add(texture);
                        animationChanged = true;
                        // Only start and end are clamped. The frame rate below uses the raw
                        // values.
                        animationEnd = MathHelper.Clamp(end, 0f, 1f);
                        // The frame size is the one given, or without one the first frame's; with a
                        // single texture, Draw treats that texture as a sheet of frames of this size.
                        animationFrameSize = frameSize != Vector2.Zero ? frameSize : new Vector2(textures[0].Width, textures[0].Height);
                        // Frames per second. For example, 8 frames, start 0, end 1 and 2 seconds
                        // give 4 fps. Draw divides the advance by the frame count, so 8 frames
                        // move the position 0.5 per second at AnimationSpeed 1.
                        animationFramesPerSecond = frameAnimationTextures.Count * Math.Abs(end - start) / lengthInSeconds;
                        animationLoop = loop;
                        animationPosition = animationStart = MathHelper.Clamp(start, 0f, 1f);
                    }
                }
            }
            return animationChanged;
        }

        /// <summary>
        /// Name of the playing animation, or empty when none plays. It is set by SetAnimation and
        /// cleared when a non-looping animation ends.
        /// </summary>
        public string Animation { get { return _animation; } private set { _animation = value; } }
        /// <summary>
        /// Drops every cached frame list. Sprites that are already playing keep their own copies in
        /// frameAnimationTextures.
        /// </summary>
        public static void ClearCache()
        {
            animations.Clear();
        }

        /// <summary>
        /// Raised from Draw when a non-looping animation reaches its end, after the frames and the
        /// name are cleared.
        /// </summary>
        public event Action<Sprite> AnimationEnded;

        #endregion Animation

        public Color Color { get { return _color; } set { if (_color != value) { _color = value; if (ColorChanged != null) ColorChanged(); } } }

        /// <summary>
        /// Lines without wrapping split only at line breaks and do not depend on the font, so they
        /// are rebuilt only while word wrap is on. TextScale, TextLineSpacing and
        /// TextBordersLeftTopRightBottom follow the same rule.
        /// </summary>
        public SpriteFontWrapper Font { get { return _font; } set { if (_font != value) { _font = value; if (TextWordWrap) textLines = AdjustTextLines(_text, Font, this); } } }

        public Vector2 Position { get { return _position; } set { if (_position != value) { _position = value; if (PositionChanged != null) PositionChanged(); } } }

        /// <summary>
        /// Recomputes Width and Height right away, because they are stored values rather than
        /// computed on read.
        /// </summary>
        public Vector2 Scale { get { return _scale; } set { if (_scale != value) { _scale = value; AdjustWidthHeight(Layer); } } }

        /// <summary>
        /// Last DrawDescription built by Sprite.Draw, reused across frames while its baked-in
        /// settings still match.
        /// </summary>
        private DrawDescription defaultDrawDescription;
        /// <summary>
        /// Copies of the settings that built defaultDrawDescription, which
        /// CreateDefaultDrawDescription compares against the current values.
        /// </summary>
        private float defaultDrawDescriptionRotation;
        private HorizontalAlignment defaultDrawDescriptionHorizontalAlign = HorizontalAlignment.Center;
        private VerticalAlignment defaultDrawDescriptionVerticalAlign = VerticalAlignment.Center;
        private Vector2 defaultDrawDescriptionScale = Vector2.Zero;

        private Vector2 defaultDrawDescriptionWidthHeight = Vector2.Zero;

        private Vector2 defaultDrawDescriptionPosition = Vector2.Zero;

        public string Text { get { return _text; } set { if (_text != value) { _text = value; textLines = AdjustTextLines(_text, Font, this); } } }

        public Vector2 TextScale { get { return _textScale; } set { if (_textScale != value) { _textScale = value; if (TextWordWrap) textLines = AdjustTextLines(_text, Font, this); } } }

        public float TextLineSpacing { get { return _textLineSpacing; } set { if (_textLineSpacing != value) { _textLineSpacing = value; if (TextWordWrap) textLines = AdjustTextLines(_text, Font, this); } } }

        public Rectangle TextBordersLeftTopRightBottom { get { return _textBordersLeftTopRightBottom; } set { if (_textBordersLeftTopRightBottom != value) { _textBordersLeftTopRightBottom = value; if (TextWordWrap) textLines = AdjustTextLines(_text, Font, this); } } }

        /// <summary>
        /// Rebuilds in both directions, because turning wrap off must also rejoin lines that were
        /// split at whitespace.
        /// </summary>
        public bool TextWordWrap { get { return _textWordWrap; } set { if (_textWordWrap != value) { _textWordWrap = value; textLines = AdjustTextLines(_text, Font, this); } } }

        /// <summary>
        /// Refreshes the cached layer objects and recomputes the size, since the size depends on
        /// the new layer's base scale.
        /// </summary>
        public int Layer { get { return _layer; } set { if (_layer != value) { _layer = value; Layers[_layer].Base.Scale = Layers[_layer].Base.Scale; layer = Layers[_layer]; internalLayer = InternalLayerValue.GetInternalLayer(layer); AdjustWidthHeight(Layer); } } }

        /// <summary>
        /// Top-left corner of the sprite in layer units, which Contains and Intersects use as the
        /// rotation pivot.
        /// </summary>
        public Vector2 LeftTop { get { return LeftTop_(Position, HorizontalAlign, VerticalAlign, Rotation, Layer, new Vector2(Width, Height)); } }

        /// <summary>
        /// Position is measured from an anchor on the layer chosen by the alignment: the left or
        /// top edge, the middle, or the right or bottom edge. The sprite's matching point is then
        /// moved to it. For example, a layer 800 wide, Center alignment, a sprite 100 wide, X = 10
        /// and no rotation give 400 + 10 - 50 = 360.
        /// </summary>
        private static Vector2 LeftTop_(Vector2 position, HorizontalAlignment horizontalAlign, VerticalAlignment verticalAlign, float rotation, int layer, Vector2 widthHeight)
        {
            // When the layer's viewport is turned Up or Down, edge anchors shift by half the
            // difference of the device's width and height. An 800x600 device gives (100, -100).
            var orientationOffset = Layers[layer].Viewport.Orientation == LayerValue.ViewportValue.OrientationValue.Down || Layers[layer].Viewport.Orientation == LayerValue.ViewportValue.OrientationValue.Up ? 0.5f * new Vector2(Game.Instance.GraphicsDevice.Viewport.Width - Game.Instance.GraphicsDevice.Viewport.Height, Game.Instance.GraphicsDevice.Viewport.Height - Game.Instance.GraphicsDevice.Viewport.Width) : Vector2.Zero;
            var widthHeightLayer = new Vector2(Layers[layer].Base.Width, Layers[layer].Base.Height);
            var layerOffset = Vector2.Zero;
            switch (horizontalAlign)
            {
                case HorizontalAlignment.Left:
                    layerOffset.X = orientationOffset.X;
                    break;
                case HorizontalAlignment.Center:
                    layerOffset.X = widthHeightLayer.X * 0.5f;
                    break;
                case HorizontalAlignment.Right:
                // Any value other than Left or Center anchors to the right edge, and likewise to
                // the bottom edge below.
                default:
                    layerOffset.X = widthHeightLayer.X - orientationOffset.X;
                    break;
            }
            switch (verticalAlign)
            {
                case VerticalAlignment.Top:
                    layerOffset.Y = orientationOffset.Y;
                    break;
                case VerticalAlignment.Center:
                    layerOffset.Y = widthHeightLayer.Y * 0.5f;
                    break;
                case VerticalAlignment.Bottom:
                default:
                    layerOffset.Y = widthHeightLayer.Y - orientationOffset.Y;
                    break;
            }
            var spriteOffset = Vector2.Zero;
            switch (horizontalAlign)
            {
                case HorizontalAlignment.Center:
                    spriteOffset.X = widthHeight.X * 0.5f;
                    break;
                case HorizontalAlignment.Right:
                    spriteOffset.X = widthHeight.X;
                    break;
            }
            switch (verticalAlign)
            {
                case VerticalAlignment.Center:
                    spriteOffset.Y = widthHeight.Y * 0.5f;
                    break;
                case VerticalAlignment.Bottom:
                    spriteOffset.Y = widthHeight.Y;
                    break;
            }
            // The sprite's own alignment point is rotated with the sprite, so rotation happens
            // around that point rather than around the corner.
            return layerOffset + position - Game.Rotate(spriteOffset, MathHelper.ToRadians(rotation));
        }

        public float Width { get { return _widthHeight.X; } }

        public float Height { get { return _widthHeight.Y; } }

        /// <summary>
        /// Also the handler for the static ScaleChanged event, which passes the changed layer's
        /// index. Other layers are ignored. For example, a 64x32 texture, Scale (2, 2) and layer
        /// scale (2, 2) give 64x32.
        /// </summary>
        private void AdjustWidthHeight(int layer)
        {
            if (layer == Layer)
                _widthHeight = Texture != null ? (Vector2.One / Layers[Layer].Base.Scale) * Scale * new Vector2(Texture.Width, Texture.Height) : Vector2.Zero;
        }

        /// <summary>
        /// Splits text into lines at CR, LF and CRLF, which counts once. When host wraps, it also
        /// splits at the last whitespace before the line overflows. With a null host nothing wraps.
        /// Null text gives an empty list, and empty text gives one empty line.
        /// </summary>
        private static LinkedList<string> AdjustTextLines(string text, SpriteFontWrapper font, Sprite host)
        {
            var textLines = new LinkedList<string>();
            if (text != null)
            {
                var maxTextWidth = 0;
                // Available width in unscaled pixels. Width times the layer scale undoes the
                // division in AdjustWidthHeight, minus the left and right insets.
                if (host != null)
                    maxTextWidth = (int)Math.Round(host.Width * Layers[host.Layer].Base.Scale.X) - host.TextBordersLeftTopRightBottom.X - host.TextBordersLeftTopRightBottom.Width;
                if (font == null)
                    font = DefaultFont;
                // Holds the kept characters without line breaks. i counts them, i0 is the start of
                // the current line, and iW is the last whitespace seen.
                var c = new char[text.Length];
                int i0 = 0, i = 0, iW = 0;
                var isR = false;
                var totalWidth = 0f;
                var widthSave = 0f;
                foreach (var v in text)
                {
                    if (v == '\r' || v == '\n')
                    {
                        // An LF right after a CR is skipped, so CRLF ends only one line, while
                        // "a\n\nb" still gives an empty middle line.
                        if (v != '\n' || !isR)
                        {
                            textLines.AddLast(new string(c, i0, i - i0));
                            totalWidth = 0f;
                            i0 = iW = i;
                        }
                    }
                    else
                    {
                        string str = null;
                        try
                        {
                            str = v.ToString();
                            // Adds the glyph width, plus the font's spacing when this is not the
                            // first character of the line. With no font every width is 0, so
                            // wrapping never triggers.
                            totalWidth += font != null ? (totalWidth != 0f ? font.Spacing : 0) + font.MeasureString(str).X : 0f;
                            // Remembers this whitespace and the line width up to and including it,
                            // as the break point for a later overflow.
                            if (char.IsWhiteSpace(v))
                            {
                                iW = i;
                                widthSave = totalWidth;
                            }
                            // If measuring throws, this store is never reached, so an unmeasurable
                            // character is left out of the lines.
                            c[i++] = v;
                            // No break happens on the whitespace character itself; it happens at
                            // the next character that still overflows. The whitespace is dropped
                            // from both lines. A line without whitespace is not broken, so a word
                            // wider than the line stays whole.
                            if (host != null && host.TextWordWrap && host.TextScale.X * totalWidth > maxTextWidth && iW != i - 1 && char.IsWhiteSpace(c[iW]))
                            {
                                // Example: maxTextWidth 50, 10 per glyph, no spacing and "abc
                                // def". 'e' brings the width to 60, so "abc" is emitted, the width
                                // drops to 60 - 40 = 20 and the next line starts at 'd'. The text
                                // then ends with the line "def".
                                textLines.AddLast(new string(c, i0, iW - i0));
                                totalWidth -= widthSave;
                                i0 = (iW = iW + 1);
                            }
                        }
                        catch
                        {
                        }
                    }
                    // Tracks whether the previous character was a CR, so that a following LF is
                    // ignored.
                    isR = v == '\r';
                }
                // The remaining characters always form a final line, even when empty.
                textLines.AddLast(new string(c, i0, i - i0));
            }
            return textLines;
        }

        public bool Contains(Vector2 p)
        {
            // Rotates p back around LeftTop by the sprite's rotation and then tests it against the
            // unrotated box. Both Contains and Intersects count as a hit.
            var containmentType = new BoundingBox(new Vector3(LeftTop, 0f), new Vector3(LeftTop + new Vector2(Width, Height), 0f)).Contains(new Vector3(Game.Rotate(p - LeftTop, MathHelper.ToRadians(-Rotation)) + LeftTop, 0f));
            return containmentType == ContainmentType.Contains || containmentType == ContainmentType.Intersects;
        }

        /// <summary>
        /// Tests the four rotated corners of each sprite against the other sprite. It is true only
        /// when some corner of one lies inside the other.
        /// </summary>
        public bool Intersects(Sprite other) { return other.Contains(LeftTop) || other.Contains(LeftTop + Game.Rotate(new Vector2(Width, 0), MathHelper.ToRadians(Rotation))) || other.Contains(LeftTop + Game.Rotate(new Vector2(Width, Height), MathHelper.ToRadians(Rotation))) || other.Contains(LeftTop + Game.Rotate(new Vector2(0, Height), MathHelper.ToRadians(Rotation))) || Contains(other.LeftTop) || Contains(other.LeftTop + Game.Rotate(new Vector2(other.Width, 0), MathHelper.ToRadians(other.Rotation))) || Contains(other.LeftTop + Game.Rotate(new Vector2(other.Width, other.Height), MathHelper.ToRadians(other.Rotation))) || Contains(other.LeftTop + Game.Rotate(new Vector2(0, other.Height), MathHelper.ToRadians(other.Rotation))); }

        #region Texture

        public TextureSections Texture { get { return _texture; } set { if (_texture != value) { _texture = value; AdjustWidthHeight(Layer); } } }

        #endregion Texture

        /// <summary>
        /// Chooses the frame for the current animation position or uses Texture, updates or
        /// rebuilds defaultDrawDescription, advances the animation, then queues the description for
        /// this frame's flush.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);

            // Clears any cell rectangle left from a previous frame, so a non-animated frame
            // carries none.
            if (defaultDrawDescription != null)
                defaultDrawDescription.SourceRectangle = null;
            if (frameAnimationTextures.Count > 0)
            {
                // With a single texture, the frame count is the number of cells of
                // animationFrameSize. For example, a 256x128 sheet with 64x64 frames gives 4 * 2 =
                // 8 cells. With several textures, each texture is one frame.
                var animationFramesCount = frameAnimationTextures.Count == 1 ? (int)((frameAnimationTextures[0].Width / animationFrameSize.X) * (frameAnimationTextures[0].Height / animationFrameSize.Y)) : frameAnimationTextures.Count;
                var animationFrameIndex = (int)(animationPosition * (double)animationFramesCount);
                // A position of exactly 1 would index one past the last frame, so it maps to the
                // last frame.
                if (animationPosition == 1)
                    animationFrameIndex--;
                // Cell position laid out row by row. X is index times frame width modulo the sheet
                // width. Y is a row number, truncated when the rectangle is built. For example,
                // index 5 of the sheet above gives X = 320 % 256 = 64 and row 1.25, which becomes
                // 1, so the rectangle is (64, 64, 64, 64).
                var animationFrameOffset = frameAnimationTextures.Count == 1 ? new Vector2(animationFrameIndex * animationFrameSize.X % (float)frameAnimationTextures[0].Width, animationFrameIndex * animationFrameSize.X / (float)frameAnimationTextures[0].Width) : Vector2.Zero;
                var texture = frameAnimationTextures[frameAnimationTextures.Count > 1 ? animationFrameIndex : 0];
                // Size in layer units, from the cell size or from the current frame texture's
                // size, scaled like AdjustWidthHeight does.
                CreateDefaultDrawDescription(texture, (Vector2.One / Layers[Layer].Base.Scale) * Scale * (frameAnimationTextures.Count == 1 ? animationFrameSize : new Vector2(frameAnimationTextures[animationFrameIndex].Width, frameAnimationTextures[animationFrameIndex].Height)));
                var textureDimensions = frameAnimationTextures.Count == 1 ? animationFrameSize : new Vector2(texture.Width, texture.Height);
                if (EmptyTexture == null || texture != EmptyTexture)
                    defaultDrawDescription.SourceRectangle = new Rectangle((int)animationFrameOffset.X, (int)((int)animationFrameOffset.Y * textureDimensions.Y), (int)textureDimensions.X, (int)textureDimensions.Y);
                // Checks whether the end has been reached in the playing direction before
                // advancing, so the end frame is still drawn once. When start > end the animation
                // plays backward and ends once the position falls to end.
                if ((animationStart <= animationEnd && animationPosition >= animationEnd || animationStart > animationEnd && animationPosition <= animationEnd))
                {
                    if (animationLoop)
                        animationPosition = animationStart;
                    else
                    {
                        // A non-looping animation stops here, but the description built above is
                        // still queued this frame.
                        Animation = "";
                        frameAnimationTextures.Clear();
                        if (AnimationEnded != null)
                            AnimationEnded(this);
                    }
                }
                else
                    animationPosition = animationPosition + (animationStart <= animationEnd ? 1 : -1) * AnimationSpeed * gameTime.ElapsedGameTime.TotalSeconds * animationFramesPerSecond / animationFramesCount;
                if (animationPosition < 0)
                    animationPosition = 0;
                if (animationPosition > 1)
                    animationPosition = 1;
            }
            else
                CreateDefaultDrawDescription(Texture, new Vector2(Width, Height));
            // The flush draws text with EndColor, so TextColor reaches the text through it, while
            // Color tints the texture.
            defaultDrawDescription.EndColor = TextColor;
            defaultDrawDescription.ClipRectangle = ClipRectangle;
            // Set false before queuing. The flush, or Draw when nothing is drawable, sets it back
            // to true. CreateDefaultDrawDescription only reuses a processed description.
            defaultDrawDescription.Processed = false;
            Draw(defaultDrawDescription);
        }

        /// <summary>
        /// Rebuilds the cached description when anything baked into its read-only fields differs,
        /// or when the previous one is still unprocessed. Its node may then still sit in a queue,
        /// and LinkedList refuses to add a node that belongs to a list. Otherwise it only patches
        /// the mutable fields.
        /// </summary>
        private void CreateDefaultDrawDescription(TextureSections texture, Vector2 widthHeight)
        {
            // A texture swap keeps the description when both textures have the same size, so
            // equal-size animation frames reuse it. A position change forces a rebuild only when
            // there is text, since the line positions are fixed at construction.
            if (defaultDrawDescription == null || !defaultDrawDescription.Processed || defaultDrawDescription.Font != (Font ?? DefaultFont) || defaultDrawDescriptionHorizontalAlign != HorizontalAlign || defaultDrawDescriptionVerticalAlign != VerticalAlign || defaultDrawDescriptionRotation != Rotation || defaultDrawDescriptionScale != Scale || defaultDrawDescription.TextLines != textLines || defaultDrawDescription.TextScale != TextScale || defaultDrawDescription.TextHorizontalAlign != TextHorizontalAlign || defaultDrawDescription.TextVerticalAlign != TextVerticalAlign || defaultDrawDescription.TextLineSpacing != TextLineSpacing || defaultDrawDescription.TextBordersLeftTopRightBottom != TextBordersLeftTopRightBottom || defaultDrawDescription.Layer != Layer || defaultDrawDescriptionWidthHeight != widthHeight || defaultDrawDescription.Blending != Blending || (defaultDrawDescription.Texture != texture && (defaultDrawDescription.Texture == null || texture == null || defaultDrawDescription.Texture.Width != texture.Width || defaultDrawDescription.Texture.Height != texture.Height)) || !string.IsNullOrEmpty(Text) && defaultDrawDescriptionPosition != Position)
            {
                defaultDrawDescription = new DrawDescription(texture, Font, Text, textLines, Position, HorizontalAlign, VerticalAlign, TextHorizontalAlign, TextVerticalAlign, TextLineSpacing, TextBordersLeftTopRightBottom, Color, Rotation, Scale, TextScale, Layer, widthHeight, null, TextColor, TilingHorizontal, TilingVertical, ClipRectangle);
                defaultDrawDescription.Blending = Blending;
                defaultDrawDescriptionHorizontalAlign = HorizontalAlign;
                defaultDrawDescriptionVerticalAlign = VerticalAlign;
                defaultDrawDescriptionRotation = Rotation;
                defaultDrawDescriptionScale = Scale;
                defaultDrawDescriptionWidthHeight = widthHeight;
                defaultDrawDescriptionPosition = Position;
            }
            else
            {
                // Without text, a move only shifts the stored offset-based position, with no
                // rebuild.
                if (defaultDrawDescriptionPosition != Position)
                {
                    defaultDrawDescription.SetPosition(Position, internalLayer);
                    defaultDrawDescriptionPosition = Position;
                }
            }
            // These fields are mutable on DrawDescription, so they are refreshed every frame
            // whether or not it was rebuilt.
            defaultDrawDescription.Color = Color;
            defaultDrawDescription.Texture = texture;
            defaultDrawDescription.TilingHorizontal = TilingHorizontal;
            defaultDrawDescription.TilingVertical = TilingVertical;
            defaultDrawDescription.InternalLayer = internalLayer;
        }

        /// <summary>
        /// Queues a second texture on top of the sprite, using the sprite's position, alignment,
        /// rotation, scale, layer and size. A fresh description is built on every call. A null
        /// texture or EmptyTexture draws nothing.
        /// </summary>
        public void DrawTextureAtOffset(TextureSections texture, Vector2 offset, Color color)
        {
            if (texture != null)
            {
                var drawDescription = new DrawDescription(texture, null, null, null, Position, HorizontalAlign, VerticalAlign, HorizontalAlignment.Center, VerticalAlignment.Center, 0f, Rectangle.Empty, color, Rotation, Scale, TextScale, Layer, new Vector2(Width, Height), null, color, TilingHorizontal, TilingVertical, ClipRectangle);
                if (EmptyTexture == null || drawDescription.Texture != EmptyTexture)
                {
                    // Shifts the position by the offset plus the gap between the description's
                    // center and half the scaled texture size, rotated by the sprite's rotation.
                    // The offset is divided by TextureSections.PixelScale and the sum multiplied
                    // by it.
                    drawDescription.Position += Game.Rotate(offset / TextureSections.PixelScale + drawDescription.Center - 0.5f * drawDescription.Scale * new Vector2(drawDescription.Texture.Width, drawDescription.Texture.Height), drawDescription.Rotation) * TextureSections.PixelScale;
                    Draw(drawDescription);
                }
            }
        }

        /// <summary>
        /// The NaN size tells DrawDescription to size the draw from the texture itself.
        /// </summary>
        public static void DrawTexture(TextureSections texture, Vector2 position, HorizontalAlignment horizontalAlign, VerticalAlignment verticalAlign, Color color, float rotation, Vector2 scale, int layer)
        {
            Draw(new DrawDescription(texture, null, null, null, position, horizontalAlign, verticalAlign, color, rotation, scale, Vector2.One, layer, new Vector2(float.NaN, float.NaN), null, color, TilingHorizontalValue.None, TilingVerticalValue.None));
        }

        public static void DrawTexture(TextureSections texture, Vector2 position, HorizontalAlignment horizontalAlign, VerticalAlignment verticalAlign, Color color, float rotation, Vector2 scale, int layer, TilingHorizontalValue tilingHorizontal, TilingVerticalValue tilingVertical)
        {
            Draw(new DrawDescription(texture, null, null, null, position, horizontalAlign, verticalAlign, color, rotation, scale, Vector2.One, layer, new Vector2(float.NaN, float.NaN), null, color, tilingHorizontal, tilingVertical));
        }

        /// <summary>
        /// Forwards with no tiling and zero line spacing. The text is wrapped only at line breaks,
        /// because DrawDescription splits it without a host.
        /// </summary>
        public static void DrawString(SpriteFontWrapper font, string text, Vector2 position, HorizontalAlignment horizontalAlign, VerticalAlignment verticalAlign, Color color, float rotation, Vector2 scale, int layer)
        {
            DrawString(font, text, position, horizontalAlign, verticalAlign, color, rotation, scale, layer, TilingHorizontalValue.None, TilingVerticalValue.None, 0);
        }

        /// <summary>
        /// Same as the overload above, plus line spacing and a clip area in the center-and-size
        /// form that the flush reads.
        /// </summary>
        public static void DrawString(SpriteFontWrapper font, string text, Vector2 position, HorizontalAlignment horizontalAlign, VerticalAlignment verticalAlign, Color color, float rotation, Vector2 scale, int layer, float textLineSpacing, Rectangle clipRectangle)
        {
            Draw(new DrawDescription(null, font, text, null, position, horizontalAlign, verticalAlign, HorizontalAlignment.Center, VerticalAlignment.Center, textLineSpacing, Rectangle.Empty, color, rotation, scale, Vector2.One, layer, new Vector2(float.NaN, float.NaN), null, color, TilingHorizontalValue.None, TilingVerticalValue.None, clipRectangle));
        }

        public static void DrawString(SpriteFontWrapper font, string text, Vector2 position, HorizontalAlignment horizontalAlign, VerticalAlignment verticalAlign, Color color, float rotation, Vector2 scale, int layer, TilingHorizontalValue tilingHorizontal, TilingVerticalValue tilingVertical, float textLineSpacing)
        {
            Draw(new DrawDescription(null, font, text, null, position, horizontalAlign, verticalAlign, HorizontalAlignment.Center, VerticalAlignment.Center, textLineSpacing, Rectangle.Empty, color, rotation, scale, Vector2.One, layer, new Vector2(float.NaN, float.NaN), null, color, tilingHorizontal, tilingVertical, Rectangle.Empty));
        }

        /// <summary>
        /// startColor colors only the first point. Every other point gets endColor.
        /// </summary>
        public static void DrawLine(Vector2 start, Vector2 end, HorizontalAlignment horizontalAlign, VerticalAlignment verticalAlign, Color startColor, Color endColor, int layer)
        {
            DrawLine(new[] { start, end }, horizontalAlign, verticalAlign, startColor, endColor, layer);
        }

        public static void DrawLine(Vector2[] points, HorizontalAlignment horizontalAlign, VerticalAlignment verticalAlign, Color color, int layer)
        {
            DrawLine(points, horizontalAlign, verticalAlign, color, color, layer);
        }

        /// <summary>
        /// Fewer than two points queues nothing. The first point also serves as the description's
        /// position.
        /// </summary>
        private static void DrawLine(Vector2[] points, HorizontalAlignment horizontalAlign, VerticalAlignment verticalAlign, Color startColor, Color endColor, int layer)
        {
            if (points != null && points.Length > 1)
                Draw(new DrawDescription(null, null, null, null, points[0], horizontalAlign, verticalAlign, startColor, 0, Vector2.One, Vector2.One, layer, new Vector2(float.NaN, float.NaN), points, endColor, TilingHorizontalValue.None, TilingVerticalValue.None));
        }

        /// <summary>
        /// Queues the description in its layer only when it has something to draw: a texture other
        /// than EmptyTexture, text with a font, or points. Otherwise it marks the description
        /// processed so that Sprite can reuse it. One-off draws carry no InternalLayer, so it is
        /// looked up from Layers.
        /// </summary>
        private static void Draw(DrawDescription drawDescription)
        {
            if (drawDescription.Texture != null && (EmptyTexture == null || drawDescription.Texture != EmptyTexture) || (!string.IsNullOrEmpty(drawDescription.Text) && drawDescription.Font != null || drawDescription.Points != null))
                (drawDescription.InternalLayer ?? InternalLayerValue.GetInternalLayer(Layers[drawDescription.Layer])).SpriteBatch.Draw(drawDescription);
            else
                drawDescription.Processed = true;
        }

        /// <summary>
        /// Snapshot of one draw. Read-only fields are computed once in the constructor, including
        /// line positions. Mutable fields may change between frames. Node lets the description be
        /// appended to a layer queue and removed again without a search.
        /// </summary>
        private class DrawDescription
        {
            public readonly LinkedList<DrawDescription>.LinkedListNode<DrawDescription> Node;
            public TextureSections Texture;
            public Vector2 Position;
            public Color Color;
            public Color EndColor;
            public TilingHorizontalValue TilingHorizontal;
            public TilingVerticalValue TilingVertical;
            public InternalLayerValue InternalLayer;
            public Rectangle? SourceRectangle;
            public SpriteBlendState Blending;
            /// <summary>
            /// True when the description is not waiting in any queue, so Sprite may modify it or
            /// queue it again.
            /// </summary>
            public bool Processed;

            public readonly SpriteFontWrapper Font;
            public readonly string Text;
            public readonly LinkedList<string> TextLines;
            public readonly Vector2 TextScale;
            public readonly HorizontalAlignment TextHorizontalAlign;
            public readonly VerticalAlignment TextVerticalAlign;
            public readonly float TextLineSpacing;
            public readonly Rectangle TextBordersLeftTopRightBottom;
            /// <summary>
            /// Half of the final drawn size divided by the caller's own scale, used for rotation
            /// and as the drawing origin.
            /// </summary>
            public readonly Vector2 Center;
            public readonly float Rotation;
            public readonly Vector2 Scale;
            /// <summary>
            /// Screen-space start of each text line, in the same order as TextLines.
            /// </summary>
            public readonly Vector2[] TextPositions;
            public readonly int Layer;
            public readonly Vector2 Origin;
            public readonly Vector2[] Points;
            public Rectangle ClipRectangle;
            /// <summary>
            /// Vector from the given position to the computed center, kept so SetPosition can move
            /// the description without recomputing alignment.
            /// </summary>
            private readonly Vector2 offset;

            /// <summary>
            /// Forwards with centered text, no borders, zero line spacing and no clip.
            /// </summary>
            public DrawDescription(TextureSections texture, SpriteFontWrapper font, string text, LinkedList<string> textLines, Vector2 position, HorizontalAlignment horizontalAlign, VerticalAlignment verticalAlign, Color color, float rotation, Vector2 scale, Vector2 textScale, int layer, Vector2 widthHeight, Vector2[] points, Color endColor, TilingHorizontalValue tilingHorizontal, TilingVerticalValue tilingVertical)
                : this(texture, font, text, textLines, position, horizontalAlign, verticalAlign, HorizontalAlignment.Center, VerticalAlignment.Center, Rectangle.Empty, color, rotation, scale, textScale, layer, widthHeight, points, endColor, tilingHorizontal, tilingVertical)
            {
            }

            public DrawDescription(TextureSections texture, SpriteFontWrapper font, string text, LinkedList<string> textLines, Vector2 position, HorizontalAlignment horizontalAlign, VerticalAlignment verticalAlign, HorizontalAlignment textHorizontalAlign, VerticalAlignment textVerticalAlign, Rectangle textBordersLeftTopRightBottom, Color color, float rotation, Vector2 scale, Vector2 textScale, int layer, Vector2 widthHeight, Vector2[] points, Color endColor, TilingHorizontalValue tilingHorizontal, TilingVerticalValue tilingVertical)
                : this(texture, font, text, textLines, position, horizontalAlign, verticalAlign, textHorizontalAlign, textVerticalAlign, 0, textBordersLeftTopRightBottom, color, rotation, scale, textScale, layer, widthHeight, points, endColor, tilingHorizontal, tilingVertical, Rectangle.Empty)
            {
            }

            public DrawDescription(TextureSections texture, SpriteFontWrapper font, string text, LinkedList<string> textLines, Vector2 position, HorizontalAlignment horizontalAlign, VerticalAlignment verticalAlign, HorizontalAlignment textHorizontalAlign, VerticalAlignment textVerticalAlign, float textLineSpacing, Rectangle textBordersLeftTopRightBottom, Color color, float rotation, Vector2 scale, Vector2 textScale, int layer, Vector2 widthHeight, Vector2[] points, Color endColor, TilingHorizontalValue tilingHorizontal, TilingVerticalValue tilingVertical, Rectangle clipRectangle)
            {
                TextHorizontalAlign = textHorizontalAlign;
                TextVerticalAlign = textVerticalAlign;
                TextLineSpacing = textLineSpacing;
                TextBordersLeftTopRightBottom = textBordersLeftTopRightBottom;
                // When no lines are given, the text is split at line breaks only, because there is
                // no host to wrap against.
                if (text != null)
                {
                    if (textLines == null)
                        textLines = AdjustTextLines(text, font, null);
                    TextLines = textLines;
                    TextPositions = new Vector2[TextLines.Count];
                }
                Node = new LinkedList<DrawDescription>.LinkedListNode<DrawDescription>(this);
                ClipRectangle = clipRectangle;
                Layer = layer;
                Font = font ?? DefaultFont;
                var layerScale = Layers[layer].Base.Scale;
                // Divided by the layer's base scale, like a sprite's size, so layers with a larger
                // base scale draw smaller in layer units.
                Scale = (Vector2.One / layerScale) * scale;
                TextScale = textScale;
                var textSize = new Vector2(float.NaN, float.NaN);
                if (Font != null && text != null)
                {
                    textSize = Vector2.Zero;
                    foreach (var textLine in TextLines)
                    {
                        var textLineSize = Font.MeasureString(string.IsNullOrEmpty(textLine) ? " " : textLine);
                        textSize.X = Math.Max(textSize.X, textLineSize.X);
                        textSize.Y += textLineSize.Y + TextLineSpacing;
                    }
                    if (textSize != Vector2.Zero)
                        textSize.Y -= TextLineSpacing;
                }
                // A NaN width means the size is derived. A texture's size wins over the text size,
                // lines get zero size, and the result is scaled.
                if (float.IsNaN(widthHeight.X))
                {
                    if (Font != null && text != null)
                        widthHeight = textSize;
                    if (texture != null)
                        widthHeight = new Vector2(texture.Width, texture.Height);
                    if (float.IsNaN(widthHeight.X) && points != null)
                        widthHeight = Vector2.Zero;
                    widthHeight *= Scale;
                }
                Texture = texture;
                Text = text;
                Center = 0.5f * widthHeight / scale;
                Rotation = MathHelper.ToRadians(rotation);
                // Center of the aligned box in layer units, minus position. LeftTop_ takes
                // degrees, while the stored Rotation is already in radians.
                offset = Sprite.LeftTop_(position, horizontalAlign, verticalAlign, rotation, layer, widthHeight) + Game.Rotate(scale * Center, Rotation) - position;
                // Position is the center after the layer's isometric transform, which is what the
                // flush draws around.
                Position = Vector2.Transform(offset + position, Sprite.InternalLayerValue.GetInternalLayer(Layers[Layer]).IsometricTranslation);
                Color = color;
                Origin = Center * layerScale;

                // Each point is aligned as if it were a position, shifted by the same center
                // offset and passed through the isometric transform. For lines the size is zero,
                // so the shift is zero.
                if (points != null)
                {
                    Points = new Vector2[points.Length];
                    for (var i = 0; i < points.Length; i++)
                        Points[i] = Vector2.Transform(Sprite.LeftTop_(points[i], horizontalAlign, verticalAlign, rotation, layer, widthHeight) + Game.Rotate(scale * Center, Rotation), Sprite.InternalLayerValue.GetInternalLayer(Layers[Layer]).IsometricTranslation);
                }
                EndColor = endColor;
                TilingHorizontal = tilingHorizontal;
                TilingVertical = tilingVertical;
                // Places each line. Horizontal alignment uses that line's own width, while
                // vertical alignment uses the whole block's height. Each following line moves down
                // by the measured height plus the spacing.
                if (Font != null && text != null)
                {
                    var textLineY = 0f;
                    var textLineI = 0;
                    foreach (var textLine in TextLines)
                    {
                        var textLineSize = Font.MeasureString(string.IsNullOrEmpty(textLine) ? " " : textLine);
                        textSize.X = textLineSize.X;
                        // Candidates relative to the box center: the left or top edge plus the
                        // insets, centered with the inset difference halved, or the right or
                        // bottom edge minus the insets. The chosen one is rotated and added to
                        // Position.
                        var positionLeftTop = -(0.5f * widthHeight) + Scale * (TextScale * textLineY * Vector2.UnitY + new Vector2(TextBordersLeftTopRightBottom.X, TextBordersLeftTopRightBottom.Y));
                        var positionCenter = -(0.5f * Scale * (TextScale * (textSize - 2f * textLineY * Vector2.UnitY) + (new Vector2(TextBordersLeftTopRightBottom.Width, TextBordersLeftTopRightBottom.Height) - new Vector2(TextBordersLeftTopRightBottom.X, TextBordersLeftTopRightBottom.Y))));
                        var positionRightBottom = 0.5f * widthHeight - Scale * (TextScale * (textSize - textLineY * Vector2.UnitY) + new Vector2(TextBordersLeftTopRightBottom.Width, TextBordersLeftTopRightBottom.Height));
                        var textOffset = Vector2.Zero;
                        switch (textHorizontalAlign)
                        {
                            case HorizontalAlignment.Left:
                                textOffset.X = positionLeftTop.X;
                                break;
                            case HorizontalAlignment.Center:
                                textOffset.X = positionCenter.X;
                                break;
                            case HorizontalAlignment.Right:
                                textOffset.X = positionRightBottom.X;
                                break;
                        }
                        switch (textVerticalAlign)
                        {
                            case VerticalAlignment.Top:
                                textOffset.Y = positionLeftTop.Y;
                                break;
                            case VerticalAlignment.Center:
                                textOffset.Y = positionCenter.Y;
                                break;
                            case VerticalAlignment.Bottom:
                                textOffset.Y = positionRightBottom.Y;
                                break;
                        }
                        TextPositions[textLineI] = Position + Game.Rotate(textOffset, Rotation);
                        textLineY += textLineSize.Y + TextLineSpacing;
                        textLineI++;
                    }
                }
            }

            /// <summary>
            /// Moves the description to a new position while keeping the alignment offset from
            /// construction.
            /// </summary>
            public void SetPosition(Vector2 position, InternalLayerValue internalLayer)
            {
                Position = Vector2.Transform(position + offset, internalLayer.IsometricTranslation);
            }
        }

        /// <summary>
        /// Public side of one layer: its index, base size and scale, and viewport. Instances are
        /// created only by Collection, through InternalLayerValue.
        /// </summary>
        public class LayerValue
        {
            public readonly int Index;
            public readonly BaseValue Base;
            public readonly ViewportValue Viewport;
            private readonly InternalLayerValue InternalLayer;
            /// <summary>
            /// Handoff to the BaseValue constructor, which reads it. The LayerValue constructor
            /// must assign it before creating Base.
            /// </summary>
            private static int BaseIndex;

            private LayerValue(InternalLayerValue internalLayer, int index)
            {
                BaseIndex = Index = index;
                Base = new BaseValue();
                Viewport = new ViewportValue(this);
                InternalLayer = internalLayer;
            }

            /// <summary>
            /// Inverse of ToViewport, followed by the inverse of the isometric basis's diagonal
            /// scale. It maps screen coordinates back toward layer coordinates.
            /// </summary>
            public Matrix FromViewport { get { return Matrix.Invert(InternalLayer.ToViewport) * Matrix.Invert(Matrix.CreateScale(Viewport.IsometricTranslation.X.X, Viewport.IsometricTranslation.Y.Y, 1f)); } }

            /// <summary>
            /// Virtual size and scale of a layer. A width or height left at NaN follows the device
            /// viewport.
            /// </summary>
            public class BaseValue
            {
                /// <summary>
                /// Static and shared by all layers. It reports the changed layer's index, so each
                /// subscriber must filter by index.
                /// </summary>
                public static Action<int> ScaleChanged;
                private readonly int Index;
                private float _width = float.NaN, _height = float.NaN;
                private Vector2 _scale = Vector2.One;

                public BaseValue()
                {
                    Index = BaseIndex;
                }

                public float Width { set { _width = value; } get { return !float.IsNaN(_width) ? _width : Game.Instance.GraphicsDevice.Viewport.Width; } }

                public float Height { set { _height = value; } get { return !float.IsNaN(_height) ? _height : Game.Instance.GraphicsDevice.Viewport.Height; } }

                public Vector2 Scale { get { return _scale; } set { if (_scale != value) { _scale = value; if (ScaleChanged != null) ScaleChanged(Index); } } }
            }

            /// <summary>
            /// Screen placement of a layer. Orientation, offset and rotation are kept in the
            /// internal layer's _toViewport matrix, and zoom in Scale.
            /// </summary>
            public class ViewportValue
            {
                private readonly LayerValue Layer;
                private OrientationValue _orientation;
                private float _rotation;

                public readonly IsometricTranslationValue IsometricTranslation;
                /// <summary>
                /// Zoom. ToViewport divides by it, with the components swapped when the orientation
                /// is Up or Down, so 2 draws the layer at half size.
                /// </summary>
                public Vector2 Scale = Vector2.One;
                /// <summary>
                /// Same center-offset-and-size form as a sprite's ClipRectangle, intersected with
                /// each draw call's clip during the flush.
                /// </summary>
                public Rectangle ClipRectangle = Rectangle.Empty;

                public ViewportValue(LayerValue layer)
                {
                    Layer = layer;
                    IsometricTranslation = new IsometricTranslationValue(layer);
                }

                public OrientationValue Orientation
                {
                    set
                    {
                        if (_orientation != value)
                        {
                            // Adds the old angle minus the new one in degrees. For example, going
                            // from Right (0) to Down (90) adds -90 to Rotation.
                            Rotation += (int)Orientation - (int)value;
                            _orientation = value;
                        }
                    }
                    get { return _orientation; }
                }

                /// <summary>
                /// Offset of the layer's view, in fractions of the layer size. The setter moves
                /// _toViewport by the difference from the value the getter reads, so setting the
                /// current value again changes nothing.
                /// </summary>
                public Vector2 Offset
                {
                    set
                    {
                        var offset = -Scale / Layer.InternalLayer.BaseScale * (value - Offset) * new Vector2(Layer.Base.Width, Layer.Base.Height) * Math.Min(Game.Instance.GraphicsDevice.Viewport.Width / Layer.Base.Width, Game.Instance.GraphicsDevice.Viewport.Height / Layer.Base.Height);
                        // The translation's axes are swapped or negated to match the orientation,
                        // since it is applied in the rotated frame.
                        Layer.InternalLayer._toViewport *= Matrix.CreateTranslation(new Vector3(Orientation == OrientationValue.Down ? new Vector2(-offset.Y, offset.X) : Orientation == OrientationValue.Left ? -offset : Orientation == OrientationValue.Up ? new Vector2(offset.Y, -offset.X) : offset, 0f));
                    }
                    // Reads where the layer center currently lands relative to the screen center,
                    // divided by the layer size times its fit factor and negated.
                    get { return -(Vector2.Transform(0.5f * new Vector2(Layer.Base.Width, Layer.Base.Height), Layer.InternalLayer.ToViewport) - 0.5f * new Vector2(Game.Instance.GraphicsDevice.Viewport.Width, Game.Instance.GraphicsDevice.Viewport.Height)) / (new Vector2(Layer.Base.Width, Layer.Base.Height) * Math.Min(Game.Instance.GraphicsDevice.Viewport.Width / Layer.Base.Width, Game.Instance.GraphicsDevice.Viewport.Height / Layer.Base.Height)); }
                }

                /// <summary>
                /// Absolute angle in degrees. The setter takes the rotation already in _toViewport,
                /// undoes it around the layer center and applies the new angle, so values replace
                /// rather than add.
                /// </summary>
                public float Rotation
                {
                    set
                    {
                        if (_rotation != value)
                        {
                            _rotation = value;
                            Vector3 scale, translation;
                            Quaternion rotation;
                            Layer.InternalLayer._toViewport.Decompose(out scale, out rotation, out translation);
                            var zRadians = MathHelper.WrapAngle(MathHelper.ToRadians(value));
                            Layer.InternalLayer._toViewport *= Matrix.CreateTranslation(-Layer.InternalLayer.BaseCenter) * Matrix.Invert(Matrix.CreateFromQuaternion(rotation)) * Matrix.CreateRotationZ(-zRadians) * Matrix.CreateTranslation(Layer.InternalLayer.BaseCenter);
                        }
                    }
                    get { return _rotation; }
                }

                /// <summary>
                /// Drops all offset and rotation at once by resetting the matrix to identity.
                /// </summary>
                public void Reset()
                {
                    Scale = Vector2.One;
                    Layer.InternalLayer._toViewport = Matrix.Identity;
                    _rotation = 0;
                }

                /// <summary>
                /// The values are degrees, which the Orientation setter uses directly in its
                /// rotation arithmetic.
                /// </summary>
                public enum OrientationValue
                {
                    Right,
                    Down = 90,
                    Left = 180,
                    Up = 270
                }

                /// <summary>
                /// Basis vectors for the layer's x and y axes, applied around the layer center. The
                /// defaults (1, 0) and (0, 1) leave positions unchanged.
                /// </summary>
                public class IsometricTranslationValue
                {
                    private readonly LayerValue Layer;
                    private Vector2 _x = new Vector2(1f, 0), _y = new Vector2(0, 1f);

                    public IsometricTranslationValue(LayerValue layer)
                    {
                        Layer = layer;
                    }

                    public Vector2 X { get { return _x; } set { if (_x != value) { _x = value; CreateIsometricTranslation(); } } }

                    public Vector2 Y { get { return _y; } set { if (_y != value) { _y = value; CreateIsometricTranslation(); } } }

                    private void CreateIsometricTranslation()
                    {
                        // Rebuilt only when X or Y changes, using the base center at that moment.
                        // For example, X = (1, 0.5) maps a point one unit right of the center to
                        // (1, 0.5) from it.
                        Layer.InternalLayer.IsometricTranslation = Matrix.CreateTranslation(-Layer.InternalLayer.BaseCenter) * new Matrix(X.X, X.Y, 0, 0, Y.X, Y.Y, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1) * Matrix.CreateTranslation(Layer.InternalLayer.BaseCenter);
                    }
                }
            }

            /// <summary>
            /// Layers keyed by index and created on first access.
            /// </summary>
            public class Collection : IEnumerable<LayerValue>
            {
                private readonly Dictionary<int, LayerValue> layers = new Dictionary<int, LayerValue>();
                private int lastIndex;
                private LayerValue lastLayer;

                public int Count { get { return layers.Count; } }

                public LayerValue this[int index]
                {
                    get
                    {
                        // Remembers the last index looked up, so repeated access to the same layer
                        // skips the dictionary. The empty check makes the first lookup always
                        // search.
                        if (layers.Count == 0 || lastIndex != index)
                        {
                            if (!layers.TryGetValue(index, out lastLayer))
                            {
                                // The InternalLayerValue constructor passes itself to this
                                // factory, so both objects reference each other and the internal
                                // map registers the pair.
                                layers.Add(index, lastLayer = new InternalLayerValue((internalLayer) => new LayerValue(internalLayer, index)).Layer);
                                // Refills the dictionary in ascending key order after each new
                                // layer. The flush draws layers in the order this collection
                                // enumerates them.
                                var orderedLayers = new List<KeyValuePair<int, LayerValue>>(layers.Count);
                                foreach (var layer in layers)
                                    orderedLayers.Add(layer);
                                orderedLayers.Sort((a, b) => a.Key.CompareTo(b.Key));
                                layers.Clear();
                                foreach (var layer in orderedLayers)
                                    layers.Add(layer.Key, layer.Value);
                            }
                            lastIndex = index;
                        }
                        return lastLayer;
                    }
                }

                #region IEnumerable Members

                public IEnumerator<LayerValue> GetEnumerator()
                {
                    return layers.Values.GetEnumerator();
                }

                System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }

                #endregion IEnumerable Members
            }
        }

        /// <summary>
        /// Engine side of a layer: the viewport matrices and the queue of draw calls. It is kept
        /// private to Sprite.
        /// </summary>
        private class InternalLayerValue
        {
            public readonly LayerValue Layer;
            public readonly LayerSpriteBatch SpriteBatch;
            /// <summary>
            /// Maps each LayerValue to its internal counterpart, filled by the constructor.
            /// </summary>
            private readonly static Dictionary<LayerValue, InternalLayerValue> internalLayers = new Dictionary<LayerValue, InternalLayerValue>();
            private static InternalLayerValue lastInternalLayerValue = null;
            private Matrix _isometricTranslation = Matrix.Identity;
            /// <summary>
            /// Accumulates the viewport's offset and rotation. ViewportValue writes it directly,
            /// and Reset sets it back to identity.
            /// </summary>
            public Matrix _toViewport = Matrix.Identity;

            /// <summary>
            /// The LayerValue is created first and given this instance, then registered. Creating
            /// the SpriteBatch wrapper also runs LayerSpriteBatch's static setup the first time.
            /// </summary>
            public InternalLayerValue(Converter<InternalLayerValue, LayerValue> newLayerValue)
            {
                Layer = newLayerValue(this);
                internalLayers.Add(Layer, this);
                SpriteBatch = new LayerSpriteBatch();
            }

            public Matrix IsometricTranslation
            {
                get { return _isometricTranslation; }
                set
                {
                    _isometricTranslation = value;
                }
            }

            /// <summary>
            /// Applies _toViewport, moves the layer center to the origin, scales by BaseScale and
            /// by one over the viewport zoom, then moves to the screen center. For example, an
            /// 800x600 layer on a 1600x1200 device maps (0, 0) to (0, 0) and (400, 300) to (800,
            /// 600).
            /// </summary>
            public Matrix ToViewport { get { return _toViewport * Matrix.CreateTranslation(-BaseCenter) * Matrix.CreateScale(BaseScale) * Matrix.CreateTranslation(BaseScale * ((Sprite.ViewportCenter - BaseScale * BaseCenter) / BaseScale + BaseCenter) - Sprite.ViewportCenter) * Matrix.CreateScale((new Vector3(1, 1, 1) / new Vector3(Layer.Viewport.Orientation == LayerValue.ViewportValue.OrientationValue.Down ||
            Layer.Viewport.Orientation == LayerValue.ViewportValue.OrientationValue.Up ? new Vector2(Layer.Viewport.Scale.Y, Layer.Viewport.Scale.X) : Layer.Viewport.Scale, 1))) * Matrix.CreateTranslation(Sprite.ViewportCenter); } }

            /// <summary>
            /// Largest uniform factor that fits the whole layer on the device. For example, 800x600
            /// on 1280x720 gives min(1.6, 1.2) = 1.2.
            /// </summary>
            public float BaseScale { get { return Math.Min(Game.Instance.GraphicsDevice.Viewport.Width / Layer.Base.Width, Game.Instance.GraphicsDevice.Viewport.Height / Layer.Base.Height); } }

            public Vector3 BaseCenter { get { return 0.5f * new Vector3(Layer.Base.Width, Layer.Base.Height, 0f); } }

            /// <summary>
            /// Caches the last result. A layer that was never registered yields null.
            /// </summary>
            public static InternalLayerValue GetInternalLayer(LayerValue layer)
            {
                if (lastInternalLayerValue == null || lastInternalLayerValue.Layer != layer)
                {
                    lastInternalLayerValue = null;
                    internalLayers.TryGetValue(layer, out lastInternalLayerValue);
                }
                return lastInternalLayerValue;
            }

            /// <summary>
            /// Per-layer queue of draw calls, with a static flush that draws every layer's queue at
            /// DrawEnds.
            /// </summary>
            public class LayerSpriteBatch
            {
                private static readonly SpriteBlendState defaultSpriteBlendState = null;
                private static readonly BlendState defaultBlendState = null;
                private static readonly Dictionary<string, BlendState> BlendStates = new Dictionary<string, BlendState>();
                private static readonly Dictionary<string, RasterizerState> RasterizerStates = new Dictionary<string, RasterizerState>();
                /// <summary>
                /// Tile positions in units of texture size. The flush points this at zeroOffsets
                /// for a single copy, or at dynamicOffsets for tiling.
                /// </summary>
                private static List<Vector2> offsets = null;
                private static readonly List<Vector2> dynamicOffsets = new List<Vector2>();
                private static readonly List<Vector2> zeroOffsets = new List<Vector2>(new[] { Vector2.Zero });
                /// <summary>
                /// Runs once, when the first layer creates its queue. It sets up the default blend
                /// state and subscribes the flush, so everything queued is drawn when the game
                /// raises DrawEnds.
                /// </summary>
                static LayerSpriteBatch()
                {
                    // Captured by the handler and created on the first line draw, since only line
                    // strips need it.
                    BasicEffect basicEffect = null;
                    defaultSpriteBlendState = new SpriteBlendState();
                    // Starts as a field-by-field copy of BlendState.NonPremultiplied, which the
                    // flush compares against each call's blend settings.
                    defaultBlendState = new BlendState();
                    defaultBlendState.AlphaBlendFunction = BlendState.NonPremultiplied.AlphaBlendFunction;
                    defaultBlendState.ColorBlendFunction = BlendState.NonPremultiplied.ColorBlendFunction;
                    defaultBlendState.AlphaDestinationBlend = BlendState.NonPremultiplied.AlphaDestinationBlend;
                    defaultBlendState.ColorDestinationBlend = BlendState.NonPremultiplied.ColorDestinationBlend;
                    defaultBlendState.AlphaSourceBlend = BlendState.NonPremultiplied.AlphaSourceBlend;
                    defaultBlendState.ColorSourceBlend = BlendState.NonPremultiplied.ColorSourceBlend;
                    defaultBlendState.BlendFactor = BlendState.NonPremultiplied.BlendFactor;
                    defaultBlendState.ColorWriteChannels = BlendState.NonPremultiplied.ColorWriteChannels;
                    defaultBlendState.ColorWriteChannels1 = BlendState.NonPremultiplied.ColorWriteChannels1;
                    defaultBlendState.ColorWriteChannels2 = BlendState.NonPremultiplied.ColorWriteChannels2;
                    defaultBlendState.ColorWriteChannels3 = BlendState.NonPremultiplied.ColorWriteChannels3;
                    defaultBlendState.MultiSampleMask = BlendState.NonPremultiplied.MultiSampleMask;
                    Game.Instance.DrawEnds += _ =>
                    {
                        if (!Suspended)
                        {
                            // Blend state the current Begin used. It carries across layers, so a
                            // layer starts with the previous layer's last state.
                            var commonBlendState = defaultBlendState;
                            foreach (LayerValue layerValue in Sprite.Layers)
                            {
                                var layer = InternalLayerValue.GetInternalLayer(layerValue);
                                if (layer.SpriteBatch.DrawCalls.Count > 0)
                                {
                                    // Deferred mode keeps the queue order. The layer's ToViewport
                                    // matrix maps layer units to pixels for every sprite in the
                                    // batch.
                                    layer.SpriteBatch.SpriteBatch.Begin(SpriteSortMode.Deferred, commonBlendState, null, null, layer.SpriteBatch.SpriteBatch.GraphicsDevice.RasterizerState, null, layer.ToViewport);
                                    LinkedList<DrawDescription>.LinkedListNode<DrawDescription> nextDrawCallNode;
                                    for (var drawCallNode = layer.SpriteBatch.DrawCalls.First; drawCallNode != null; drawCallNode = nextDrawCallNode)
                                    {
                                        // Read before Remove at the end of the loop, because a
                                        // removed LinkedList node no longer links to the rest of
                                        // the list.
                                        nextDrawCallNode = drawCallNode.Next;
                                        var drawCall = drawCallNode.Value;

                                        var nextBlendState = drawCall.Blending ?? defaultSpriteBlendState;
                                        // SpriteBlendState has one function and one pair of blends
                                        // for both color and alpha, so each is compared against
                                        // both halves of the current state.
                                        var needBlendBegin = commonBlendState.AlphaBlendFunction != nextBlendState.BlendFunction ||
                                            commonBlendState.ColorBlendFunction != nextBlendState.BlendFunction ||
                                            commonBlendState.AlphaDestinationBlend != nextBlendState.DestinationBlend ||
                                            commonBlendState.ColorDestinationBlend != nextBlendState.DestinationBlend ||
                                            commonBlendState.AlphaSourceBlend != nextBlendState.SourceBlend ||
                                            commonBlendState.ColorSourceBlend != nextBlendState.SourceBlend ||
                                            commonBlendState.BlendFactor != nextBlendState.BlendFactor ||
                                            commonBlendState.ColorWriteChannels != nextBlendState.ColorWriteChannels ||
                                            commonBlendState.ColorWriteChannels1 != nextBlendState.ColorWriteChannels1 ||
                                            commonBlendState.ColorWriteChannels2 != nextBlendState.ColorWriteChannels2 ||
                                            commonBlendState.ColorWriteChannels3 != nextBlendState.ColorWriteChannels3 ||
                                            commonBlendState.MultiSampleMask != nextBlendState.MultiSampleMask;
                                        var needRestartSpriteBatch = false;

                                        Rectangle? clipRectangle = null;
                                        if (drawCall.ClipRectangle.Width != 0 && drawCall.ClipRectangle.Height != 0)
                                            clipRectangle = drawCall.ClipRectangle;
                                        if (!float.IsNaN(layerValue.Viewport.ClipRectangle.Width) && layerValue.Viewport.ClipRectangle.Width != 0 && layerValue.Viewport.ClipRectangle.Height != 0)
                                            if (clipRectangle == null)
                                                clipRectangle = layerValue.Viewport.ClipRectangle;
                                            else
                                            {
                                                // Intersects the two center-and-size clips as edges,
                                                // temporarily storing right and bottom in Width and
                                                // Height. For example, a viewport clip centered at 0
                                                // and 100 wide spans -50..50, a draw clip centered
                                                // at 20 and 60 wide spans -10..50, and the
                                                // intersection spans -10..50.
                                                clipRectangle = new Rectangle(Math.Max(layerValue.Viewport.ClipRectangle.X - layerValue.Viewport.ClipRectangle.Width / 2, clipRectangle.Value.X - clipRectangle.Value.Width / 2), Math.Max(layerValue.Viewport.ClipRectangle.Y - layerValue.Viewport.ClipRectangle.Height / 2, clipRectangle.Value.Y - clipRectangle.Value.Height / 2), Math.Min(layerValue.Viewport.ClipRectangle.X + layerValue.Viewport.ClipRectangle.Width / 2, clipRectangle.Value.X + clipRectangle.Value.Width / 2), Math.Min(layerValue.Viewport.ClipRectangle.Y + layerValue.Viewport.ClipRectangle.Height / 2, clipRectangle.Value.Y + clipRectangle.Value.Height / 2));
                                                // Back to center and size. The example gives center
                                                // -10 + 60 / 2 = 20 and width 60.
                                                clipRectangle = new Rectangle(clipRectangle.Value.X + (clipRectangle.Value.Width - clipRectangle.Value.X) / 2, clipRectangle.Value.Y + (clipRectangle.Value.Height - clipRectangle.Value.Y) / 2, clipRectangle.Value.Width - clipRectangle.Value.X, clipRectangle.Value.Height - clipRectangle.Value.Y);
                                            }
                                        // No clip from either source scissors to the whole device
                                        // viewport.
                                        if (clipRectangle == null)
                                            clipRectangle = new Rectangle(0, 0, layer.SpriteBatch.SpriteBatch.GraphicsDevice.Viewport.Width, layer.SpriteBatch.SpriteBatch.GraphicsDevice.Viewport.Height);
                                        else
                                        {
                                            // Converts the layer-unit clip to pixels around the
                                            // screen center and clamps it to the device. For
                                            // example, an 800x600 device and layer, and a clip
                                            // centered at (0, 0) sized 200x100, give (300, 250,
                                            // 200, 100).
                                            var scale = Math.Min(layer.SpriteBatch.SpriteBatch.GraphicsDevice.Viewport.Width / (layerValue.Base.Width * layerValue.Base.Scale.X), layer.SpriteBatch.SpriteBatch.GraphicsDevice.Viewport.Height / (layerValue.Base.Height * layerValue.Base.Scale.Y));
                                            var viewportCenter = 0.5f * new Vector2(layer.SpriteBatch.SpriteBatch.GraphicsDevice.Viewport.Width, layer.SpriteBatch.SpriteBatch.GraphicsDevice.Viewport.Height);
                                            var clipRectangleCenter = 0.5f * scale * new Vector2(clipRectangle.Value.Width, clipRectangle.Value.Height);
                                            clipRectangle = new Rectangle((int)((viewportCenter - clipRectangleCenter).X + scale * clipRectangle.Value.X), (int)((viewportCenter - clipRectangleCenter).Y + scale * clipRectangle.Value.Y), (int)((viewportCenter + clipRectangleCenter).X + scale * clipRectangle.Value.X), (int)((viewportCenter + clipRectangleCenter).Y + scale * clipRectangle.Value.Y));
                                            clipRectangle = new Rectangle(Math.Max(0, clipRectangle.Value.X), Math.Max(0, clipRectangle.Value.Y), Math.Min(layer.SpriteBatch.SpriteBatch.GraphicsDevice.Viewport.Width, clipRectangle.Value.Width), Math.Min(layer.SpriteBatch.SpriteBatch.GraphicsDevice.Viewport.Height, clipRectangle.Value.Height));
                                            clipRectangle = new Rectangle(clipRectangle.Value.X, clipRectangle.Value.Y, clipRectangle.Value.Width - clipRectangle.Value.X, clipRectangle.Value.Height - clipRectangle.Value.Y);
                                        }
                                        // Restarts the batch when the scissor rectangle differs,
                                        // or when the rasterizer's scissor test does not match
                                        // whether the current rectangle is the full viewport.
                                        if (layer.SpriteBatch.SpriteBatch.GraphicsDevice.ScissorRectangle != clipRectangle.Value || layer.SpriteBatch.SpriteBatch.GraphicsDevice.RasterizerState.ScissorTestEnable != (layer.SpriteBatch.SpriteBatch.GraphicsDevice.ScissorRectangle != new Rectangle(0, 0, layer.SpriteBatch.SpriteBatch.GraphicsDevice.Viewport.Width, layer.SpriteBatch.SpriteBatch.GraphicsDevice.Viewport.Height)))
                                            needRestartSpriteBatch = true;
                                        // SpriteBatch applies its blend and rasterizer states at
                                        // Begin, so changing them requires ending the batch first.
                                        if (needBlendBegin || needRestartSpriteBatch)
                                            layer.SpriteBatch.SpriteBatch.End();
                                        if (needBlendBegin)
                                        {
                                            // Cache key built from every setting, so each distinct
                                            // combination creates one BlendState that later
                                            // batches reuse.
                                            var stateIndex = nextBlendState.BlendFunction.ToString() + nextBlendState.DestinationBlend.ToString() + nextBlendState.SourceBlend.ToString() + nextBlendState.BlendFactor.ToString() + nextBlendState.ColorWriteChannels.ToString() + nextBlendState.ColorWriteChannels1.ToString() + nextBlendState.ColorWriteChannels2.ToString() + nextBlendState.ColorWriteChannels3.ToString() + nextBlendState.MultiSampleMask.ToString();
                                            if (!BlendStates.TryGetValue(stateIndex, out commonBlendState))
                                            {
                                                BlendStates[stateIndex] = commonBlendState = new BlendState();
                                                commonBlendState.AlphaBlendFunction = commonBlendState.ColorBlendFunction = nextBlendState.BlendFunction;
                                                commonBlendState.AlphaDestinationBlend = commonBlendState.ColorDestinationBlend = nextBlendState.DestinationBlend;
                                                commonBlendState.AlphaSourceBlend = commonBlendState.ColorSourceBlend = nextBlendState.SourceBlend;
                                                commonBlendState.BlendFactor = nextBlendState.BlendFactor;
                                                commonBlendState.ColorWriteChannels = nextBlendState.ColorWriteChannels;
                                                commonBlendState.ColorWriteChannels1 = nextBlendState.ColorWriteChannels1;
                                                commonBlendState.ColorWriteChannels2 = nextBlendState.ColorWriteChannels2;
                                                commonBlendState.ColorWriteChannels3 = nextBlendState.ColorWriteChannels3;
                                                commonBlendState.MultiSampleMask = nextBlendState.MultiSampleMask;
                                                // Min and Max get all four blends forced to One.
                                                if (nextBlendState.BlendFunction == BlendFunction.Max || nextBlendState.BlendFunction == BlendFunction.Min)
                                                    commonBlendState.AlphaDestinationBlend = commonBlendState.ColorDestinationBlend = commonBlendState.AlphaSourceBlend = commonBlendState.ColorSourceBlend = Blend.One;
                                            }
                                        }
                                        if (needRestartSpriteBatch)
                                        {
                                            // A rectangle that reaches outside the viewport, or
                                            // has negative size, is replaced by the whole
                                            // viewport.
                                            if (clipRectangle.Value.X < 0 || clipRectangle.Value.X > layer.SpriteBatch.SpriteBatch.GraphicsDevice.Viewport.Width || clipRectangle.Value.Y < 0 || clipRectangle.Value.Y > layer.SpriteBatch.SpriteBatch.GraphicsDevice.Viewport.Height || clipRectangle.Value.X + clipRectangle.Value.Width < 0 || clipRectangle.Value.X + clipRectangle.Value.Width > layer.SpriteBatch.SpriteBatch.GraphicsDevice.Viewport.Width || clipRectangle.Value.Y + clipRectangle.Value.Height < 0 || clipRectangle.Value.Y + clipRectangle.Value.Height > layer.SpriteBatch.SpriteBatch.GraphicsDevice.Viewport.Height || clipRectangle.Value.Width < 0 || clipRectangle.Value.Height < 0)
                                                layer.SpriteBatch.SpriteBatch.GraphicsDevice.ScissorRectangle = new Rectangle(0, 0, layer.SpriteBatch.SpriteBatch.GraphicsDevice.Viewport.Width, layer.SpriteBatch.SpriteBatch.GraphicsDevice.Viewport.Height);
                                            else
                                                layer.SpriteBatch.SpriteBatch.GraphicsDevice.ScissorRectangle = clipRectangle.Value;
                                            RasterizerState state = null;
                                            // Rasterizer states are cached by rectangle text. A
                                            // new one copies the device's current settings and
                                            // enables scissoring only when the rectangle is not
                                            // the full viewport.
                                            var stateIndex = clipRectangle.Value.ToString();
                                            if (!RasterizerStates.TryGetValue(stateIndex, out state))
                                            {
                                                RasterizerStates[stateIndex] = state = new RasterizerState();
                                                state.CullMode = layer.SpriteBatch.SpriteBatch.GraphicsDevice.RasterizerState.CullMode;
                                                state.DepthBias = layer.SpriteBatch.SpriteBatch.GraphicsDevice.RasterizerState.DepthBias;
                                                state.FillMode = layer.SpriteBatch.SpriteBatch.GraphicsDevice.RasterizerState.FillMode;
                                                state.MultiSampleAntiAlias = layer.SpriteBatch.SpriteBatch.GraphicsDevice.RasterizerState.MultiSampleAntiAlias;
                                                state.Name = layer.SpriteBatch.SpriteBatch.GraphicsDevice.RasterizerState.Name;
                                                state.SlopeScaleDepthBias = layer.SpriteBatch.SpriteBatch.GraphicsDevice.RasterizerState.SlopeScaleDepthBias;
                                                state.Tag = layer.SpriteBatch.SpriteBatch.GraphicsDevice.RasterizerState.Tag;
                                                state.ScissorTestEnable = layer.SpriteBatch.SpriteBatch.GraphicsDevice.ScissorRectangle != new Rectangle(0, 0, layer.SpriteBatch.SpriteBatch.GraphicsDevice.Viewport.Width, layer.SpriteBatch.SpriteBatch.GraphicsDevice.Viewport.Height);
                                            }
                                            layer.SpriteBatch.SpriteBatch.GraphicsDevice.RasterizerState = state;
                                        }
                                        if (needBlendBegin || needRestartSpriteBatch)
                                            layer.SpriteBatch.SpriteBatch.Begin(SpriteSortMode.Deferred, commonBlendState, null, null, layer.SpriteBatch.SpriteBatch.GraphicsDevice.RasterizerState, null, layer.ToViewport);

                                        // Line strips bypass SpriteBatch. Each point is mapped
                                        // through the layer's ToViewport by hand, and the
                                        // orthographic projection works in device pixels with y
                                        // pointing down.
                                        if (drawCall.Points != null)
                                        {
                                            if (basicEffect == null)
                                            {
                                                basicEffect = new BasicEffect(layer.SpriteBatch.SpriteBatch.GraphicsDevice);
                                                basicEffect.VertexColorEnabled = true;
                                                basicEffect.View = Matrix.CreateLookAt(new Vector3(0, 0, 1), Vector3.Zero, Vector3.Up);
                                            }
                                            basicEffect.Projection = Matrix.CreateOrthographicOffCenter(0f, layer.SpriteBatch.SpriteBatch.GraphicsDevice.Viewport.Width, layer.SpriteBatch.SpriteBatch.GraphicsDevice.Viewport.Height, 0, 1f, float.PositiveInfinity);
                                            foreach (var pass in basicEffect.CurrentTechnique.Passes)
                                            {
                                                pass.Apply();
                                                var vertexPositionColors = new VertexPositionColor[drawCall.Points.Length];
                                                // N points make N - 1 segments. The first vertex
                                                // takes Color and every other vertex takes EndColor.
                                                var lineIndices = new short[drawCall.Points.Length];
                                                for (var i = 0; i < drawCall.Points.Length; i++)
                                                {
                                                    vertexPositionColors[i] = new VertexPositionColor(new Vector3(Vector2.Transform(drawCall.Points[i], InternalLayerValue.GetInternalLayer(Sprite.Layers[drawCall.Layer]).ToViewport), 0), drawCall.EndColor);
                                                    lineIndices[i] = (short)i;
                                                }
                                                vertexPositionColors[0].Color = drawCall.Color;
                                                layer.SpriteBatch.SpriteBatch.GraphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.LineStrip, vertexPositionColors, 0, vertexPositionColors.Length, lineIndices, 0, vertexPositionColors.Length - 1);
                                            }
                                        }
                                        if (drawCall.Texture != null)
                                        {
                                            offsets = zeroOffsets;
                                            // For tiling, the four viewport corners are projected
                                            // into texture-size units relative to the draw
                                            // position, and their rounded range gives the
                                            // candidate tile offsets.
                                            if (new Vector2(drawCall.Texture.Width, drawCall.Texture.Height) != Vector2.Zero && drawCall.TilingHorizontal != TilingHorizontalValue.None || drawCall.TilingVertical != TilingVerticalValue.None)
                                            {
                                                offsets = dynamicOffsets;
                                                offsets.Clear();
                                                var minMaxOffsets = new Rectangle(int.MaxValue, int.MaxValue, int.MinValue, int.MinValue);
                                                foreach (var n1 in new[] { -1, +1 })
                                                    foreach (var n2 in new[] { -1, +1 })
                                                    {
                                                        var offset = Game.Rotate(0.5f * (new Vector2(n1 * Game.Instance.GraphicsDevice.Viewport.Width, n2 * Game.Instance.GraphicsDevice.Viewport.Height) / (Math.Min(Game.Instance.GraphicsDevice.Viewport.Width / layerValue.Base.Width, Game.Instance.GraphicsDevice.Viewport.Height / layerValue.Base.Height) * (Vector2.One / layerValue.Base.Scale))) / (drawCall.Scale * (layerValue.Base.Scale / layerValue.Viewport.Scale)) + (drawCall.Position - layerValue.Viewport.Offset * new Vector2(layerValue.Base.Width, layerValue.Base.Height) * layerValue.Viewport.Scale - 0.5f * new Vector2(layerValue.Base.Width, layerValue.Base.Height)) / drawCall.Scale, -drawCall.Rotation) / new Vector2(drawCall.Texture.Width, drawCall.Texture.Height);
                                                        minMaxOffsets = new Rectangle((int)Math.Min(minMaxOffsets.X, Math.Floor(-offset.X + 0.5f)), (int)Math.Min(minMaxOffsets.Y, Math.Floor(-offset.Y + 0.5f)), (int)Math.Max(minMaxOffsets.Width, Math.Floor(-offset.X + 0.5f)), (int)Math.Max(minMaxOffsets.Height, Math.Floor(-offset.Y + 0.5f)));
                                                    }
                                                // The flags filter the candidates. Right allows x >
                                                // 0, Left allows x < 0, Down allows y > 0 and Up
                                                // allows y < 0, and offset 0 is always kept.
                                                for (var x = minMaxOffsets.X; x <= minMaxOffsets.Width; x++)
                                                    for (var y = minMaxOffsets.Y; y <= minMaxOffsets.Height; y++)
                                                        if ((drawCall.TilingHorizontal & TilingHorizontalValue.Right) != 0 || x <= 0)
                                                            if ((drawCall.TilingHorizontal & TilingHorizontalValue.Left) != 0 || x >= 0)
                                                                if ((drawCall.TilingVertical & TilingVerticalValue.Down) != 0 || y <= 0)
                                                                    if ((drawCall.TilingVertical & TilingVerticalValue.Up) != 0 || y >= 0)
                                                                        offsets.Add(new Vector2(x, y));
                                            }
                                            // Each section of the TextureSections is drawn at
                                            // every tile offset. Sections with no texture are
                                            // skipped. The origin is shifted by half the
                                            // difference between the section size and the whole
                                            // texture size, so all sections rotate about one
                                            // shared center.
                                            foreach (var offset in offsets)
                                                foreach (var texture in drawCall.Texture)
                                                    if (texture.Texture != null)
                                                        layer.SpriteBatch.SpriteBatch.Draw(texture.Texture, drawCall.Position + Game.Rotate(drawCall.Scale * texture.Offset + offset * drawCall.Scale * new Vector2(drawCall.Texture.Width, drawCall.Texture.Height), drawCall.Rotation), texture.Rectangle, drawCall.Color, drawCall.Rotation, drawCall.Origin + 0.5f * (new Vector2(texture.Rectangle != null ? texture.Rectangle.Value.Width : texture.Texture.Width, texture.Rectangle != null ? texture.Rectangle.Value.Height : texture.Texture.Height) - new Vector2(drawCall.Texture.Width, drawCall.Texture.Height)), TextureSections.PixelScale * drawCall.Scale, SpriteEffects.None, 0);
                                        }
                                        // Each line is drawn at its precomputed position in
                                        // EndColor, scaled by the layer-adjusted Scale times
                                        // TextScale.
                                        if (drawCall.Text != null && (drawCall.Font ?? Sprite.DefaultFont) != null)
                                        {
                                            var textLineI = 0;
                                            foreach (var textLine in drawCall.TextLines)
                                                (drawCall.Font ?? Sprite.DefaultFont).DrawString(layer.SpriteBatch.SpriteBatch, textLine, drawCall.TextPositions[textLineI++], drawCall.EndColor, drawCall.Rotation, Vector2.Zero, drawCall.Scale * drawCall.TextScale, SpriteEffects.None, 0);
                                        }
                                        // Marks the call processed and removes its node, so the
                                        // owning sprite may reuse the description and queue it
                                        // again next frame.
                                        drawCall.Processed = true;
                                        layer.SpriteBatch.DrawCalls.Remove(drawCall.Node);
                                    }
                                    // Ends the layer's batch, which in Deferred mode draws
                                    // everything still queued in it.
                                    layer.SpriteBatch.SpriteBatch.End();
                                }
                            }
                        }
                    };
                }

                private readonly SpriteBatch SpriteBatch = new SpriteBatch(Game.Instance.GraphicsDevice);
                private readonly LinkedList<DrawDescription> DrawCalls = new LinkedList<DrawDescription>();

                /// <summary>
                /// Appends the description's own node. It cannot be queued again until the flush
                /// removes it.
                /// </summary>
                public void Draw(DrawDescription drawDescription)
                {
                    DrawCalls.AddLast(drawDescription.Node);
                }
            }
        }

        /// <summary>
        /// Blend settings for one draw call. A single function and a single pair of blends apply to
        /// both the color and alpha channels. The defaults come from BlendState.NonPremultiplied.
        /// </summary>
        public class SpriteBlendState
        {
            private Color _blendFactor = BlendState.NonPremultiplied.BlendFactor;
            private BlendFunction _blendFunction = BlendState.NonPremultiplied.AlphaBlendFunction;
            private Blend _sourceBlend = BlendState.NonPremultiplied.AlphaSourceBlend;
            private Blend _destinationBlend = BlendState.NonPremultiplied.AlphaDestinationBlend;
            private ColorWriteChannels _colorWriteChannels = BlendState.NonPremultiplied.ColorWriteChannels;
            private ColorWriteChannels _colorWriteChannels1 = BlendState.NonPremultiplied.ColorWriteChannels;
            private ColorWriteChannels _colorWriteChannels2 = BlendState.NonPremultiplied.ColorWriteChannels;
            private ColorWriteChannels _colorWriteChannels3 = BlendState.NonPremultiplied.ColorWriteChannels;
            private int _multiSampleMask = BlendState.NonPremultiplied.MultiSampleMask;
            public Color BlendFactor { get { return _blendFactor; } set { _blendFactor = value; } }
            public BlendFunction BlendFunction { get { return _blendFunction; } set { _blendFunction = value; } }
            public Blend SourceBlend { get { return _sourceBlend; } set { _sourceBlend = value; } }
            public Blend DestinationBlend { get { return _destinationBlend; } set { _destinationBlend = value; } }
            public ColorWriteChannels ColorWriteChannels { get { return _colorWriteChannels; } set { _colorWriteChannels = value; } }
            public ColorWriteChannels ColorWriteChannels1 { get { return _colorWriteChannels1; } set { _colorWriteChannels1 = value; } }
            public ColorWriteChannels ColorWriteChannels2 { get { return _colorWriteChannels2; } set { _colorWriteChannels2 = value; } }
            public ColorWriteChannels ColorWriteChannels3 { get { return _colorWriteChannels3; } set { _colorWriteChannels3 = value; } }
            public int MultiSampleMask { get { return _multiSampleMask; } set { _multiSampleMask = value; } }
        }

        public enum HorizontalAlignment
        {
            Left,
            Center,
            Right
        }

        /// <summary>
        /// Flag values: Left is 1, Right is 2 and LeftRight is 3. The flush tests each bit on its
        /// own.
        /// </summary>
        [Flags]
        public enum TilingHorizontalValue
        {
            None,
            Left,
            Right,
            LeftRight = Left + Right
        }

        /// <summary>
        /// Up is 1, Down is 2 and UpDown is 3, tested bit by bit like the horizontal flags.
        /// </summary>
        [Flags]
        public enum TilingVerticalValue
        {
            None,
            Up,
            Down,
            UpDown = Up + Down
        }

        public enum VerticalAlignment
        {
            Top,
            Center,
            Bottom
        }
    }
}
