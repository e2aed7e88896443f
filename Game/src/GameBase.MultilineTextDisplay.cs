/*
 * Splits text into word-wrapped pages that fit inside a decorative tile, wraps a sprite or a
 * particle emitter behind one set of properties, and applies saved per-profile menu state to
 * buttons as they are created. GetPages loads the text from content or from the localization
 * sheet, drops characters the font cannot measure, breaks the text into whitespace/word pairs,
 * wraps those pairs by measured width and then cuts the lines into pages by height. MenuExtensions
 * keeps one cached instance that is reloaded from storage whenever the profile changes. Its
 * Contributed dictionary and PoolPosition list carry level progress, unlock states and a pending
 * "<Msg>" entry from one call to the next. OnControlCreated reacts to button modifiers
 * ("Contributing", "Price…") and to control ids ("Grind|…", "ContributedTo"). It swaps in
 * state-specific textures and sounds, hooks Push handlers and defers dialogs to the end of a later
 * draw through DrawEnds.
 */
namespace Game
{
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Audio;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Input;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;
    using System.Xml.Serialization;

    public abstract partial class GameBase : Game
    {
        private partial class MultilineTextDisplay
        {
            /// <summary>
            /// Returns pages, each a list of line strings. It returns null when decorativeTile is
            /// null, when text is null or empty, or when anything inside throws, because every
            /// failure falls through to the final return. The text is treated as a resource name
            /// unless it is exactly one space. A single space is used as it stands: it yields no
            /// tokens, so the result is one page holding one empty line.
            /// </summary>
            public static List<List<string>> GetPages(SpriteFontWrapper font, Vector2 scale, string text, DecorativeTile decorativeTile, Vector2 leftTopBorder, Vector2 rightBottomBorder, params object[] args)
            {
                // Runs before the text checks, so it takes effect even when the method goes on to
                // return null. It only applies to layers outside -10..10. The wrapping below
                // converts sizes through this layer's FromViewport.
                if (decorativeTile != null && (decorativeTile.Layer < -10 || decorativeTile.Layer > 10))
                {
                    // Only writes when the scale differs from one. It also resets the layer at
                    // Layer + 1, so Sprite.Layers must hold that index as well.
                    if (Sprite.Layers[decorativeTile.Layer].Viewport.Scale != Vector2.One)
                    {
                        Sprite.Layers[decorativeTile.Layer].Viewport.Scale = Vector2.One;
                        Sprite.Layers[decorativeTile.Layer + 1].Viewport.Scale = Vector2.One;
                    }
                }
                try
                {
                    // A null tile or an empty name skips all of the work and ends at the null
                    // return.
                    if (decorativeTile != null && !string.IsNullOrEmpty(text))
                    {
                        try
                        {
                            // A single space skips loading entirely and goes straight to
                            // line-ending normalisation and wrapping.
                            if (text != " ")
                            {
                                // The ".txt" suffix is added first so that every lookup below uses
                                // the same file name; the sheet branch strips it again.
                                if (!Game.EndsWith(text, ".txt"))
                                {
                                    text += ".txt";
                                }
                                byte[] buffer = null;
                                // There are two sources: content files loaded as raw bytes, or a
                                // localization entry keyed "FileContent:" plus the bare name.
                                // Either way, the result ends up as UTF-8 bytes in buffer.
                                if (!Localization.FromSheet)
                                {
                                    // For a text of "..\Intro.txt", str is Language followed by
                                    // "Intro.txt". A single leading "..\" is dropped so that the
                                    // language prefix goes in front of the plain name.
                                    string str = ((GameBase)Game.Instance).Language + (text.StartsWith("..\\") ? text.Substring("..\\".Length) : text);
                                    try
                                    {
                                        // The lookups are tried in this order: "..\" + str, then
                                        // str, then the unprefixed text; the first non-null result
                                        // wins. If a lookup throws, the catch below leaves buffer
                                        // null and no later name in this chain is tried.
                                        buffer = Instance.ContentLoad<byte[]>("..\\" + str) ?? Instance.ContentLoad<byte[]>(str) ?? Instance.ContentLoad<byte[]>(text);
                                        if (buffer == null)
                                        {
                                            buffer = Instance.ContentLoad<byte[]>(text);
                                            // As a last content attempt, text is prefixed with
                                            // "..\" unless it already starts under the content
                                            // root. This rewrites text itself, but the fallback
                                            // below only keeps the part after the last backslash.
                                            if ((buffer == null) && !text.StartsWith(Instance.Content.RootDirectory + "\\"))
                                            {
                                                text = "..\\" + text;
                                                buffer = Instance.ContentLoad<byte[]>(text);
                                            }
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                else
                                {
                                    // In sheet mode the name loses its "..\" prefix and ".txt"
                                    // suffix, so "..\Intro.txt" becomes the key
                                    // "FileContent:Intro".
                                    if (text.StartsWith("..\\"))
                                    {
                                        text = text.Substring("..\\".Length);
                                    }
                                    if (Game.EndsWith(text, ".txt"))
                                    {
                                        text = text.Substring(0, text.Length - ".txt".Length);
                                    }
                                    buffer = Encoding.UTF8.GetBytes(Localization.Translate("FileContent:" + text));
                                }
                                // When nothing was loaded, the last path segment without ".txt" is
                                // translated directly. For example, "..\Levels\Intro.txt" asks for
                                // "Intro".
                                if (buffer == null)
                                {
                                    try
                                    {
                                        text = text.Substring(text.LastIndexOf('\\') + 1);
                                        if (Game.EndsWith(text, ".txt"))
                                        {
                                            text = text.Substring(0, text.Length - ".txt".Length);
                                        }
                                        buffer = Encoding.UTF8.GetBytes(Localization.Translate(text));
                                    }
                                    catch
                                    {
                                    }
                                }
                                // text is rebuilt from the decoded buffer. If buffer is still
                                // null, text stays empty and the method returns an empty list
                                // rather than null.
                                text = "";
                                if (buffer != null)
                                {
                                    string decodedText = Encoding.UTF8.GetString(buffer, 0, buffer.Length);
                                    // Each character is measured on its own. A character the font
                                    // cannot measure throws, and that character is dropped, except
                                    // that a tab becomes four spaces. A tab the font can measure
                                    // is kept as a tab. A non-breaking space is measured as a
                                    // plain space and stored as one.
                                    for (int i = 0; i < decodedText.Length; i++)
                                    {
                                        char character = decodedText[i];
                                        try
                                        {
                                            (font ?? Sprite.DefaultFont).MeasureString(((character == '\x00a0' || character == ' ') ? ' ' : character).ToString());
                                            text = text + ((character == '\x00a0') ? ' ' : character);
                                        }
                                        catch
                                        {
                                            if (character == '\t')
                                            {
                                                text = text + "    ";
                                            }
                                        }
                                    }
                                    // When the decoded text starts with "FileContent:", sheet mode
                                    // keeps the part after the prefix unless the text ends with a
                                    // backslash. In every other case the text becomes empty.
                                    // Example: "FileContent:Intro" in sheet mode yields "Intro".
                                    if (text.StartsWith("FileContent:"))
                                    {
                                        text = (Localization.FromSheet && !Game.EndsWith(text, "\\")) ? text.Substring("FileContent:".Length) : "";
                                    }
                                }
                            }
                            // "\r\n" is collapsed to "\r" before "\r" becomes "\n"; in the reverse
                            // order every Windows line ending would produce two newlines and an
                            // extra blank line.
                            text = text.Replace("\r\n", "\r");
                            text = text.Replace("\r", "\n");
                            List<List<string>> list = new List<List<string>>();
                            if (!string.IsNullOrEmpty(text))
                            {
                                // Formatting happens after loading and line normalisation, so
                                // placeholders in a loaded file are filled from args. If the
                                // format throws, the unformatted text is kept.
                                if ((args != null) && (args.Length > 0))
                                {
                                    try
                                    {
                                        text = string.Format(text, args);
                                    }
                                    catch
                                    {
                                    }
                                }
                                // Split with an empty separator array splits on whitespace. Each
                                // non-empty word adds two tokens: the whitespace before it, then
                                // the word. The remaining text is consumed as it goes, and
                                // trailing whitespace is dropped. Example: "Hi  there\nyou" gives
                                // "", "Hi", "  ", "there", "\n", "you". The token count is
                                // therefore always even.
                                List<string> tokens = new List<string>();
                                foreach (string word in text.Split(new char[0]))
                                {
                                    if (!string.IsNullOrEmpty(word))
                                    {
                                        int index = text.IndexOf(word);
                                        tokens.Add(text.Substring(0, index));
                                        tokens.Add(word.Replace('\x00a0', ' '));
                                        text = text.Substring(index + word.Length, (text.Length - index) - word.Length);
                                    }
                                }
                                // From here on, text holds the current line being built, which the
                                // width test measures.
                                text = "";
                                List<string> wrappedTokens = new List<string>();
                                // Converts the left/top border into layer units. The scale factor
                                // is min(viewport width / BaseSize.X, viewport height /
                                // BaseSize.Y). For example, 1280x720 over 640x360 gives 2, so a
                                // border of (10,5) becomes (20,10). That result is run through
                                // FromViewport with the origin's transform subtracted, which
                                // removes translation, and is then multiplied by the isometric X/Y
                                // ratio.
                                Vector2 vector = (Vector2.Transform(Math.Min(Game.Instance.GraphicsDevice.Viewport.Width / ((GameBase)Game.Instance).Settings.BaseSize.X, Game.Instance.GraphicsDevice.Viewport.Height / ((GameBase)Game.Instance).Settings.BaseSize.Y) * leftTopBorder, Sprite.Layers[decorativeTile.Layer].FromViewport) - Vector2.Transform(Vector2.Zero, Sprite.Layers[decorativeTile.Layer].FromViewport)) * (Sprite.Layers[decorativeTile.Layer].Viewport.IsometricTranslation.X.X / Sprite.Layers[decorativeTile.Layer].Viewport.IsometricTranslation.Y.Y);
                                // The right/bottom border goes through the same conversion. Usable
                                // width is decorativeTile.Width - (vector.X + vector2.X), and
                                // usable height is decorativeTile.Height - (vector.Y + vector2.Y).
                                Vector2 vector2 = (Vector2.Transform(Math.Min(Game.Instance.GraphicsDevice.Viewport.Width / ((GameBase)Game.Instance).Settings.BaseSize.X, Game.Instance.GraphicsDevice.Viewport.Height / ((GameBase)Game.Instance).Settings.BaseSize.Y) * rightBottomBorder, Sprite.Layers[decorativeTile.Layer].FromViewport) - Vector2.Transform(Vector2.Zero, Sprite.Layers[decorativeTile.Layer].FromViewport)) * (Sprite.Layers[decorativeTile.Layer].Viewport.IsometricTranslation.X.X / Sprite.Layers[decorativeTile.Layer].Viewport.IsometricTranslation.Y.Y);
                                // Used below as the page-height test, where each line counts for
                                // half of this offset.
                                float lineOffset = GetLineOffset(font, scale, decorativeTile);
                                // j walks the separator of each pair; j + 1 is always its word,
                                // because tokens come in pairs.
                                for (int j = 0; j < tokens.Count; j += 2)
                                {
                                    int lastNewlineIndex = tokens[j].LastIndexOf('\n');
                                    // A separator holding newlines becomes one token made of
                                    // exactly those newlines: "\n\n" becomes "\n\n", a blank line.
                                    // After that comes the whitespace following the last newline
                                    // joined to the word, which keeps indentation. This word is
                                    // not width-checked and starts the new current line.
                                    if (lastNewlineIndex != -1)
                                    {
                                        string lineBreaks = "";
                                        foreach (char ch2 in tokens[j])
                                        {
                                            if (ch2 == '\n')
                                            {
                                                lineBreaks = lineBreaks + ch2;
                                            }
                                        }
                                        wrappedTokens.Add(lineBreaks);
                                        wrappedTokens.Add(tokens[j].Substring(lastNewlineIndex + 1, tokens[j].Length - (lastNewlineIndex + 1)) + tokens[j + 1]);
                                        text = tokens[j].Substring(lastNewlineIndex + 1, tokens[j].Length - (lastNewlineIndex + 1)) + tokens[j + 1];
                                    }
                                    else
                                    {
                                        // The candidate line is measured with the font, then
                                        // scale, then the same viewport and FromViewport
                                        // conversion as the borders. Only its X is compared with
                                        // the usable width.
                                        string candidateLine = text + tokens[j] + tokens[j + 1];
                                        if (((Vector2.Transform(Math.Min(Game.Instance.GraphicsDevice.Viewport.Width / ((GameBase)Game.Instance).Settings.BaseSize.X, Game.Instance.GraphicsDevice.Viewport.Height / ((GameBase)Game.Instance).Settings.BaseSize.Y) * ((font ?? Sprite.DefaultFont).MeasureString(candidateLine) * scale), Sprite.Layers[decorativeTile.Layer].FromViewport) - Vector2.Transform(Vector2.Zero, Sprite.Layers[decorativeTile.Layer].FromViewport)).X <= (decorativeTile.Width - (vector.X + vector2.X))))
                                        {
                                            wrappedTokens.Add(tokens[j]);
                                            wrappedTokens.Add(tokens[j + 1]);
                                            text = candidateLine;
                                        }
                                        else
                                        {
                                            // If it does not fit, a forced break replaces the
                                            // separator and the word starts the next line. A word
                                            // wider than the tile still gets a line of its own. If
                                            // the very first word does not fit, this produces an
                                            // empty first line.
                                            wrappedTokens.Add("\n");
                                            wrappedTokens.Add(tokens[j + 1]);
                                            text = tokens[j + 1];
                                        }
                                    }
                                }
                                // tokens is reused as the current page: a list of lines that
                                // starts with one empty line.
                                tokens.Clear();
                                tokens.Add("");
                                foreach (string token in wrappedTokens)
                                {
                                    if (token.StartsWith("\n"))
                                    {
                                        // One new line is started for each newline character in
                                        // the token. Before a line is added, the page is closed if
                                        // 0.5 * lineOffset * lineCount exceeds the usable height.
                                        // Example: with lineOffset 40 and height 100, the test
                                        // first passes at 6 lines (120 > 100), so each page holds
                                        // at most 6 lines. A blank line that lands on a page break
                                        // becomes an empty first line of the next page.
                                        for (int k = 0; k < token.Length; k++)
                                        {
                                            if ((((0.5f * lineOffset) * tokens.Count) > (decorativeTile.Height - (vector.Y + vector2.Y))))
                                            {
                                                list.Add(tokens);
                                                tokens = new List<string>();
                                            }
                                            tokens.Add("");
                                        }
                                    }
                                    else
                                    {
                                        // Any other token, whether separator text or a word, is
                                        // appended to the last line of the current page.
                                        List<string> page = tokens;
                                        page[page.Count - 1] = page[page.Count - 1] + token;
                                    }
                                }
                                // Every page is created with at least one line, so this always
                                // adds the final page.
                                if (tokens.Count > 0)
                                {
                                    list.Add(tokens);
                                }
                            }
                            // The result is an empty list when the text ended up empty after
                            // loading, filtering or formatting.
                            return list;
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
                return null;
            }

            /// <summary>
            /// Reads as false when there is no tile. Setting it does nothing without a tile, and
            /// only writes when the value actually changes.
            /// </summary>
            public bool Visible
            {
                get
                {
                    return ((this.decorativeTile != null) && this.decorativeTile.Visible);
                }
                set
                {
                    if ((this.decorativeTile != null) && (this.decorativeTile.Visible != value))
                    {
                        this.decorativeTile.Visible = value;
                    }
                }
            }
        }

        /// <summary>
        /// Gives a sprite and a particle emitter one set of properties. Only the two public
        /// constructors accept input, so Wrapped is always a Sprite or a Particle.Emitter. Each
        /// accessor tests for Sprite and otherwise casts to Particle.Emitter.
        /// </summary>
        private class ScrollableCanvasItem
        {
            /// <summary>
            /// Set once in the constructor. It keeps the wrapped object's real type, and every
            /// accessor dispatches on that type.
            /// </summary>
            public readonly object Wrapped;

            public ScrollableCanvasItem(Sprite wrapped) : this((object)wrapped)
            {
            }

            public ScrollableCanvasItem(Particle.Emitter wrapped) : this((object)wrapped)
            {
            }

            /// <summary>
            /// Private, so no type other than Sprite or Particle.Emitter can be wrapped.
            /// </summary>
            private ScrollableCanvasItem(object wrapped)
            {
                this.Wrapped = wrapped;
            }

            /// <summary>
            /// Forwards to whichever object is wrapped. The emitter branch comes first in the
            /// getter only because the test is negated.
            /// </summary>
            public Rectangle ClipRectangle
            {
                get
                {
                    if (!(this.Wrapped is Sprite))
                    {
                        return ((Particle.Emitter)this.Wrapped).ClipRectangle;
                    }
                    return ((Sprite)this.Wrapped).ClipRectangle;
                }
                set
                {
                    if (this.Wrapped is Sprite)
                    {
                        ((Sprite)this.Wrapped).ClipRectangle = value;
                    }
                    else
                    {
                        ((Particle.Emitter)this.Wrapped).ClipRectangle = value;
                    }
                }
            }

            /// <summary>
            /// Sprites are reached through OrderedDrawableGameComponent here. This relies on Sprite
            /// deriving from that type; otherwise the cast throws at run time.
            /// </summary>
            public bool Enabled
            {
                get
                {
                    if (!(this.Wrapped is Sprite))
                    {
                        return ((Particle.Emitter)this.Wrapped).Enabled;
                    }
                    return ((OrderedDrawableGameComponent)this.Wrapped).Enabled;
                }
                set
                {
                    if (this.Wrapped is Sprite)
                    {
                        ((OrderedDrawableGameComponent)this.Wrapped).Enabled = value;
                    }
                    else
                    {
                        ((Particle.Emitter)this.Wrapped).Enabled = value;
                    }
                }
            }

            /// <summary>
            /// Reads and writes go straight to the wrapped object; nothing is cached here.
            /// </summary>
            public Vector2 Position
            {
                get
                {
                    if (!(this.Wrapped is Sprite))
                    {
                        return ((Particle.Emitter)this.Wrapped).Position;
                    }
                    return ((Sprite)this.Wrapped).Position;
                }
                set
                {
                    if (this.Wrapped is Sprite)
                    {
                        ((Sprite)this.Wrapped).Position = value;
                    }
                    else
                    {
                        ((Particle.Emitter)this.Wrapped).Position = value;
                    }
                }
            }

            /// <summary>
            /// Forwards Text to whichever object is wrapped, in the same way as Position.
            /// </summary>
            public string Text
            {
                get
                {
                    if (!(this.Wrapped is Sprite))
                    {
                        return ((Particle.Emitter)this.Wrapped).Text;
                    }
                    return ((Sprite)this.Wrapped).Text;
                }
                set
                {
                    if (this.Wrapped is Sprite)
                    {
                        ((Sprite)this.Wrapped).Text = value;
                    }
                    else
                    {
                        ((Particle.Emitter)this.Wrapped).Text = value;
                    }
                }
            }

            /// <summary>
            /// Handled like Enabled: sprites go through OrderedDrawableGameComponent, emitters
            /// through their own property.
            /// </summary>
            public bool Visible
            {
                get
                {
                    if (!(this.Wrapped is Sprite))
                    {
                        return ((Particle.Emitter)this.Wrapped).Visible;
                    }
                    return ((OrderedDrawableGameComponent)this.Wrapped).Visible;
                }
                set
                {
                    if (this.Wrapped is Sprite)
                    {
                        ((OrderedDrawableGameComponent)this.Wrapped).Visible = value;
                    }
                    else
                    {
                        ((Particle.Emitter)this.Wrapped).Visible = value;
                    }
                }
            }

            /// <summary>
            /// Read-only. The size comes from the wrapped object and cannot be set through this
            /// wrapper.
            /// </summary>
            public float Width
            {
                get
                {
                    if (!(this.Wrapped is Sprite))
                    {
                        return ((Particle.Emitter)this.Wrapped).Width;
                    }
                    return ((Sprite)this.Wrapped).Width;
                }
            }

            /// <summary>
            /// Read-only, like Width.
            /// </summary>
            public float Height
            {
                get
                {
                    if (!(this.Wrapped is Sprite))
                    {
                        return ((Particle.Emitter)this.Wrapped).Height;
                    }
                    return ((Sprite)this.Wrapped).Height;
                }
            }
        }

        public partial class MenuExtensions
        {
            /// <summary>
            /// The one cached settings object. The profile-change handler or the Instance getter
            /// sets it.
            /// </summary>
            private static MenuExtensions _instance;

            /// <summary>
            /// Registers the profile handler when the class is first used. On each profile change a
            /// new object is assigned to _instance before LoadSettings runs, because the assignment
            /// sits inside the argument list, so the cache points at it even if loading throws.
            /// </summary>
            static MenuExtensions()
            {
                ((GameBase)Game.Instance).OnProfileChanged += delegate
                {
                    Game.LoadSettings(Game.OpenStorageStream(Slot + PlayerInfo, FileMode.Open), _instance = new MenuExtensions());
                };
            }

            /// <summary>
            /// Loads lazily, from the same storage stream (Slot + PlayerInfo) that the profile
            /// handler uses. The cache field is set before LoadSettings is called.
            /// </summary>
            private static MenuExtensions Instance
            {
                get
                {
                    return _instance ?? (MenuExtensions)Game.LoadSettings(Game.OpenStorageStream(Slot + PlayerInfo, FileMode.Open), _instance = new MenuExtensions());
                }
            }

            /// <summary>
            /// The static entry point. It forwards to the cached instance so that handlers can use
            /// Contributed and PoolPosition.
            /// </summary>
            protected static void OnControlCreated(Control control, string id, ReadOnlyCollection<string> arguments, Particle.Emitter emitter, ref bool omit, ReadOnlyCollection<string> modifiers)
            {
                Instance.OnControlCreated_(control, id, arguments, emitter, ref omit, modifiers);
            }

            /// <summary>
            /// Modifiers are only examined for Buttons. The "Grind|" and "ContributedTo" id checks
            /// run for any control. omit is set to true by a parsed Price modifier, by Grind and by
            /// ContributedTo.
            /// </summary>
            private void OnControlCreated_(Control control, string id, ReadOnlyCollection<string> arguments, Particle.Emitter emitter, ref bool omit, ReadOnlyCollection<string> modifiers)
            {
                if (control is Button)
                {
                    foreach (string str in modifiers)
                    {
                        // Contributed[Level] holds a '|'-separated list of ids. If this id is
                        // listed, every "_Solved" variant is swapped in, and any that fail to load
                        // keep the current value. Texture is replaced last because every other
                        // name is built from its current name. The button's first state is then
                        // marked Won. A missing key throws and leaves the button unchanged.
                        if (str == "Contributing")
                        {
                            try
                            {
                                if (System.Array.AsReadOnly<string>(this.Contributed[((GameBase)Game.Instance).Level].Split(new char[] { '|' })).Contains(id) && (((Sprite)control).Texture != null))
                                {
                                    ((Button)control).TextureOver = Game.Instance.ContentLoad<TextureSections>(((Sprite)control).Texture.Name + "_Solved_Over") ?? ((Button)control).TextureOver;
                                    ((Button)control).TexturePush = Game.Instance.ContentLoad<TextureSections>(((Sprite)control).Texture.Name + "_Solved_Push") ?? ((Button)control).TexturePush;
                                    ((Button)control).SoundEffectOver = Game.Instance.ContentLoad<SoundEffect>(((Sprite)control).Texture.Name + "_Solved_Overed") ?? ((Button)control).SoundEffectOver;
                                    ((Button)control).SoundEffectUnover = Game.Instance.ContentLoad<SoundEffect>(((Sprite)control).Texture.Name + "_Solved_Unover") ?? ((Button)control).SoundEffectUnover;
                                    ((Button)control).SoundEffectPush = Game.Instance.ContentLoad<SoundEffect>(((Sprite)control).Texture.Name + "_Solved_Pushed") ?? ((Button)control).SoundEffectPush;
                                    ((Button)control).SoundEffectUnpush = Game.Instance.ContentLoad<SoundEffect>(((Sprite)control).Texture.Name + "_Solved_Unpush") ?? ((Button)control).SoundEffectUnpush;
                                    ((Button)control).SoundEffectAction = Game.Instance.ContentLoad<SoundEffect>(((Sprite)control).Texture.Name + "_Solved_Action") ?? ((Button)control).SoundEffectAction;
                                    ((Sprite)control).Texture = Game.Instance.ContentLoad<TextureSections>(((Sprite)control).Texture.Name + "_Solved") ?? ((Sprite)control).Texture;
                                    ((GameBase)Game.Instance).buttonStates[(Button)control][0] = GroupsDescription.LevelState.Won;
                                }
                            }
                            catch
                            {
                            }
                            // The Push handler is attached whether or not the id was already
                            // listed.
                            Button contributingButton = (Button)control;
                            contributingButton.Push += delegate(Button which)
                            {
                                // Captures the level current at push time. The completion callback
                                // returns to it later.
                                string returnToLevel = ((GameBase)Game.Instance).level;
                                ((GameBase)Game.Instance).GroupedLevelWon = delegate(Results result)
                                {
                                    // Read before ReturnToLevel, so this is the level that was
                                    // just played. The Contributed entry below is read after the
                                    // return, so it is keyed by whatever Level is at that point.
                                    string levelCompleted = ((GameBase)Game.Instance).Level;
                                    ReturnToLevel(returnToLevel);
                                    // Only a result of Win or better is recorded. A missing entry
                                    // starts an empty list.
                                    if (result >= Results.Win)
                                    {
                                        List<string> list;
                                        try
                                        {
                                            list = new List<string>(this.Contributed[((GameBase)Game.Instance).Level].Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
                                        }
                                        catch
                                        {
                                            list = new List<string>();
                                        }
                                        // An id already in the list changes nothing and triggers
                                        // no Save.
                                        if (!list.Contains(levelCompleted))
                                        {
                                            list.Add(levelCompleted);
                                            // Stored sorted by ordinal: "L2|L5" plus "L3" becomes
                                            // "L2|L3|L5". The list is never empty here, so
                                            // removing the trailing '|' is always valid.
                                            list.Sort(new Comparison<string>(string.CompareOrdinal));
                                            string joinedLevels = "";
                                            foreach (string contributedLevel in list)
                                            {
                                                joinedLevels = joinedLevels + contributedLevel + "|";
                                            }
                                            this.Contributed[((GameBase)Game.Instance).Level] = joinedLevels.Substring(0, joinedLevels.Length - 1);
                                            Save();
                                        }
                                    }
                                    // The callback always returns true, whatever the result.
                                    return true;
                                };
                            };
                        }
                        // Format: "Price<n>[:<number>[:<tile>[?<delay>]]]". Example:
                        // "Price50:1:Chest?3" gives price 50 and orDefault "Chest?3"; the "?3"
                        // part is split off later as a draw delay.
                        if (str.StartsWith("Price"))
                        {
                            Action<Button> handler = null;
                            int price;
                            string priceSpec = str.Substring("Price".Length);
                            float parallaxPreset = float.NaN;
                            string orDefault = "";
                            if (priceSpec.Contains(":"))
                            {
                                string[] strArray = priceSpec.Split(new char[] { ':' });
                                parallaxPreset = float.Parse(strArray[1], NumberFormatInfo.InvariantInfo);
                                if (strArray.Length > 2)
                                {
                                    orDefault = strArray[2];
                                }
                                priceSpec = strArray[0];
                            }
                            // A price that is not an integer ignores the modifier and leaves omit
                            // unchanged.
                            if (int.TryParse(priceSpec, out price))
                            {
                                float showDialog;
                                omit = true;
                                // If parallaxPreset.X is unset (NaN), it is set to -1.1. A
                                // one-shot DrawEnds handler removes itself at the end of the next
                                // draw and restores NaN if the value is still negative.
                                if (float.IsNaN(((GameBase)Game.Instance).parallaxPreset.X))
                                {
                                    Action<GameTime> unsetParallaxPreset = null;
                                    unsetParallaxPreset = delegate
                                    {
                                        Game.Instance.DrawEnds -= unsetParallaxPreset;
                                        if (((GameBase)Game.Instance).parallaxPreset.X < 0f)
                                        {
                                            ((GameBase)Game.Instance).parallaxPreset.X = float.NaN;
                                        }
                                    };
                                    ((GameBase)Game.Instance).parallaxPreset.X = -1.1f;
                                    Game.Instance.DrawEnds += unsetParallaxPreset;
                                }
                                // lootState selects texture variants. showDialog counts draws
                                // until the confirmation dialog opens; 0 means no dialog.
                                string lootState = "";
                                showDialog = 0f;
                                // The first positive-price button seen with an empty PoolPosition
                                // sets it to [0,0], saves, and queues a "<Level>Started" message
                                // after the Save.
                                if ((price > 0) && (this.PoolPosition.Count == 0))
                                {
                                    this.PoolPosition.AddRange(new int[] { 0, 0 });
                                    Save();
                                    showDialog = 1f;
                                    this.Contributed["<Msg>"] = ((GameBase)Game.Instance).Level + "Started";
                                }
                                // A known id is "Available". A non-null value makes it "Opened". A
                                // value starting "<Completed>|" makes it "Looted" and marks the
                                // button as Won.
                                if (this.Contributed.ContainsKey(id))
                                {
                                    lootState = "Available";
                                    if (this.Contributed[id] != null)
                                    {
                                        lootState = "Opened";
                                        if (this.Contributed[id].StartsWith("<Completed>|"))
                                        {
                                            lootState = "Looted";
                                            ((GameBase)Game.Instance).buttonStates[(Button)control][0] = GroupsDescription.LevelState.Won;
                                            try
                                            {
                                                // orDefault loses its "?delay" suffix before use. If
                                                // "<Msg>" is missing, the lookup throws and
                                                // showDialog keeps its value. If there is no '?'
                                                // part, showDialog stays 1 after the index throws.
                                                string[] strArray3 = orDefault.Split(new char[] { '?' });
                                                orDefault = strArray3[0];
                                                if ((price > 0) && this.Contributed["<Msg>"].Contains(id + "Completed"))
                                                {
                                                    showDialog = 1f;
                                                    showDialog = float.Parse(strArray3[1], NumberFormatInfo.InvariantInfo);
                                                    bool flag = true;
                                                    // Checks whether every entry other than "<Msg>" has
                                                    // a value starting "<Completed>|". Null values,
                                                    // including the "-id" markers set below, make the
                                                    // check fail.
                                                    foreach (KeyValuePair<string, string> pair2 in this.Contributed)
                                                    {
                                                        if ((pair2.Key != "<Msg>") && (string.IsNullOrEmpty(pair2.Value) || !pair2.Value.StartsWith("<Completed>|")))
                                                        {
                                                            flag = false;
                                                            break;
                                                        }
                                                    }
                                                    if (flag)
                                                    {
                                                        this.Contributed["<Msg>"] = ((GameBase)Game.Instance).Level + "Completed";
                                                    }
                                                }
                                            }
                                            catch
                                            {
                                            }
                                            // Only the first tile with a matching name is
                                            // animated. It plays "_Appearing" when a dialog is
                                            // pending and "_Appeared" otherwise.
                                            if (!string.IsNullOrEmpty(orDefault))
                                            {
                                                foreach (DecorativeTile tile in DecorativeTile.DecorativeTiles)
                                                {
                                                    if (tile.Name == orDefault)
                                                    {
                                                        tile.SetAnimation(tile.Name + ((showDialog != 0f) ? "_Appearing" : "_Appeared"), 1f, 0f, 1f, true);
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                else if (Shop.Credits >= (ulong)Math.Abs(price))
                                {
                                    lootState = "Available";
                                    if (price > 0)
                                    {
                                        this.Contributed[id] = null;
                                        string pendingMessage = "";
                                        if (this.Contributed.TryGetValue("<Msg>", out pendingMessage))
                                        {
                                            pendingMessage = pendingMessage + "|";
                                            this.Contributed.Remove("<Msg>");
                                        }
                                        Save();
                                        showDialog = 1f;
                                        this.Contributed["<Msg>"] = pendingMessage + id + "Available";
                                    }
                                }
                                // A positive-price button with no state gets a "-<id>" entry with
                                // a null value. The entry is removed once a state exists, so while
                                // it is present the all-completed check above fails.
                                if (string.IsNullOrEmpty(lootState))
                                {
                                    if (price > 0)
                                    {
                                        this.Contributed["-" + id] = null;
                                    }
                                }
                                else if (price > 0)
                                {
                                    this.Contributed.Remove("-" + id);
                                }
                                // Unaffordable buttons still use the "_Available" variants.
                                if (string.IsNullOrEmpty(lootState))
                                {
                                    lootState = "Available";
                                }
                                // This mirrors the Solved swap with the lootState suffix. For a
                                // texture named "Chest" in state "Looted", it loads
                                // "Chest_Looted_Over" and the other variants, and "Chest_Looted"
                                // last.
                                try
                                {
                                    if (((Sprite)control).Texture != null)
                                    {
                                        ((Button)control).TextureOver = Game.Instance.ContentLoad<TextureSections>(((Sprite)control).Texture.Name + "_" + lootState + "_Over") ?? ((Button)control).TextureOver;
                                        ((Button)control).TexturePush = Game.Instance.ContentLoad<TextureSections>(((Sprite)control).Texture.Name + "_" + lootState + "_Push") ?? ((Button)control).TexturePush;
                                        ((Button)control).SoundEffectOver = Game.Instance.ContentLoad<SoundEffect>(((Sprite)control).Texture.Name + "_" + lootState + "_Overed") ?? ((Button)control).SoundEffectOver;
                                        ((Button)control).SoundEffectUnover = Game.Instance.ContentLoad<SoundEffect>(((Sprite)control).Texture.Name + "_" + lootState + "_Unover") ?? ((Button)control).SoundEffectUnover;
                                        ((Button)control).SoundEffectPush = Game.Instance.ContentLoad<SoundEffect>(((Sprite)control).Texture.Name + "_" + lootState + "_Pushed") ?? ((Button)control).SoundEffectPush;
                                        ((Button)control).SoundEffectUnpush = Game.Instance.ContentLoad<SoundEffect>(((Sprite)control).Texture.Name + "_" + lootState + "_Unpush") ?? ((Button)control).SoundEffectUnpush;
                                        ((Button)control).SoundEffectAction = Game.Instance.ContentLoad<SoundEffect>(((Sprite)control).Texture.Name + "_" + lootState + "_Action") ?? ((Button)control).SoundEffectAction;
                                        ((Sprite)control).Texture = Game.Instance.ContentLoad<TextureSections>(((Sprite)control).Texture.Name + "_" + lootState) ?? ((Sprite)control).Texture;
                                    }
                                }
                                catch
                                {
                                }
                                // The handler runs at the end of each draw and decrements
                                // showDialog. When it reaches exactly 0, the handler unsubscribes;
                                // so a value of 3 opens the dialog after the third draw. A
                                // non-positive price just unsubscribes.
                                if (showDialog != 0f)
                                {
                                    Action<GameTime> checkShowDialog = null;
                                    checkShowDialog = delegate
                                    {
                                        if (--showDialog == 0f)
                                        {
                                            Game.Instance.DrawEnds -= checkShowDialog;
                                            if (price > 0)
                                            {
                                                // The price GUI shows the price through
                                                // InsertPrice; confirming it buys.
                                                InsertPrice.Price = price;
                                                ((GameBase)Game.Instance).CreateConfirmationGUI(delegate
                                                {
                                                    // Credits are checked again at confirmation, because
                                                    // they may have changed since the dialog was
                                                    // scheduled.
                                                    if (Shop.Credits >= (ulong)price)
                                                    {
                                                        this.Contributed[id] = null;
                                                        Shop.Credits -= (uint)price;
                                                        string message = "";
                                                        if (this.Contributed.TryGetValue("<Msg>", out message))
                                                        {
                                                            message = message + "|";
                                                            this.Contributed.Remove("<Msg>");
                                                        }
                                                        Save();
                                                        // The message taken out for Save is queued
                                                        // again.
                                                        if (message != null)
                                                            this.Contributed["<Msg>"] = message;
                                                        ((Sprite)control).SetAnimation(((Sprite)control).Texture.Name + "_Available_Over", Vector2.Zero, 1f, 1f, 1f, true);
                                                        ((Button)control).DoPush();
                                                        // This is the emitter passed to OnControlCreated. It
                                                        // is hidden once the purchase completes.
                                                        emitter.Visible = false;
                                                    }
                                                    else
                                                    {
                                                        // Too few credits: the shop dialog opens.
                                                        ShowDialog("Levels\\Menu\\StoryPopUp\\ShopDialog_" + (Shop.Credits == 0 ? "0" : "BUY"));
                                                    }
                                                }, "Price");
                                            }
                                        }
                                    };
                                    Game.Instance.DrawEnds += checkShowDialog;
                                }
                                // Each positive-price button also gets a Push check: pushing
                                // without enough credits opens the shop dialog, using the "0"
                                // variant when credits are zero and "BUY" otherwise.
                                if (price > 0)
                                {
                                    Button priceButton = (Button)control;
                                    if (handler == null)
                                    {
                                        handler = delegate(Button _)
                                        {
                                            if (Shop.Credits < (ulong)price)
                                            {
                                                ShowDialog("Levels\\Menu\\StoryPopUp\\ShopDialog_" + (Shop.Credits == 0 ? "0" : "BUY"));
                                            }
                                        };
                                    }
                                    priceButton.Push += handler;
                                }
                            }
                        }
                    }
                }
                // "Grind|A|B" names the folders A and B. Each level path goes to the first folder
                // it starts with, with or without "..\", and is stored without "..\" and ".lvl".
                // Each list is then sorted by ordinal.
                if (id.StartsWith("Grind|"))
                {
                    Action<Button> onGrindButtonPushed = null;
                    LevelsInGrindingLevelFolderCollection levelsInGrindingLevelFolder = new LevelsInGrindingLevelFolderCollection();
                    omit = true;
                    levelsInGrindingLevelFolder.levelsInGrindingLevelFolder = new List<KeyValuePair<string, List<string>>>();
                    foreach (string folderName in id.Substring("Grind|".Length).Split(new char[] { '|' }))
                    {
                        levelsInGrindingLevelFolder.levelsInGrindingLevelFolder.Add(new KeyValuePair<string, List<string>>(folderName, new List<string>()));
                    }
                    foreach (string levelPath in ((GameBase)Game.Instance).levels)
                    {
                        foreach (KeyValuePair<string, List<string>> pair4 in levelsInGrindingLevelFolder.levelsInGrindingLevelFolder)
                        {
                            if (levelPath.StartsWith(pair4.Key) || levelPath.StartsWith("..\\" + pair4.Key))
                            {
                                string levelName = levelPath;
                                if (levelName.StartsWith("..\\"))
                                {
                                    levelName = levelName.Substring("..\\".Length);
                                }
                                if (Game.EndsWith(levelName, ".lvl"))
                                {
                                    levelName = levelName.Substring(0, levelName.Length - ".lvl".Length);
                                }
                                pair4.Value.Add(levelName);
                                break;
                            }
                        }
                    }
                    foreach (KeyValuePair<string, List<string>> pair5 in levelsInGrindingLevelFolder.levelsInGrindingLevelFolder)
                    {
                        pair5.Value.Sort(new Comparison<string>(string.CompareOrdinal));
                    }
                    // Only the first folder that has levels is used. PoolPosition[0] is clamped to
                    // [i, Count-1] and PoolPosition[1] to at most that folder's count minus 1.
                    // Example: if folder B at index 1 has 3 levels and PoolPosition is [0,5], it
                    // becomes [1,2]. The Push handler is attached once.
                    for (int i = 0; i < levelsInGrindingLevelFolder.levelsInGrindingLevelFolder.Count; i++)
                    {
                        KeyValuePair<string, List<string>> pair6 = levelsInGrindingLevelFolder.levelsInGrindingLevelFolder[i];
                        if (pair6.Value.Count > 0)
                        {
                            if (this.PoolPosition.Count == 0)
                            {
                                this.PoolPosition.AddRange(new int[] { 0, 0 });
                            }
                            this.PoolPosition[0] = Math.Max(i, Math.Min(this.PoolPosition[0], levelsInGrindingLevelFolder.levelsInGrindingLevelFolder.Count - 1));
                            this.PoolPosition[1] = Math.Min(this.PoolPosition[1], levelsInGrindingLevelFolder.levelsInGrindingLevelFolder[this.PoolPosition[0]].Value.Count - 1);
                            Button grindButton = (Button)control;
                            if (onGrindButtonPushed == null)
                            {
                                onGrindButtonPushed = new Action<Button>(levelsInGrindingLevelFolder.OnGrindButtonPushed);
                            }
                            grindButton.Push += onGrindButtonPushed;
                            break;
                        }
                    }
                }
                // The control is disposed and omitted; the emitter shows the outcome instead.
                // arguments[0] has the form "<count>[:<credits>]".
                if (id == "ContributedTo")
                {
                    omit = true;
                    ((OrderedDrawableGameComponent)control).Dispose();
                    try
                    {
                        string text = this.Contributed[((GameBase)Game.Instance).Level];
                        // Counts the entries in the '|'-separated list. Once the "<Completed>|"
                        // prefix is added it counts as one more, so the threshold stays met.
                        long num = text.Split(new char[] { '|' }).Length;
                        if (num >= uint.Parse(arguments[0].Split(new char[] { ':' })[0]))
                        {
                            string[] strArray4 = new string[] { "" };
                            string completedPrefix = "<Completed>|";
                            // The first time the threshold is met, for example "L1|L2|L3" against
                            // "3:100", the entry is prefixed, saved, "<Level>Completed" is queued
                            // and 100 credits are added. The "_Appearing" emitter is then tried
                            // first.
                            if (!text.StartsWith(completedPrefix))
                            {
                                this.Contributed[((GameBase)Game.Instance).Level] = completedPrefix + text;
                                Save();
                                this.Contributed["<Msg>"] = ((GameBase)Game.Instance).Level + "Completed";
                                if (arguments[0].Contains(":"))
                                {
                                    Shop.Credits += uint.Parse(arguments[0].Split(new char[] { ':' })[1]);
                                }
                                strArray4 = new string[] { "_Appearing", "" };
                            }
                            // Builds the emitter named by arguments[1] plus each suffix in turn.
                            // The first one with a non-zero size takes the given emitter's layer
                            // and position; empty ones are disposed.
                            foreach (string emitterSuffix in strArray4)
                            {
                                Particle.Emitter emitter2 = new Particle.Emitter(arguments[1] + emitterSuffix);
                                if ((emitter2.Width != 0f) && (emitter2.Height != 0f))
                                {
                                    emitter2.Layer = emitter.Layer;
                                    emitter2.Position = emitter.Position;
                                    break;
                                }
                                emitter2.Dispose();
                            }
                        }
                    }
                    catch
                    {
                    }
                    // Runs even when the threshold is not met or a lookup throws.
                    emitter.Visible = true;
                }
            }
        }
    }
}
