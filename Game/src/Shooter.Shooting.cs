/*
 * Manages the shooter's queue of upcoming shoot items and fires the front one when the player
 * clicks. GetShootItem fills the static queue shootItems on demand. It picks each new entry by a
 * weighted random draw over Matchables, records it in the recency list lastShootItems, and tracks
 * runs of the same pick in manager.repetitions. Update rebuilds the aiming emitter for the front
 * item and checks several blocking conditions on a fresh left click. If none blocks, it creates
 * the item, removes it from the queue, queues its motion in Moving and updates achievements, shot
 * counters and button callbacks. Dispose resets this shared state, and GetUpperLower derives
 * star-bar thresholds from shot counts or timed limits.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using XnaInput = Microsoft.Xna.Framework.Input;

namespace Game
{
    public partial class Shooter : GameObjectTile
    {
        /// <param name="number">0, 1, 2</param>
        public static Item.TypeClass GetShootItem(UInt32 number)
        {
            // If a match has produced a matchable type that is still in Item.Matchables but not
            // queued, the last queued entry is dropped so the refill loop below regenerates it.
            // The new draw may then favour that type. This applies only when a slot other than the
            // front is asked for and the queue already reaches past it.
            if (manager.CreatedByMatch != null && number != 0 && shootItems.Count > number && Item.Matchables.Contains(manager.CreatedByMatch) && !shootItems.Contains(manager.CreatedByMatch))
            {
                shootItems.RemoveAt(shootItems.Count - 1);
            }
            // With ReviseShootItems on, queued matchable types that are no longer in Matchables
            // are removed from slots 0 to number. Spells and other non-matchable entries stay, and
            // the refill loop replaces what was removed.
            if (Matchables.Count > 0 && !manager.AdInfinitumMode && manager.Settings != null && manager.Settings.ReviseShootItems)
            {
                for (int i = 0; i < Math.Min(shootItems.Count, number + 1); i++)
                {
                    if (shootItems[i] is Matchable.TypeClass && !Matchables.Contains(shootItems[i]))
                    {
                        shootItems.RemoveAt(i);
                        // The index is stepped back so the entry that shifted into slot i after
                        // RemoveAt is checked too.
                        i--;
                    }
                }
            }
            // Fills the queue until slot number exists, so asking for slot 2 on an empty queue
            // draws three items in order.
            while (shootItems.Count <= number)
            {
                if(Matchables.Count > 0)
                {
                    Item.TypeClass chosen = null;
                    // The configured first item is used only for the very first front item of a
                    // level, before anything has been shot.
                    if (manager != null && manager.FirstShootItem != null && lastShootItem == null && number == 0)
                    {
                        chosen = manager.FirstShootItem;
                    }
                    else
                    {
                        List<KeyValuePair<float, Item.TypeClass>> probabilities = new List<KeyValuePair<float, Item.TypeClass>>();
                        bool? createdByMatchBeforeFirstShootItem = null;
                        if (manager.CreatedByMatch != null)
                        {
                            // The flag is null without a match-created type. It is true when that
                            // type is the only entry in Item.Matchables, or when it is matchable
                            // and not yet queued. Otherwise it is false.
                            createdByMatchBeforeFirstShootItem = Item.Matchables.Count == 1 && Item.Matchables[0] == manager.CreatedByMatch || !shootItems.Contains(manager.CreatedByMatch) && Item.Matchables.Contains(manager.CreatedByMatch);
                        }
                        // When true, the draw is forced: the match-created type is the only
                        // candidate, with weight 1.
                        if (createdByMatchBeforeFirstShootItem == true)
                        {
                            probabilities.Add(new KeyValuePair<float, Item.TypeClass>(1, manager.CreatedByMatch));
                        }
                        else
                        {
                            foreach (Item.TypeClass item in Matchables)
                            {
                                // In this branch the flag is null or false, so the match-created
                                // type is left out only when the flag is false, meaning it is
                                // already queued. Every other type in Matchables starts with
                                // weight 1.
                                if (createdByMatchBeforeFirstShootItem == true || createdByMatchBeforeFirstShootItem == null || manager.CreatedByMatch != item)
                                {
                                    probabilities.Add(new KeyValuePair<float, Item.TypeClass>(1f, item));
                                }
                            }
                        }
                        float sum = 0f;
                        // Recency weighting. Walking lastShootItems from oldest to newest, each
                        // type still in the candidate list gets weight r, then r², r³ and so on,
                        // where r is RepetitionProbability. With r below 1, the most recent pick
                        // gets the smallest weight.
                        float repetitionProbability = manager.Settings != null ? manager.Settings.RepetitionProbability : 1f;
                        {
                            LinkedList<Item.TypeClass>.LinkedListNode<Item.TypeClass> item = lastShootItems.First;
                            while (item != null)
                            {
                                LinkedList<Item.TypeClass>.LinkedListNode<Item.TypeClass> next = item.Next;
                                // IndexOf compares key and value, so only entries still at their
                                // starting weight of 1 are matched.
                                int index = probabilities.IndexOf(new KeyValuePair<float, Item.TypeClass>(1, item.Value));
                                if (index != -1)
                                {
                                    probabilities[index] = new KeyValuePair<float, Item.TypeClass>(repetitionProbability, item.Value);
                                    sum += repetitionProbability;
                                    repetitionProbability *= manager.Settings != null ? manager.Settings.RepetitionProbability : 1f;
                                }
                                else
                                {
                                    // History entries that are no longer candidates are pruned, so
                                    // lastShootItems stays a subset of the list. The count
                                    // subtracted below relies on that.
                                    lastShootItems.Remove(item);
                                }
                                item = next;
                            }
                            // Sorts ascending by weight, with ties broken by ordinal name order,
                            // so the roulette walk below is deterministic for a given random
                            // value.
                            probabilities.Sort(delegate (KeyValuePair<float, Item.TypeClass> lhs, KeyValuePair<float, Item.TypeClass> rhs)
                            {
                                if (lhs.Key != rhs.Key)
                                {
                                    return lhs.Key.CompareTo(rhs.Key);
                                }
                                else
                                {
                                    return string.CompareOrdinal(lhs.Value.Name, rhs.Value.Name);
                                }
                            });
                            // Adds 1 for each candidate absent from the history. Example:
                            // candidates A, B, C, D, history [B, C] and r = 0.5 give B 0.5 and C
                            // 0.25. The sum is 0.75 + (4 - 2) = 2.75.
                            sum += probabilities.Count - lastShootItems.Count;
                        }
                        // Force-availability mode narrows the candidates to types that already sit
                        // beside the current surface. It applies only when enough matchable types
                        // exist.
                        if (manager.ForceAvailabilityMatchablesCount != 0 && Matchables.Count >= manager.ForceAvailabilityMatchablesCount)
                        {
                            bool found = false;
                            List<KeyValuePair<float, Item.TypeClass>> probabilities2 = null;
                            // Every column from MapRectangle.X up to MapRectangle.Width inclusive
                            // is scanned, so Width is used here as the last column coordinate.
                            for (int x = Item.MapRectangle.X; x <= Item.MapRectangle.Width; x++)
                            {
                                int y = GetCollisionHeight(x);
                                // Checks the cells left of, one step along negative Y from, and
                                // right of the surface cell in each column.
                                foreach (Vector2 offset in new Vector2[] { -Vector2.UnitX, -Vector2.UnitY, Vector2.UnitX })
                                {
                                    foreach (GameObject item in GameObject.GameObjects[new Vector2(x, y) + offset])
                                    {
                                        // Only a matchable that is not disposing and has reached
                                        // its MoveTo position counts. The break below stops at the
                                        // first such matchable in a cell, so at most one item per
                                        // cell is considered.
                                        if (item is Matchable && !((Matchable)item).Disposing && ((Particle.Emitter)item).Position == item.MoveTo.Position)
                                        {
                                            if (item.Type == manager.CreatedByMatch)
                                            {
                                                found = true;
                                            }
                                            // Each matching candidate moves into probabilities2
                                            // with its recency weight. Because it leaves the
                                            // original list, a type seen in several cells is added
                                            // only once. The first move restarts the sum at 0.
                                            for (int i = 0; i < probabilities.Count; i++)
                                            {
                                                KeyValuePair<float, Item.TypeClass> probability = probabilities[i];
                                                if (probability.Value == item.Type)
                                                {
                                                    if (probabilities2 == null)
                                                    {
                                                        probabilities2 = new List<KeyValuePair<float, Item.TypeClass>>();
                                                        sum = 0;
                                                    }
                                                    probabilities2.Add(probabilities[i]);
                                                    sum += probabilities[i].Key;
                                                    probabilities.RemoveAt(i);
                                                    break;
                                                }
                                            }
                                            break;
                                        }
                                    }
                                }
                            }
                            // If no surface type was still a candidate but the match-created type
                            // was seen, that type becomes the sole candidate with weight 1.
                            if (probabilities2 == null)
                            {
                                if (found)
                                {
                                    probabilities2 = new List<KeyValuePair<float, Item.TypeClass>>();
                                    probabilities2.Add(new KeyValuePair<float, Item.TypeClass>(1, manager.CreatedByMatch));
                                    sum = 1;
                                }
                            }
                            if (probabilities2 != null)
                            {
                                probabilities = probabilities2;
                                // The narrowed list is re-sorted ascending by weight, with ties
                                // broken by string.CompareTo on the names.
                                probabilities.Sort(delegate (KeyValuePair<float, Item.TypeClass> lhs, KeyValuePair<float, Item.TypeClass> rhs)
                                {
                                    if (lhs.Key != rhs.Key)
                                    {
                                        return lhs.Key.CompareTo(rhs.Key);
                                    }
                                    else
                                    {
                                        return lhs.Value.Name.CompareTo(rhs.Value.Name);
                                    }
                                });
                            }
                        }
                        {
                            if (Matchables.Count > 1)
                            {
                                // Caps runs: once repetitions reaches RepetitionMax (2 without
                                // settings), the most recent pick is removed from the draw unless
                                // it is the last candidate left. Its weight is taken off the sum.
                                // With a maximum of 2, a type can come at most three times in a
                                // row.
                                if (manager.repetitions >= (manager.Settings != null ? manager.Settings.RepetitionMax : 2) && lastShootItems.Last != null)
                                {
                                    for (int i = 0; i < probabilities.Count; i++)
                                    {
                                        KeyValuePair<float, Item.TypeClass> probability = probabilities[i];
                                        if (probability.Value == lastShootItems.Last.Value && probabilities.Count > 1)
                                        {
                                            sum -= probabilities[i].Key;
                                            probabilities.RemoveAt(i);
                                            break;
                                        }
                                    }
                                }
                            }
                            // Roulette draw. The target is the sum times a random value in [0, 1),
                            // and weights are subtracted in ascending order until the remainder
                            // reaches 0 or below. Example: 2.75 × 0.6 = 1.65; after C (0.25) 1.4
                            // remains, after B (0.5) 0.9, after A (1) -0.1, so A is chosen.
                            sum *= (float)RandomForNewShootItem.NextDouble();
                            foreach (KeyValuePair<float, Item.TypeClass> probability in probabilities)
                            {
                                sum -= probability.Key;
                                if (sum <= 0)
                                {
                                    chosen = probability.Value;
                                    break;
                                }
                            }
                        }
                    }
                    // If no entry was picked, for example because the candidate list ended up
                    // empty, the configured first shoot item is used.
                    if (chosen == null)
                    {
                        chosen = (Item.TypeClass)manager.FirstShootItem;
                    }
                    // The run counter grows only when the new pick equals the newest history
                    // entry. Any different pick resets it to 0.
                    if (lastShootItems.Last != null && lastShootItems.Last.Value == chosen)
                    {
                        manager.repetitions++;
                    }
                    else
                    {
                        manager.repetitions = 0;
                    }
                    shootItems.Add(chosen);
                    {
                        // The chosen type is moved to the newest end of the history, or appended
                        // if absent, so each type appears at most once in lastShootItems.
                        LinkedList<Item.TypeClass>.LinkedListNode<Item.TypeClass> item = lastShootItems.First;
                        while (item != null)
                        {
                            if (item.Value == chosen)
                            {
                                lastShootItems.Remove(item);
                                lastShootItems.AddLast(item);
                                break;
                            }
                            item = item.Next;
                        }
                        if (item == null)
                        {
                            lastShootItems.AddLast(chosen);
                        }
                    }
                }
                else
                {
                    // With no matchable types available, the queue repeats the last shot type,
                    // which may be null.
                    shootItems.Add(lastShootItem);
                }
            }
            // The loop above guarantees that this index exists.
            return shootItems[(int)number];
        }

        /// <summary>
        /// Finds the landing row in column x. Scanning from one row below the manager's Y toward
        /// MapRectangle.Y, it returns the first row y whose neighbour at y - 1 holds a settled
        /// Placeable that is not disposing. Example: with manager Y 10 and a block at (x, 6), rows
        /// 9 and 8 fail and row 7 is returned. An empty column yields MapRectangle.Y.
        /// </summary>
        static int GetCollisionHeight(int x)
        {
            for (int y = (int)manager.Position.Y - 1; y >= Item.MapRectangle.Y; y--)
            {
                foreach (GameObject groundItem in GameObject.GameObjects[new Vector2(x, y - 1)])
                {
                    if (groundItem is Placeable && !((Placeable)groundItem).Disposing && ((Particle.Emitter)groundItem).Position == groundItem.MoveTo.Position)
                    {
                        return y;
                    }
                }
            }
            return Item.MapRectangle.Y;
        }
        /// <summary>
        /// Makes sure slot 0 exists. A spell at the front is discarded and spell buttons are told
        /// (0, null). Otherwise the front swaps with slot number, which GetShootItem fills first;
        /// number 0 swaps the front with itself.
        /// </summary>
        public static void SwapWithCurrentShootItem(UInt32 number)
        {
            GetShootItem(0);
            if (shootItems[0] is Spell.TypeClass)
            {
                shootItems.RemoveAt(0);
                foreach (var item in manager.spellButtons)
                {
                    item.Invoke(0, null);
                }
            }
            else
            {
                Item.TypeClass swapped = GetShootItem(number);
                shootItems[(int)number] = shootItems[0];
                shootItems[0] = swapped;
            }
        }
        /// <summary>
        /// Puts a spell at the front unless it is already there. A non-spell front item is kept by
        /// appending it to the end of the queue, but a spell front item is overwritten. Spell
        /// buttons are notified afterwards with (0, null).
        /// </summary>
        public static void SetAsCurrentShootItem(Spell.TypeClass spell)
        {
            GetShootItem(0);
            if (spell != shootItems[0])
            {
                if (!(shootItems[0] is Spell.TypeClass))
                {
                    shootItems.Add(shootItems[0]);
                }
                shootItems[0] = spell;
                foreach (var item in manager.spellButtons)
                {
                    item.Invoke(0, null);
                }
            }
        }
        /// <summary>
        /// Resets the counters, the shoot queue and the Moving list. Achievement data is saved
        /// before the static manager reference is cleared, and only when this instance is the
        /// manager. The aiming emitter is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            Game.OnControlCreated -= OnControlCreated;
            matchCount = 0;
            missCount = 0;
            shootItems.Clear();
            Moving.Clear();
            if (manager == this)
            {
                AchievementData.Save();
                manager = null;
            }
            if (aimingParticleEffect != null)
            {
                aimingParticleEffect.Dispose();
                aimingParticleEffect = null;
            }
            aimingTargetPosition = Vector2.Zero;
            base.Dispose(disposing);
        }
        /// <summary>
        /// Per frame: drops a null first control, rebuilds the aiming emitter, handles a shot on a
        /// new left click, then slides the aim marker and saves achievements periodically when this
        /// is the manager.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            // A null at the head of controls is removed, and every spell button gets (+infinity,
            // null).
            if (manager.controls.Count > 0 && manager.controls[0] == null)
            {
                manager.controls.RemoveAt(0);
                foreach (var item in manager.spellButtons)
                {
                    item.Invoke(float.PositiveInfinity, null);
                }
            }
            base.Update(gameTime);
            // While input is off, the start time keeps moving one unit past the simulation clock.
            // The shot check below needs SimulationTime > levelStartTime, so clicks cannot fire
            // until that much time has passed after input returns.
            if (!Input.Enabled)
            {
                levelStartTime = Game.SimulationTime + 1;
            }
            {
                XnaInput.MouseState state = Input.Mouse.GetState();
                {
                    if (Game.IsGame)
                    {
                        Item.TypeClass the = GetShootItem(0);
                        // The emitter is recreated only when its name differs from the front
                        // item's Aiming effect. That effect is an empty string for types that are
                        // neither matchable nor spell.
                        if (aimingParticleEffect == null || aimingParticleEffect.Name != (the is Matchable.TypeClass ? ((Matchable.TypeClass)the).Aiming : the is Spell.TypeClass ? ((Spell.TypeClass)the).Aiming : ""))
                        {
                            // Keeps the old marker position, so switching items does not make the
                            // aim jump.
                            Vector2 aimingPosition = aimingTargetPosition;
                            if (aimingParticleEffect != null)
                            {
                                aimingPosition = aimingParticleEffect.Position;
                                aimingParticleEffect.Dispose();
                            }
                            aimingParticleEffect = new Particle.Emitter(the is Matchable.TypeClass ? ((Matchable.TypeClass)the).Aiming : the is Spell.TypeClass ? ((Spell.TypeClass)the).Aiming : "");
                            aimingParticleEffect.Layer = Layer;
                            aimingParticleEffect.Position = aimingPosition;
                        }
                        if (Input.Enabled)
                        {
                            // The target snaps to the shooter when the mouse is within half a cell
                            // horizontally, or lies beyond the shooter at either map edge.
                            if (Math.Abs((MousePosition - Position).X) < 0.5 || (Position.X == Item.MapRectangle.X && (MousePosition - Position).X < -0.5) || (Position.X == Item.MapRectangle.Width && (MousePosition - Position).X > 0.5))
                            {
                                aimingTargetPosition = Position;
                            }
                        }
                        // A shot needs an active, simulating game, the aim marker resting on the
                        // shooter, the level start delay passed, and a press edge. The press edge
                        // is Pressed now but not in lastMouseState, so holding the button fires
                        // once.
                        if (Game.IsActive && Game.Simulating && aimingParticleEffect.Position == Position && Game.SimulationTime > levelStartTime && state.LeftButton == XnaInput.ButtonState.Pressed && state.LeftButton != lastMouseState.LeftButton)
                        {
                            // A new shot waits for all moving shots to finish, unless rising is at
                            // least as fast as shooting.
                            if (Moving.Count == 0 || (manager.Settings != null ? manager.Settings.RiseSpeed : 0f) >= (manager.Settings != null ? manager.Settings.ShootSpeed : 0f))
                            {
                                if(manager.disposing.Count == 0)
                                {
                                    bool ok = true;
                                    foreach (Control item in manager.controls)
                                    {
                                        // The mouse point is transformed into each control's layer
                                        // coordinates. A click over any control is left to that
                                        // control and does not shoot.
                                        if (item.Contains(Vector2.Transform(new Vector2(state.X, state.Y), Sprite.Layers[item.Layer].FromViewport)))
                                        {
                                            ok = false;
                                            break;
                                        }
                                    }
                                    if (ok)
                                    {
                                        // No shot while a live item still occupies the shooter's
                                        // own cell.
                                        foreach (GameObject item in GameObject.GameObjects[Position])
                                        {
                                            if (item is Item && !((Item)item).Disposing)
                                            {
                                                ok = false;
                                                break;
                                            }
                                        }
                                    }
                                    if (ok && aimingParticleEffect != null)
                                    {
                                        // For non-spells and Shoot spells, the launch cell one
                                        // step along negative Y must not hold a settled live item.
                                        if (!(the is Spell.TypeClass) || ((Spell.TypeClass)the).Deployment is Spell.TypeClass.Shoot)
                                        {
                                            foreach (GameObject item in GameObject.GameObjects[Position - Vector2.UnitY])
                                            {
                                                if (item is Item && !((Item)item).Disposing && ((Particle.Emitter)item).Position == item.MoveTo.Position)
                                                {
                                                    ok = false;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    // Place spells fire only when the mouse cell, rounded to the
                                    // nearest integers, holds a settled SpellTarget that is not
                                    // disposing.
                                    if (ok && the is Spell.TypeClass && ((Spell.TypeClass)the).Deployment is Spell.TypeClass.Place)
                                    {
                                        ok = false;
                                        foreach (GameObject item in GameObject.GameObjects[new Vector2((float)Math.Floor(MousePosition.X + 0.5), (float)Math.Floor(MousePosition.Y + 0.5))])
                                        {
                                            if (item is SpellTarget && !((SpellTarget)item).Disposing && ((Particle.Emitter)item).Position == item.MoveTo.Position)
                                            {
                                                ok = true;
                                                break;
                                            }
                                        }
                                    }
                                    if (ok)
                                    {
                                        // The aiming emitter is dropped here and rebuilt on the
                                        // next Update for the new front item.
                                        if (aimingParticleEffect != null)
                                        {
                                            aimingParticleEffect.Dispose();
                                            aimingParticleEffect = null;
                                        }
                                        if (!string.IsNullOrEmpty(manager.Settings != null ? manager.Settings.Shooting : null))
                                        {
                                            Particle.Emitter particleEffect = new Particle.Emitter(manager.Settings != null ? manager.Settings.Shooting : null);
                                            particleEffect.AutoDispose = true;
                                            particleEffect.Layer = Layer;
                                            particleEffect.Position = Position;
                                        }
                                        // A new shot starts a fresh match chain, so both match
                                        // counters return to 0.
                                        matchCount = manager.matchGeneration = 0;
                                        Item item = (Item)the.Create(Position);
                                        item.ShotTime = Game.SimulationTime;
                                        // The fired item leaves the queue, so the next
                                        // GetShootItem(0) call promotes or draws a new front item.
                                        shootItems.RemoveAt(0);
                                        // Place spells appear at the clicked cell. Static spells
                                        // appear at the horizontal map centre, DeleteCount rows
                                        // from the shooter. Everything else starts at the shooter
                                        // and moves one step along negative Y.
                                        if (item.Type is Spell.TypeClass && ((Spell.TypeClass)item.Type).Deployment is Spell.TypeClass.Place)
                                        {
                                            item.MoveTo.Position = item.Position = new Vector2((float)Math.Floor(MousePosition.X + 0.5), (float)Math.Floor(MousePosition.Y + 0.5));
                                        }
                                        else if (item.Type is Spell.TypeClass && ((Spell.TypeClass)item.Type).Deployment is Spell.TypeClass.Static)
                                        {
                                            item.MoveTo.Position = item.Position = new Vector2(Item.MapRectangle.X + 0.5f * (Item.MapRectangle.Width - Item.MapRectangle.X), Position.Y - ((Flood.TypeClass)the).DeleteCount);
                                        }
                                        else
                                        {
                                            item.MoveTo.Position = Position - Vector2.UnitY;
                                        }
                                        // Non-Shoot spells get an infinite speed. Shoot spells use
                                        // their own nonzero ShootSpeed, and all other items use
                                        // Settings.ShootSpeed, or 0 without settings.
                                        var mv = new MoveDescription(Game.SimulationTime, item is Spell && !(((Spell)item).Type.Deployment is Spell.TypeClass.Shoot) ? float.PositiveInfinity : item.Type is Spell.TypeClass && ((Spell.TypeClass)item.Type).Deployment is Spell.TypeClass.Shoot && ((Spell.TypeClass.Shoot)((Spell.TypeClass)item.Type).Deployment).ShootSpeed != 0 ? ((Spell.TypeClass.Shoot)((Spell.TypeClass)item.Type).Deployment).ShootSpeed : (manager.Settings != null ? manager.Settings.ShootSpeed : 0f));
                                        mv.Items.AddLast(item);
                                        Moving.AddLast(mv);
                                        // Lightning gets a separate emitter that is disposed
                                        // together with the item and clipped to the play field.
                                        if (item is Lightning)
                                        {
                                            string shooting = ((Lightning.TypeClass)item.Type).Deployment is Spell.TypeClass.Place ? ((Spell.TypeClass.Place)((Lightning.TypeClass)item.Type).Deployment).Shooting : ((Lightning.TypeClass)item.Type).Deployment is Spell.TypeClass.Shoot ? ((Spell.TypeClass.Shoot)((Lightning.TypeClass)item.Type).Deployment).Shooting
                                                : "";
                                            if (!string.IsNullOrEmpty(shooting))
                                            {
                                                Particle.Emitter particle = new Particle.Emitter(shooting);
                                                particle.Layer = item.Layer;
                                                particle.Position = Position;
                                                item.Disposed += (object sender, EventArgs e) =>
                                                {
                                                    particle.Dispose();
                                                };
                                                // The two corners are the map's left edge at this
                                                // column's landing row and its right edge at the
                                                // shooter's row, each widened by half a cell.
                                                var edges = new Vector2[] { new Vector2(Item.MapRectangle.X - 0.5f, GetCollisionHeight((int)item.Position.X) - 0.5f), new Vector2(Item.MapRectangle.Width + 0.5f, manager.Position.Y + 0.5f) };
                                                for (int i = 0; i < 2; i++)
                                                {
                                                    // Shifts by half the layer base size in cells, then
                                                    // maps to screen space through the inverse of the
                                                    // layer's viewport transform.
                                                    edges[i] = Vector2.Transform(edges[i] + 0.5f * new Vector2(Sprite.Layers[item.Layer].Base.Width, Sprite.Layers[item.Layer].Base.Height) / new Vector2(Sprite.Layers[item.Layer].Viewport.IsometricTranslation.X.X, Sprite.Layers[item.Layer].Viewport.IsometricTranslation.Y.Y), Matrix.Invert(Sprite.Layers[item.Layer].FromViewport));
                                                    edges[i] -= 0.5f * new Vector2(manager.GraphicsDevice.Viewport.Width, manager.GraphicsDevice.Viewport.Height);
                                                    // Centres the point on the viewport and scales it by
                                                    // the larger base-to-viewport ratio.
                                                    edges[i] *= Math.Max(manager.Game.Settings.BaseSize.X / manager.GraphicsDevice.Viewport.Width, manager.Game.Settings.BaseSize.Y / manager.GraphicsDevice.Viewport.Height);
                                                }
                                                // X and Y hold the midpoint between the two corners,
                                                // not a corner. Width and height are the corner
                                                // differences.
                                                particle.ClipRectangle = new Rectangle((int)Math.Round(edges[0].X + 0.5f * (edges[1].X - edges[0].X)), (int)Math.Round(edges[0].Y + 0.5f * (edges[1].Y - edges[0].Y)), (int)Math.Round(edges[1].X - edges[0].X), (int)Math.Round(edges[1].Y - edges[0].Y));
                                            }
                                        }
                                        else
                                        {
                                            // Other items play their shooting animation on
                                            // themselves: a matchable's own Shooting effect or a
                                            // Shoot spell's, and nothing otherwise.
                                            string shooting = the is Matchable.TypeClass ? ((Matchable.TypeClass)the).Shooting : item.Type is Spell.TypeClass && ((Spell.TypeClass)item.Type).Deployment is Spell.TypeClass.Shoot ? ((Spell.TypeClass.Shoot)((Spell.TypeClass)item.Type).Deployment).Shooting : "";
                                            if (!string.IsNullOrEmpty(shooting))
                                            {
                                                ((Particle.Emitter)item).SetAnimation(shooting, 1, 0, 1, true);
                                            }
                                        }
                                        if (item.Type is Spell.TypeClass && ((Spell.TypeClass)item.Type).Deployment is Spell.TypeClass.Place && !string.IsNullOrEmpty(((Spell.TypeClass.Place)((Spell.TypeClass)item.Type).Deployment).Shooting))
                                        {
                                            Particle.Emitter particleEffect = new Particle.Emitter(((Spell.TypeClass.Place)((Spell.TypeClass)item.Type).Deployment).Shooting);
                                            particleEffect.AutoDispose = true;
                                            particleEffect.Layer = item.Layer;
                                            particleEffect.Position = Position;
                                        }
                                        // Recording the last shot type ends the first-item rule in
                                        // GetShootItem, and shoot-item displays are refreshed with
                                        // true.
                                        lastShootItem = item.Type;
                                        foreach (var handler in manager.shootItemDisplays)
                                        {
                                            handler.Invoke(true);
                                        }
                                        // Spells count toward achievements, except types listed in
                                        // spellsWithInitialMana, and spell buttons receive the
                                        // spell. Other shots raise the shot count, its display and
                                        // the shot bar.
                                        if (lastShootItem is Spell.TypeClass)
                                        {
                                            if (!manager.AchievementData.spellsWithInitialMana.Contains((Spell.TypeClass)lastShootItem))
                                            {
                                                if (lastShootItem is FireBall.TypeClass)
                                                {
                                                    manager.AchievementData.IncreaseEver(AchievementDataValue.Achievement.FirstSpell0);
                                                    manager.AchievementData.IncreaseEver(AchievementDataValue.Achievement.FirstSpell1);
                                                }
                                                if (lastShootItem is Tendril.TypeClass)
                                                {
                                                    manager.AchievementData.IncreaseEver(AchievementDataValue.Achievement.SecondSpell0);
                                                    manager.AchievementData.IncreaseEver(AchievementDataValue.Achievement.SecondSpell1);
                                                }
                                                if (lastShootItem is Lightning.TypeClass)
                                                {
                                                    manager.AchievementData.IncreaseEver(AchievementDataValue.Achievement.ThirdSpell0);
                                                    manager.AchievementData.IncreaseEver(AchievementDataValue.Achievement.ThirdSpell1);
                                                }
                                                if (lastShootItem is Flood.TypeClass)
                                                {
                                                    manager.AchievementData.IncreaseEver(AchievementDataValue.Achievement.FourthSpell0);
                                                    manager.AchievementData.IncreaseEver(AchievementDataValue.Achievement.FourthSpell1);
                                                }
                                                manager.AchievementData.IncreaseEver(AchievementDataValue.Achievement.Spell);
                                                manager.AchievementData.IncreaseThisLevel(AchievementDataValue.Achievement.SpellOneLevel);
                                                if (!manager.AchievementData.differentSpells.Contains((Spell.TypeClass)lastShootItem))
                                                {
                                                    manager.AchievementData.differentSpells.Add((Spell.TypeClass)lastShootItem);
                                                    manager.AchievementData.IncreaseThisLevel(AchievementDataValue.Achievement.DifferentSpellsOneLevel);
                                                }
                                            }
                                            foreach (var spellButton in manager.spellButtons)
                                            {
                                                spellButton.Invoke(0, lastShootItem as Spell.TypeClass);
                                            }
                                        }
                                        else
                                        {
                                            manager.shotCount++;
                                            if (manager.shotCountDisplay != null)
                                                manager.shotCountDisplay.Text = manager.shotCount.ToString();
                                            HandleShotBar(false);
                                        }
                                    }
                                }
                            }
                        }
                        // Only the manager instance moves the aim marker, runs Manage and saves
                        // achievements.
                        if (manager == this)
                        {
                            if (Game.IsActive && Game.Simulating && aimingParticleEffect != null && aimingParticleEffect.Position != aimingTargetPosition)
                            {
                                // The marker moves horizontally at AimSpeed cells per second,
                                // without limit when Settings is null. Example: speed 4 at 0.016 s
                                // per frame gives 0.064 cells per frame. Once within that distance
                                // it lands exactly on the target.
                                double maxMove = gameTime.ElapsedGameTime.TotalSeconds * (Settings != null ? Settings.AimSpeed : float.PositiveInfinity);
                                if (Math.Abs(aimingTargetPosition.X - aimingParticleEffect.Position.X) <= maxMove)
                                {
                                    aimingParticleEffect.Position = aimingTargetPosition;
                                }
                                else
                                {
                                    aimingParticleEffect.Position += (float)(maxMove * Math.Sign(aimingTargetPosition.X - aimingParticleEffect.Position.X)) * Vector2.UnitX;
                                }
                            }
                            Manage();
                            // Achievement data is saved at most every 5 seconds of game time.
                            if (AchievementData.NextSave <= gameTime.TotalGameTime.TotalSeconds)
                            {
                                AchievementData.NextSave = gameTime.TotalGameTime.TotalSeconds + 5;
                                AchievementData.Save();
                            }
                        }
                    }
                    // Stored for the press-edge test on the next frame, whether or not a game is
                    // running.
                    lastMouseState = state;
                }
            }
        }
        /// <summary>
        /// Outputs the star-bar range. Upper and lower are thresholds, compare is the current value
        /// clamped to at least 0, add is 1 for shot scoring and 0 for timed scoring, and stars is
        /// the star estimate.
        /// </summary>
        private static void GetUpperLower(out float upper, out float lower, out float compare, out uint add, out uint stars)
        {
            upper = manager.Stars.ShotsForThree;
            lower = manager.Stars.ShotsForTwo;
            compare = manager.shotCount;
            add = 1;
            stars = manager.stars + 1;
            // Example: with ShotsForThree 10 and ShotsForTwo 15, 12 shots give 2 stars and 20
            // shots give 1. At most 10 shots keep the value manager.stars + 1.
            if (compare > lower)
            {
                stars = 1;
            }
            else if (compare > upper)
            {
                stars = 2;
            }
            // When any timed limit is finite, time replaces shots as the measure, and
            // GetStarsForTime receives the star estimate by reference.
            if (!float.IsPositiveInfinity(manager.StarsTimed.TimeForOne) || !float.IsPositiveInfinity(manager.StarsTimed.TimeForTwo) || !float.IsPositiveInfinity(manager.StarsTimed.TimeForThree))
            {
                // If the one-star time exceeds the three-star time, elapsed OverallTime is
                // compared against the range from the three-star time up to the one-star time, or
                // the two-star time when the one-star time is infinite.
                if (manager.StarsTimed.TimeForOne > manager.StarsTimed.TimeForThree)
                {
                    upper = manager.StarsTimed.TimeForThree;
                    lower = !float.IsPositiveInfinity(manager.StarsTimed.TimeForOne) ? manager.StarsTimed.TimeForOne : manager.StarsTimed.TimeForTwo;
                    compare = (float)manager.OverallTime;
                }
                else
                {
                    // Otherwise the value counts down. Example: TimeForOne 30 and TimeForThree 90
                    // give upper 90 - 30 = 60. With 50 s elapsed, compare is 90 - 50 = 40.
                    upper = manager.StarsTimed.TimeForOne != 0 ? manager.StarsTimed.TimeForOne : manager.StarsTimed.TimeForTwo;
                    lower = !float.IsPositiveInfinity(manager.StarsTimed.TimeForThree) ? manager.StarsTimed.TimeForThree : manager.StarsTimed.TimeForTwo;
                    upper = lower - upper;
                    compare = lower - (float)manager.OverallTime;
                }
                add = 0;
                GetStarsForTime(ref stars);
            }
            // Clamping keeps an overrun countdown from going negative.
            compare = Math.Max(0, compare);
        }
    }
}
