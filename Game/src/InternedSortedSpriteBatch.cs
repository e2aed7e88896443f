/*
 * Pools sprite batches per content key so that disposed ones can be handed out again instead of
 * being rebuilt. CreateInstance reuses the oldest pooled instance for a key or constructs a new
 * one. While an instance has a Parent, it forwards drawing, updating, geometry, animation and
 * disposal to that parent. Disposing an attached instance queues it for a deferred Reset and
 * passes it to DelayedDisposer, a game component. During play, DelayedDisposer pools the instance,
 * trims pools down to their preload amounts over time, and tops pools up at regular intervals.
 * Outside play, it disposes the instance, trims every pool and queues preloading.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

#endregion //Using Directives

namespace Game
{
  /// <summary>
  /// A pooled sorted sprite batch that forwards to its interning parent while attached
  /// and is kept for reuse after disposal.
  /// </summary>
  public sealed class InternedSortedSpriteBatch : SortedSpriteBatch
  {
    #region Public Static Properties

    /// <summary>
    /// Counts batches constructed by CreateInstance; instances preloaded by DelayedDisposer are not
    /// counted here. DelayedDisposer.Add sets this back to zero outside play, along with
    /// ReusedCount and DisposedCount.
    /// </summary>
    public static ulong CreatedCount
    {
      get { return _createdCount; }
      private set { _createdCount = value; }
    }
    private static ulong _createdCount = 0;

    public static ulong ReusedCount
    {
      get { return _reusedCount; }
      private set { _reusedCount = value; }
    }
    private static ulong _reusedCount = 0;

    public static ulong DisposedCount
    {
      get { return _disposedCount; }
      private set { _disposedCount = value; }
    }
    private static ulong _disposedCount = 0;

    /// <summary>
    /// Instances currently sitting in pools, across all keys.
    /// </summary>
    public static ulong DelayedCount
    {
      get { return delayedCount; }
    }

    #endregion //Public Static Properties

    #region Public Static Factory Methods

    /// <summary>
    /// Collection of all delayed disposals, arranged by name and content folder.
    /// </summary>
    private static readonly Dictionary<string, DelayedItem> delayedDispose = new Dictionary<string, DelayedItem>();

    /// <summary>
    /// Queue of delayed items that still need preloaded instances created, arranged by name and content folder.
    /// </summary>
    private static readonly LinkedList<KeyValuePair<string, DelayedItem>> delayedCreate =
      new LinkedList<KeyValuePair<string, DelayedItem>>();
    /// <summary>
    /// Round-robin cursor into delayedCreate. It restarts at the first node when it is null or its
    /// node has been detached.
    /// </summary>
    private static LinkedList<KeyValuePair<string, DelayedItem>>.LinkedListNode<KeyValuePair<string, DelayedItem>> lastDelayedCreateNode = null;

    /// <summary>
    /// Collection of all delayed items, in the order they are visited for timed disposal.
    /// </summary>
    private static readonly LinkedList<DelayedItem> delayedTimedDispose = new LinkedList<DelayedItem>();

    /// <summary>
    /// Round-robin cursor into delayedTimedDispose, so successive trims visit a different key each
    /// time.
    /// </summary>
    private static LinkedList<DelayedItem>.LinkedListNode<DelayedItem> lastDelayedTimedDisposeNode = null;

    /// <summary>
    /// Track the delayed count significantly to reduce time used counting.
    /// </summary>
    private static ulong delayedCount = 0;

    /// <summary>
    /// Builds the pool key as the folder, then a backslash if the folder is non-empty, then the
    /// name. For example, folder "Sprites\" and name "Ship" give "Sprites\\Ship", which
    /// DelayedDisposer.Update splits back apart. A pooled instance is reused only if the first one
    /// under that key has the same name and folder. Otherwise a new instance is constructed.
    /// </summary>
    public static InternedSortedSpriteBatch CreateInstance(string name, string contentFolder, InterningSortedSpriteBatch parent)
    {
      // try to re-use an instance that was delayed 
      InternedSortedSpriteBatch instance = null;
      DelayedItem delayedInstances = null;
      if (delayedDispose.TryGetValue(contentFolder + (string.IsNullOrEmpty(contentFolder) ? "" : @"\") + name, out delayedInstances) &&
          delayedInstances.Instances.First != null &&
          delayedInstances.Instances.First.Value.Name == name &&
          delayedInstances.Instances.First.Value.ContentFolder == contentFolder)
      {
        ReusedCount++;

        instance = delayedInstances.Instances.First.Value;
        delayedInstances.Instances.RemoveFirst();
        delayedCount--;

        // Taking an instance can drop the pool below its preload amount. For example, with a
        // preload of 3 and 3 pooled, taking one leaves 2, so the key is requeued for creation. An
        // existing node is only re-added when it is detached, which stops a key from appearing
        // twice in the queue.
        if (delayedInstances.Instances.Count < delayedInstances.PreloadAmount)
        {
          // create in delayed creation queue
          if (delayedInstances.DelayedCreateNode == null)
          {
            delayedInstances.DelayedCreateNode =
              delayedCreate.AddLast(new KeyValuePair<string, DelayedItem>(contentFolder + (string.IsNullOrEmpty(contentFolder) ? "" : @"\") + name, delayedInstances));
          }
          else if (delayedInstances.DelayedCreateNode.List == null)
          {
            delayedCreate.AddLast(delayedInstances.DelayedCreateNode);
          }
        }

        // Reset must run while Parent is still null: pooled instances had Parent cleared by Add.
        // Setting Parent first would send Reset's Position and AnimationSpeed writes to the new
        // parent.
        instance.Reset();
        instance.Enabled = true;
        instance.Visible = true;
        instance.Parent = parent;
      }

      // if no instance delayed, create new instance
      if (instance == null)
      {
        CreatedCount++;
        instance = new InternedSortedSpriteBatch(name, contentFolder, parent);
      }

      return instance;
    }

    #endregion //Public Static Factory Methods

    #region Private Constructor

    /// <summary>
    /// A node owned by this instance. It is in delayedReset exactly while a Reset is pending, and
    /// Reset tests its List to decide whether anything needs to be done.
    /// </summary>
    private readonly LinkedList<InternedSortedSpriteBatch>.LinkedListNode<InternedSortedSpriteBatch> resetNode;

    private InternedSortedSpriteBatch(string name, string contentFolder, InterningSortedSpriteBatch parent)
      : base(name, contentFolder)
    {
      Parent = parent;
      resetNode = new LinkedList<InternedSortedSpriteBatch>.LinkedListNode<InternedSortedSpriteBatch>(this);
    }

    #endregion //Private Constructor

    #region Public Instance Properties

    /// <summary>
    /// While this is non-null, the overrides below forward to the parent instead of using this
    /// batch's own state.
    /// </summary>
    public InterningSortedSpriteBatch Parent;

    #region AnimationSpeed

    public override float AnimationSpeed
    {
      get { return Parent != null ? Parent.AnimationSpeed : _InvokeBaseAnimationSpeed; }
      set
      {
        if (Parent != null)
        {
          Parent.AnimationSpeed = value;
          return;
        }
        _InvokeBaseAnimationSpeed = value;
      }
    }
    /// <summary>
    /// Reads and writes the base property directly, skipping the forwarding to Parent.
    /// </summary>
    public float _InvokeBaseAnimationSpeed
    {
      get { return base.AnimationSpeed; }
      set { base.AnimationSpeed = value; }
    }

    #endregion //AnimationSpeed

    #region Position

    public override Vector2 Position
    {
      get { return Parent != null ? Parent.Position : _InvokeBasePosition; }
      set
      {
        if (Parent != null) 
        {
          Parent.Position = value;
          return;
        }
        _InvokeBasePosition = value;
      }
    }
    /// <summary>
    /// Reads and writes the base position directly, skipping the forwarding to Parent.
    /// </summary>
    public Vector2 _InvokeBasePosition
    {
      get { return base.Position; }
      set { base.Position = value; }
    }

    #endregion //Position

    #endregion //Public Instance Properties

    #region Public Instance Methods

    #region Dispose

    /// <summary>
    /// An attached instance hands disposal to its parent. A detached one goes straight to
    /// _InvokeBaseDispose.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (Parent != null)
      {
        Parent._InvokeDispose(disposing);
        return;
      }
      _InvokeBaseDispose(disposing);
    }

    /// <summary>
    /// With a Parent, nothing is really disposed: the instance is queued for Reset and given to
    /// DelayedDisposer, which clears Parent and then pools or disposes it. Without a Parent, this
    /// is the real disposal. It leaves any pending reset queue before base.Dispose runs, so Update
    /// never resets a disposed batch.
    /// </summary>
    public void _InvokeBaseDispose(bool disposing)
    {
      if (Parent != null)
      {
        delayedReset.AddLast(resetNode);
        DelayedDisposer.Add(this);
        return;
      }
      DisposedCount++;
      if (resetNode.List != null)
      {
        resetNode.List.Remove(resetNode);
      }
      base.Dispose(disposing);
    }

    #endregion //Dispose

    #region Draw

    /// <summary>
    /// Each of the overrides below follows the same pattern: attached, delegate to the parent;
    /// detached, run the base implementation through the matching _InvokeBase member.
    /// </summary>
    public override void Draw(GameTime gameTime)
    {
      if (Parent != null)
      {
        Parent.Draw(gameTime);
        return;
      }
      _InvokeBaseDraw(gameTime);
    }

    public void _InvokeBaseDraw(GameTime gameTime)
    {
      base.Draw(gameTime);
    }

    #endregion //Draw

    #region Update

    public override void Update(GameTime gameTime)
    {
      if (Parent != null)
      {
        Parent.Update(gameTime);
        return;
      }
      _InvokeBaseUpdate(gameTime);
    }

    public void _InvokeBaseUpdate(GameTime gameTime)
    {
      base.Update(gameTime);
    }

    #endregion //Update

    #region OnVisibleChanged

    protected override void OnVisibleChanged(object sender, EventArgs args)
    {
      if (Parent != null)
      {
        Parent._InvokeOnVisibleChanged(sender, args);
        return;
      }
      _InvokeBaseOnVisibleChanged(sender, args);
    }

    public void _InvokeBaseOnVisibleChanged(object sender, EventArgs args)
    {
      base.OnVisibleChanged(sender, args);
    }

    #endregion //OnVisibleChanged

    #region SetAnimation

    public override bool SetAnimation(string name, float lengthInSeconds, float start, float end, bool loop)
    {
      if (Parent != null)
      {
        return Parent.SetAnimation(name, lengthInSeconds, start, end, loop);
      }
      return _InvokeBaseSetAnimation(name, lengthInSeconds, start, end, loop);
    }

    public bool _InvokeBaseSetAnimation(string name, float lengthInSeconds, float start, float end, bool loop)
    {
      return base.SetAnimation(name, lengthInSeconds, start, end, loop);
    }

    #endregion //SetAnimation

    #region Contains

    public override bool Contains(Vector2 p)
    {
      if (Parent != null)
      {
        return Parent.Contains(p);
      }
      return _InvokeBaseContains(p);
    }

    public bool _InvokeBaseContains(Vector2 p)
    {
      return base.Contains(p);
    }

    #endregion //Contains

    #region SortPosition

    protected override Vector2 SortPosition
    {
      get
      {
        if (Parent != null)
        {
          return Parent.SortPosition;
        }
        return _InvokeBaseSortPosition;
      }
    }

    public Vector2 _InvokeBaseSortPosition
    {
      get
      {
        return base.SortPosition;
      }
    }

    #endregion //SortPosition

    #region ToString

    /// <summary>
    /// Detached instances report their Name, falling back to the default text when Name is empty.
    /// Attached ones report the parent's type name.
    /// </summary>
    public override string ToString()
    {
      if (Parent == null)
      {
        if (string.IsNullOrEmpty(Name))
        {
          return base.ToString();
        }
        return Name;
      }
      return Parent.GetType().Name;
    }

    #endregion //ToString
    
    #endregion //Public Instance Methods

    #region Public Static Fields

    /// <summary>
    /// Maximum ammount of toleration for on-screen objects waiting for disposal.
    /// </summary>
    public static ulong MaxDelayedDisposals = 0;

    /// <summary>
    /// How quickly to dispose objects.
    /// </summary>
    public static float DisposalsPerSecond = 0;

    /// <summary>
    /// How many items to preload
    /// </summary>
    public static Dictionary<string, uint> PreloadAmounts = new Dictionary<string, uint>();

    #endregion //Public Static Fields

    #region Private Instance Methods

    /// <summary>
    /// One pool per key. Instances is FIFO: reuse and trimming both take from the front.
    /// DelayedCreateNode is kept so the same node can be re-added to delayedCreate after it has
    /// been removed.
    /// </summary>
    private class DelayedItem
    {
      public DelayedItem(uint preloadAmount)
      {
        PreloadAmount = preloadAmount;
      }

      public readonly uint PreloadAmount;

      public LinkedList<KeyValuePair<string, DelayedItem>>.LinkedListNode<KeyValuePair<string, DelayedItem>> DelayedCreateNode;

      public readonly LinkedList<InternedSortedSpriteBatch> Instances = new LinkedList<InternedSortedSpriteBatch>();
    }

    /// <summary>
    /// Instances whose Reset is deferred, in the order they were disposed. Update resets one per
    /// catch-up tick, and CreateInstance resets on reuse.
    /// </summary>
    private static readonly LinkedList<InternedSortedSpriteBatch> delayedReset =
      new LinkedList<InternedSortedSpriteBatch>();

    /// <summary>
    /// Delays disposal to batch disposal when all are not on screen.
    /// </summary>
    private class DelayedDisposer : GameComponent
    {
      /// <summary>
      /// A static constructor runs on first use of the type, which is the first Add. That is when
      /// the single component is created and registered with the game.
      /// </summary>
      static DelayedDisposer()
      {
        // create the delayed disposer component
        new DelayedDisposer();
      }

      private DelayedDisposer()
        : base(global::Game.Game.Instance)
      {
        Initialize();
        Game.Components.Add(this);
      }

      /// <summary>
      /// Play is detected as at least one particle emitter, other than just the game's mouse cursor
      /// being the only one. In play the instance is hidden, detached and appended to its key's
      /// pool. A new pool is also entered in the timed-disposal rotation.
      /// </summary>
      public static void Add(InternedSortedSpriteBatch internedSortedSpriteBatch)
      {
        // if no emitters, then just dispose
        if (
          Particle.Emitters.Count != 0 &&
          (Particle.Emitters.Count != 1 ||
           global::Game.Game.Instance.MouseCursor != Particle.Emitters[0]))
        {
          if (DisposalsPerSecond < 0 || float.IsInfinity(DisposalsPerSecond))
          {
            // if no delay, then just dispose
            internedSortedSpriteBatch.Parent = null;
            internedSortedSpriteBatch._InvokeBaseDispose(true);
            return;
          }

          // remove from parent
          internedSortedSpriteBatch.Parent = null;

          // hide it from view
          internedSortedSpriteBatch.Enabled = false;
          internedSortedSpriteBatch.Visible = false;

          // add instance to delayed disposal
          string key = internedSortedSpriteBatch.ContentFolder + (
            string.IsNullOrEmpty(internedSortedSpriteBatch.ContentFolder) ? "" : @"\") + internedSortedSpriteBatch.Name;
          DelayedItem delayedItem;
          if (!delayedDispose.TryGetValue(key, out delayedItem))
          {
            uint preloadAmount = 0;
            PreloadAmounts.TryGetValue(key, out preloadAmount);
            delayedItem = new DelayedItem(preloadAmount);
            delayedDispose.Add(key, delayedItem);
            delayedTimedDispose.AddLast(delayedItem);
          }

          delayedItem.Instances.AddLast(internedSortedSpriteBatch);
          delayedCount++;
        }
        else
        {
          // dispose delayed disposals
          internedSortedSpriteBatch.Parent = null;
          internedSortedSpriteBatch._InvokeBaseDispose(true);
          foreach (KeyValuePair<string, DelayedItem> delayedDisposal in delayedDispose)
          {
            while (delayedDisposal.Value.Instances.Count > delayedDisposal.Value.PreloadAmount)
            {
              delayedDisposal.Value.Instances.First.Value._InvokeBaseDispose(true);
              delayedDisposal.Value.Instances.RemoveFirst();
              delayedCount--;
            }
            if (delayedCount == 0)
            {
              break;
            }
          }

          // preload instances
          DisposedCount = ReusedCount = CreatedCount = 0;
          bool first = false;
          uint totalCreationCount = 0;
          foreach (var preloadAmount in PreloadAmounts)
          {
            totalCreationCount += preloadAmount.Value;

            DelayedItem delayedItem;
            if (!delayedDispose.TryGetValue(preloadAmount.Key, out delayedItem))
            {
              if (delayedDispose.Count == 0)
              {
                first = true;
              }
              delayedItem = new DelayedItem(preloadAmount.Value);
              delayedDispose.Add(preloadAmount.Key, delayedItem);
              delayedTimedDispose.AddLast(delayedItem);
            }

            // create instances in delayed creation queue
            if (delayedItem.Instances.Count < delayedItem.PreloadAmount)
            {
              if (delayedItem.DelayedCreateNode == null)
              {
                delayedItem.DelayedCreateNode =
                  delayedCreate.AddLast(
                    new KeyValuePair<string, DelayedItem>(preloadAmount.Key, delayedItem));
              }
              else if (delayedItem.DelayedCreateNode.List == null)
              {
                delayedCreate.AddLast(delayedItem.DelayedCreateNode);
              }
            }
          }
          if (first)
          {
            MaxDelayedDisposals = MaxDelayedDisposals + totalCreationCount;
          }
        }
      }

      private double timeSinceLastDisposal = 0;
      private double timeSinceLastCatchUp = 0;

      /// <summary>
      /// Trimming removes the oldest instance of a pool above its preload amount. Creation refills
      /// pools below it, one instance per 0.025-second tick, so at most about 40 per second.
      /// </summary>
      public override void Update(GameTime gameTime)
      {
        base.Update(gameTime);

        timeSinceLastDisposal += gameTime.ElapsedGameTime.TotalSeconds;

        // The wait is the reciprocal of the rate; DisposalsPerSecond > 0 guards the division.
        bool dispose = DisposalsPerSecond > 0 && timeSinceLastDisposal >= (1 / DisposalsPerSecond);

        // dispose instances until under max delays allowed
        if (delayedCount > MaxDelayedDisposals || dispose)
        {
          // get node to update
          if (lastDelayedTimedDisposeNode == null || lastDelayedTimedDisposeNode.List == null)
          {
            lastDelayedTimedDisposeNode = delayedTimedDispose.First;
          }

          // if not null, then update nodes until a timed disposal has happened
          if (lastDelayedTimedDisposeNode != null)
          {
            // When over the maximum without a timed disposal due, the loop body runs once and may
            // dispose nothing if that pool is at its preload. When due, nodes are visited until
            // one disposal resets the timer to zero, or the end of the list is reached. The cursor
            // then wraps on the next frame.
            do
            {
              var node = lastDelayedTimedDisposeNode;
              lastDelayedTimedDisposeNode = lastDelayedTimedDisposeNode.Next;

              if (node.Value.Instances.Count > node.Value.PreloadAmount)
              {
                node.Value.Instances.First.Value._InvokeBaseDispose(true);
                node.Value.Instances.RemoveFirst();
                delayedCount--;

                if (dispose)
                {
                  timeSinceLastDisposal = 0;
                }
              }
            } while (dispose && lastDelayedTimedDisposeNode != null && timeSinceLastDisposal > 0);
          }
        }

        // time since last instance creation
        timeSinceLastCatchUp += gameTime.ElapsedGameTime.TotalSeconds;

        // constantly make sure we have enough instances created
        if (timeSinceLastCatchUp >= 0.025)
        {
          timeSinceLastCatchUp = 0;

          // only create while in game, so new instances go to the delayed pool
          if (Particle.Emitters.Count != 0 &&
              (Particle.Emitters.Count != 1 || global::Game.Game.Instance.MouseCursor != Particle.Emitters[0]))
          {
            // get node to create instance from
            if (lastDelayedCreateNode == null || lastDelayedCreateNode.List == null)
            {
              lastDelayedCreateNode = delayedCreate.First;
            }

            // if not null, then create instance
            if (lastDelayedCreateNode != null)
            {
              // Content folders end in a backslash, so the key joins folder and name with a
              // doubled one. The key is split there back into the folder and name that
              // CreateInstance compares; a key without one is a name with an empty folder. Add
              // files the instance under that same key. Its Parent is null, so nothing forwards.
              // This only runs in play, where Add pools instead of disposing.
              var node = lastDelayedCreateNode;
              lastDelayedCreateNode = lastDelayedCreateNode.Next;

              // register instance for delayed disposal, but don't add to content folder object collection
              var separator = node.Value.Key.LastIndexOf(@"\\");
              Add(new InternedSortedSpriteBatch(separator < 0 ? node.Value.Key : node.Value.Key.Substring(separator + 2), separator < 0 ? "" : node.Value.Key.Substring(0, separator + 1), null));

              // remove instance from queue if it exists
              if (node.Value.Value.Instances.Count >= node.Value.Value.PreloadAmount)
              {
                // The node is detached once its pool is full, which lets CreateInstance or Add
                // re-add the same node later. A pool still short stays queued, and the cursor
                // returns to it on a later pass.
                delayedCreate.Remove(node);
              }
            }
          }

          // reset instances at about the same rate that we're creating preload instances
          if (delayedReset.First != null)
          {
            // Only the oldest pending instance is reset per tick. Reset removes it from the queue,
            // so the next tick moves on.
            delayedReset.First.Value.Reset();
          }
        }
      }
    }

    /// <summary>
    /// Does nothing unless a reset is pending. Otherwise it restores default transform, color,
    /// text, clipping, blend state and animation, then clears the pending flag by removing
    /// resetNode. Through the property overrides, the position and animation-speed writes reach
    /// Parent if one is set.
    /// </summary>
    private void Reset()
    {
      if (resetNode.List != null)
      {
        AnimationSpeed = 1;
        Color = Color.White;
        Layer = 0;
        Position = Vector2.Zero;
        Rotation = 0;
        Scale = Vector2.One;
        UpdateOrder = 0;
        Text = null;
        TextScale = Vector2.One;
        ClipRectangle = Rectangle.Empty;
        Sprite.SpriteBlendState spriteBlendState = new Sprite.SpriteBlendState();
        Blending.BlendFactor = spriteBlendState.BlendFactor;
        Blending.BlendFunction = spriteBlendState.BlendFunction;
        Blending.ColorWriteChannels = spriteBlendState.ColorWriteChannels;
        Blending.ColorWriteChannels1 = spriteBlendState.ColorWriteChannels1;
        Blending.ColorWriteChannels2 = spriteBlendState.ColorWriteChannels2;
        Blending.ColorWriteChannels3 = spriteBlendState.ColorWriteChannels3;
        Blending.DestinationBlend = spriteBlendState.DestinationBlend;
        Blending.MultiSampleMask = spriteBlendState.MultiSampleMask;
        Blending.SourceBlend = spriteBlendState.SourceBlend;
        SetAnimation(null, 0, 0, 0, false);
        resetNode.List.Remove(resetNode);
      }
    }

    #endregion //Private Instance Methods

  }
}
