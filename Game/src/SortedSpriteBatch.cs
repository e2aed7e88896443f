/*
 * Drawable component that shows one logical animation as several layered sprites. Parse splits a
 * file name that follows the pattern below into base name, variant number, slice or priority,
 * order in slice and frame range. SetAnimation groups the files of one name by variant, picks a
 * variant at random and gives each slice its own Sprite, cloning new ones as needed and switching
 * unused ones to Empty. A static cache keyed by folder plus name holds those groupings until
 * ClearCache bumps a generation that Draw checks. Most visual properties fan out to every sprite,
 * while text settings live only on the last sprite.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Color = Microsoft.Xna.Framework.Color;
using Microsoft.Xna.Framework;
using Boolean = System.Boolean;
using Random = System.Random;
using BoundingBox = Microsoft.Xna.Framework.BoundingBox;
using Stream = System.IO.Stream;
using System.Collections.ObjectModel;
using Microsoft.Xna.Framework.Graphics;

namespace Game
{
  // animationName_Priority_sliceIndex_slicePriority_frameNumber-endFrameNumber
  public abstract class SortedSpriteBatch : UnorderedDrawableGameComponent
  {
    // for runtime reanimation support (eg. plane color)
    private static readonly Dictionary<string, Dictionary<int, Dictionary<string, float[]>>> accessCache = new Dictionary<string, Dictionary<int, Dictionary<string, float[]>>>();
    // for runtime reanimation support (eg. plane color)
    private static ulong cacheGeneration = 0;
    /// <summary>
    /// Cache generation this instance last reloaded its base animation for; Draw compares it with
    /// cacheGeneration.
    /// </summary>
    private ulong cacheGenerationReflected;

    /// <summary>
    /// Drops every cached file grouping and bumps the generation, so instances showing nothing or
    /// their base animation reload it on their next Draw.
    /// </summary>
    public static void ClearCache()
    {
      accessCache.Clear(); cacheGeneration++;
    }

    private static readonly Random Random = new Random();

    /// <summary>
    /// Passes the shared Game.Instance to the base component; outside code constructs through the
    /// name and folder constructor.
    /// </summary>
    private SortedSpriteBatch()
      : base(Game.Instance)
    {

    }

    /// <summary>
    /// Set by the constructor only when a looping Name_Idle animation loaded, making idle the
    /// fallback when nothing else plays.
    /// </summary>
    private bool canIdle;

    /// <summary>
    /// Once the last animated sprite has finished, the batch falls back to its idle animation, or
    /// clears Animation when it has none. An unknown sprite leaves the count above zero, so it
    /// triggers nothing.
    /// </summary>
    private void SpriteAnimationEnded(Sprite sprite)
    {
      if (animatedSprites.Count > 0)
      {
        animatedSprites.Remove(sprite);
        if (animatedSprites.Count == 0)
          if (canIdle)
            SetAnimation(Name + "_Idle", 1, 0, 1, true);
          else
            Animation = null;
      }
    }

    // for instance side animation speed multiplication
    private float animationSpeedMultiplier = 1;
    // side animation speed multiplication
    public static Dictionary<string, float> AnimationSpeedMultipliers = null;

    public readonly string Name;
    public readonly string ContentFolder = "";
    /// <summary>
    /// Every sprite the batch draws; the constructor adds one and nothing removes any, so getters
    /// can read sprites[0] and the last entry.
    /// </summary>
    private readonly List<Sprite> sprites = new List<Sprite>();
    /// <summary>
    /// Sprites given an animation by SetAnimation and not yet reported as ended; cleared when the
    /// animation is set to null or empty.
    /// </summary>
    private readonly List<Sprite> animatedSprites = new List<Sprite>();

    public readonly Sprite.SpriteBlendState Blending = new Sprite.SpriteBlendState();
    /// <summary>
    /// Tries the plain Name once, then Name_Idle looping, then Name_Create once; each success
    /// replaces the previous one, so a create animation plays first and idle follows when it ends.
    /// canIdle is set only if Animation equals Name_Idle right after that call, that is, if idle
    /// loaded. A null name means the runtime type name, and a null folder skips all loading.
    /// </summary>
    public SortedSpriteBatch(string name, string contentFolder)
      : this()
    {
      Name = name == null ? GetType().Name : name;

      var spriteInstance = new Sprite(null);
      spriteInstance.Blending = this.Blending;
      spriteInstance.AnimationEnded += SpriteAnimationEnded;
      sprites.Add(spriteInstance);

      if (contentFolder != null)
      {
        ContentFolder = contentFolder;
        if (!string.IsNullOrEmpty(Name))
        {
          SetAnimation(Name, 1, 0, 1, false);
          SetAnimation(Name + "_Idle", 1, 0, 1, true);
          if (Animation == Name + "_Idle")
            canIdle = true;
          SetAnimation(Name + "_Create", 1, 0, 1, false);
        }
      }
    }

    /// <summary>
    /// After ClearCache, an instance showing nothing or its base animation reloads the base name,
    /// now looping, and records the generation; an instance on another animation keeps checking
    /// each frame until it is back on one of those.
    /// </summary>
    public override void Draw(GameTime gameTime)
    {
      if (cacheGenerationReflected != cacheGeneration)
      {
        if (string.IsNullOrEmpty(this.Animation) || this.Animation == Name)
        {
          cacheGenerationReflected = cacheGeneration;
          SetAnimation(Name, 1, 0, 1, true);
        }
      }
      // Restarts idle whenever no animation is set.
      if (canIdle && string.IsNullOrEmpty(this.Animation))
        SetAnimation(Name + "_Idle", 1, 0, 1, true);

      base.Draw(gameTime);
    }

    /// <summary>
    /// Slice order gives the index used as sprite priority: Floor is 0, Shallow 1, Upright 2.
    /// </summary>
    public enum Slices
    {
      Floor,
      Shallow,
      Upright,
    }
    private static ReadOnlyCollection<string> slicesNames = null;
    /// <summary>
    /// Strips numeric suffixes from the end of a file name and accepts the split only if name plus
    /// postFix plus frame range rebuilds the input, ignoring case. Example: Walk_1_Upright_2_5-7
    /// yields name Walk, animation 1, slice 2, order 2, frames 5 to 7 and postFix _1_Upright_2. A
    /// lone number is a frame: Walk_3 yields frame 3 and an empty postFix. Unset parts stay -1; on
    /// failure name is untouched and postFix is empty.
    /// </summary>
    public static bool Parse(ref string name, out string postFix, out int animationNumber, out float sliceIndex, out float orderInSlice, out int frameNumber, out int endFrameNumber)
    {
      if (slicesNames == null)
      {
        var slicesNames = new List<string>();
        foreach (var enumName in Enum.GetNames(typeof(Slices)))
          slicesNames.Add(enumName);
        SortedSpriteBatch.slicesNames = slicesNames.AsReadOnly();
      }

      animationNumber = -1;
      sliceIndex = -1;
      orderInSlice = -1;
      frameNumber = -1;
      endFrameNumber = -1;

      var animationNumberT = new[] { -1f };
      var sliceIndexT = new[] { -1f };
      var orderInSliceT = new[] { -1f };
      var frameNumberT = new[] { -1f };
      var endFrameNumberT = new[] { -1f };

      var cultureInfo = new CultureInfo(CultureInfo.InvariantCulture.LCID);
      cultureInfo.NumberFormat.NumberDecimalSeparator = ",";

      var translatedName = name;
      // f strips the last separator plus number from translatedName and stores the number, but
      // only if that number re-rendered reproduces the text exactly, so Walk_05 or Walk_+5 is not
      // taken apart.
      Converter<KeyValuePair<float[], string>, bool> f = (data) =>
      {
        float numberT = -1;
        var sourceText = translatedName;
        var index = sourceText.LastIndexOf(data.Value);
        if (index != -1 && Single.TryParse(sourceText.Substring(index + data.Value.Length), NumberStyles.Any, cultureInfo, out numberT))
        {
          if ((sourceText = sourceText.Substring(0, index)) + data.Value + numberT.ToString(cultureInfo) == translatedName)
          {
            translatedName = sourceText;
            data.Key[0] = numberT;
            return true;
          }
        }
        return false;
      };
      // A frame range needs both the -end and the _start number; if either step fails, the name is
      // restored and the frame is cleared.
      if (!f(new KeyValuePair<float[], string>(endFrameNumberT, "-")) || !f(new KeyValuePair<float[], string>(frameNumberT, "_")))
      {
        translatedName = name;
        frameNumberT[0] = -1;
      }

      var sliceName = "";
      var source = translatedName;

      // The next number is tentatively the order within a slice; it only stands if a slice name or
      // _PriorityN precedes it, otherwise these steps are rolled back.
      if (f(new KeyValuePair<float[], string>(orderInSliceT, "_")))
      {
        var flag = false;
        // Without a frame range the last number may be a single frame, so one more number is taken
        // as the order and the first becomes the frame: Tree_Upright_2_4 gives order 2 and frame
        // 4.
        if (frameNumberT[0] == -1)
        {
          var number = orderInSliceT[0];
          if (f(new KeyValuePair<float[], string>(orderInSliceT, "_")))
          {
            flag = true;
            frameNumberT[0] = number;
          }
        }

        for (int i = 0; i < slicesNames.Count; i++)
        {
          // Slice names match case-insensitively as an underscore-prefixed suffix; the first match
          // in enum order wins.
          if (Game.EndsWith(translatedName.ToLower(), "_" + slicesNames[i].ToLower()))
          {
            sliceName = slicesNames[i];
            sliceIndexT[0] = i;
            translatedName = translatedName.Substring(0, translatedName.Length - slicesNames[i].Length - 1);
            break;
          }
        }

        // Otherwise a numeric priority such as _Priority4 stands in for the slice index.
        if (sliceIndexT[0] == -1)
          f(new KeyValuePair<float[], string>(sliceIndexT, "_Priority"));

        if (sliceIndexT[0] == -1)
        {
          if (flag)
            frameNumberT[0] = -1;
          translatedName = source;
          orderInSliceT[0] = -1;
        }
      }

      // What remains may end in a variant number; if no frame was found yet, a second number
      // before it makes the later one the frame: Walk_2_3 gives animation 2 and frame 3.
      if (f(new KeyValuePair<float[], string>(animationNumberT, "_")) && frameNumberT[0] == -1)
      {
        var number = animationNumberT[0];
        if (f(new KeyValuePair<float[], string>(animationNumberT, "_")))
          frameNumberT[0] = number;
      }

      if (animationNumberT[0] != -1 && sliceIndexT[0] == -1 && orderInSliceT[0] == -1 && frameNumberT[0] == -1 && endFrameNumberT[0] == -1)
      {
        frameNumberT[0] = animationNumberT[0];
        animationNumberT[0] = -1;
      }

      // postFix holds only the variant and slice parts, so every frame file of one variant and
      // slice gives the same postFix; a numeric priority is written back as PriorityN.
      postFix = (animationNumberT[0] != -1 ? "_" + animationNumberT[0].ToString(cultureInfo) : "")
        + ((sliceIndexT[0] != -1 && orderInSliceT[0] != -1) ? "_" + (string.IsNullOrEmpty(sliceName) ? "Priority" + sliceIndexT[0].ToString(cultureInfo) : slicesNames[(int)(sliceIndexT[0])]) + "_" + orderInSliceT[0].ToString(cultureInfo) : "");

      if ((translatedName + postFix + (frameNumberT[0] != -1 ? "_" + frameNumberT[0].ToString(cultureInfo) + (endFrameNumberT[0] != -1 ? "-" + endFrameNumberT[0].ToString(cultureInfo) : "") : "")).ToLower() == name.ToLower())
      {
        animationNumber = (int)animationNumberT[0];
        sliceIndex = sliceIndexT[0];
        orderInSlice = orderInSliceT[0];
        frameNumber = (int)frameNumberT[0];
        endFrameNumber = (int)endFrameNumberT[0];
        name = translatedName;
        return true;
      }

      postFix = "";
      return false;
    }

    /// <summary>
    /// Plays the animation found under ContentFolder plus name, or under name alone when it starts
    /// with @. On success Animation becomes the name, sprites the animation does not use switch to
    /// Empty, speed is reapplied with the multiplier for the name, and positions are pushed again.
    /// A null or empty name clears the animation on all sprites. Returns whether any sprite
    /// accepted an animation.
    /// </summary>
    public virtual bool SetAnimation(string name, float lengthInSeconds, float start, float end, bool loop)
    {
      var contentFolder = this.ContentFolder;
      if (!string.IsNullOrEmpty(name) && name.StartsWith("@"))
      {
        contentFolder = "";
        name = name.Substring(1);
      }
      bool result = false;
      if (!string.IsNullOrEmpty(name))
      {
        Dictionary<int, Dictionary<string, float[]>> namesDictionary = null;
        // Each folder plus name is grouped once, and an empty grouping is cached too, so a missing
        // animation is not searched again until ClearCache. Files are keyed by variant number and
        // then by folder, name and postFix, holding the slice and order as sprite priority, or 0,0
        // when the file name has none.
        if (!accessCache.TryGetValue(contentFolder + name, out namesDictionary))
        {
          accessCache[contentFolder + name] = namesDictionary = new Dictionary<int, Dictionary<string, float[]>>();
          foreach (var fileName in Game.Instance.GetFiles(contentFolder + name, null))
          {
            var processedName = fileName;
            string postFix;
            int animationNumber, frameNumber, endFrameNumber;
            float sliceIndex, orderInSlice;
            // Only files whose parsed base name equals the requested path, ignoring case, are
            // kept.
            if (Parse(ref processedName, out postFix, out animationNumber, out sliceIndex, out orderInSlice, out frameNumber, out endFrameNumber) && (contentFolder + name).ToLower() == processedName.ToLower())
            {
              Dictionary<string, float[]> slicesNames = null;
              if (!namesDictionary.TryGetValue(animationNumber, out slicesNames))
                namesDictionary[animationNumber] = slicesNames = new Dictionary<string, float[]>();
              slicesNames[contentFolder + name + postFix] = sliceIndex == -1 || orderInSlice == -1 ? new float[2] : new float[] { sliceIndex, orderInSlice };
            }
          }
        }

        if (namesDictionary.Count > 0)
        {
          Sprite spriteClone = null;
          Dictionary<string, float[]> clonedNames = null;

          // Picks one variant group at random, so with variants 1 and 2 each play may show either.
          int choice = namesDictionary.Count > 1 ? Random.Next(namesDictionary.Count) : 0;
          foreach (var names in namesDictionary)
          {
            clonedNames = names.Value;
            if (choice-- == 0)
              break;
          }

          List<Sprite> animationChanged = null;
          var animationToRemove = new List<KeyValuePair<string, float[]>>();
          foreach (var current in clonedNames)
          {
            Sprite sprite = null;
            foreach (var spriteInstance in sprites)
            {
              // A sprite is reused if it has no texture yet or holds the same priority pair as
              // this entry; for an Empty with no folder, the first sprite is taken.
              if (spriteInstance.Texture == null || (name == "Empty" && string.IsNullOrEmpty(contentFolder)) || spriteInstance.Priority == current.Value[0] && spriteInstance.SubPriority == current.Value[1])
              {
                sprite = spriteInstance;
                break;
              }
            }

            // With no match, one clone copying the batch's look is made and kept across entries
            // until an entry accepts it.
            if (sprite == null)
            {
              if (spriteClone == null)
              {
                spriteClone = new Sprite(null);
                spriteClone.Blending = this.Blending;
                spriteClone.Color = this.Color;
                spriteClone.Layer = this.Layer;
                spriteClone.AnimationSpeed = this.AnimationSpeed;
                spriteClone.Scale = this.Scale;
                spriteClone.TilingHorizontal = this.TilingHorizontal;
                spriteClone.TilingVertical = this.TilingVertical;
              }
              sprite = spriteClone;
            }

            if (sprite.SetAnimation(current.Key, sprite.Texture != null ? new Vector2(sprite.Texture.Width, sprite.Texture.Height) : Vector2.Zero, lengthInSeconds, start, end, loop))
            {
              result = true;
              this.Animation = name;

              // All sprites are listed at the first success, and each sprite that takes a part of
              // this animation is removed; those left are set to Empty afterwards.
              if (animationChanged == null)
              {
                animationChanged = new List<Sprite>();
                foreach (var sprite1 in sprites)
                  animationChanged.Add(sprite1);
              }

              if (sprite.Texture == null && name != "Empty")
              {
                // Only the base and idle animations load a real texture here, falling back to the
                // first loadable file under suffixes _0 to _11; other names get
                // Sprite.EmptyTexture.
                if (name == Name || name == Name + "_Idle")
                {
                  var animationFrames = Game.ContentLoad<TextureSections>(current.Key);
                  sprite.Texture = animationFrames;
                  if (sprite.Texture == null)
                  {
                    for (int randomV = 0; randomV < 12; randomV++)
                    {
                      foreach (var variantFilename in Game.Instance.GetFiles(current.Key + "_" + randomV, null))
                      {
                        animationFrames = Game.ContentLoad<TextureSections>(variantFilename);
                        sprite.Texture = animationFrames;
                        if (sprite.Texture != null)
                          break;
                      }

                      if (sprite.Texture != null)
                        break;
                    }
                  }
                }
                else
                  sprite.Texture = Sprite.EmptyTexture;
              }

              if (!animatedSprites.Contains(sprite))
                animatedSprites.Add(sprite);

              animationChanged.Remove(sprite);

              // An accepted clone joins sprites and reports its end to this batch; spriteClone is
              // cleared so the next unmatched entry makes a fresh one.
              if (sprite == spriteClone)
              {
                sprite.AnimationEnded += SpriteAnimationEnded;
                sprites.Add(sprite);
                spriteClone = null;
              }

              // The priority pair from the file name becomes the sprite's draw order, except for
              // an Empty with no folder.
              if (name != "Empty" || !String.IsNullOrEmpty(contentFolder))
              {
                sprite.Priority = current.Value[0];
                sprite.SubPriority = current.Value[1];
              }
            }
            else
              animationToRemove.Add(current);
          }

          // Entries the sprite refused are removed from the cached group, so later calls skip
          // them; this happens after the loop because the group was being enumerated.
          foreach (var current in animationToRemove)
            clonedNames.Remove(current.Key);

          // A clone that no entry accepted is disposed rather than added.
          if (spriteClone != null)
          {
            spriteClone.Dispose();
            spriteClone = null;
          }

          if (result)
          {
            foreach (var sprite in animationChanged)
            {
              sprite.SetAnimation("Empty", sprite.Texture != null ? new Vector2(sprite.Texture.Width, sprite.Texture.Height) : Vector2.Zero, lengthInSeconds, start, end, loop);
            }

            var aSpeed = this.AnimationSpeed;

            var searchName = name;
            // _Idle shares the multiplier of its base name; a missing table or name gives 1.
            if (Game.EndsWith(searchName, "_Idle"))
              searchName = searchName.Substring(0, searchName.Length - "_Idle".Length);
            if (AnimationSpeedMultipliers == null || !AnimationSpeedMultipliers.TryGetValue(searchName, out animationSpeedMultiplier))
              animationSpeedMultiplier = 1;

            foreach (var sprite in sprites)
              sprite.AnimationSpeed = aSpeed * animationSpeedMultiplier;

            // Pushes position and sort position again so new clones are placed like the other
            // sprites.
            SetPosition(this.Position);
          }
        }
      }
      else
      {
        // A null or empty name stops everything, and no sprite counts as animating any more.
        this.Animation = null;
        animatedSprites.Clear();
        foreach (var sprite in sprites)
          result |= sprite.SetAnimation(name, sprite.Texture != null ? new Vector2(sprite.Texture.Width, sprite.Texture.Height) : Vector2.Zero, lengthInSeconds, start, end, loop);
      }
      return result;
    }

    public virtual bool Contains(Vector2 p)
    {
      foreach (var sprite in sprites)
        if (sprite.Contains(p))
          return true;
      return false;
    }

    public new Game Game { get { return (Game)base.Game; } }

    private string _animation;
    public string Animation
    {
      // Never returns null; an unset animation reads as empty.
      get { return _animation == null ? "" : _animation; }
      private set { _animation = value; }
    }

    private float _animationSpeed = 1;

    /// <summary>
    /// The stored speed is the base value; each sprite gets it times the multiplier chosen by the
    /// last successful SetAnimation.
    /// </summary>
    public virtual float AnimationSpeed
    {
      get { return _animationSpeed; }
      set
      {
        _animationSpeed = value;
        foreach (var sprite in sprites)
          sprite.AnimationSpeed = value * animationSpeedMultiplier;
      }
    }

    /// <summary>
    /// Reads the first sprite; writing sets both Color and TextColor on every sprite.
    /// </summary>
    public virtual Color Color
    {
      get { return sprites[0].Color; }
      set
      {
        foreach (var sprite in sprites)
          sprite.TextColor = sprite.Color = value;
      }
    }
    public SpriteFontWrapper Font
    {
      get { return sprites[sprites.Count - 1].Font; }
      set
      {
        foreach (var sprite in sprites)
          sprite.Font = value;
      }
    }
    /// <summary>
    /// Width and Height are the largest width and height among the sprites.
    /// </summary>
    public virtual Single Width
    {
      get
      {
        Single result = 0;
        foreach (var sprite in sprites)
          result = Math.Max(result, sprite.Width);
        return result;
      }
    }
    public virtual Single Height
    {
      get
      {
        Single result = 0;
        foreach (var sprite in sprites)
          result = Math.Max(result, sprite.Height);
        return result;
      }
    }

    /// <summary>
    /// Changing the layer also pushes positions again after every sprite is updated.
    /// </summary>
    public virtual int Layer
    {
      get { return sprites[0].Layer; }
      set
      {
        if (Layer != value)
        {
          foreach (var sprite in sprites)
            sprite.Layer = value;
          SetPosition(this.Position);
        }
      }
    }
    /// <summary>
    /// Text settings sit on the last sprite only: each setter first resets all sprites to a
    /// default, then sets the last one, so the text is held once.
    /// </summary>
    public string Text
    {
      get { return sprites[sprites.Count - 1].Text; }
      set
      {
        foreach (var sprite in sprites)
          sprite.Text = null;
        sprites[sprites.Count - 1].Text = value;
      }
    }

    public Vector2 TextScale
    {
      get { return sprites[sprites.Count - 1].TextScale; }
      set
      {
        foreach (var sprite in sprites)
          sprite.TextScale = Vector2.One;
        sprites[sprites.Count - 1].TextScale = value;
      }
    }

    public Sprite.HorizontalAlignment TextHorizontalAlign
    {
      get { return sprites[sprites.Count - 1].TextHorizontalAlign; }
      set
      {
        foreach (var sprite in sprites)
          sprite.TextHorizontalAlign = Sprite.HorizontalAlignment.Left;
        sprites[sprites.Count - 1].TextHorizontalAlign = value;
      }
    }
    public Sprite.VerticalAlignment TextVerticalAlign
    {
      get { return sprites[sprites.Count - 1].TextVerticalAlign; }
      set
      {
        foreach (var sprite in sprites)
          sprite.TextVerticalAlign = Sprite.VerticalAlignment.Top;
        sprites[sprites.Count - 1].TextVerticalAlign = value;
      }
    }
    public float TextLineSpacing
    {
      get { return sprites[sprites.Count - 1].TextLineSpacing; }
      set
      {
        foreach (var sprite in sprites)
          sprite.TextLineSpacing = 0;
        sprites[sprites.Count - 1].TextLineSpacing = value;
      }

    }
    public Rectangle TextBordersLeftTopRightBottom
    {
      get { return sprites[sprites.Count - 1].TextBordersLeftTopRightBottom; }
      set
      {
        foreach (var sprite in sprites)
          sprite.TextBordersLeftTopRightBottom = Rectangle.Empty;
        sprites[sprites.Count - 1].TextBordersLeftTopRightBottom = value;
      }
    }
    public bool TextWordWrap
    {
      get { return sprites[sprites.Count - 1].TextWordWrap; }
      set
      {
        foreach (var sprite in sprites)
          sprite.TextWordWrap = false;
        sprites[sprites.Count - 1].TextWordWrap = value;
      }
    }
    public Rectangle ClipRectangle
    {
      get { return sprites[0].ClipRectangle; }
      set
      {
        foreach (var sprite in sprites)
          sprite.ClipRectangle = value;
      }
    }

    public Sprite.TilingHorizontalValue TilingHorizontal
    {
      get { return sprites[0].TilingHorizontal; }
      set
      {
        if (TilingHorizontal != value)
          foreach (var sprite in sprites)
            sprite.TilingHorizontal = value;
      }
    }

    public Sprite.TilingVerticalValue TilingVertical
    {
      get { return sprites[0].TilingVertical; }
      set
      {
        if (TilingVertical != value)
          foreach (var sprite in sprites)
            sprite.TilingVertical = value;
      }
    }

    /// <summary>
    /// Sort point copied into every sprite by SetPosition; subclasses can override it to sort by a
    /// point other than Position.
    /// </summary>
    protected virtual Vector2 SortPosition
    {
      get { return Position; }
    }

    private Vector2 _position = Vector2.Zero;
    /// <summary>
    /// Setting an equal value does nothing; otherwise SetPosition updates the field and every
    /// sprite.
    /// </summary>
    public virtual Vector2 Position
    {
      get { return _position; }
      set
      {
        if (Position != value)
          SetPosition(value);
      }
    }

    private bool _disposed;
    /// <summary>
    /// Setting this to true disposes the batch once; Dispose(bool) writes the backing field
    /// directly, so the setter is not re-entered.
    /// </summary>
    private bool disposed
    {
      get { return _disposed; }
      set
      {
        if (_disposed != value)
        {
          _disposed = value;
          if (_disposed)
            Dispose();
        }
      }
    }

    /// <summary>
    /// Disposes every sprite, including clones added by SetAnimation, before the base component.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      _disposed = true;
      foreach (var sprite in sprites)
        sprite.Dispose();
      base.Dispose(disposing);
    }

    protected override void OnVisibleChanged(object sender, EventArgs args)
    {
      foreach (var sprite in sprites)
        sprite.Visible = this.Visible;
      base.OnVisibleChanged(sender, args);
    }

    protected override void OnEnabledChanged(object sender, EventArgs args)
    {
      base.OnEnabledChanged(sender, args);
      foreach (var sprite in sprites)
        sprite.Enabled = this.Enabled;
    }

    /// <summary>
    /// Writes the position and SortPosition into each sprite; sprites always holds the
    /// constructor's sprite, so the field is always written.
    /// </summary>
    private void SetPosition(Vector2 value)
    {
      foreach (var sprite in sprites)
      {
        sprite.Position = _position = value;
        sprite.SortPosition = this.SortPosition;
      }
    }

    public float Rotation
    {
      get { return sprites[0].Rotation; }
      set
      {
        foreach (var sprite in sprites)
          sprite.Rotation = value;
      }
    }

    public Vector2 Scale
    {
      get { return sprites[0].Scale; }
      set
      {
        foreach (var sprite in sprites)
          sprite.Scale = value;
      }
    }
  }
}
