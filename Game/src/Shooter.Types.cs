/*
 * Holds the shooter's shared static state, the serializable setting types of a level, and the
 * static helpers that end a level and search the board. The first Shooter constructed becomes the
 * static manager, and CheckCoinCount, LevelEnd and the Result screen code all read its settings,
 * score and star index. Board searches look up objects by grid position in GameObject.GameObjects
 * and stamp visited items with generation counters instead of clearing flags. Result hooks
 * Game.DrawEnds to animate the end-of-level score turning into reward credits, and detaches itself
 * once done or once a display is gone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using System.Text.RegularExpressions;

namespace Game
{
  public partial class Shooter : GameObjectTile
  {
    /// <summary>
    /// Set by the first shooter constructed; the static handlers and helpers reach settings, score
    /// and stars only through it, so it must be set before they run.
    /// </summary>
    private static Shooter manager = null;

    /// <summary>
    /// Wrapped in EasyModeWrapper, whose implicit conversions let it be assigned from and tested as
    /// a plain bool.
    /// </summary>
    private static EasyModeWrapper easyMode = false;



    #region Items
    private static ICollection<Item.TypeClass> _matchables = null;


    private static readonly List<Item.TypeClass> shootItems = new List<Item.TypeClass>();
    /// <summary>
    /// Separate generators per purpose, so draws for one effect do not advance the sequence used by
    /// another.
    /// </summary>
    public static Random RandomForConditionals = null;
    public static Random RandomForNewShootItem = null;
    public static Random RandomForLightning = null;
    public static Random RandomForFireBall = null;

    private static Item.TypeClass lastShootItem = null;
    private static readonly LinkedList<Item.TypeClass> lastShootItems = new LinkedList<Item.TypeClass>();

    private static Particle.Emitter aimingParticleEffect = null;
    private static Vector2 aimingTargetPosition = Vector2.Zero;
    #endregion



    #region Stars
    /// <summary>
    /// IsReference makes the data contract serializer keep object identity, so an instance shared
    /// by several owners is written once and referenced from the others.
    /// </summary>
    [DataContract(Name = "Shooter.StarsValue", IsReference = true)]
    public class StarsValue
    {
      [EditorBrowsable(EditorBrowsableState.Never)]
      [DataMember]
      public uint ShotsForThree { get; set; }
      [EditorBrowsable(EditorBrowsableState.Never)]
      [DataMember]
      public uint ShotsForTwo { get; set; }

      public override string ToString()
      {
        return "";
      }
    }
    [DataContract(Name = "Shooter.StarsTimedValue", IsReference = true)]
    public class StarsTimedValue
    {
      /// <summary>
      /// Positive infinity marks an unset threshold; LevelEnd skips timed stars only when all three
      /// are still infinite.
      /// </summary>
      private float _timeForThree = float.PositiveInfinity;
      [EditorBrowsable(EditorBrowsableState.Never)]
      [DataMember]
      public float TimeForThree
      {
        get
        {
          return this._timeForThree;
        }

        set
        {
          this._timeForThree = value;
        }
      }
      private float _timeForTwo = float.PositiveInfinity;
      [EditorBrowsable(EditorBrowsableState.Never)]
      [DataMember]
      public float TimeForTwo
      {
        get
        {
          return this._timeForTwo;
        }

        set
        {
          this._timeForTwo = value;
        }
      }
      private float _timeForOne = float.PositiveInfinity;
      [EditorBrowsable(EditorBrowsableState.Never)]
      [DataMember]
      public float TimeForOne
      {
        get
        {
          return this._timeForOne;
        }

        set
        {
          this._timeForOne = value;
        }
      }

      public override string ToString()
      {
        return "";
      }
    }
    #endregion



    #region Baloon Targeting
    /// <summary>
    /// A bool in a struct: equality, hashing and ordering follow the wrapped value, and Equals also
    /// accepts a boxed bool, so a wrapper holding true equals true.
    /// </summary>
    private struct EasyModeWrapper : IEquatable<EasyModeWrapper>, IComparable<EasyModeWrapper>
    {
      public readonly bool EasyMode;



      public static implicit operator EasyModeWrapper(bool value)
      {
        return new EasyModeWrapper(value);
      }
      public static implicit operator bool(EasyModeWrapper wrapper)
      {
        return wrapper.EasyMode;
      }



      private EasyModeWrapper(bool easyMode)
      {
        this.EasyMode = easyMode;
      }

      public override string ToString()
      {
        return this.EasyMode.ToString();
      }

      public override int GetHashCode()
      {
        return this.EasyMode.GetHashCode();
      }
      public override bool Equals(object other)
      {
        if(other is EasyModeWrapper)
          return this.EasyMode.Equals(((EasyModeWrapper)other).EasyMode);
        else if(other is bool)
          return this.EasyMode.Equals((bool)other);
        else
          return false;
      }
      public bool Equals(EasyModeWrapper other)
      {
        return this.EasyMode.Equals(other.EasyMode);
      }
      public int CompareTo(EasyModeWrapper other)
      {
        return this.EasyMode.CompareTo(other.EasyMode);
      }
    }
    #endregion

    #region Move Limit
    private class MoveDescription
    {
      public readonly float Speed;
      /// <summary>
      /// The NaN default is replaced by the constructor argument.
      /// </summary>
      public readonly double StartTime = double.NaN;
      public readonly LinkedList<Item> Items = new LinkedList<Item>();
      public MoveDescription(double startTime, float speed)
      {
        this.StartTime = startTime;
        this.Speed = speed;
      }
    }
    private static readonly LinkedList<MoveDescription> Moving = new LinkedList<MoveDescription>();
    #endregion

    #region Matching
    /// <summary>
    /// GetMatches stamps each visited matchable with countGeneration, so raising the counter before
    /// a search invalidates all older stamps without clearing them.
    /// </summary>
    private static ulong countGeneration = 0;
    private static ulong arrivedGeneration = 0;
    /// <summary>
    /// IsConnectedToTop compares items' ConnectedGeneration with this counter and with the
    /// generation a search started at.
    /// </summary>
    private static ulong connectedGeneration = 0;
    private static uint matchCount = 0;
    private static uint missCount = 0;
    #endregion

    #region Drop After Misses
    private static uint dropAfterMisses = 0;
    #endregion

    #region Mouse Cursor
    private static string defaultMouseCursor = null;
    #endregion



    #region Coins
    /// <summary>
    /// A coin-collection goal: Count is the number of collected items of any listed coin type
    /// needed to end the level.
    /// </summary>
    [DataContract(Name = "Shooter.CoinsWinItem", IsReference = true), SerializationAttribute(typeof(DataMemberAttribute))]
    public class CoinsWinItem
    {
      [DataMember]
      private readonly List<ItemItem> _coins = new List<ItemItem>();
      [EditorBrowsable(EditorBrowsableState.Never)]
      public List<ItemItem> Coins
      {
        get
        {
          return this._coins;
        }
      }
      [DataMember]
      [EditorBrowsable(EditorBrowsableState.Never)]
      public uint Count { get; set; }

      /// <summary>
      /// Progress during the current level; it has no DataMember, so it is not serialized with the
      /// goal.
      /// </summary>
      public uint coinCount;

      /// <summary>
      /// Joins the names of coins that have an item, e.g. Count 5 with two named coins gives "5 (A,
      /// B)", and "5 (None)" when no coin has an item.
      /// </summary>
      public override string ToString()
      {
        string toString = "";
        this.Coins.ForEach(
          delegate(ItemItem coin)
          {
            if(coin.Item != null)
              toString += (string.IsNullOrEmpty(toString) ? "" : ", ") + coin.Item.Name;
          }
        );
        return this.Count + " (" + (string.IsNullOrEmpty(toString) ? "None" : toString) + ")";
      }
    }
    [DataContract(Name = "Shooter.ItemItem", IsReference = true)]
    public class ItemItem
    {
      [DataMember]
      Movable.TypeClass _item;
      [EditorBrowsable(EditorBrowsableState.Never)]
      public Movable.TypeClass Item
      {
        get
        {
          // When the cached type has been marked obsolete, it is looked up again by name and the
          // new instance cached, so a reference held in level data follows a replaced type.
          if(this._item != null && this._item.IsObsolete)
            this._item = (Movable.TypeClass)GameObject.TypeClass.Get(this._item.Name);
          return this._item;
        }

        set
        {
          this._item = value;
        }
      }

      public override string ToString()
      {
        // Shows only the file-name part of the type name, or "(None)" when no item is set.
        return this.Item == null ? "(None)" : Path.GetFileName(this.Item.Name);
      }
    }
    [DataContract(Name = "Shooter.ItemProbabilityItem", IsReference = true)]
    public class ItemProbabilityItem : ItemItem
    {
      [DataMember]
      [EditorBrowsable(EditorBrowsableState.Never)]
      public float Probability { get; set; }

      public override string ToString()
      {
        // Appends the probability to the item text, e.g. "name: 0.25".
        return base.ToString() + ": " + this.Probability;
      }
    }
    [DataContract(Name = "Shooter.MatchableItem", IsReference = true)]
    public class MatchableItem
    {
      [DataMember]
      Matchable.TypeClass _item;
      [EditorBrowsable(EditorBrowsableState.Never)]
      public Matchable.TypeClass Item
      {
        get
        {
          // Same refresh by name as ItemItem.Item, here for matchable types.
          if(this._item != null && this._item.IsObsolete)
            this._item = (Matchable.TypeClass)GameObject.TypeClass.Get(this._item.Name);
          return this._item;
        }

        set
        {
          this._item = value;
        }
      }

      public override string ToString()
      {
        return this.Item == null ? "(None)" : Path.GetFileName(this.Item.Name);
      }
    }

    [DataContract(Name = "Shooter.SpellItem", IsReference = true)]
    public class SpellItem
    {
      [DataMember]
      Spell.TypeClass _spell;
      [EditorBrowsable(EditorBrowsableState.Never)]
      public Spell.TypeClass Spell
      {
        get
        {
          // Same refresh by name as ItemItem.Item, here for spell types.
          if(this._spell != null && this._spell.IsObsolete)
            this._spell = (Spell.TypeClass)GameObject.TypeClass.Get(this._spell.Name);
          return this._spell;
        }

        set
        {
          this._spell = value;
        }
      }

      public override string ToString()
      {
        return this.Spell == null ? "(None)" : Path.GetFileName(this.Spell.Name);
      }
    }
    #endregion



    #region Seed
    [DataContract(Name = "Shooter.SeedItem", IsReference = true)]
    public class SeedItem
    {
      /// <summary>
      /// Shared generator used by the parameterless constructor.
      /// </summary>
      private static readonly Random Random = new Random();

      [DataMember]
      public string Seed { get; set; }

      public SeedItem()
        : this(Random)
      {
      }
      public SeedItem(Random random)
      {
        this.Seed = "";
        // Builds eight hex digits; random.Next excludes its upper bound, so the first digit falls
        // in 1..7 and the others in 0..15. A first digit of at most 7 keeps the value within
        // int.MaxValue (0x7FFFFFFF) for the int conversion, and a nonzero first digit keeps it at
        // least 0x10000000, e.g. "3A0F92C1".
        for(int i = 0; i < 8; i++)
          this.Seed += string.Format("{0:X}", random.Next(i == 0 ? 1 : 0, (i == 0 ? 7 : 15) + 1));
      }

      /// <summary>
      /// Parses the hex digits as an int, e.g. "10000000" becomes 268435456; a Seed set to non-hex
      /// text makes int.Parse throw.
      /// </summary>
      public static implicit operator int(SeedItem seedItem)
      {
        return int.Parse(seedItem.Seed, NumberStyles.AllowHexSpecifier);
      }

      public override string ToString()
      {
        return this.Seed;
      }
    }
    #endregion



    #region Easy Mode GUI Insert
    private static class GUI
    {
      private class InsertToggleEasyMode : GameBase.GUIFunction
      {
        public void OnControlCreated(GameBase.XControl control, string arguments)
        {
          // The control text holds two choices separated by '/': the part before it is shown while
          // easy mode is on, the part after otherwise, e.g. "A/B" gives "A" in easy mode; a text
          // without '/' throws on index 1 when easy mode is off.
          control.Text = control.Text.Split('/')[Shooter.easyMode ? 0 : 1];
        }
      }
    }
    #endregion

    #region Result GUI Insert
    /// <summary>
    /// End-of-level result screen: OnControlCreated captures the star, reward and score displays as
    /// their controls are created, and Process updates their texts on each DrawEnds.
    /// </summary>
    private static class Result
    {
      private static readonly List<Particle.Emitter> stars = new List<Particle.Emitter>();
      private static Particle.Emitter rewardDisplay = null;
      private static Control rewardDisplayText = null;
      private static Particle.Emitter scoreDisplay = null;
      private static Control scoreDisplayText = null;
      /// <summary>
      /// Base score, the manager's score divided by the one-star multiplier; Process multiplies it
      /// once by the star multiplier when the reward phase starts.
      /// </summary>
      private static float score = 0;
      /// <summary>
      /// Game time in seconds at which the reward count-up started.
      /// </summary>
      private static double scoreToRewardStartTime = 0;



      public static void OnControlCreated(Control control, string id, Particle.Emitter emitter, ref bool omit)
      {
        if(Shooter.manager != null)
        {
          if(Shooter.manager.Settings != null)
          {
            // e.g. a manager score of 500 with When1Star 2 gives a base score of 250.
            Result.score = Shooter.manager.score / Shooter.manager.Settings.ScoreFromManaMultiplier.When1Star;
          }

          if(id == "ResultStar")
          {
            // Removing before adding keeps Process attached once, whichever display is created
            // first or again.
            global::Game.Game.Instance.DrawEnds -= Result.Process;
            global::Game.Game.Instance.DrawEnds += Result.Process;

            omit = true;

            // manager.stars is a zero-based index, so up to stars + 1 emitters are kept: with
            // index 1 the first two star emitters are listed and shown, the third is not;
            // disposing an emitter removes it from the list.
            if(Result.stars.Count <= Shooter.manager.stars)
            {
              emitter.Visible = true;
              Result.stars.Add(emitter);
              emitter.Disposed +=
                delegate
                {
                  Result.stars.Remove(emitter);
                };
            }

            // The star's control is disposed in every case; only its emitter is used.
            control.Dispose();
          }
          else if(id == "ResultRewardDisplay")
          {
            global::Game.Game.Instance.DrawEnds -= Result.Process;
            global::Game.Game.Instance.DrawEnds += Result.Process;

            if(Shooter.manager.Settings != null)
            {
              // Credits are granted here, when the reward display appears, not when the count-up
              // ends. The star multiplier is When1Star for index 0, otherwise When2Stars or
              // When3Stars divided and then multiplied by When1Star; the product is cut to a whole
              // number, scaled by ScoreToRewardMultiplier, rounded to three decimals and rounded
              // up, at least 1. E.g. base 250, When3Stars 6, multiplier 0.01 at three stars: 1500
              // × 0.01 gives 15.
              GameBase.SetAchievement(29, GameBase.GetAchievement(29) + (uint)Math.Max(1, Math.Ceiling(Math.Round(((float)(uint)(Result.score * (Shooter.manager.stars == 0 ? Shooter.manager.Settings.ScoreFromManaMultiplier.When1Star : (Shooter.manager.stars == 1 ? Shooter.manager.Settings.ScoreFromManaMultiplier.When2Stars : Shooter.manager.Settings.ScoreFromManaMultiplier.When3Stars) / Shooter.manager.Settings.ScoreFromManaMultiplier.When1Star * Shooter.manager.Settings.ScoreFromManaMultiplier.When1Star)) * Shooter.manager.Settings.ScoreToRewardMultiplier), 3))));
              // Adds the same amount that was just added to achievement 29 to the shop credits.
              GameBase.Shop.Credits += (ulong)Math.Max(1, Math.Ceiling(Math.Round(((float)(uint)(Result.score * (Shooter.manager.stars == 0 ? Shooter.manager.Settings.ScoreFromManaMultiplier.When1Star : (Shooter.manager.stars == 1 ? Shooter.manager.Settings.ScoreFromManaMultiplier.When2Stars : Shooter.manager.Settings.ScoreFromManaMultiplier.When3Stars) / Shooter.manager.Settings.ScoreFromManaMultiplier.When1Star * Shooter.manager.Settings.ScoreFromManaMultiplier.When1Star)) * Shooter.manager.Settings.ScoreToRewardMultiplier), 3)));
            }

            omit = true;

            Result.rewardDisplay = emitter;
            Result.rewardDisplay.Visible = true;
            Particle.Emitter rewardDisplay = Result.rewardDisplay;
            rewardDisplay.Disposed +=
              delegate
              {
                if(Result.rewardDisplay == rewardDisplay)
                  Result.rewardDisplay = null;
              };
            Result.rewardDisplayText = control;
            Control rewardDisplayText = Result.rewardDisplayText;
            rewardDisplayText.Disposed +=
              delegate
              {
                if(Result.rewardDisplayText == rewardDisplayText)
                  Result.rewardDisplayText = null;
              };
            // Process treats the "+0" text as the sign of the first frame of the reward phase.
            Result.rewardDisplayText.Text = "+0";
          }
          else if(id == "ResultScoreDisplay")
          {
            global::Game.Game.Instance.DrawEnds -= Result.Process;
            global::Game.Game.Instance.DrawEnds += Result.Process;

            omit = true;

            Result.scoreDisplay = emitter;
            Result.scoreDisplay.Visible = true;
            Particle.Emitter scoreDisplay = Result.scoreDisplay;
            scoreDisplay.Disposed +=
              delegate
              {
                if(Result.scoreDisplay == scoreDisplay)
                  Result.scoreDisplay = null;
              };
            Result.scoreDisplayText = control;
            Control scoreDisplayText = Result.scoreDisplayText;
            scoreDisplayText.Disposed +=
              delegate
              {
                if(Result.scoreDisplayText == scoreDisplayText)
                  Result.scoreDisplayText = null;
              };
            // A positive FixedScore replaces the manager's score permanently before it is shown.
            Result.scoreDisplayText.Text = ((uint)(Shooter.manager.score = Shooter.manager.FixedScore > 0 ? Shooter.manager.FixedScore : Shooter.manager.score)).ToString();
          }
        }
      }

      /// <summary>
      /// Three phases, chosen by which emitter has live particles: reward first, then score, then
      /// stars. It detaches itself from DrawEnds as soon as the manager or any of the four displays
      /// is gone, and when the count-up has finished.
      /// </summary>
      private static void Process(GameTime gameTime)
      {
        if(Shooter.manager == null || rewardDisplay == null || rewardDisplayText == null || scoreDisplay == null || scoreDisplayText == null)
        {
          global::Game.Game.Instance.DrawEnds -= Result.Process;
          return;
        }

        if(rewardDisplay.ParticlesCount > 0)
        {
          // True only on the first reward frame: afterwards the text is at least "+1" because of
          // the Math.Max below, so the score is multiplied by the star multiplier just once.
          if(rewardDisplayText.Text == "+0")
          {
            if(Shooter.manager.Settings != null)
            {
              score = (float)(uint)(score * (Shooter.manager.stars == 0 ? Shooter.manager.Settings.ScoreFromManaMultiplier.When1Star : (Shooter.manager.stars == 1 ? Shooter.manager.Settings.ScoreFromManaMultiplier.When2Stars : Shooter.manager.Settings.ScoreFromManaMultiplier.When3Stars) / Shooter.manager.Settings.ScoreFromManaMultiplier.When1Star * Shooter.manager.Settings.ScoreFromManaMultiplier.When1Star));
            }
            scoreToRewardStartTime = gameTime.TotalGameTime.TotalSeconds;
          }

          if(Shooter.manager.Settings != null)
          {
            // Linear count-up over ScoreToRewardDisplayDuration seconds, capped at the full score.
            // E.g. score 1500, duration 2 s, 0.5 s in: 375 moved, score text 1125, reward text
            // "+4" with multiplier 0.01 (3.75 rounded up).
            float ScoreForThis = (float)Math.Min(score, score / Shooter.manager.Settings.ScoreToRewardDisplayDuration * (gameTime.TotalGameTime.TotalSeconds - scoreToRewardStartTime));
            scoreDisplayText.Text = ((uint)(score - ScoreForThis)).ToString();
            rewardDisplayText.Text = "+" + (uint)Math.Max(1, Math.Ceiling(Math.Round(ScoreForThis * Shooter.manager.Settings.ScoreToRewardMultiplier, 3)));

            // Stops once the whole score has been moved into the reward.
            if(ScoreForThis >= score)
            {
              global::Game.Game.Instance.DrawEnds -= Result.Process;
              return;
            }
          }
        }
        else if(scoreDisplay.ParticlesCount > 0)
        {
          if(Shooter.manager.Settings != null)
          {
            // Shows the base score times the star multiplier, the same product the reward phase
            // starts from.
            scoreDisplayText.Text = ((uint)(score * (Shooter.manager.stars == 0 ? Shooter.manager.Settings.ScoreFromManaMultiplier.When1Star : (Shooter.manager.stars == 1 ? Shooter.manager.Settings.ScoreFromManaMultiplier.When2Stars : Shooter.manager.Settings.ScoreFromManaMultiplier.When3Stars) / Shooter.manager.Settings.ScoreFromManaMultiplier.When1Star * Shooter.manager.Settings.ScoreFromManaMultiplier.When1Star))).ToString();
          }
        }
        else
        {
          // Counts star emitters that still show particles.
          int i = 0;
          foreach(Particle.Emitter star in stars)
          {
            if(star.ParticlesCount > 0)
              i++;
          }

          if(Shooter.manager.Settings != null)
          {
            // Shows the base score times When1Star, then, once a star is lit, the ratio of that
            // star count's multiplier to When1Star, e.g. two lit stars with When2Stars 4 and
            // When1Star 2 give " x 2".
            scoreDisplayText.Text = ((uint)(score * Shooter.manager.Settings.ScoreFromManaMultiplier.When1Star)).ToString() + (i > 0
              ? " x " + ((i == 1 ? Shooter.manager.Settings.ScoreFromManaMultiplier.When1Star : (i == 2 ? Shooter.manager.Settings.ScoreFromManaMultiplier.When2Stars : Shooter.manager.Settings.ScoreFromManaMultiplier.When3Stars)) / Shooter.manager.Settings.ScoreFromManaMultiplier.When1Star)
              : "");
          }
        }
      }
    }
    #endregion

    #region Achievement Data
    /// <summary>
    /// Collects achievement progress during a level and writes it through GameBase on Save;
    /// lifetime counts are kept under the negated enum value, per-level counts under the positive
    /// value.
    /// </summary>
    private class AchievementDataValue
    {
      /// <summary>
      /// Values are used as the achievement numbers passed to GameBase; Lost0 is 5, Lost1 is 6 and
      /// GoldReward is 29, the numbers written directly in LevelEnd and Result.
      /// </summary>
      public enum Achievement
      {
        OneStar0,
        OneStar1,
        OneStar2,
        TwoStar,
        ThreeStar,
        Lost0,
        Lost1,
        Match,
        MatchOneLevel,
        Blocker,
        Row,
        RowOneLevel,
        FirstSpell0,
        SecondSpell0,
        ThirdSpell0,
        FourthSpell0,
        DifferentSpellsOneLevel,
        Spell,
        SpellOneLevel,
        MatchBySpell,
        FirstSpell1,
        SecondSpell1,
        ThirdSpell1,
        FourthSpell1,
        Mana,
        CoinsOneShot,
        Coins,
        CoinsOneLevel,
        Stars,
        GoldReward
      }

      readonly Dictionary<int, uint[]> achievements = new Dictionary<int, uint[]>();
      public double NextSave = 0;

      public readonly List<Spell.TypeClass> spellsWithInitialMana = new List<Spell.TypeClass>();
      public readonly List<Spell.TypeClass> differentSpells = new List<Spell.TypeClass>();
      public int lastCoinCount = 0;



      public void IncreaseEver(Achievement achievementNumber)
      {
        this.Increase((uint)achievementNumber, true);
      }
      public void IncreaseThisLevel(Achievement achievementNumber)
      {
        this.Increase((uint)achievementNumber, false);
      }
      private void Increase(uint achievementNumber, bool ever)
      {
        uint[] achievement = null;
        // A missing key leaves achievement null, so a one-element array is created and incremented
        // and the first call stores 1. The array lets Save zero a count in place while enumerating
        // the dictionary, which assigning a dictionary value inside that foreach would not allow.
        this.achievements.TryGetValue((ever ? -1 : 1) * (int)achievementNumber, out achievement);
        (achievement ?? (achievement = new uint[1]))[0]++;
        this.achievements[(ever ? -1 : 1) * (int)achievementNumber] = achievement;
      }

      /// <summary>
      /// Lifetime counts are added to the stored value and reset to 0, so a later Save adds only
      /// new progress; per-level counts overwrite the stored value and are kept. E.g. two
      /// IncreaseEver(Coins) calls then Save add 2 to achievement 26.
      /// </summary>
      public void Save()
      {
        foreach(KeyValuePair<int, uint[]> item in this.achievements)
        {
          if(item.Key < 0)
          {
            if(item.Value[0] > 0)
            {
              uint achievement = (uint)(-item.Key);
              GameBase.SetAchievement(achievement, GameBase.GetAchievement(achievement) + item.Value[0]);
              item.Value[0] = 0;
            }
          }
          else
          {
            uint achievement = (uint)item.Key;
            GameBase.SetAchievement(achievement, item.Value[0]);
          }
        }
      }
    }
    #endregion



    #region Constructors
    public class TypeClass : GameObjectTile.TypeClass
    {
    }

    /// <summary>
    /// Called by TypeClass.Create when a level is loaded. The first shooter becomes the manager
    /// that the static handlers work on.
    /// </summary>
    protected Shooter(Vector2 currentPosition, string contentFolder)
      : base(currentPosition, contentFolder)
    {
      // Every collection is created here so the lists exist before level data or handlers fill
      // them.
      this._coinsWin = new List<CoinsWinItem>();
      this._dropAfterMatched = new List<ItemItem>();
      this._dropProbabilities = new List<ItemProbabilityItem>();
      this._noIndirectMatches = new List<ItemItem>();
      this._removeForEasyMode = new List<MatchableItem>();
      this._removeSpells = new List<SpellItem>();
      this._seeds = new List<SeedItem>();
      this._stars = new StarsValue();
      this._starsTimed = new StarsTimedValue();
      this.controls = new List<Control>();
      this.shootItemDisplays = new LinkedList<Action<bool>>();
      this.spellButtons = new LinkedList<Action<float, Spell.TypeClass>>();
      this.missLeftParticleEffects = new List<Particle.Emitter>();
      this.starEmptyParticleEffects = new List<Particle.Emitter>();
      this.starFullParticleEffects = new List<Particle.Emitter>();
      this.coinIconParticleEffects = new List<Particle.Emitter>();
      this.disposing = new LinkedList<KeyValuePair<Item, string>>();
      this.fieldBackgroundsNoMiss = new LinkedList<Particle.Emitter>();
      this.fieldBackgroundsFireBallTarget = new LinkedList<Particle.Emitter>();
      // KeyValuePair is a struct, so the double sits in a one-element array that every copy of the
      // pair shares and can change, next to the list of position and text pairs.
      this.pendingAccumulatedMatchCountRewards = new KeyValuePair<double[], LinkedList<KeyValuePair<Vector2, string>>>(new double[1], new LinkedList<KeyValuePair<Vector2, string>>());
      this.AchievementData = new AchievementDataValue();
      // A level starts at three stars (index 2); the shot bar takes them away (GetUpperLower).
      this.stars = 2;

      // Item's level-loaded handler sets MapRectangle and RandomForNewItems, which LevelLoaded
      // reads, so it is attached to this game first (once).
      Game.OnLevelLoaded -= Item.LevelLoaded;
      Game.OnLevelLoaded += Item.LevelLoaded;
      // Only the managing shooter lays out the level; the shooter row it creates must not again.
      if(manager == null)
      {
        manager = this;
        // The scope object carries this shooter into its level-loaded handler.
        Game.OnLevelLoaded += new LevelLoadedScope { shooter = this }.LevelLoaded;
      }

      // The static handlers are attached once however many shooters are created.
      Game.OnControlCreated -= OnControlCreated;
      Game.OnControlCreated += OnControlCreated;
      Game.OnResultImproved -= OnResultImproved;
      Game.OnResultImproved += OnResultImproved;
      Game.OnParametrizedText -= OnParametrizedText;
      Game.OnParametrizedText += OnParametrizedText;
    }
    #endregion



    #region Draw Ends
    /// <summary>
    /// Counts a collected item against each coin goal with a nonzero Count that lists its type; a
    /// type listed twice in one goal counts twice. Reaching Count ends the level with the current
    /// star result, 2 plus the star index.
    /// </summary>
    private static void CheckCoinCount(Item.TypeClass type)
    {
      foreach(CoinsWinItem coinsWin in manager.CoinsWin)
      {
        if(coinsWin.Count != 0)
        {
          foreach(ItemItem coin in coinsWin.Coins)
          {
            if(type == coin.Item)
            {
              coinsWin.coinCount += 1;
              manager.AchievementData.IncreaseEver(AchievementDataValue.Achievement.Coins);
              manager.AchievementData.IncreaseThisLevel(AchievementDataValue.Achievement.CoinsOneLevel);

              // Update the score display:
              if(manager.scoreDisplay != null)
                manager.scoreDisplay.Text = coinsWin.coinCount + " / " + coinsWin.Count;

              if(coinsWin.coinCount >= coinsWin.Count)
                LevelEnd((GameBase.Results)(2 + manager.stars));
            }
          }
        }
      }
    }
    /// <summary>
    /// Acts only while the game result is Undecided, so calls after the level has ended change
    /// nothing.
    /// </summary>
    private static void LevelEnd(GameBase.Results result)
    {
      if(global::Game.Game.Instance.Result == GameBase.Results.Undecided)
      {
        #region Time
        // Timed stars replace the given result when any time threshold is set.
        if(!(float.IsPositiveInfinity(manager.StarsTimed.TimeForOne) && float.IsPositiveInfinity(manager.StarsTimed.TimeForTwo) && float.IsPositiveInfinity(manager.StarsTimed.TimeForThree)))
        {
          uint stars = 0;

          // Otherwise times are consulted when the level was not lost, or when TimeForOne is below
          // TimeForThree, that is when more time earns more stars; if neither holds, stars stays
          // 0.
          if(manager.SuddenDeath && !manager.AdInfinitumMode && Item.Matchables.Count == 0) // No matches left, so the result is three stars
            stars = 3;
          else if(manager.StarsTimed.TimeForOne < manager.StarsTimed.TimeForThree || result != GameBase.Results.Lost)
            GetStarsForTime(ref stars);

          // stars counts 1 to 3 and becomes the zero-based index; zero stars turns the result into
          // Lost.
          if(stars > 0)
            manager.stars = stars - 1;
          result = stars > 0 ? (GameBase.Results)(2 + manager.stars) : GameBase.Results.Lost;
        }
        #endregion

        #region Achievements
        if(result == GameBase.Results.Lost)
        {
          // A loss adds one to both loss counters and then flushes the level's achievement data.
          GameBase.SetAchievement(5, GameBase.GetAchievement(5) + 1);
          GameBase.SetAchievement(6, GameBase.GetAchievement(6) + 1);
          manager.AchievementData.Save();
        }
        #endregion

        global::Game.Game.Instance.Result = result; // Report the result to the game platform

        _Logger.Log();

        // Game-time animations are set back to normal speed once the result is decided.
        foreach(Particle.Emitter particleEmitter in Particle.Emitters)
        {
          if(particleEmitter.ParticleSystem.UsesGameTime)
            particleEmitter.AnimationSpeed = 1;
        }
        foreach(Particle particle in Particle.Orphans)
        {
          if(particle.UsesGameTime)
            particle.AnimationSpeed = 1;
        }
      }
    }
    private static void GetStarsForTime(ref uint stars)
    {
      // +1 when a higher time earns more stars, -1 when a lower time does; multiplying both sides
      // flips the comparison so one loop serves both. E.g. thresholds 30/45/60 with lower better
      // and OverallTime 40: -30 ≤ -40 fails, -45 ≤ -40 holds, so 2 stars.
      float SignOfSense = manager.StarsTimed.TimeForThree > manager.StarsTimed.TimeForOne ? 1 : -1;
      foreach(KeyValuePair<uint, float> item in new KeyValuePair<uint, float>[] {
        new KeyValuePair<uint, float>(3, manager.StarsTimed.TimeForThree),
        new KeyValuePair<uint, float>(2, manager.StarsTimed.TimeForTwo),
        new KeyValuePair<uint, float>(1, manager.StarsTimed.TimeForOne),
        })
      {
        // Thresholds are tried from three stars down; the first one met wins, and stars is left
        // unchanged when none is.
        if(SignOfSense * item.Value <= SignOfSense * manager.OverallTime)
        {
          stars = item.Key;
          break;
        }
      }
    }
    #endregion



    #region Add Valid
    /// <summary>
    /// Adds spell targets at a position that are not being disposed and, when limitToType is set,
    /// are of exactly that type. A Buried item at rest there is added once, before the first
    /// target, and only when no type limit is given; Buried objects are never added by the target
    /// branch.
    /// </summary>
    private static void AddValid(Vector2 position, LinkedList<Item> valids, SpellTarget limitToType, ref LinkedList<Vector2> wasBuried)
    {
      Buried buried = IsItem<Buried>(position);
      foreach(GameObject gameObject in GameObject.GameObjects[position])
      {
        if(gameObject is SpellTarget && !((Item)gameObject).Disposing && (limitToType == null || gameObject.Type == limitToType.Type))
        {
          if(buried != null)
          {
            if(limitToType == null)
              valids.AddLast(buried);
            buried = null;
          }

          if(!(gameObject is Buried))
            valids.AddLast((Item)gameObject);
        }
      }
    }
    #endregion

    #region Get FireBall Targets
    /// <summary>
    /// Walks rows -r..r; shape value 0 covers every column in that range, any other shape only
    /// column 0, a vertical line. Cells outside x² + y² ≤ r² are skipped: radius 1 gives a plus of
    /// 5 cells, radius 1.5 a full 3×3 block because the corners (2 ≤ 2.25) fit.
    /// </summary>
    private static void GetFireBallTargets(float radius, Vector2 arrivedPosition, LinkedList<Item> fireBallTargets, SpellTarget limitToType, ref LinkedList<Vector2> wasBuried, FireBall.TypeClass.ShapeValue shape)
    {
      for(int i = -(int)radius; i <= radius; i++)
      {
        for(int j = (int)shape == 0 ? -(int)radius : 0; j <= ((int)shape == 0 ? radius : 0); j++)
        {
          Vector2 relativePosition = new Vector2(j, i);
          if(relativePosition.X * relativePosition.X + relativePosition.Y * relativePosition.Y <= radius * radius)
            AddValid(arrivedPosition + relativePosition, fireBallTargets, null, ref wasBuried);
        }
      }
    }
    #endregion

    #region Get Match
    /// <summary>
    /// Returns the first object of type T at the position that is not being disposed and is at rest
    /// (Position equals MoveTo.Position), or null.
    /// </summary>
    private static T IsItem<T>(Vector2 position)
      where T : Item
    {
      foreach(GameObject gameObject in GameObject.GameObjects[position])
      {
        if(gameObject is T && !((Item)gameObject).Disposing && gameObject.Position == gameObject.MoveTo.Position)
          return gameObject as T;
      }
      return null;
    }
    /// <summary>
    /// Flood fill over the four neighbours, collecting matchables of the same type that are at
    /// rest. The caller must raise countGeneration first, since a matchable already stamped with
    /// the current generation is skipped. matches is created only when a neighbour matches, so a
    /// lone matchable leaves it null; e.g. two touching items of one type give [first, second].
    /// </summary>
    private static void GetMatches(Matchable matchable, ref LinkedList<Item> matches)
    {
      if(matches != null)
        matches.AddLast(matchable);

      matchable.CountGeneration = Shooter.countGeneration;

      foreach(Vector2 direction in new Vector2[] { -Vector2.UnitY, -Vector2.UnitX, Vector2.UnitX, Vector2.UnitY })
      {
        // A Buried item at rest in the neighbouring cell blocks matching in that direction.
        if(IsItem<Buried>(matchable.CurrentPosition + direction) == null)
        {
          foreach(GameObject gameObject in GameObject.GameObjects[matchable.CurrentPosition + direction])
          {
            if(gameObject is Matchable && !((Item)gameObject).Disposing && gameObject.Type == matchable.Type && gameObject.Position == gameObject.MoveTo.Position && ((Matchable)gameObject).CountGeneration != Shooter.countGeneration)
            {
              if(matches == null)
                (matches = new LinkedList<Item>()).AddLast(matchable);
              GetMatches((Matchable)gameObject, ref matches);
              // Only the first matching object in a cell is followed.
              break;
            }
          }
        }
      }
    }
    /// <summary>
    /// Depth-first search from a cell toward the top row (Y equal to MapRectangle.Y). Items stamped
    /// before connectedStartGeneration are unvisited: they are stamped with the current
    /// connectedGeneration and added to connected. A stamp equal to the current generation means
    /// already visited in this search; any other newer stamp counts as already connected. Only the
    /// first at-rest item in a cell is examined.
    /// </summary>
    private static bool IsConnectedToTop(Vector2 position, LinkedList<Item> connected, ulong connectedStartGeneration)
    {
      foreach(GameObject gameObject in GameObject.GameObjects[position])
      {
        Item item = gameObject as Item;
        if(item != null && !item.Disposing && item.Position == item.MoveTo.Position)
        {
          if(item.ConnectedGeneration < connectedStartGeneration)
          {
            item.ConnectedGeneration = Shooter.connectedGeneration;
            connected.AddLast(item);
            if(item.CurrentPosition.Y == Item.MapRectangle.Y)
              return true;

            foreach(Vector2 direction in new Vector2[] { -Vector2.UnitY, -Vector2.UnitX, Vector2.UnitX, Vector2.UnitY })
            {
              // Upward steps are always tried; sideways and downward steps stop at a NoField item.
              if(direction == -Vector2.UnitY || IsItem<NoField>(item.CurrentPosition + direction) == null)
              {
                if(IsConnectedToTop(item.CurrentPosition + direction, connected, connectedStartGeneration))
                  return true;
              }
            }
            break;
          }
          else
          {
            if(item.ConnectedGeneration == Shooter.connectedGeneration)
              break;
            return true;
          }
        }
      }
      return false;
    }
    #endregion



    #region Sorting
    private static int CompareSeedItems(SeedItem lhs, SeedItem rhs)
    {
      // Seeds built by SeedItem are eight uppercase hex digits, so ordinal string order equals
      // numeric order.
      return string.CompareOrdinal(lhs.ToString(), rhs.ToString());
    }
    /// <summary>
    /// Ascending by the float key.
    /// </summary>
    private static int CompareKeys(KeyValuePair<float, int> lhs, KeyValuePair<float, int> rhs)
    {
      return lhs.Key.CompareTo(rhs.Key);
    }
    private static int CompareByHeightDescending(Dropable lhs, Dropable rhs)
    {
      // Negated so larger Position.Y sorts first.
      return -lhs.Position.Y.CompareTo(rhs.Position.Y);
    }
    #endregion
  }
}
