/*
 * Defines the item hierarchy and the shared level setup for play. Each Matchable created in game
 * mode counts its type in a registry, so Matchables lists, sorted by name, the types that have
 * live instances, and Dispose lowers the count again. On level load, LevelLoaded measures the item
 * bounds and draws a seed from the shooters. It then fills each cell holding no item other than
 * Buried with a random matchable type and disposes Empty items. In the editor, Placeable clears
 * conflicting objects from the cell a new one lands in.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Microsoft.Xna.Framework;
using System;

namespace Game
{
    public abstract class Item : GameObjectTile
    {
        #region Types

        public new abstract class TypeClass : GameObjectTile.TypeClass
        {
            protected TypeClass()
            { }
        }

        #endregion Types

        #region Items

        /// <summary>
        /// A read-only view over __matchables, set in the static constructor. AsReadOnly wraps the
        /// list, so the view reflects each later Add, Sort and Remove.
        /// </summary>
        public static ReadOnlyCollection<TypeClass> Matchables = null;
        static List<TypeClass> __matchables = new List<TypeClass>();
        /// <summary>
        /// Holds the live-instance count for each matchable type. A type sits in __matchables
        /// exactly while it has an entry here.
        /// </summary>
        static readonly Dictionary<TypeClass, uint> _matchables = new Dictionary<TypeClass, uint>();

        #endregion Items

        #region Random

        /// <summary>
        /// Chosen by LevelLoaded: seeded from a shooter's seed when one exists, otherwise an
        /// unseeded Random. It decides which matchable fills each free cell.
        /// </summary>
        public static Random RandomForNewItems = null;

        #endregion Random

        #region Bounds

        /// <summary>
        /// This is not a true rectangle. X and Y hold the minimum item coordinates, and Width and
        /// Height hold the maximum ones, all inclusive, which is why LevelLoaded loops from X to
        /// Width and from Y to Height.
        /// </summary>
        public static Rectangle MapRectangle { get; private set; }

        #endregion Bounds

        public new TypeClass Type { get { return base.Type as TypeClass; } }
        public ulong ArrivedGeneration;
        public ulong ConnectedGeneration;
        public double ShotTime = double.NaN;
        public bool Disposing;

        protected Item(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        {
            // Registration happens only in game mode. Items built in the editor get no move target
            // and are not counted.
            if (Game.IsGame)
            {
                MoveTo.Position = currentPosition;
                if (this is Matchable)
                {
                    uint count = 0;
                    bool newItem;
                    // TryGetValue leaves count at 0 for an unseen type, so the stored count
                    // becomes 1 and newItem is true. For a known type, a third instance turns 2
                    // into 3.
                    _matchables[Type] = count = ((newItem = !_matchables.TryGetValue(Type, out count)) ? 0 : count) + 1;
                    if (newItem)
                    {
                        __matchables.Add(Type);
                        // Sorting by Name on each new type keeps Matchables in name order, so the
                        // index drawn in LevelLoaded picks the same type whatever the creation
                        // order.
                        __matchables.Sort((lhs, rhs) => lhs.Name.CompareTo(rhs.Name));
                    }
                }
            }
        }

        /// <summary>
        /// Runs once before Item is first used; it publishes the read-only view and hooks
        /// LevelLoaded to the current Game instance's event.
        /// </summary>
        static Item()
        {
            Matchables = __matchables.AsReadOnly();
            global::Game.Game.Instance.OnLevelLoaded += LevelLoaded;
        }

        /// <summary>
        /// Hooked by the static constructor on the first game, and by each shooter on its game
        /// (a process may run several games in turn).
        /// </summary>
        internal static void LevelLoaded()
            {
                if (global::Game.Game.Instance.IsGame)
                {
                    var myrand = new Random();
                    Shooter.SeedItem seed = null;
                    // The bounds start inverted so the first item sets all four. If no item exists
                    // they stay inverted, and the fill loop below runs zero times.
                    Rectangle rect = new Rectangle(int.MaxValue, int.MaxValue, int.MinValue, int.MinValue);
                    foreach (var item in GameObjects)
                    {
                        if (item is Item)
                        {
                            // Positions are floats, so the int cast truncates each bound. Items at
                            // (2,3) and (5,7) give X=2, Y=3, Width=5 and Height=7.
                            rect.X = (int)Math.Min(rect.X, ((Item)item).CurrentPosition.X);
                            rect.Y = (int)Math.Min(rect.Y, ((Item)item).CurrentPosition.Y);
                            rect.Width = (int)Math.Max(rect.Width, ((Item)item).CurrentPosition.X);
                            rect.Height = (int)Math.Max(rect.Height, ((Item)item).CurrentPosition.Y);
                        }
                        if (item is Shooter)
                        {
                            // Random entries are removed until at most one seed remains, cutting
                            // the shooter's list in place. With several shooters, the last one
                            // enumerated that keeps a seed supplies it.
                            while (((Shooter)item).Seeds.Count > 1)
                                ((Shooter)item).Seeds.RemoveAt(myrand.Next(((Shooter)item).Seeds.Count));
                            if (((Shooter)item).Seeds.Count > 0)
                                seed = ((Shooter)item).Seeds[0];
                        }
                    }
                    MapRectangle = rect;
                    // The seed is converted to int for CrossPlatformRandom. With no seed at all,
                    // the unseeded generator created above is reused.
                    RandomForNewItems = seed != null ? new CrossPlatformRandom((int)seed) : myrand;

                    LinkedList<Item> eraseEmpties = null;
                    for (int y = MapRectangle.Y; y <= MapRectangle.Height; y++)
                        for (int x = MapRectangle.X; x <= MapRectangle.Width; x++)
                        {
                            bool allEmpty = true;
                            // Any Item except Buried marks the cell occupied. The assignment
                            // inside the condition clears allEmpty and always yields true, so only
                            // the Empty test decides whether the object is queued.
                            foreach (var obj in GameObjects[new Vector2(x, y)])
                                if (obj is Item && !(obj is Buried))
                                    if (!(allEmpty = false) && obj is Empty)
                                        (eraseEmpties ?? (eraseEmpties = new LinkedList<Item>())).AddLast((Item)obj);
                            // A cell that is bare, or holds only non-Item objects or Buried items,
                            // gets a new matchable. A cell with an Empty item gets none and later
                            // loses the Empty.
                            if (allEmpty)
                            {
                                // The foreach walks to the index-th type in name order: with index
                                // 2 and types A, B, C it creates C. If Matchables is empty,
                                // nothing is created.
                                var index = RandomForNewItems.Next(Matchables.Count);
                                foreach (var item in Matchables)
                                    if (index-- == 0)
                                    {
                                        item.Create(new Vector2(x, y));
                                        break;
                                    }
                            }
                        }
                    // Empty items are disposed only after every cell has been scanned and filled.
                    if (eraseEmpties != null)
                        foreach (var item in eraseEmpties)
                            item.Dispose();
                }
            }

        /// <summary>
        /// Undoes the count added in the constructor. When a type loses its last counted instance,
        /// it leaves both the dictionary and Matchables; otherwise its count drops by one. Items
        /// whose Type was never counted leave the registry unchanged.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            uint count = 0;
            if (_matchables.TryGetValue(Type, out count))
                if (count == 1)
                {
                    _matchables.Remove(Type);
                    __matchables.Remove(Type);
                }
                else
                    _matchables[Type] = count - 1;
            base.Dispose(disposing);
        }
    }

    [GameObject.UnplaceableAttribute]
    public abstract class Spell : Item
    {
        #region Types

        public new abstract class TypeClass : Item.TypeClass
        {
            #region ManaCapacity

            [EditorBrowsable(EditorBrowsableState.Never), Serialized]
            public float ManaCapacity { get; set; }

            #endregion ManaCapacity

            #region ManaCosts

            [EditorBrowsable(EditorBrowsableState.Never), Serialized]
            public float ManaCosts { get; set; }

            #endregion ManaCosts

            #region Aiming

            [EditorBrowsable(EditorBrowsableState.Never), Serialized]
            public string Aiming { get; set; }

            #endregion Aiming

            #region CollidingShoot

            [EditorBrowsable(EditorBrowsableState.Never), Serialized]
            public string CollidingShoot { get; set; }

            #endregion CollidingShoot

            #region DisposeLatency

            [EditorBrowsable(EditorBrowsableState.Never), Serialized]
            public float DisposeLatency { get; set; }

            #endregion DisposeLatency

            #region PostShotLatency

            [EditorBrowsable(EditorBrowsableState.Never), Serialized]
            public float PostShotLatency { get; set; }

            #endregion PostShotLatency

            #region PreRiseLatency

            [EditorBrowsable(EditorBrowsableState.Never), Serialized]
            public float PreRiseLatency { get; set; }

            #endregion PreRiseLatency

            #region Deployment

            /// <summary>
            /// The base for the three deployment modes below. ToString returns the runtime class
            /// name, such as Shoot.
            /// </summary>
            public abstract class DeploymentValue
            {
                protected DeploymentValue()
                { }

                public override string ToString()
                {
                    return GetType().Name;
                }
            }

            [EditorBrowsable(EditorBrowsableState.Never), Serialized]
            public DeploymentValue Deployment { get { return _deployment; } set { _deployment = value; } }
            /// <summary>
            /// Each description starts with its own Shoot instance, so Deployment is Shoot unless
            /// the data assigns Place or Static.
            /// </summary>
            private DeploymentValue _deployment = new Shoot();

            public class Place : DeploymentValue
            {
                [EditorBrowsable(EditorBrowsableState.Never), Serialized]
                public string Shooting { get; set; }

                [EditorBrowsable(EditorBrowsableState.Never), Serialized]
                public string Target { get; set; }

                [EditorBrowsable(EditorBrowsableState.Never), Serialized]
                public string TargetMouseCursor { get; set; }
            }

            public class Shoot : DeploymentValue
            {
                [EditorBrowsable(EditorBrowsableState.Never), Serialized]
                public string Shooting { get; set; }

                [EditorBrowsable(EditorBrowsableState.Never), Serialized]
                public float ShootSpeed { get; set; }
            }

            public class Static : DeploymentValue
            { }

            #endregion Deployment
        }

        #endregion Types

        public new TypeClass Type { get { return base.Type as TypeClass; } }

        protected Spell(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        { }
    }

    public abstract class Placeable : Item
    {
        #region Types

        public new abstract class TypeClass : Item.TypeClass
        {
            protected TypeClass()
            { }
        }

        #endregion Types

        #region ReplaceItems

        /// <summary>
        /// Lists the object kinds that a newly placed object of the marked class removes from its
        /// cell in the editor. A null list becomes an empty one.
        /// </summary>
        [AttributeUsage(AttributeTargets.Class)]
        protected class ReplaceItemsAttribute : Attribute
        {
            public readonly ReadOnlyCollection<Type> Items;
            public ReplaceItemsAttribute(params Type[] items)
            {
                Items = Array.AsReadOnly(items ?? new Type[] { });
            }
        }

        #endregion ReplaceItems

        public new TypeClass Type { get { return base.Type as TypeClass; } }

        protected Placeable(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        {
            // Clashes in the target cell are resolved only outside game mode.
            if (!Game.IsGame)
            {
                bool equal = false;
                var eraseThis = new List<GameObject>();
                var eraseItems = new List<GameObject>();
                // Objects with the same Type go to eraseThis, which may include this object
                // itself. Every other object is checked against each ReplaceItems entry on this
                // class or its bases, matching the exact type or any subclass.
                foreach (var item in GameObjects[currentPosition])
                    if (item.Type == Type)
                    {
                        eraseThis.Add(item);
                        if (item != this)
                            equal = true;
                    }
                    else
                        foreach (ReplaceItemsAttribute attrib in GetType().GetCustomAttributes(typeof(ReplaceItemsAttribute), true))
                            foreach (var replace in attrib.Items)
                                if (item.GetType() == replace || item.GetType().IsSubclassOf(replace))
                                    eraseItems.Add(item);
                // Placing a type onto a cell that already holds it disposes both the old object
                // and this one, like a toggle. If only this object matches, nothing in eraseThis
                // is disposed.
                if (equal)
                    foreach (var item in eraseThis)
                        item.Dispose();
                // Replaced objects are disposed whether or not the toggle fired; for example, a
                // Buried placed over a Blocker disposes the Blocker.
                foreach (var item in eraseItems)
                    item.Dispose();
            }
        }
    }

    public abstract class Movable : Placeable
    {
        #region Types

        public new abstract class TypeClass : Placeable.TypeClass
        {
            #region Disconnected

            [EditorBrowsable(EditorBrowsableState.Never), Serialized]
            public string Disconnected { get; set; }

            #endregion Disconnected

            #region Protrusions

            [EditorBrowsable(EditorBrowsableState.Never), Serialized]
            public string Protruding { get; set; }

            #endregion Protrusions
        }

        #endregion Types

        public new TypeClass Type { get { return base.Type as TypeClass; } }

        protected Movable(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        { }
    }

    public abstract class Dropable : Movable
    {
        #region Types

        public new abstract class TypeClass : Movable.TypeClass
        {
            #region CollidingRise

            /// <summary>
            /// This shares its name with CollidableRise.TypeClass.CollidingRise but is a separate
            /// setting, because Dropable does not derive from CollidableRise.
            /// </summary>
            [EditorBrowsable(EditorBrowsableState.Never), Serialized]
            public string CollidingRise { get; set; }

            #endregion CollidingRise

            #region Dropping

            [EditorBrowsable(EditorBrowsableState.Never), Serialized]
            public string Dropping { get; set; }

            #endregion Dropping
        }

        #endregion Types

        public new TypeClass Type { get { return base.Type as TypeClass; } }

        protected Dropable(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        { }
    }
}
