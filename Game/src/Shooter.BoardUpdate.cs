/*
 * Advances the shooter board by one update through the static Manage method, which reaches all
 * state through the static manager instance and the class's static counters. It first refreshes
 * the cursor-driven visuals: the spell target preview, the cursor emitter, the shot item displays,
 * and the coin and miss-left icons. While the game simulates and manager.disposing is empty, it
 * animates the Moving descriptions, then resolves items that have come to rest: matches, spell
 * effects, collateral damage, falling Dropables, disconnection and rising columns. It also decides
 * whether new rows drop in and updates timers and previews. While entries wait in
 * manager.disposing, it drains them instead, one per disposeLatency. Counters such as matchCount,
 * missCount, dropAfterMisses and the generation stamps carry over between calls, so Manage is
 * meant to run once per update.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;

namespace Game
{
    public partial class Shooter:GameObjectTile
    {
        /// <summary>
        /// Takes no arguments and reads and writes only static fields and manager. The order of its
        /// sections matters, because later sections read values that earlier ones set, such as
        /// moveSpeed, lowestItems, matchCount and the timer fields.
        /// </summary>
        private static void Manage()
        {
            // Adding half a cell before the floor in the next block rounds the cursor to the
            // nearest cell: 3.4 becomes 3.9 and floors to 3, while 3.6 becomes 4.1 and floors to
            // 4. Without Settings the position is left unrounded and unclamped, and the fireball
            // preview that uses it is skipped.
            Vector2 mousePosition = manager.MousePosition + 0.5f * Vector2.One;
            if (manager.Settings != null)
            {
                mousePosition = new Vector2((int)Math.Floor(mousePosition.X), (int)Math.Floor(mousePosition.Y));
                // The column is clamped to the range MapRectangle.X through MapRectangle.Width.
                // Width serves as the last column index here, as it does in the column loops
                // further down, so the cursor cell stays within the board's columns.
                if (mousePosition.X < Item.MapRectangle.X)
                {
                    mousePosition.X = Item.MapRectangle.X;
                }
                if (mousePosition.X > Item.MapRectangle.Width)
                {
                    mousePosition.X = Item.MapRectangle.Width;
                }
                // target is filled only when the first queued shot item is a spell with Place
                // deployment, the game simulates, and a non-disposing SpellTarget sits in the
                // cursor cell. It holds the Place deployment object, not the game object, so its
                // Target and TargetMouseCursor names drive the visuals below.
                Spell.TypeClass.Place target = null;
                Item.TypeClass shootItem = GetShootItem(0);
                if(shootItem is Spell.TypeClass && ((Spell.TypeClass)shootItem).Deployment is Spell.TypeClass.Place && global::Game.Game.Instance.Simulating)
                {
                    foreach(GameObject gameObject in GameObject.GameObjects[mousePosition])
                    {
                        if(gameObject is SpellTarget && !((Item)gameObject).Disposing)
                        {
                            target = (Spell.TypeClass.Place)((Spell.TypeClass)shootItem).Deployment;
                            break;
                        }
                    }
                }
                // The preview emitter is created once per hover. While it exists this block is
                // skipped, and the block further down disposes it when the cursor leaves a valid
                // target, so the next hover builds a fresh one.
                if(target != null && manager.targetParticleEffect == null)
                {
                    manager.targetParticleEffect = new Particle.Emitter(target.Target)
                    {
                        Layer = manager.Layer
                    };
                    // A Flood preview is clipped to the board. The two corners span from half a
                    // cell outside the first row and column of MapRectangle to half a cell past
                    // the last column, on the shooter's row.
                    if (shootItem is Flood.TypeClass)
                    {
                        Vector2[] points = new Vector2[]
                        {
                            new Vector2(Item.MapRectangle.X - 0.5f, Item.MapRectangle.Y - 0.5f),
                            new Vector2(Item.MapRectangle.Width + 0.5f, manager.Position.Y + 0.5f)
                        };
                        for (int i = 0; i < 2; ++i)
                        {
                            // Each corner is converted from cell units to screen units. Half the
                            // layer's base size, divided by the isometric scale, is added; the
                            // inverse of FromViewport is applied; the point is recentred on the
                            // graphics viewport and scaled by the larger of the two
                            // BaseSize-to-viewport ratios.
                            points[i] = Vector2.Transform(
                                points[i] + 0.5f * new Vector2(Sprite.Layers[manager.targetParticleEffect.Layer].Base.Width, Sprite.Layers[manager.targetParticleEffect.Layer].Base.Height)
                                    / new Vector2(
                                        Sprite.Layers[manager.targetParticleEffect.Layer].Viewport.IsometricTranslation.X.X,
                                        Sprite.Layers[manager.targetParticleEffect.Layer].Viewport.IsometricTranslation.Y.Y),
                                Matrix.Invert(Sprite.Layers[manager.targetParticleEffect.Layer].FromViewport));
                            points[i] -= 0.5f * new Vector2(manager.GraphicsDevice.Viewport.Width, manager.GraphicsDevice.Viewport.Height);
                            points[i] *= Math.Max(manager.Game.Settings.BaseSize.X / manager.GraphicsDevice.Viewport.Width, manager.Game.Settings.BaseSize.Y / manager.GraphicsDevice.Viewport.Height);
                        }
                        // The rectangle's X and Y are the midpoint of the two corners, and its
                        // width and height are their difference. Example: corners (-100, -50) and
                        // (100, 150) give X 0, Y 50, width 200 and height 200.
                        manager.targetParticleEffect.ClipRectangle = new Rectangle(
                            (int)Math.Round(points[0].X + 0.5f * (points[1].X - points[0].X)),
                            (int)Math.Round(points[0].Y + 0.5f * (points[1].Y - points[0].Y)),
                            (int)Math.Round(points[1].X - points[0].X),
                            (int)Math.Round(points[1].Y - points[0].Y));
                    }
                }
                if (manager.targetParticleEffect != null)
                {
                    // The preview follows the rounded cursor cell on every update. A Flood preview
                    // keeps only the row, with X pinned to 0.
                    manager.targetParticleEffect.Position = mousePosition;
                    if(shootItem is Flood.TypeClass)
                    {
                        manager.targetParticleEffect.Position = new Vector2(0, manager.targetParticleEffect.Position.Y);
                    }
                    // Losing the target removes the preview in the same update, so no preview is
                    // left over a cell that is no longer a valid target.
                    if (target == null)
                    {
                        manager.targetParticleEffect.Dispose();
                        manager.targetParticleEffect = null;
                    }
                }
                // The cursor is swapped only when it is an emitter. defaultMouseCursor is static
                // and is captured from the first emitter cursor seen, so it keeps that original
                // name across calls; if the name is empty, no swapping takes place.
                if (global::Game.Game.Instance.MouseCursor is Particle.Emitter)
                {
                    if (defaultMouseCursor == null)
                    {
                        defaultMouseCursor = ((Particle.Emitter)global::Game.Game.Instance.MouseCursor).Name;
                    }
                    if(!string.IsNullOrEmpty(defaultMouseCursor))
                    {
                        string mouseCursor = target != null ? target.TargetMouseCursor : defaultMouseCursor;
                        // Recreating only when the name differs keeps an unchanged cursor from
                        // being rebuilt every update. The new emitter takes the old one's layer
                        // and position, so it appears where the old one was.
                        if (((Particle.Emitter)global::Game.Game.Instance.MouseCursor).Name != mouseCursor)
                        {
                            int layer = global::Game.Game.Instance.MouseCursor.Layer;
                            Vector2 position = global::Game.Game.Instance.MouseCursor.Position;
                            ((Particle.Emitter)global::Game.Game.Instance.MouseCursor).Dispose();
                            global::Game.Game.Instance.MouseCursor = new Particle.Emitter(mouseCursor);
                            global::Game.Game.Instance.MouseCursor.Layer = layer;
                            global::Game.Game.Instance.MouseCursor.Position = position;
                        }
                    }
                }
            }
            // Set when any group is accepted in this call; near the end of the method it triggers
            // the match generation sound.
            bool matched = false;
            // Every shot item display callback is called with false at the start of each update.
            foreach (Action<bool> shootItemDisplay in manager.shootItemDisplays)
            {
                shootItemDisplay(false);
            }
            // When coins are to be won and the first coin icon entry is null, that null entry is
            // removed and all remaining icons are made visible. The null test lets this run once
            // for each null that reaches the front.
            if (manager.CoinsWin.Count > 0 && manager.coinIconParticleEffects.Count > 0 && manager.coinIconParticleEffects[0] == null)
            {
                manager.coinIconParticleEffects.RemoveAt(0);
                foreach (Particle.Emitter coinIconParticleEffect in manager.coinIconParticleEffects)
                {
                    coinIconParticleEffect.Visible = true;
                }
            }
            // Marks that icons were appended in this call, which suppresses the per-icon refill
            // effect further down for this update only.
            bool missLeftRefilled = false;
            // More than two entries are required, so that at least two icons remain after the null
            // first entry is removed to measure the spacing from.
            if (manager.missLeftParticleEffects.Count > 2 && manager.missLeftParticleEffects[0] == null)
            {
                missLeftRefilled = true;
                manager.missLeftParticleEffects.RemoveAt(0);
                // The comparer is given the sign of the first remaining icon's X. After sorting,
                // the offset between the first two icons is the step used to place each new icon
                // after the last one.
                int sign = manager.missLeftParticleEffects[0].Position.X < 0 ? -1 : 1;
                manager.missLeftParticleEffects.Sort(new HorizontalEmitterOrder { sign = sign }.Compare);
                Vector2 difference = manager.missLeftParticleEffects[1].Position - manager.missLeftParticleEffects[0].Position;
                // Clones of the last icon are appended, hidden, each one step further along, until
                // there are DropAfterMisses icons. Example: icons at X 10 and 12 give a step of 2,
                // so a third icon goes at 14 and a fourth at 16.
                while (manager.missLeftParticleEffects.Count < manager.DropAfterMisses)
                {
                    Particle.Emitter missLeftParticleEffect = new Particle.Emitter(manager.missLeftParticleEffects[manager.missLeftParticleEffects.Count - 1].Name);
                    missLeftParticleEffect.Layer = manager.missLeftParticleEffects[manager.missLeftParticleEffects.Count - 1].Layer;
                    missLeftParticleEffect.Position = manager.missLeftParticleEffects[manager.missLeftParticleEffects.Count - 1].Position + difference;
                    missLeftParticleEffect.Visible = false;
                    manager.missLeftParticleEffects.Add(missLeftParticleEffect);
                }
            }
            // Icon i is shown while i + 1 <= dropAfterMisses - missCount, so at most that many
            // icons are visible. Example: dropAfterMisses 5 and missCount 2 show indices 0 to 2
            // and hide 3 and 4.
            for (int i = 0; i < manager.missLeftParticleEffects.Count; ++i)
            {
                if (manager.missLeftParticleEffects[i].Visible != (i + 1 <= dropAfterMisses - missCount))
                {
                    bool oldVisible = manager.missLeftParticleEffects[i].Visible;
                    manager.missLeftParticleEffects[i].Visible = i + 1 <= dropAfterMisses - missCount;
                    if (oldVisible != manager.missLeftParticleEffects[i].Visible && manager.Settings != null)
                    {
                        // An icon becoming hidden means a miss was spent. The consumed effect
                        // plays at that icon, and when no misses remain the no-miss effect also
                        // plays at the no-miss indicator.
                        if (oldVisible)
                        {
                            if (!string.IsNullOrEmpty(manager.Settings.MissLeftConsumed))
                            {
                                Particle.Emitter missLeftConsumed = new Particle.Emitter(manager.Settings.MissLeftConsumed);
                                missLeftConsumed.AutoDispose = true;
                                missLeftConsumed.Layer = manager.missLeftParticleEffects[i].Layer;
                                missLeftConsumed.Position = manager.missLeftParticleEffects[i].Position;
                            }
                            if (dropAfterMisses - missCount == 0 && manager.noMissLeftParticleEffect != null && !string.IsNullOrEmpty(manager.Settings.NoMissLeft))
                            {
                                Particle.Emitter noMissLeft = new Particle.Emitter(manager.Settings.NoMissLeft);
                                noMissLeft.AutoDispose = true;
                                noMissLeft.Layer = manager.noMissLeftParticleEffect.Layer;
                                noMissLeft.Position = manager.noMissLeftParticleEffect.Position;
                            }
                        }
                        else if (!missLeftRefilled && !string.IsNullOrEmpty(manager.Settings.MissLeftRefilled))
                        {
                            // An icon reappearing outside a refill in this call plays the refilled
                            // effect, for example after a matched MissEraser lowers missCount
                            // further down.
                            Particle.Emitter missLeftRefilledEffect = new Particle.Emitter(manager.Settings.MissLeftRefilled);
                            missLeftRefilledEffect.AutoDispose = true;
                            missLeftRefilledEffect.Layer = manager.missLeftParticleEffects[i].Layer;
                            missLeftRefilledEffect.Position = manager.missLeftParticleEffects[i].Position;
                        }
                    }
                }
            }
            // The board is resolved only while nothing waits in manager.disposing. While entries
            // remain, the branch at the end of the method drains them first, so matches, drops and
            // rises wait until the removals have played out.
            if (global::Game.Game.Instance.Simulating && manager.disposing.Count == 0)
            {
                // Records whether any movement was pending at the start of this update. This lets
                // the drop test further down run on the same update in which the movement
                // finishes.
                bool gravity = Moving.Count > 0;
                LinkedList<Item> lowestItems = null;
                float moveSpeed = 0;
                // Movement is held back until suspendRiseUntil. Matches, spells and disposals push
                // that time forward so their effects play before items shift.
                LinkedList<MoveDescription>.LinkedListNode<MoveDescription> movingNode = Moving.First;
                if (global::Game.Game.Instance.SimulationTime >= manager.suspendRiseUntil)
                {
                    while (movingNode != null)
                    {
                        // A speed of zero counts as positive. moveSpeed carries a signed value
                        // across descriptions: the sign comes from the current description, and
                        // the size from Math.Max of the previous signed value and this speed's
                        // size. Example: speeds 3 then -2 give 3 then -3, but speeds -5 then 1
                        // give -5 then 1.
                        int moveSign = movingNode.Value.Speed == 0 ? 1 : Math.Sign(movingNode.Value.Speed);
                        moveSpeed = moveSign * Math.Max(moveSpeed, Math.Abs(movingNode.Value.Speed));
                        LinkedList<MoveDescription>.LinkedListNode<MoveDescription> nextMovingNode = movingNode.Next;
                        // The offset that remains along Y between an item and its target cell,
                        // falling from 1 to 0 at Speed cells per unit of SimulationTime. It is
                        // measured from the latest of the description's start, the end of the rise
                        // suspension and the last disposal. Example: speed 4 with 0.1 elapsed
                        // gives 1 - 0.4 = 0.6, on the side given by moveSign.
                        Vector2 const2 = moveSign * Vector2.Clamp(new Vector2(0, (float)(1 - (global::Game.Game.Instance.SimulationTime - Math.Max(manager.suspendRiseUntil, Math.Max(manager.disposeEndTime, movingNode.Value.StartTime))) * Math.Abs(movingNode.Value.Speed))), Vector2.Zero, Vector2.One);
                        foreach (Item item in movingNode.Value.Items)
                        {
                            // moveSpeed and const2 do not change inside this loop, so all items of
                            // one description either snap together or move together. A snapped
                            // item gets its target as both Position and CurrentPosition, and joins
                            // lowestItems to be resolved.
                            if (float.IsPositiveInfinity(moveSpeed) || const2 == Vector2.Zero)
                            {
                                item.CurrentPosition = item.Position = item.MoveTo.Position;
                                if (lowestItems == null)
                                {
                                    (lowestItems = new LinkedList<Item>()).AddLast(item);
                                }
                                else
                                {
                                    // lowestItems stays sorted by Y, then by X. The scan goes back
                                    // from the tail to the first entry that sorts before the new
                                    // item. Example: with (x, y) entries (0, 2) and (1, 3),
                                    // inserting (0, 3) stops at (0, 2) and goes between the two.
                                    // If no entry sorts before the item, it becomes the first
                                    // entry.
                                    LinkedList<Item>.LinkedListNode<Item> node = lowestItems.Last;
                                    while (node != null)
                                    {
                                        if (node.Value.Position.Y < item.Position.Y || node.Value.Position.Y == item.Position.Y && node.Value.Position.X < item.Position.X)
                                        {
                                            lowestItems.AddAfter(node, item);
                                            break;
                                        }
                                        node = node.Previous;
                                        if (node == null)
                                        {
                                            lowestItems.AddFirst(item);
                                        }
                                    }
                                }
                                // The finished description leaves Moving. nextMovingNode was read
                                // before this, so iteration continues past the removed node.
                                Moving.Remove(movingNode);
                            }
                            else
                            {
                                item.Position = item.MoveTo.Position + const2;
                            }
                        }
                        movingNode = nextMovingNode;
                    }
                    // Once the suspension has passed, its latency is cleared and the dispose
                    // latency returns to the settings value, replacing any spell-specific latency
                    // set in the spell branch.
                    manager.suspendRiseLatency = 0;
                    manager.disposeLatency = manager.Settings != null ? manager.Settings.DisposeLatency : 0;
                }
                // For each board column, keeps the landed non-spell item with the smallest Y
                // together with its ShotTime. The collision effects near the end of the method are
                // played from it.
                KeyValuePair<double, Item>[] shotTimes = null;
                // A negative moveSpeed means a drop description, with its negated DropSpeed, was
                // processed in this update. Landed items are resolved only when no drop is under
                // way.
                if (moveSpeed >= 0)
                {
                    if (lowestItems != null)
                    {
                        Shooter.MoveDescription moveDescription = null;
                        // Each resolving pass stamps the items that come to rest in it with a new
                        // arrivedGeneration. A match group is accepted only if at least one member
                        // carries an older stamp, that is, it was already resting before this
                        // pass.
                        ++arrivedGeneration;
                        for (LinkedList<Item>.LinkedListNode<Item> node = lowestItems.First, nextNode; node != null; node = nextNode)
                        {
                            nextNode = node.Next;
                            // An item rests when it reaches the MapRectangle.Y row, when it is a
                            // spell not deployed by Shoot, or when the next cell toward
                            // MapRectangle.Y holds a non-disposing Placeable whose Position equals
                            // its MoveTo position.
                            bool landed = node.Value.CurrentPosition.Y == Item.MapRectangle.Y || node.Value is Spell && !(((Spell)node.Value).Type.Deployment is Spell.TypeClass.Shoot);
                            if (!landed)
                            {
                                foreach (GameObject gameObject in GameObject.GameObjects[node.Value.CurrentPosition - Vector2.UnitY])
                                {
                                    if(gameObject is Placeable && !((Item)gameObject).Disposing && ((Particle.Emitter)gameObject).Position == gameObject.MoveTo.Position)
                                    {
                                        landed = true;
                                        break;
                                    }
                                }
                            }
                            // An item with nothing to rest on is sent one more cell toward
                            // MapRectangle.Y at the current moveSpeed. It leaves lowestItems and
                            // is resolved again after that step completes.
                            if (!landed)
                            {
                                node.Value.MoveTo.Position = ((Particle.Emitter)node.Value).Position - Vector2.UnitY;
                                lowestItems.Remove(node);
                                if (moveDescription == null)
                                {
                                    moveDescription = new Shooter.MoveDescription(global::Game.Game.Instance.SimulationTime, moveSpeed);
                                }
                                moveDescription.Items.AddLast(node);
                            }
                            else
                            {
                                // Any running animation is cleared when the item comes to rest.
                                if (!string.IsNullOrEmpty(((Particle.Emitter)node.Value).Animation))
                                {
                                    ((Particle.Emitter)node.Value).SetAnimation(null, 0, 0, 0, false);
                                }
                                node.Value.ArrivedGeneration = arrivedGeneration;
                                if (node.Value is Spell)
                                {
                                    // A positive ShotTime marks a spell still in flight. On
                                    // landing it is replaced by minus the landing time, so
                                    // SimulationTime + ShotTime below gives the time since
                                    // landing, and the colliding effect plays just once.
                                    if (node.Value.ShotTime > 0)
                                    {
                                        node.Value.ShotTime = -global::Game.Game.Instance.SimulationTime;
                                        if (!string.IsNullOrEmpty(((Spell)node.Value).Type.CollidingShoot))
                                        {
                                            Particle.Emitter collidingShoot = new Particle.Emitter(((Spell)node.Value).Type.CollidingShoot);
                                            collidingShoot.AutoDispose = true;
                                            collidingShoot.Layer = ((Particle.Emitter)node.Value).Layer;
                                            // A Lightning deployed by Shoot plays its effect one
                                            // cell toward MapRectangle.Y from its own cell.
                                            collidingShoot.Position = ((Particle.Emitter)node.Value).Position - (node.Value is Lightning && ((Lightning)node.Value).Type.Deployment is Spell.TypeClass.Shoot ? Vector2.UnitY : Vector2.Zero);
                                            // A Flood effect gets the same board clip as the
                                            // cursor preview near the top of the method.
                                            if(node.Value is Flood)
                                            {
                                                Vector2[] points = new Vector2[]
                                                {
                                                    new Vector2(Item.MapRectangle.X - 0.5f, Item.MapRectangle.Y - 0.5f),
                                                    new Vector2(Item.MapRectangle.Width + 0.5f, manager.Position.Y + 0.5f)
                                                };
                                                for (int i = 0; i < 2; ++i)
                                                {
                                                    points[i] = Vector2.Transform(
                                                        points[i] + 0.5f * new Vector2(Sprite.Layers[((Particle.Emitter)node.Value).Layer].Base.Width, Sprite.Layers[((Particle.Emitter)node.Value).Layer].Base.Height)
                                                            / new Vector2(
                                                                Sprite.Layers[((Particle.Emitter)node.Value).Layer].Viewport.IsometricTranslation.X.X,
                                                                Sprite.Layers[((Particle.Emitter)node.Value).Layer].Viewport.IsometricTranslation.Y.Y),
                                                        Matrix.Invert(Sprite.Layers[((Particle.Emitter)node.Value).Layer].FromViewport));
                                                    points[i] -= 0.5f * new Vector2(manager.GraphicsDevice.Viewport.Width, manager.GraphicsDevice.Viewport.Height);
                                                    points[i] *= Math.Max(manager.Game.Settings.BaseSize.X / manager.GraphicsDevice.Viewport.Width, manager.Game.Settings.BaseSize.Y / manager.GraphicsDevice.Viewport.Height);
                                                }
                                                collidingShoot.ClipRectangle = new Rectangle(
                                                    (int)Math.Round(points[0].X + 0.5f * (points[1].X - points[0].X)),
                                                    (int)Math.Round(points[0].Y + 0.5f * (points[1].Y - points[0].Y)),
                                                    (int)Math.Round(points[1].X - points[0].X),
                                                    (int)Math.Round(points[1].Y - points[0].Y));
                                            }
                                        }
                                    }
                                    // While the time since landing is within PostShotLatency, the
                                    // spell is kept out of resolution by placing it in a
                                    // description with infinite speed. That description snaps on
                                    // the next update and the spell lands again, so its effect
                                    // waits until the latency has passed. Example: latency 0.5 and
                                    // a landing at 10.0 hold the spell until 10.5. If a
                                    // description was already started above, the spell joins that
                                    // one instead.
                                    if (((Spell)node.Value).Type.PostShotLatency > 0 && global::Game.Game.Instance.SimulationTime + node.Value.ShotTime <= ((Spell)node.Value).Type.PostShotLatency)
                                    {
                                        lowestItems.Remove(node);
                                        if (moveDescription == null)
                                        {
                                            moveDescription = new Shooter.MoveDescription(global::Game.Game.Instance.SimulationTime, float.PositiveInfinity);
                                        }
                                        moveDescription.Items.AddLast(node);
                                    }
                                }
                                else
                                {
                                    // One slot for each column from MapRectangle.X to
                                    // MapRectangle.Width inclusive, indexed by X - MapRectangle.X.
                                    // A slot is replaced when the new item has a smaller Y.
                                    if(shotTimes == null)
                                    {
                                        shotTimes = new KeyValuePair<double, Item>[Item.MapRectangle.Width - Item.MapRectangle.X + 1];
                                    }
                                    if(shotTimes[(int)((Particle.Emitter)node.Value).Position.X - Item.MapRectangle.X].Value == null || ((Particle.Emitter)shotTimes[(int)((Particle.Emitter)node.Value).Position.X - Item.MapRectangle.X].Value).Position.Y > ((Particle.Emitter)node.Value).Position.Y)
                                    {
                                        shotTimes[(int)((Particle.Emitter)node.Value).Position.X - Item.MapRectangle.X] = new KeyValuePair<double, Item>(node.Value.ShotTime, node.Value);
                                    }
                                }
                            }
                        }
                        // collateralDamaged collects the cells emptied in this pass; after the
                        // loop they drive neighbour damage, falling, disconnection and rising.
                        // valids collects spell area cells, which neighbour damage skips.
                        LinkedList<Vector2> collateralDamaged = null;
                        LinkedList<Vector2> valids = null;
                        // The count before the pass lets the pass tell how many items it matched,
                        // for the running mean position and for the reward thresholds.
                        uint oldMatchCount = matchCount;
                        Vector2 matchPosition = Vector2.Zero;
                        foreach (Item item in lowestItems)
                        {
                            // Items already disposed (NaN X) or queued for disposal are skipped,
                            // since an earlier item in this pass may have claimed them.
                            if (!float.IsNaN(item.CurrentPosition.X) && !item.Disposing)
                            {
                                // Any resolved item hides the no-miss field markers and the
                                // no-miss indicator. They are rebuilt further down when no misses
                                // remain.
                                if(manager.fieldBackgroundsNoMiss.First != null && manager.fieldBackgroundsNoMiss.First.Value.Visible)
                                {
                                    foreach (Particle.Emitter fieldBackgroundNoMiss in manager.fieldBackgroundsNoMiss)
                                    {
                                        fieldBackgroundNoMiss.Visible = false;
                                    }
                                    if(manager.noMissLeftParticleEffect != null && manager.noMissLeftParticleEffect.Visible)
                                    {
                                        manager.noMissLeftParticleEffect.Visible = false;
                                    }
                                }
                                LinkedList<Item> matches = null;
                                Matchable.TypeClass matchTypeToReplace = null;
                                if (item is Matchable)
                                {
                                    // A matchable that shares its cell with a Buried item is not
                                    // matched from. countGeneration advances before each
                                    // GetMatches call.
                                    if(IsItem<Buried>(item.CurrentPosition) == null)
                                    {
                                        ++countGeneration;
                                        GetMatches((Matchable)item, ref matches);
                                        if (matches != null)
                                        {
                                            // Members standing on the shooter's row are removed
                                            // from the group before its size is checked.
                                            for (LinkedList<Item>.LinkedListNode<Item> removeNode = matches.First, nextRemoveNode; removeNode != null; removeNode = nextRemoveNode)
                                            {
                                                nextRemoveNode = removeNode.Next;
                                                if (((Particle.Emitter)removeNode.Value).Position.Y == manager.Position.Y)
                                                {
                                                    matches.Remove(removeNode);
                                                }
                                            }
                                            bool matchesOk = false;
                                            // A group counts only with three or more members and
                                            // at least one member that did not arrive in this
                                            // pass.
                                            if (matches.Count >= 3)
                                            {
                                                foreach (Item match in matches)
                                                {
                                                    if (match.ArrivedGeneration != arrivedGeneration)
                                                    {
                                                        matchesOk = true;
                                                        // For an item that was not shot (NaN ShotTime), the
                                                        // group is rejected when the checked member's type
                                                        // is listed in NoIndirectMatches and every member
                                                        // has that same type. A group of mixed types still
                                                        // passes.
                                                        if (double.IsNaN(item.ShotTime))
                                                        {
                                                            foreach (ItemItem noIndirectMatch in manager.NoIndirectMatches)
                                                            {
                                                                if (noIndirectMatch.Item == match.Type)
                                                                {
                                                                    matchesOk = false;
                                                                    foreach (Item match2 in matches)
                                                                    {
                                                                        if (noIndirectMatch.Item != match2.Type)
                                                                        {
                                                                            matchesOk = true;
                                                                            break;
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        if (!matchesOk)
                                                        {
                                                            break;
                                                        }
                                                        // A running mean of every item matched in this pass.
                                                        // With n = matchCount - oldMatchCount, the mean
                                                        // becomes (n - 1) / n of itself plus 1 / n of the
                                                        // new position. Example: (2, 0) then (4, 0) give (2,
                                                        // 0), then (3, 0).
                                                        matched = true;
                                                        foreach (Item matchedItem in matches)
                                                        {
                                                            ++matchCount;
                                                            matchPosition = (matchCount - oldMatchCount - 1) / (float)(matchCount - oldMatchCount) * matchPosition + 1 / (float)(matchCount - oldMatchCount) * ((Particle.Emitter)matchedItem).Position;
                                                        }
                                                        if (manager.Settings == null)
                                                        {
                                                            break;
                                                        }
                                                        // An accepted group delays further movement by
                                                        // PreRiseLatency, moving suspendRiseUntil forward
                                                        // without lowering it.
                                                        manager.suspendRiseLatency = Math.Max(manager.suspendRiseLatency, manager.Settings.PreRiseLatency);
                                                        manager.suspendRiseUntil = Math.Max(manager.suspendRiseUntil, global::Game.Game.Instance.SimulationTime + manager.suspendRiseLatency);
                                                        break;
                                                    }
                                                }
                                            }
                                            if (!matchesOk)
                                            {
                                                matches = null;
                                            }
                                            else
                                            {
                                                // The Direct list applies to a shot item and the
                                                // Indirect list to one that was not shot. The worth
                                                // is picked by group size minus three, clamped to
                                                // the last entry; an empty list gives 0. Example:
                                                // worths [1, 2, 4] give 2 for four members and 4 for
                                                // seven.
                                                ShooterSettings.TypeClass.ManaForMatchesValue manaForMatches = manager.Settings != null ? manager.Settings.ManaForMatches : new ShooterSettings.TypeClass.ManaForMatchesValue();
                                                List<ShooterSettings.TypeClass.ManaForMatchesValue.WorthItem> manaForMatch = !double.IsNaN(item.ShotTime) ? manaForMatches.Direct : manaForMatches.Indirect;
                                                float manaForMatchWorth = manaForMatch.Count > matches.Count - 3 ? manaForMatch[matches.Count - 3].Worth : manaForMatch.Count > 0 ? manaForMatch[manaForMatch.Count - 1].Worth : 0;
                                                if (manaForMatchWorth != 0)
                                                {
                                                    if (manager.Settings != null)
                                                    {
                                                        // The multiplier is the largest WorthMultiplier
                                                        // among the entries whose item type occurs in the
                                                        // group, or 1 when no entry's type does.
                                                        float manaWorthMultiplier = float.NaN;
                                                        foreach (ShooterSettings.TypeClass.ItemWorthMultiplierItem itemWorthMultiplier in manager.Settings.ManaForMatchesMultiplier)
                                                        {
                                                            foreach (Item match in matches)
                                                            {
                                                                if (match.Type == itemWorthMultiplier.Item && (float.IsNaN(manaWorthMultiplier)
                                                                    || manaWorthMultiplier < itemWorthMultiplier.WorthMultiplier))
                                                                {
                                                                    manaWorthMultiplier = itemWorthMultiplier.WorthMultiplier;
                                                                }
                                                            }
                                                        }
                                                        if (float.IsNaN(manaWorthMultiplier))
                                                        {
                                                            manaWorthMultiplier = 1;
                                                        }
                                                        // Score gains worth times the one-star score
                                                        // multiplier times that multiplier. The display
                                                        // shows the value truncated to a whole number, and
                                                        // is refreshed only while CoinsWin is empty.
                                                        manager.score += manaForMatchWorth * manager.Settings.ScoreFromManaMultiplier.When1Star * manaWorthMultiplier;
                                                        if(manager.scoreDisplay != null && manager.CoinsWin.Count == 0)
                                                        {
                                                            manager.scoreDisplay.Text = ((uint)manager.score).ToString();
                                                        }
                                                    }
                                                    // Each spell button callback receives the mana worth
                                                    // with a null spell type.
                                                    foreach (Action<float, Spell.TypeClass> spellButton in manager.spellButtons)
                                                    {
                                                        spellButton(manaForMatchWorth, null);
                                                    }
                                                    if (manager.spellButtons.Count > 0)
                                                    {
                                                        if(!string.IsNullOrEmpty(manager.Settings != null ? manager.Settings.ManaForMatch : ""))
                                                        {
                                                            // The mana text effect appears at the mean position
                                                            // of the group's members, on the resolving item's
                                                            // layer.
                                                            Vector2 average = Vector2.Zero;
                                                            foreach (Item match in matches)
                                                            {
                                                                average += ((Particle.Emitter)match).Position;
                                                            }
                                                            average /= matches.Count;
                                                            Particle.Emitter manaForMatchEffect = new Particle.Emitter(manager.Settings != null ? manager.Settings.ManaForMatch : "");
                                                            manaForMatchEffect.Text = manaForMatchWorth.ToString();
                                                            manaForMatchEffect.AutoDispose = true;
                                                            manaForMatchEffect.Layer = ((Particle.Emitter)item).Layer;
                                                            manaForMatchEffect.Position = average;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // Whether or not it matched, a landed matchable damages
                                        // the CustomizableDestructible in the next cell toward
                                        // MapRectangle.Y when its HitBottom is Any, or when it is
                                        // Direct and the item was shot.
                                        CustomizableDestructible isCollateralDamaged = IsItem<CustomizableDestructible>(item.CurrentPosition - Vector2.UnitY);
                                        if (isCollateralDamaged != null
                                            && (isCollateralDamaged.Type.HitBottom == CustomizableDestructible.TypeClass.HitBottomValue.Any
                                                || isCollateralDamaged.Type.HitBottom == CustomizableDestructible.TypeClass.HitBottomValue.Direct
                                                    && !double.IsNaN(item.ShotTime))
                                            && !float.IsNaN(isCollateralDamaged.CurrentPosition.X)
                                            && !isCollateralDamaged.Disposing)
                                        {
                                            // A damaged Buried counts as an emptied cell only if
                                            // no other resting, non-disposing item shares its
                                            // cell. Otherwise the cell stays occupied and triggers
                                            // no neighbour damage, falls or rises.
                                            if (!(isCollateralDamaged is Buried))
                                            {
                                                (collateralDamaged != null ? collateralDamaged : collateralDamaged = new LinkedList<Vector2>()).AddLast(isCollateralDamaged.CurrentPosition);
                                            }
                                            else
                                            {
                                                bool notClumped = true;
                                                foreach (GameObject gameObject in GameObject.GameObjects[isCollateralDamaged.CurrentPosition])
                                                {
                                                    if (gameObject is Item && !((Item)gameObject).Disposing && ((Particle.Emitter)gameObject).Position == gameObject.MoveTo.Position && gameObject != isCollateralDamaged)
                                                    {
                                                        notClumped = false;
                                                        break;
                                                    }
                                                }
                                                if (notClumped)
                                                {
                                                    (collateralDamaged != null ? collateralDamaged : collateralDamaged = new LinkedList<Vector2>()).AddLast(isCollateralDamaged.CurrentPosition);
                                                }
                                            }
                                            // Disposal is queued with the type's Removing effect.
                                            // The Disposing flag keeps the item from being queued
                                            // twice.
                                            if (!isCollateralDamaged.Disposing)
                                            {
                                                isCollateralDamaged.Disposing = true;
                                                manager.disposing.AddLast(new KeyValuePair<Item, string>(isCollateralDamaged, isCollateralDamaged is Buried ? ((Buried)isCollateralDamaged).Type.Removing :
                                                    isCollateralDamaged is Blocker ? ((Blocker)isCollateralDamaged).Type.Removing : ""));
                                            }
                                        }
                                    }
                                }
                                else if(item is Spell)
                                {
                                    // Set unless CreatedByMatchIncludesSpells is Direct. While it
                                    // is set, CreatedByMatch does not replace the items this spell
                                    // removes.
                                    manager.wasSpell = !(manager.CreatedByMatchIncludesSpells == CreatedByMatchIncludesSpellsValue.Direct);
                                    // The spell's cell is saved before its emitter is disposed,
                                    // because the spell's effect is built around that cell.
                                    Vector2 center = item.CurrentPosition;
                                    ((Particle.Emitter)item).Dispose();
                                    if(matches == null)
                                    {
                                        matches = new LinkedList<Item>();
                                    }
                                    if(item is FireBall)
                                    {
                                        // The fireball's targets within its radius and shape
                                        // around the centre are gathered into matches, with valids
                                        // passed by reference.
                                        GetFireBallTargets((float)((FireBall)item).Type.Radius, center, matches, null, ref valids, ((FireBall)item).Type.Shape);
                                        // A Recolor fireball turns its targets into one matchable
                                        // type: that of a matchable in the hit cell if there is
                                        // one, otherwise a random pick.
                                        if(((FireBall)item).Type.Effect == FireBall.TypeClass.EffectValue.Recolor)
                                        {
                                            foreach(GameObject gameObject in GameObject.GameObjects[center - (((FireBall)item).Type.Deployment is Spell.TypeClass.Shoot ? Vector2.UnitY : Vector2.Zero)])
                                            {
                                                if(gameObject is Matchable)
                                                {
                                                    matchTypeToReplace = (Matchable.TypeClass)gameObject.Type;
                                                    break;
                                                }
                                            }
                                            if(matchTypeToReplace == null)
                                            {
                                                // The random index counts down through Matchables.
                                                // Once it reaches zero, the first type at or after
                                                // that index that is a Matchable.TypeClass is taken,
                                                // so non-matchable entries are passed over rather
                                                // than drawn again.
                                                int randomMatchTypeIndex = RandomForFireBall.Next(Matchables.Count);
                                                foreach(Item.TypeClass itemType in Matchables)
                                                {
                                                    if(randomMatchTypeIndex-- <= 0)
                                                    {
                                                        if(itemType is Matchable.TypeClass)
                                                        {
                                                            matchTypeToReplace = (Matchable.TypeClass)itemType;
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // A Tendril removes only its own cell.
                                    if(item is Tendril)
                                    {
                                        AddValid(center, matches, null, ref valids);
                                    }
                                    if (item is Flood)
                                    {
                                        // Flood clears DeleteCount rows in every column, ending
                                        // just before a base row. The base row is the shooter's
                                        // row for Static deployment, and centre Y + DeleteCount
                                        // otherwise. Example: centre Y 2 with DeleteCount 3 clears
                                        // rows 4, 3 and 2; Static with the shooter on row 10
                                        // clears rows 9, 8 and 7.
                                        for (int x = Item.MapRectangle.X; x <= Item.MapRectangle.Width; ++x)
                                        for(int y = (int)(((Flood)item).Type.Deployment is Spell.TypeClass.Static ? manager.Position.Y : center.Y + ((Flood)item).Type.DeleteCount) - 1; y >= (int)(((Flood)item).Type.Deployment is Spell.TypeClass.Static ? manager.Position.Y : center.Y + ((Flood)item).Type.DeleteCount) - ((Flood)item).Type.DeleteCount; --y)
                                        {
                                            AddValid(new Vector2(x, y), matches, null, ref valids);
                                        }
                                    }
                                    if (item is Lightning)
                                    {
                                        // Lightning looks for a SpellTarget in its hit cell,
                                        // preferring one that is not Buried and falling back to a
                                        // Buried one.
                                        SpellTarget target = null;
                                        Buried buriedTarget = null;
                                        foreach(GameObject gameObject in GameObject.GameObjects[center - (((Lightning)item).Type.Deployment is Spell.TypeClass.Shoot ? Vector2.UnitY : Vector2.Zero)])
                                        {
                                            if(gameObject is SpellTarget && !((Item)gameObject).Disposing)
                                            {
                                                if(gameObject is Buried)
                                                {
                                                    buriedTarget = (Buried)gameObject;
                                                }
                                                else
                                                {
                                                    target = (SpellTarget)gameObject;
                                                    break;
                                                }
                                            }
                                        }
                                        target = target ?? buriedTarget;
                                        if(target != null)
                                        {
                                            // Every board cell above the shooter's row, except the
                                            // target's own cell, is passed to AddValid together
                                            // with the target.
                                            for (int y = Item.MapRectangle.Y; y < manager.Position.Y; ++y)
                                            for (int x = Item.MapRectangle.X; x <= Item.MapRectangle.Width; ++x)
                                            {
                                                if(new Vector2(x, y) != ((Particle.Emitter)target).Position)
                                                {
                                                    AddValid(new Vector2(x, y), matches, target, ref valids);
                                                }
                                            }
                                            // With a DeleteCount, the found items are cut down to
                                            // DeleteCount - 1 random picks, drawn from a copy
                                            // without repeats. The items AddValid gives for the
                                            // target's own cell then go to the front of matches,
                                            // with the target itself first.
                                            if(((Lightning)item).Type.DeleteCount != 0)
                                            {
                                                LinkedList<Vector2> valids2 = null;
                                                List<Item> firstMatches = new List<Item>(matches.Count);
                                                foreach(Item match in matches)
                                                {
                                                    firstMatches.Add(match);
                                                }
                                                matches.Clear();
                                                for(int i = 0; i < ((Lightning)item).Type.DeleteCount - 1 && firstMatches.Count > 0; ++i)
                                                {
                                                    int nextFirstMatch = RandomForLightning.Next(firstMatches.Count);
                                                    AddValid(((Particle.Emitter)firstMatches[nextFirstMatch]).Position, matches, null, ref valids2);
                                                    firstMatches.RemoveAt(nextFirstMatch);
                                                }
                                                LinkedList<Item> addBack = new LinkedList<Item>();
                                                AddValid(((Particle.Emitter)target).Position, addBack, null, ref valids2);
                                                foreach(Item match in addBack)
                                                {
                                                    if(match != target)
                                                    {
                                                        matches.AddFirst(match);
                                                    }
                                                }
                                                matches.AddFirst(target);
                                            }
                                        }
                                    }
                                    // If the spell removes anything, its own dispose latency paces
                                    // the removals and its PreRiseLatency delays movement.
                                    if (matches.Count > 0)
                                    {
                                        manager.disposeLatency = ((Spell)item).Type.DisposeLatency;
                                        manager.suspendRiseLatency = Math.Max(manager.suspendRiseLatency, ((Spell)item).Type.PreRiseLatency);
                                        manager.suspendRiseUntil = Math.Max(manager.suspendRiseUntil, global::Game.Game.Instance.SimulationTime + manager.suspendRiseLatency);
                                    }
                                }
                                // Each removed item updates coin counts, gives back a miss if it
                                // is a MissEraser, and may restart the seconds timer or request a
                                // drop. It is then replaced or marked as an emptied cell before
                                // its disposal is queued.
                                if (matches != null)
                                {
                                    foreach (Item match in matches)
                                    {
                                        CheckCoinCount(match.Type);
                                        if (match is MissEraser && missCount > 0)
                                        {
                                            --missCount;
                                        }
                                        // Restarting sets the timer start to now and clears any
                                        // pause, so elapsed time begins again from zero.
                                        if (manager.DropAfterSecondsResetByMatch && item is Matchable)
                                        {
                                            manager.dropAfterSecondsStartTime = global::Game.Game.Instance.SimulationTime;
                                            manager.dropAfterSecondsPauseStartTime = double.NaN;
                                        }
                                        if (item is Matchable)
                                        {
                                            foreach (ItemItem dropAfterMatched in manager.DropAfterMatched)
                                            {
                                                if (dropAfterMatched.Item == match.Type)
                                                {
                                                    manager.dropDueToMatched = true;
                                                    break;
                                                }
                                            }
                                        }
                                        // A recolor replacement comes first: a new item of the
                                        // chosen type is created on the cell of each non-Buried
                                        // match not yet disposing, and that cell is not counted as
                                        // emptied.
                                        if (matchTypeToReplace != null && !match.Disposing && !(match is Buried))
                                        {
                                            matchTypeToReplace.Create(((Particle.Emitter)match).Position);
                                        }
                                        else if (manager.CreatedByMatch != null && !manager.wasSpell && !match.Disposing && match.Type != manager.CreatedByMatch)
                                        {
                                            // Otherwise CreatedByMatch creates its type on the
                                            // cell, unless a spell caused the removal or the match
                                            // already has that type.
                                            manager.CreatedByMatch.Create(((Particle.Emitter)match).Position);
                                        }
                                        else if (!(match is Buried))
                                        {
                                            (collateralDamaged != null ? collateralDamaged : collateralDamaged = new LinkedList<Vector2>()).AddLast(match.CurrentPosition);
                                        }
                                        else
                                        {
                                            // A removed Buried counts as an emptied cell only when
                                            // no other resting, non-disposing item shares its
                                            // cell.
                                            bool notClumped = true;
                                            foreach (GameObject gameObject in GameObject.GameObjects[match.CurrentPosition])
                                            {
                                                if (gameObject is Item && !((Item)gameObject).Disposing && ((Particle.Emitter)gameObject).Position == gameObject.MoveTo.Position && gameObject != match)
                                                {
                                                    notClumped = false;
                                                    break;
                                                }
                                            }
                                            if (notClumped)
                                            {
                                                (collateralDamaged != null ? collateralDamaged : collateralDamaged = new LinkedList<Vector2>()).AddLast(match.CurrentPosition);
                                            }
                                        }
                                        if (!match.Disposing)
                                        {
                                            match.Disposing = true;
                                            // The disposal effect depends on the cause. A spell
                                            // hitting a SpellTarget uses the target type's hit
                                            // effect for that spell kind, a match uses the
                                            // matchable's Matching effect, and anything else gets
                                            // none.
                                            manager.disposing.AddLast(new KeyValuePair<Item, string>(match, item is Spell ? match is SpellTarget ? item is FireBall ? ((SpellTarget)match).Type.HitFireBall : item is Flood ? ((SpellTarget)match).Type.HitFlood
                                                : item is Lightning ? ((SpellTarget)match).Type.HitLightning : item is Tendril ? ((SpellTarget)match).Type.HitTendril : "" : "" : match is Matchable ? ((Matchable)match).Type.Matching : ""));
                                            // The spell-match achievement counts only spells whose
                                            // type is not in spellsWithInitialMana, and only
                                            // matchable victims.
                                            if(item is Spell && !manager.AchievementData.spellsWithInitialMana.Contains(((Spell)item).Type) && match is Matchable)
                                            {
                                                manager.AchievementData.IncreaseEver(AchievementDataValue.Achievement.MatchBySpell);
                                            }
                                        }
                                    }
                                }
                            }
                            // With Indirect, wasSpell lasts only for the item that set it.
                            if (manager.wasSpell && manager.CreatedByMatchIncludesSpells == CreatedByMatchIncludesSpellsValue.Indirect)
                            {
                                manager.wasSpell = false;
                            }
                            // Clearing ShotTime marks the item as no longer shot. If it comes to
                            // rest again later, it is treated as indirect for mana,
                            // NoIndirectMatches and the HitBottom rule.
                            item.ShotTime = double.NaN;
                        }
                        if (manager.Settings != null)
                        {
                            // Only the highest threshold crossed in this pass is rewarded.
                            // Example: with thresholds 10 and 20, matchCount going from 8 to 23
                            // picks 20, while going from 12 to 15 picks none.
                            ShooterSettings.TypeClass.AccumulatedMatchCountRewardItem accumulatedMatchCountReward = null;
                            foreach (ShooterSettings.TypeClass.AccumulatedMatchCountRewardItem item in manager.Settings.AccumulatedMatchCountRewards)
                            {
                                if (oldMatchCount < item.AccumulatedMatchCount && matchCount >= item.AccumulatedMatchCount)
                                {
                                    if (accumulatedMatchCountReward == null || item.AccumulatedMatchCount > accumulatedMatchCountReward.AccumulatedMatchCount)
                                    {
                                        accumulatedMatchCountReward = item;
                                    }
                                }
                            }
                            if (accumulatedMatchCountReward != null && !string.IsNullOrEmpty(accumulatedMatchCountReward.ParticleEffect))
                            {
                                // The reward effect is queued with the mean match position instead
                                // of being emitted, so rewards are spaced out by the pause handled
                                // at the end of the method.
                                KeyValuePair<double[], LinkedList<KeyValuePair<Vector2, string>>> pending = manager.pendingAccumulatedMatchCountRewards;
                                pending.Value.AddLast(new KeyValuePair<Vector2, string>(matchPosition, accumulatedMatchCountReward.ParticleEffect));
                            }
                            // The match effect plays once per pass, at the mean position of all
                            // items matched in that pass.
                            if (!string.IsNullOrEmpty(manager.Settings.Match) && matchCount > oldMatchCount)
                            {
                                Particle.Emitter matchEffect = new Particle.Emitter(manager.Settings.Match);
                                matchEffect.AutoDispose = true;
                                matchEffect.Layer = manager.Layer;
                                matchEffect.Position = matchPosition;
                            }
                        }
                        if (collateralDamaged != null)
                        {
                            LinkedList<Item> colliders = null;
                            foreach (Vector2 collateralDamageItem in collateralDamaged)
                            {
                                // For each emptied cell, the four neighbours above the shooter's
                                // row are tested for a Buried, then a MissEraser, then a Blocker.
                                // The first kind found is the one considered.
                                foreach (Vector2 colliding in new Vector2[]{ -Vector2.UnitY, -Vector2.UnitX, Vector2.UnitX, Vector2.UnitY })
                                {
                                    if ((collateralDamageItem + colliding).Y < manager.Position.Y)
                                    {
                                        for (int i = 0; i < 3; ++i)
                                        {
                                            Item collider = i == 0 ? (Item)IsItem<Buried>(collateralDamageItem + colliding)
                                                : i == 1 ? (Item)IsItem<MissEraser>(collateralDamageItem + colliding) : (Item)IsItem<Blocker>(collateralDamageItem + colliding);
                                            if (collider != null)
                                            {
                                                // A CustomizableDestructible ignores the damage when
                                                // the flag for its side facing the emptied cell is
                                                // off. The neighbour toward MapRectangle.Y uses
                                                // CollateralDamageBottom, the one at -X uses Right,
                                                // the one at +X uses Left, and the one toward the
                                                // shooter uses Top. continue then tries the next
                                                // kind in the same cell.
                                                if (collider is CustomizableDestructible
                                                    && !(colliding == -Vector2.UnitY ? ((CustomizableDestructible)collider).Type.CollateralDamageBottom :
                                                        colliding == -Vector2.UnitX ? ((CustomizableDestructible)collider).Type.CollateralDamageRight
                                                            : colliding == Vector2.UnitX ? ((CustomizableDestructible)collider).Type.CollateralDamageLeft : ((CustomizableDestructible)collider).Type.CollateralDamageTop))
                                                {
                                                    continue;
                                                }
                                                // A neighbour standing on a cell in valids is left
                                                // alone, and no other kind is tried for it.
                                                bool notValid = false;
                                                if (valids != null)
                                                {
                                                    foreach (Vector2 valid in valids)
                                                    {
                                                        if (((Particle.Emitter)collider).Position == valid)
                                                        {
                                                            notValid = true;
                                                            break;
                                                        }
                                                    }
                                                }
                                                if (notValid)
                                                {
                                                    break;
                                                }
                                                (colliders != null ? colliders : colliders = new LinkedList<Item>()).AddLast(collider);
                                                // At most one collider is taken per neighbour cell.
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                            if (colliders != null)
                            {
                                // A collider gives back a miss if it is a MissEraser and adds its
                                // cell to collateralDamaged; a Buried adds its cell only when no
                                // other resting item shares it. Its disposal is queued with its
                                // Removing effect.
                                foreach (Item item in colliders)
                                {
                                    if (!float.IsNaN(item.CurrentPosition.X) && !item.Disposing)
                                    {
                                        if (item is MissEraser && missCount > 0)
                                        {
                                            --missCount;
                                        }
                                        if (!(item is Buried))
                                        {
                                            collateralDamaged.AddLast(item.CurrentPosition);
                                        }
                                        else
                                        {
                                            bool notClumped = true;
                                            foreach (GameObject gameObject in GameObject.GameObjects[item.CurrentPosition])
                                            {
                                                if (gameObject is Item && !((Item)gameObject).Disposing && ((Particle.Emitter)gameObject).Position == gameObject.MoveTo.Position && gameObject != item)
                                                {
                                                    notClumped = false;
                                                    break;
                                                }
                                            }
                                            if (notClumped)
                                            {
                                                collateralDamaged.AddLast(item.CurrentPosition);
                                            }
                                        }
                                        if (!item.Disposing)
                                        {
                                            item.Disposing = true;
                                            manager.disposing.AddLast(new KeyValuePair<Item, string>(item, item is Buried ? ((Buried)item).Type.Removing
                                                : item is MissEraser ? ((MissEraser)item).Type.Removing : item is Blocker ? ((Blocker)item).Type.Removing : ""));
                                        }
                                    }
                                }
                            }
                            // Falling repeats in rounds. Each round scans all emptied cells,
                            // including those added by the previous round, and the loop ends when
                            // a round adds no fallers.
                            for (LinkedList<Vector2> visitNodesCollateralDamage = collateralDamaged; visitNodesCollateralDamage != null;)
                            {
                                LinkedList<Vector2> fallers = null;
                                foreach (Vector2 collateralDamageItem in collateralDamaged)
                                {
                                    // A Dropable in the cell toward MapRectangle.Y from an emptied
                                    // cell falls when it is not buried and no item stands in its
                                    // column between it and the shooter's row.
                                    Dropable isDropable = IsItem<Dropable>(collateralDamageItem - Vector2.UnitY);
                                    if (isDropable != null && IsItem<Buried>(isDropable.Position) == null)
                                    {
                                        bool pileUnder = false;
                                        for (int y = (int)isDropable.Position.Y + 1; y < manager.Position.Y; ++y)
                                        {
                                            if (IsItem<Item>(new Vector2(isDropable.Position.X, y)) != null)
                                            {
                                                pileUnder = true;
                                                break;
                                            }
                                        }
                                        if (!pileUnder)
                                        {
                                            CheckCoinCount(isDropable.Type);
                                            (fallers != null ? fallers : fallers = new LinkedList<Vector2>()).AddLast(isDropable.CurrentPosition);
                                            if (!isDropable.Disposing)
                                            {
                                                isDropable.Disposing = true;
                                                manager.disposing.AddLast(new KeyValuePair<Item, string>(isDropable, isDropable.Type.Dropping));
                                            }
                                        }
                                    }
                                }
                                if (fallers != null)
                                {
                                    foreach (Vector2 faller in fallers)
                                    {
                                        collateralDamaged.AddLast(faller);
                                    }
                                }
                                visitNodesCollateralDamage = fallers;
                            }
                            // With AllowDisconnect, each neighbour of an emptied cell that lies
                            // above the shooter's row is checked with IsConnectedToTop. Items
                            // reported as not connected are removed as a group.
                            if (manager.AllowDisconnect)
                            {
                                ulong currentConnectedGeneration = ++connectedGeneration;
                                foreach (Vector2 collateralDamageItem in collateralDamaged)
                                {
                                    foreach (Vector2 collateralDamageItemConnectedToTopCheck in new Vector2[] { -Vector2.UnitY, -Vector2.UnitX, Vector2.UnitX, Vector2.UnitY })
                                    {
                                        if ((collateralDamageItem + collateralDamageItemConnectedToTopCheck).Y < manager.Position.Y)
                                        {
                                            LinkedList<Item> connectedToTopCheck = new LinkedList<Item>();
                                            bool connected = IsConnectedToTop(collateralDamageItem + collateralDamageItemConnectedToTopCheck, connectedToTopCheck, currentConnectedGeneration);
                                            if (!connected && connectedToTopCheck.Count > 0)
                                            {
                                                // The found items are widened with other
                                                // non-disposing items that share their cells. The
                                                // walk stops at lastItem, the last item originally
                                                // found, so items appended by this widening are not
                                                // widened in turn.
                                                Item lastItem = connectedToTopCheck.Last.Value;
                                                for (LinkedList<Item>.LinkedListNode<Item> connectedToTopCheckNode = connectedToTopCheck.First; connectedToTopCheckNode != null; connectedToTopCheckNode = connectedToTopCheckNode.Next)
                                                {
                                                    Item connectedToTopCheckItem = connectedToTopCheckNode.Value;
                                                    foreach (GameObject gameObject in GameObject.GameObjects[connectedToTopCheckItem.CurrentPosition])
                                                    {
                                                        if (gameObject is Item && !((Item)gameObject).Disposing && gameObject != connectedToTopCheckItem)
                                                        {
                                                            connectedToTopCheck.AddLast((Item)gameObject);
                                                        }
                                                    }
                                                    if (connectedToTopCheckItem == lastItem)
                                                    {
                                                        break;
                                                    }
                                                }
                                                // Disconnected items update coin counts, give back a
                                                // miss if they are a MissEraser, and queue the
                                                // Movable's Disconnected effect.
                                                foreach (Item item in connectedToTopCheck)
                                                {
                                                    CheckCoinCount(item.Type);
                                                    if (item is MissEraser && missCount > 0)
                                                    {
                                                        --missCount;
                                                    }
                                                    if (!item.Disposing)
                                                    {
                                                        item.Disposing = true;
                                                        manager.disposing.AddLast(new KeyValuePair<Item, string>(item, item is Movable ? ((Movable)item).Type.Disconnected : ""));
                                                    }
                                                }
                                            }
                                            // connectedGeneration advances after every check,
                                            // while the value passed to IsConnectedToTop stays the
                                            // one taken before the loop.
                                            ++connectedGeneration;
                                        }
                                    }
                                }
                            }
                            // Each emptied cell pulls its column up by one. Starting one cell
                            // toward the shooter, each cell holding non-disposing items above the
                            // shooter's row has those items moved one cell toward MapRectangle.Y
                            // at RiseSpeed. The walk stops at the first cell with none. Example:
                            // emptied (3, 2) with items at (3, 3) and (3, 4) and none at (3, 5)
                            // moves them to (3, 2) and (3, 3).
                            LinkedList<Item> riseItems = null;
                            foreach (Vector2 collateralDamageItem in collateralDamaged)
                            {
                                Vector2 check = collateralDamageItem + Vector2.UnitY;
                                bool cont = true;
                                while (cont)
                                {
                                    // The list is cleared for each cell, so each step moves only
                                    // the items of the cell just checked.
                                    if (riseItems != null)
                                    {
                                        riseItems.Clear();
                                    }
                                    cont = false;
                                    foreach (GameObject gameObject in GameObject.GameObjects[check])
                                    {
                                        if (gameObject is Item && !((Item)gameObject).Disposing && ((Particle.Emitter)gameObject).Position.Y < manager.Position.Y)
                                        {
                                            cont = true;
                                            (riseItems != null ? riseItems : riseItems = new LinkedList<Item>()).AddLast((Item)gameObject);
                                        }
                                    }
                                    if (riseItems != null)
                                    {
                                        foreach (Item riseItem in riseItems)
                                        {
                                            riseItem.MoveTo.Position = ((Particle.Emitter)riseItem).Position - Vector2.UnitY;
                                            (moveDescription != null ? moveDescription : moveDescription = new Shooter.MoveDescription(global::Game.Game.Instance.SimulationTime, manager.Settings != null ? manager.Settings.RiseSpeed : 0)).Items.AddLast(riseItem);
                                        }
                                    }
                                    check += Vector2.UnitY;
                                }
                            }
                        }
                        // All items sent on in this pass share one description and its speed:
                        // those not yet resting, spells held by PostShotLatency, and the rising
                        // columns.
                        if (moveDescription != null)
                        {
                            Moving.AddLast(moveDescription);
                        }
                    }
                    // wasSpell is cleared once nothing is moving or waiting for disposal.
                    if (manager.wasSpell && Moving.Count == 0 && manager.disposing.Count == 0)
                    {
                        manager.wasSpell = false;
                    }
                    // A drop is considered only when the board is still and something calls for
                    // it. That is: movement finished in this update, no matchables remain, the
                    // seconds timer expired (both fields at positive infinity), or a
                    // DropAfterMatched type was removed.
                    if ((gravity || Item.Matchables.Count == 0 || double.IsPositiveInfinity(manager.dropAfterSecondsStartTime) && double.IsPositiveInfinity(manager.dropAfterSecondsPauseStartTime) || manager.dropDueToMatched) && Moving.Count == 0 && manager.disposing.Count == 0)
                    {
                        bool? dropping = null;
                        // With no matchables left, AdInfinitumMode forces a refill drop; otherwise
                        // the level ends with the result 2 + stars.
                        if(Item.Matchables.Count == 0)
                        {
                            if(manager.AdInfinitumMode)
                            {
                                dropping = false;
                            }
                            else
                            {
                                LevelEnd((GameBase.Results)(2 + manager.stars));
                            }
                        }
                        // A timer or matched trigger decides a drop without counting a miss.
                        // Otherwise, when misses are tracked, nothing matched and the last shot
                        // was not a spell, a miss is counted; going past dropAfterMisses makes it
                        // a miss drop. The else also runs when dropping was already set by
                        // AdInfinitumMode.
                        if(!dropping.HasValue && (double.IsPositiveInfinity(manager.dropAfterSecondsStartTime) || double.IsPositiveInfinity(manager.dropAfterSecondsPauseStartTime) || manager.dropDueToMatched))
                        {
                            dropping = false;
                        }
                        else
                        {
                            if (manager.DropAmountMisses != 0 && global::Game.Game.Instance.Result == GameBase.Results.Incomplete && matchCount == 0 && (!(lastShootItem is Spell.TypeClass)))
                            {
                                if (++missCount > dropAfterMisses)
                                {
                                    dropping = true;
                                }
                            }
                        }
                        if (dropping.HasValue)
                        {
                            // The number of rows: DropAmountMatched for a matched trigger,
                            // DropAmountSeconds for a timer drop, otherwise DropAmountMisses, and
                            // at least 1.
                            uint itemCount = Math.Max(1, manager.dropDueToMatched ? manager.DropAmountMatched : !dropping.Value && (double.IsPositiveInfinity(manager.dropAfterSecondsStartTime) || double.IsPositiveInfinity(manager.dropAfterSecondsPauseStartTime)) ? manager.DropAmountSeconds : manager.DropAmountMisses);
                            for (int i = 0; i < itemCount; ++i)
                            {
                                manager.AchievementData.IncreaseEver(AchievementDataValue.Achievement.Row);
                                manager.AchievementData.IncreaseThisLevel(AchievementDataValue.Achievement.RowOneLevel);
                            }
                            // A miss drop resets the miss counter. With DropAfterMissesDynamic, it
                            // also allows one miss fewer before the next drop, as long as
                            // dropAfterMisses is above zero; otherwise the allowance returns to
                            // DropAfterMisses.
                            if (dropping.Value)
                            {
                                --missCount;
                            }
                            if (dropping.Value)
                            {
                                if (dropAfterMisses > 0 && manager.DropAfterMissesDynamic)
                                {
                                    --dropAfterMisses;
                                }
                                else
                                {
                                    dropAfterMisses = manager.DropAfterMisses;
                                }
                                missCount = 0;
                            }
                            // matchCount doubles as the count of rows left to drop. A row is
                            // created each time the matchCount-- > 1 test passes, which happens
                            // itemCount times. Example: itemCount 2 sets 3; rows are made as it
                            // falls to 2 and then 1, and at 1 the test fails and leaves 0. Setting
                            // moveSpeed to negative infinity sends this update into the drop
                            // section.
                            matchCount = itemCount + 1;
                            moveSpeed = float.NegativeInfinity;
                            if (manager.Settings != null && !string.IsNullOrEmpty(manager.Settings.Drop))
                            {
                                Particle.Emitter dropEffect = new Particle.Emitter(manager.Settings.Drop);
                                dropEffect.AutoDispose = true;
                                dropEffect.Layer = manager.Layer;
                                // The drop effect is centred over the board's columns, one row
                                // before MapRectangle.Y.
                                dropEffect.Position = new Vector2(Item.MapRectangle.X + 0.5f * (Item.MapRectangle.Width - Item.MapRectangle.X), Item.MapRectangle.Y - 1);
                            }
                        }
                    }
                }
                // The drop section runs after a drop decision or after a finished drop step, since
                // both leave moveSpeed negative. It adds another row while rows remain.
                if (float.IsNegativeInfinity(moveSpeed) || moveSpeed < 0)
                {
                    if (lowestItems != null || Item.Matchables.Count == 0 || double.IsPositiveInfinity(manager.dropAfterSecondsStartTime) && double.IsPositiveInfinity(manager.dropAfterSecondsPauseStartTime) || manager.dropDueToMatched)
                    {
                        MoveDescription dropMoveDescription = null;
                        // Marks columns topped by a NoField with NoDrop. These columns get no new
                        // item, and their items do not move.
                        bool[] noDropField = new bool[Item.MapRectangle.Width - Item.MapRectangle.X + 1];
                        if (matchCount-- > 1)
                        {
                            List<KeyValuePair<float, int>> dropProbabilitiesList = null;
                            float dropProbabilitiesListSum = 0;
                            // Each configured drop probability is paired with -(i + 1), and the
                            // remaining probability with 0, which stands for an ordinary random
                            // matchable. The list is sorted by ascending probability. Example: 0.1
                            // and 0.2 give (0.1, -1), (0.2, -2), (0.7, 0).
                            for (int i = 0; i < manager.DropProbabilities.Count; ++i)
                            {
                                if (manager.DropProbabilities[i].Item != null)
                                {
                                    (dropProbabilitiesList != null ? dropProbabilitiesList : dropProbabilitiesList = new List<KeyValuePair<float, int>>(manager.DropProbabilities.Count)).Add(new KeyValuePair<float, int>(manager.DropProbabilities[i].Probability, -(i + 1)));
                                    dropProbabilitiesListSum += manager.DropProbabilities[i].Probability;
                                }
                            }
                            if (dropProbabilitiesList != null)
                            {
                                dropProbabilitiesList.Add(new KeyValuePair<float, int>(1 - dropProbabilitiesListSum, 0));
                                dropProbabilitiesList.Sort
                                (
                                    delegate(KeyValuePair<float, int> lhs, KeyValuePair<float, int> rhs)
                                    {
                                        return lhs.Key.CompareTo(rhs.Key);
                                    }
                                );
                            }
                            ICollection<Item.TypeClass> drawableMatchables = Matchables;
                            // The drawable types leave out CreatedByMatch, falling back to all
                            // matchables if that leaves none. In easy mode, the first
                            // RemoveForEasyMode type found is also removed, only while more than
                            // two types remain and at most once.
                            if(manager.CreatedByMatch != null || (bool)easyMode && manager.RemoveForEasyMode.Count > 0)
                            {
                                drawableMatchables = new List<Item.TypeClass>(Matchables.Count);
                                foreach (Item.TypeClass matchable in Matchables)
                                {
                                    if (matchable != manager.CreatedByMatch)
                                    {
                                        drawableMatchables.Add(matchable);
                                    }
                                }
                                if(drawableMatchables.Count == 0)
                                {
                                    drawableMatchables = Matchables;
                                }
                                else if((bool)easyMode && manager.RemoveForEasyMode.Count > 0)
                                {
                                    for(int i = 0; i < manager.RemoveForEasyMode.Count && drawableMatchables.Count > 2; ++i)
                                    {
                                        for(int j = 0; j < drawableMatchables.Count; ++j)
                                        {
                                            if(((List<Item.TypeClass>)drawableMatchables)[j] == manager.RemoveForEasyMode[i].Item)
                                            {
                                                ((List<Item.TypeClass>)drawableMatchables).RemoveAt(j);
                                                i = manager.RemoveForEasyMode.Count;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                            for (int x = Item.MapRectangle.X; x <= Item.MapRectangle.Width; ++x)
                            {
                                int randomMatchable = 0;
                                if (dropProbabilitiesList != null)
                                {
                                    // Probabilities are subtracted from a uniform draw until it
                                    // reaches zero or below. Example: with the list above, a draw
                                    // of 0.25 minus 0.1 and 0.2 stops at the second entry and
                                    // picks -2. If the draw stays above zero, the ordinary random
                                    // pick is used.
                                    double next = RandomForConditionals.NextDouble();
                                    foreach (KeyValuePair<float, int> item in dropProbabilitiesList)
                                    {
                                        next -= item.Key;
                                        if (next <= 0)
                                        {
                                            randomMatchable = item.Value;
                                            break;
                                        }
                                    }
                                }
                                GameObject appeared = null;
                                float height = 0;
                                do
                                {
                                    // An ordinary pick becomes a random index, and the countdown
                                    // below stops at that type. A configured pick is negative, so
                                    // the countdown stops at the first drawable type and, having
                                    // gone below -1, maps back to DropProbabilities: -2 becomes
                                    // -3, which is index 1.
                                    if (randomMatchable == 0)
                                    {
                                        randomMatchable = Item.RandomForNewItems.Next(drawableMatchables.Count);
                                    }
                                    foreach (Item.TypeClass itemType in drawableMatchables)
                                    {
                                        if (randomMatchable-- <= 0)
                                        {
                                            // The starting row is MapRectangle.Y, moved past any
                                            // NoField cells; a NoDrop NoField marks the column and
                                            // ends the search. After a Buried was created, the
                                            // same height is reused.
                                            if(!(appeared is Buried))
                                            {
                                                height = Item.MapRectangle.Y;
                                                for (bool cont = true; cont;)
                                                {
                                                    cont = false;
                                                    foreach (GameObject gameObject in GameObject.GameObjects[new Vector2(x, height)])
                                                    {
                                                        if (gameObject is NoField)
                                                        {
                                                            if (((NoField)gameObject).Type.NoDrop)
                                                            {
                                                                noDropField[x - Item.MapRectangle.X] = true;
                                                                break;
                                                            }
                                                            cont = true;
                                                            ++height;
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                            if (!noDropField[x - Item.MapRectangle.X] && height < manager.Position.Y)
                                            {
                                                // The item is created one row before the first free
                                                // row. The scan below covers that row, so the drop
                                                // movement carries the new item forward with the
                                                // rest of its column.
                                                appeared = (randomMatchable < -1 ? manager.DropProbabilities[-randomMatchable - 2].Item : itemType).Create(new Vector2(x, height - 1));
                                                string appearingEffect = appeared is Coin ? ((Coin)appeared).Type.Appearing : appeared is MissEraser ? ((MissEraser)appeared).Type.Appearing : appeared is Matchable ? ((Matchable)appeared).Type.Appearing : "";
                                                if (!string.IsNullOrEmpty(appearingEffect))
                                                {
                                                    Particle.Emitter appearingEffectEmitter = new Particle.Emitter(appearingEffect);
                                                    appearingEffectEmitter.AutoDispose = true;
                                                    appearingEffectEmitter.Layer = ((Particle.Emitter)appeared).Layer;
                                                    appearingEffectEmitter.Position = ((Particle.Emitter)appeared).Position;
                                                }
                                            }
                                            break;
                                        }
                                    }
                                    // When the created item is Buried, the loop repeats with a new
                                    // random type at the same height, so a non-Buried item is
                                    // created in the same cell.
                                    randomMatchable = 0;
                                } while (appeared is Buried);
                            }
                            // Drop movement uses a negative speed; this is how the next update's
                            // movement step knows that a drop is running.
                            dropMoveDescription = new Shooter.MoveDescription(global::Game.Game.Instance.SimulationTime, manager.Settings != null ? -manager.Settings.DropSpeed : 0);
                        }
                        List<Dropable> gettingDropped = null;
                        foreach (GameObject item in GameObject.GameObjects)
                        {
                            // The scan covers every non-disposing, non-NoField item in the board's
                            // columns, from one row before MapRectangle.Y onward.
                            if (item is Item && !((Item)item).Disposing && !(item is NoField) && ((Particle.Emitter)item).Position.X >= Item.MapRectangle.X && ((Particle.Emitter)item).Position.X <= Item.MapRectangle.Width && ((Particle.Emitter)item).Position.Y >= Item.MapRectangle.Y - 1)
                            {

                                // An item at or beyond the shooter's row loses the level. A
                                // Movable with a Protruding effect is hidden and that effect is
                                // shown in its place.
                                if (((Particle.Emitter)item).Position.Y >= manager.Position.Y)
                                {
                                    LevelEnd(GameBase.Results.Lost);
                                    if (item is Movable && !string.IsNullOrEmpty(((Movable)item).Type.Protruding))
                                    {
                                        Particle.Emitter protruding = new Particle.Emitter(((Movable)item).Type.Protruding);
                                        protruding.Layer = ((Particle.Emitter)item).Layer;
                                        protruding.Position = ((Particle.Emitter)item).Position;
                                        item.Visible = false;
                                    }
                                }
                                else if (dropMoveDescription != null && !noDropField[(int)((Particle.Emitter)item).Position.X - Item.MapRectangle.X])
                                {
                                    // During a drop, each such item outside a no-drop column is
                                    // sent one row toward the shooter.
                                    item.MoveTo.Position = ((Particle.Emitter)item).Position + Vector2.UnitY;
                                    dropMoveDescription.Items.AddLast((Item)item);
                                }
                                // When no row was added, Dropables are collected instead, to check
                                // whether any of them now hang free.
                                if (dropMoveDescription == null && item is Dropable)
                                {
                                    (gettingDropped != null ? gettingDropped : gettingDropped = new List<Dropable>()).Add((Dropable)item);
                                }
                            }
                        }
                        if (dropMoveDescription != null)
                        {
                            Moving.AddLast(dropMoveDescription);
                        }
                        if (gettingDropped != null && global::Game.Game.Instance.Result != GameBase.Results.Lost)
                        {
                            // Sorted by descending Y, so the Dropables nearest the shooter's row
                            // are checked and queued first.
                            gettingDropped.Sort
                            (
                                delegate(Dropable lhs, Dropable rhs)
                                {
                                    return -lhs.Position.Y.CompareTo(rhs.Position.Y);
                                }
                            );
                            foreach (Dropable dropable in gettingDropped)
                            {
                                // A Dropable drops out when it is neither disposed nor disposing,
                                // is not buried, and no item stands between it and the shooter's
                                // row in its column.
                                if (dropable != null && !float.IsNaN(dropable.CurrentPosition.X) && !dropable.Disposing && IsItem<Buried>(dropable.Position) == null)
                                {
                                    bool pileUnder = false;
                                    for (int y = (int)dropable.Position.Y + 1; y < manager.Position.Y; ++y)
                                    {
                                        if (IsItem<Item>(new Vector2(dropable.Position.X, y)) != null)
                                        {
                                            pileUnder = true;
                                            break;
                                        }
                                    }
                                    if (!pileUnder)
                                    {
                                        CheckCoinCount(dropable.Type);
                                        if (!dropable.Disposing)
                                        {
                                            dropable.Disposing = true;
                                            manager.disposing.AddLast(new KeyValuePair<Item, string>(dropable, dropable.Type.Dropping));
                                        }
                                    }
                                }
                            }
                        }
                        // The matched trigger is used up once the drop section has run.
                        manager.dropDueToMatched = false;
                    }
                }
                // After a timer drop, the seconds timer restarts from now with no pause.
                if (double.IsPositiveInfinity(manager.dropAfterSecondsStartTime) || double.IsPositiveInfinity(manager.dropAfterSecondsPauseStartTime))
                {
                    manager.dropAfterSecondsStartTime = global::Game.Game.Instance.SimulationTime;
                    manager.dropAfterSecondsPauseStartTime = double.NaN;
                }
                // The shot bar is updated only when at least one of the three star times is
                // finite.
                if (!float.IsPositiveInfinity(manager.StarsTimed.TimeForOne) || !float.IsPositiveInfinity(manager.StarsTimed.TimeForTwo) || !float.IsPositiveInfinity(manager.StarsTimed.TimeForThree))
                {
                    HandleShotBar(false);
                }
                // Timers run only while the game is active and simulating, past levelStartTime,
                // with no drop under way and nothing moving or disposing; at all other times they
                // are paused.
                if (global::Game.Game.Instance.IsActive && global::Game.Game.Instance.Simulating && global::Game.Game.Instance.SimulationTime > manager.levelStartTime && moveSpeed >= 0 && Moving.Count == 0 && manager.disposing.Count == 0)
                {
                    // The pause fields hold elapsed time, not a timestamp, so resuming sets the
                    // start to now minus that elapsed time. Example: start 100 and a pause at 130
                    // store 30; resuming at 150 sets the start to 120, so elapsed time carries on
                    // from 30.
                    if (!double.IsNaN(manager.dropAfterSecondsPauseStartTime))
                    {
                        double subtract = manager.dropAfterSecondsPauseStartTime;
                        manager.dropAfterSecondsPauseStartTime = double.NaN;
                        manager.dropAfterSecondsStartTime += global::Game.Game.Instance.SimulationTime - manager.dropAfterSecondsStartTime - subtract;
                    }
                    if (!double.IsNaN(manager.overallPauseStartTime))
                    {
                        double subtract = manager.overallPauseStartTime;
                        manager.overallPauseStartTime = double.NaN;
                        manager.overallStartTime += global::Game.Game.Instance.SimulationTime - manager.overallStartTime - subtract;
                    }
                    if (manager.DropAmountSeconds > 0 && manager.DropAfterSeconds > 0)
                    {
                        // The elapsed time, or the stored elapsed value while paused.
                        double time = double.IsNaN(manager.dropAfterSecondsPauseStartTime) ? global::Game.Game.Instance.SimulationTime - manager.dropAfterSecondsStartTime : manager.dropAfterSecondsPauseStartTime;
                        if(manager.timeBar != null)
                        {
                            // The time bar starts one bar width to the left of its initial
                            // position and slides back as time passes. Example: DropAfterSeconds
                            // 10 with 4 elapsed shifts it left by 0.6 of its width.
                            manager.timeBar.Position = manager.timeBarInitialPosition - (float)((1 - Math.Min(1, Math.Max(0, time / manager.DropAfterSeconds))) * manager.timeBar.Width) * Vector2.UnitX;
                        }
                        // Expiry sets both fields to positive infinity. The drop test reads this
                        // on the next update, and the restart further down clears it.
                        if (time >= manager.DropAfterSeconds)
                        {
                            manager.dropAfterSecondsStartTime =
                                manager.dropAfterSecondsPauseStartTime = double.PositiveInfinity;
                        }
                    }
                    // The level is lost once OverallTime reaches the largest of the three star
                    // times.
                    if(manager.OverallTime >= Math.Max(manager.StarsTimed.TimeForOne, Math.Max(manager.StarsTimed.TimeForTwo, manager.StarsTimed.TimeForThree)))
                    {
                        LevelEnd(GameBase.Results.Lost);
                    }
                }
                else
                {
                    // Pausing stores the elapsed time only when not already paused, so later
                    // paused updates keep the first value.
                    if (double.IsNaN(manager.dropAfterSecondsPauseStartTime))
                    {
                        manager.dropAfterSecondsPauseStartTime = global::Game.Game.Instance.SimulationTime - manager.dropAfterSecondsStartTime;
                    }
                    if (double.IsNaN(manager.overallPauseStartTime))
                    {
                        manager.overallPauseStartTime = global::Game.Game.Instance.SimulationTime - manager.overallStartTime;
                    }
                }
                // When no misses remain and the board is still, markers show where the next miss
                // drop would put rows. They are rebuilt only when they are absent or hidden.
                if(!string.IsNullOrEmpty(manager.Settings != null ? manager.Settings.FieldBackgroundNoMiss : "")
                    && dropAfterMisses - missCount == 0 && Moving.Count == 0 && manager.disposing.Count == 0 && (manager.fieldBackgroundsNoMiss.First == null || !manager.fieldBackgroundsNoMiss.First.Value.Visible))
                {
                    foreach(Particle.Emitter fieldBackgroundNoMiss in manager.fieldBackgroundsNoMiss)
                    {
                        fieldBackgroundNoMiss.Dispose();
                    }
                    manager.fieldBackgroundsNoMiss.Clear();
                    for(int x = Item.MapRectangle.X; x <= Item.MapRectangle.Width; ++x)
                    {
                        // onTop becomes the first item found when scanning from the shooter's row
                        // toward MapRectangle.Y, unless a NoDrop NoField in the column replaces
                        // it. Columns with such a NoField get no markers.
                        Item onTop = null;
                        for(int y = (int)manager.Position.Y - 1; y >= Item.MapRectangle.Y; --y)
                        {
                            foreach(GameObject item in GameObject.GameObjects[new Vector2(x, y)])
                            {
                                if(item is Item && !((Item)item).Disposing)
                                {
                                    if(onTop == null || item is NoField && ((NoField)item).Type.NoDrop)
                                    {
                                        onTop = (Item)item;
                                    }
                                }
                            }
                        }
                        if(onTop is NoField && ((NoField)onTop).Type.NoDrop)
                        {
                            continue;
                        }
                        // DropAmountMisses markers start just past onTop, or at MapRectangle.Y in
                        // an empty column, limited to cells up to the shooter's row. Example:
                        // onTop on row 4 with DropAmountMisses 2 places markers on rows 5 and 6.
                        for(int i = 0; i < manager.DropAmountMisses; ++i)
                        {
                            Vector2 position = new Vector2((float)x, (onTop != null ? onTop.Position.Y + 1 : Item.MapRectangle.Y) + i);
                            if(position.Y <= manager.Position.Y)
                            {
                                Particle.Emitter noDropField = new Particle.Emitter(manager.Settings.FieldBackgroundNoMiss);
                                noDropField.Layer = manager.Layer;
                                noDropField.Position = position;
                                manager.fieldBackgroundsNoMiss.AddLast(noDropField);
                            }
                            // Once per marker slot, the no-miss indicator is replaced by a new
                            // emitter with the same name, layer and position, which restarts it.
                            if(manager.noMissLeftParticleEffect != null)
                            {
                                Particle.Emitter noMissLeft = new Particle.Emitter(manager.noMissLeftParticleEffect.Name);
                                noMissLeft.Layer = manager.noMissLeftParticleEffect.Layer;
                                noMissLeft.Position = manager.noMissLeftParticleEffect.Position;
                                manager.noMissLeftParticleEffect.Dispose();
                                manager.noMissLeftParticleEffect = noMissLeft;
                            }
                        }
                    }
                }
                // Each column's recorded item plays its collision effect. An item that was not
                // shot uses CollidingRise from CollidableRise or Dropable, and a shot item uses
                // its Matchable CollidingShoot. The key is the ShotTime saved before it was
                // cleared during resolution.
                if(shotTimes != null)
                {
                    foreach(KeyValuePair<double, Item> shotTime in shotTimes)
                    {
                        if(shotTime.Value != null && !float.IsNaN(shotTime.Value.CurrentPosition.X) && !shotTime.Value.Disposing)
                        {
                            string shootEffect = double.IsNaN(shotTime.Key) ? shotTime.Value is CollidableRise ? ((CollidableRise)shotTime.Value).Type.CollidingRise :
                                shotTime.Value is Dropable ? ((Dropable)shotTime.Value).Type.CollidingRise : "" : shotTime.Value is Matchable ? ((Matchable)shotTime.Value).Type.CollidingShoot : "";
                            if (!string.IsNullOrEmpty(shootEffect))
                            {
                                Particle.Emitter shootParticleEffect = new Particle.Emitter(shootEffect);
                                shootParticleEffect.AutoDispose = true;
                                shootParticleEffect.Layer = shotTime.Value.Layer;
                                shootParticleEffect.Position = shotTime.Value.Position;
                            }
                        }
                    }
                }
                // The fireball preview marks the cells that the queued fireball would hit. It is
                // cleared while a drop runs or while a different item is queued.
                if (manager.Settings != null)
                {
                    LinkedList<Item> firstShootMatches = null;
                    if (moveSpeed >= 0 && GetShootItem(0) is FireBall.TypeClass)
                    {
                        Vector2 futurePosition = mousePosition;
                        // A fireball deployed by Shoot lands at the collision height of the cursor
                        // column, so the preview uses that row.
                        if (((FireBall.TypeClass)GetShootItem(0)).Deployment is Spell.TypeClass.Shoot)
                        {
                            futurePosition.Y = GetCollisionHeight((int)mousePosition.X);
                        }
                        // A placed fireball needs a non-disposing SpellTarget in the cursor cell.
                        // For other deployments, a one-element array holding null makes the loop
                        // body run once with no target needed.
                        foreach (GameObject gameObject in ((FireBall.TypeClass)GetShootItem(0)).Deployment is Spell.TypeClass.Place ? (System.Collections.ObjectModel.ReadOnlyCollection<GameObjectTile>)GameObject.GameObjects[mousePosition] : Array.AsReadOnly(new GameObjectTile[] { null }))
                        {
                            if (gameObject == null || gameObject is SpellTarget && !((Item)gameObject).Disposing)
                            {
                                firstShootMatches = new LinkedList<Item>();
                                LinkedList<Vector2> valids = null;
                                GetFireBallTargets((float)((FireBall.TypeClass)GetShootItem(0)).Radius, futurePosition, firstShootMatches, null, ref valids, ((FireBall.TypeClass)GetShootItem(0)).Shape);
                                break;
                            }
                        }
                    }
                    // Marker emitters are removed or added until there is one for each predicted
                    // item. They are then moved to those items' positions in list order, with a
                    // position assigned only when it differs.
                    int firstShootMatchesCount = firstShootMatches != null ? firstShootMatches.Count : 0;
                    while (manager.fieldBackgroundsFireBallTarget.Count > firstShootMatchesCount)
                    {
                        manager.fieldBackgroundsFireBallTarget.First.Value.Dispose();
                        manager.fieldBackgroundsFireBallTarget.RemoveFirst();
                    }
                    while (manager.fieldBackgroundsFireBallTarget.Count < firstShootMatchesCount)
                    {
                        Particle.Emitter fireBallTarget = new Particle.Emitter(manager.Settings.FieldBackgroundFireBallTarget);
                        fireBallTarget.Layer = manager.Layer;
                        manager.fieldBackgroundsFireBallTarget.AddLast(fireBallTarget);
                    }
                    LinkedList<Particle.Emitter>.LinkedListNode<Particle.Emitter> emitterNode = manager.fieldBackgroundsFireBallTarget.First;
                    LinkedList<Item>.LinkedListNode<Item> matchNode = null;
                    while (emitterNode != null)
                    {
                        matchNode = matchNode != null ? matchNode : firstShootMatches.First;
                        if (emitterNode.Value.Position != ((Particle.Emitter)matchNode.Value).Position)
                        {
                            emitterNode.Value.Position = ((Particle.Emitter)matchNode.Value).Position;
                        }
                        emitterNode = emitterNode.Next;
                        matchNode = matchNode.Next;
                    }
                }
            }
            else if (global::Game.Game.Instance.Simulating && manager.disposing.Count > 0)
            {
                // The first entry of a batch is removed at once; each later entry waits
                // disposeLatency after the one before it.
                bool lastDisposeTimeGotSet = double.IsNaN(manager.lastDisposeTime);
                if (lastDisposeTimeGotSet)
                {
                    manager.lastDisposeTime = global::Game.Game.Instance.SimulationTime;
                }
                // Several entries can be removed in one long update, because timePassed drops by
                // disposeLatency per removal. Example: latency 0.1 with 0.25 passed removes two
                // entries and stops at 0.05. A latency of 0 empties the queue in one update.
                for (double timePassed = global::Game.Game.Instance.SimulationTime - manager.lastDisposeTime; (lastDisposeTimeGotSet || timePassed >= manager.disposeLatency) && manager.disposing.Count > 0; timePassed -= manager.disposeLatency)
                {
                    lastDisposeTimeGotSet = false;
                    manager.lastDisposeTime = global::Game.Game.Instance.SimulationTime;
                    // An entry whose item is null or already disposed (NaN X) is dropped without
                    // an effect.
                    if (manager.disposing.First.Value.Key != null && !float.IsNaN(manager.disposing.First.Value.Key.CurrentPosition.X))
                    {
                        if(!string.IsNullOrEmpty(manager.disposing.First.Value.Value))
                        {

                            Particle.Emitter disposeEffect = new Particle.Emitter(manager.disposing.First.Value.Value);
                            disposeEffect.AutoDispose = true;
                            disposeEffect.Layer = manager.disposing.First.Value.Key.Layer;
                            disposeEffect.Position = manager.disposing.First.Value.Key.Position;
                        }
                        // Achievements count removals when they happen, not when they are queued.
                        if (manager.disposing.First.Value.Key is Matchable)
                        {
                            manager.AchievementData.IncreaseEver(AchievementDataValue.Achievement.Match);
                            manager.AchievementData.IncreaseThisLevel(AchievementDataValue.Achievement.MatchOneLevel);
                        }
                        if(manager.disposing.First.Value.Key is Blocker)
                        {
                            manager.AchievementData.IncreaseEver(AchievementDataValue.Achievement.Blocker);   
                        }
                        manager.disposing.First.Value.Key.Dispose();
                    }
                    manager.disposing.RemoveFirst();
                    if (manager.disposing.Count == 0)
                    {
                        // NaN marks the queue as empty, so the next batch starts immediately.
                        manager.lastDisposeTime = double.NaN;
                    }
                    // disposeEndTime feeds the movement offset in the movement step. While a rise
                    // latency is set, suspendRiseUntil is pushed to that latency after this
                    // removal, so rising waits for the last removal.
                    manager.disposeEndTime = global::Game.Game.Instance.SimulationTime;
                    if (manager.suspendRiseLatency != 0)
                    {
                        manager.suspendRiseUntil = Math.Max(manager.suspendRiseUntil, manager.disposeEndTime + manager.suspendRiseLatency);
                    }
                }
            }
            // With nothing moving, any remaining rise suspension is cleared.
            if(Moving.Count == 0 && manager.suspendRiseLatency != 0)
            {
                manager.suspendRiseLatency = manager.suspendRiseUntil = 0;
            }
            // The sound is chosen by matchGeneration, clamped to the last configured entry.
            // matchGeneration advances on each update in which a group is accepted.
            if (matched && manager.Settings != null && manager.Settings.MatchGenerationSounds.Count > 0)
            {
                string matchGenerationSound = manager.Settings.MatchGenerationSounds[(int)Math.Min(manager.matchGeneration, manager.Settings.MatchGenerationSounds.Count - 1)].Sound;
                if (!string.IsNullOrEmpty(matchGenerationSound))
                {
                    Particle.Emitter matchGenerationEffect = new Particle.Emitter(matchGenerationSound);
                    // The emitter is disposed right after it is created, with
                    // ParticlesAttachedToEmitter turned off for that call; the particle system's
                    // flag is restored afterwards.
                    bool particlesAttachedToEmitter = matchGenerationEffect.ParticleSystem.ParticlesAttachedToEmitter;
                    matchGenerationEffect.ParticleSystem.ParticlesAttachedToEmitter = false;
                    matchGenerationEffect.Dispose();
                    matchGenerationEffect.ParticleSystem.ParticlesAttachedToEmitter = particlesAttachedToEmitter;
                }
                ++manager.matchGeneration;
            }
            {
                // pending.Key[0] holds the earliest time the next queued reward may play. At most
                // one reward plays per update, and the next waits at least
                // AccumulatedMatchCountRewardsMinimumPause.
                KeyValuePair<double[], LinkedList<KeyValuePair<Vector2, string>>> pending = manager.pendingAccumulatedMatchCountRewards;
                if (pending.Value.Count > 0 && global::Game.Game.Instance.SimulationTime >= pending.Key[0])
                {
                    pending = manager.pendingAccumulatedMatchCountRewards;
                    KeyValuePair<Vector2, string> reward = pending.Value.First.Value;
                    Particle.Emitter matchEffect = new Particle.Emitter(reward.Value)
                    {
                        AutoDispose = true,
                        Layer = manager.Layer
                    };
                    pending = manager.pendingAccumulatedMatchCountRewards;
                    reward = pending.Value.First.Value;
                    matchEffect.Position = reward.Key;
                    pending = manager.pendingAccumulatedMatchCountRewards;
                    pending.Value.RemoveFirst();
                    pending = manager.pendingAccumulatedMatchCountRewards;
                    pending.Key[0] = global::Game.Game.Instance.SimulationTime + manager.Settings.AccumulatedMatchCountRewardsMinimumPause;
                }
            }
        }
    }
}
