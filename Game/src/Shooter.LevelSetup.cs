/*
 * Sets up a shooter level once it has loaded, and wires the shooter's GUI buttons through small
 * scope objects whose fields hold what each handler needs. LevelLoaded runs once and unsubscribes
 * itself. It then reseeds the shooter's random generators, resets the shared static shot and match
 * state, lays background and border particle emitters over the play field, clamps the shooter
 * below the map and fills its row, fills in easy-mode removals and creates the aiming effect. The
 * other scopes handle controls: removing a control, swapping or previewing a shoot-item slot,
 * toggling easy mode and selecting a spell. They share state through Shooter's static fields such
 * as manager and aimingParticleEffect.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Game
{
    public partial class Shooter : GameObjectTile
    {
        private sealed partial class LevelLoadedScope
        {
            /// <summary>
            /// The shooter whose level is being set up; it must be assigned before LevelLoaded is
            /// subscribed, since every step reads its Position, Settings and Type.
            /// </summary>
            public Shooter shooter;

            /// <summary>
            /// Handler for Game.OnLevelLoaded. The steps run in order: background, then clamping,
            /// then the shooter row, then easy mode, then the aiming effect, then borders. Later
            /// steps read the clamped shooter position.
            /// </summary>
            public void LevelLoaded()
            {
                // Unsubscribes first so this setup runs only once per subscription, even if the
                // event fires again later.
                shooter.Game.OnLevelLoaded -= LevelLoaded;
                Shooter.dropAfterMisses = shooter.DropAfterMisses;
                // Each generator takes the next value of the shared item generator as its seed, so
                // reordering these four lines changes which seed each one gets.
                Shooter.RandomForConditionals = new CrossPlatformRandom(Item.RandomForNewItems.Next());
                Shooter.RandomForNewShootItem = new CrossPlatformRandom(Item.RandomForNewItems.Next());
                Shooter.RandomForLightning = new CrossPlatformRandom(Item.RandomForNewItems.Next());
                Shooter.RandomForFireBall = new CrossPlatformRandom(Item.RandomForNewItems.Next());
                // Resets the static counters and shot history, because they are static and would
                // otherwise carry over from the previous level.
                Shooter.countGeneration = 0;
                Shooter.arrivedGeneration = 0;
                Shooter.connectedGeneration = 0;
                Shooter.matchCount = 0;
                Shooter.missCount = 0;
                Shooter._matchables = null;
                Shooter.lastShootItem = null;
                Shooter.lastShootItems.Clear();

                // A missing Settings object is treated like an empty background name, so no
                // background is laid.
                string fieldBackground = shooter.Settings != null ? shooter.Settings.FieldBackground : "";
                if (!string.IsNullOrEmpty(fieldBackground))
                {
                    // Runs before the shooter is clamped, so the lower bound is at least Height +
                    // 1, the row the shooter is moved to. With Height 10 and an unclamped Y of 3,
                    // rows run down to 11. MapRectangle.Width and Height are used here as
                    // inclusive right and bottom coordinates.
                    for (int y = Item.MapRectangle.Y; y <= Math.Max(shooter.Position.Y, Item.MapRectangle.Height + 1); y++)
                    {
                        for (int x = Item.MapRectangle.X; x <= Item.MapRectangle.Width; x++)
                        {
                            bool hasField = true;
                            // A cell gets a background unless any object on it is a NoField.
                            foreach (GameObject gameObject in GameObject.GameObjects[new Vector2(x, y)])
                            {
                                if (gameObject is NoField)
                                {
                                    hasField = false;
                                    break;
                                }
                            }
                            if (hasField)
                            {
                                Particle.Emitter background = new Particle.Emitter(fieldBackground);
                                background.Layer = shooter.Layer;
                                background.Position = new Vector2(x, y);
                            }
                        }
                    }
                }

                // Keeps the shooter's column within MapRectangle.X to Width, inclusive.
                if (shooter.Position.X < Item.MapRectangle.X)
                {
                    shooter.Position = new Vector2(Item.MapRectangle.X, shooter.Position.Y);
                }
                if (shooter.Position.X > Item.MapRectangle.Width)
                {
                    shooter.Position = new Vector2(Item.MapRectangle.Width, shooter.Position.Y);
                }
                // Forces the shooter at least one row below the map, so a shooter at Y 4 in a map
                // with Height 10 moves to Y 11.
                if (shooter.Position.Y <= Item.MapRectangle.Height)
                {
                    shooter.Position = new Vector2(shooter.Position.X, Item.MapRectangle.Height + 1);
                }

                // Fills the rest of the shooter's row with new objects of the shooter's own type,
                // skipping the shooter's own column.
                for (int x = Item.MapRectangle.X; x <= Item.MapRectangle.Width; x++)
                {
                    if (x != shooter.Position.X)
                    {
                        shooter.Type.Create(new Vector2(x, shooter.Position.Y));
                    }
                }

                // Only entries with no item yet are filled in; entries that already have an item
                // keep it and are excluded from the random choice.
                if (shooter.RemoveForEasyMode.Count > 0)
                {
                    List<Item.TypeClass> available = null;
                    foreach (Shooter.MatchableItem removed in shooter.RemoveForEasyMode)
                    {
                        if (removed.Item == null)
                        {
                            // The candidate list is built lazily, only once, from Matchables minus
                            // every item already assigned in RemoveForEasyMode.
                            if (available == null)
                            {
                                available = new List<Item.TypeClass>(Shooter.Matchables);
                                foreach (Shooter.MatchableItem other in shooter.RemoveForEasyMode)
                                {
                                    available.Remove(other.Item);
                                }
                            }
                            // Draws from RandomForConditionals, which was reseeded just above, so
                            // the picks depend on the level's item seed.
                            int index = Shooter.RandomForConditionals.Next(available.Count);
                            removed.Item = (Matchable.TypeClass)available[index];
                            // Removes each picked type so later entries get different ones. The
                            // last remaining type is kept, so if there are more unfilled entries
                            // than types, the remaining entries all reuse that type.
                            if (available.Count > 1)
                            {
                                available.RemoveAt(index);
                            }
                        }
                    }
                }

                // Slot 0 is read as the shoot item used for the aiming effect; the effect name
                // comes from a matchable or spell type, and is empty for any other type.
                Item.TypeClass shootItem = Shooter.GetShootItem(0);
                Matchable.TypeClass matchable = shootItem as Matchable.TypeClass;
                Spell.TypeClass spell = shootItem as Spell.TypeClass;
                Shooter.aimingParticleEffect = new Particle.Emitter(matchable != null ? matchable.Aiming : spell != null ? spell.Aiming : "");
                Shooter.aimingParticleEffect.Layer = shooter.Layer;
                // Aims at the horizontal middle of the map, truncated to a whole cell: for X 0 and
                // Width 9 this is 4.5, stored as 4. It uses the clamped shooter row.
                Shooter.aimingParticleEffect.Position = Shooter.aimingTargetPosition = new Vector2((int)(Item.MapRectangle.X + 0.5f * (Item.MapRectangle.Width - Item.MapRectangle.X)), shooter.Position.Y);

                // Borders need Settings.Borders, so they are skipped when Settings is missing.
                if (shooter.Settings != null)
                {
                    PlaceBorders();
                }
            }

            /// <summary>
            /// Walks every field cell from the top of the map down to the shooter row. For each of
            /// the cell's four corners it classifies the 2x2 block there against six patterns, then
            /// places corner pieces and side transitions from Settings.Borders.
            /// </summary>
            private void PlaceBorders()
            {
                var borders = shooter.Settings.Borders;
                // The transition table has four groups of six rows: top, right, bottom and left,
                // in that order. The row within a group is the pattern of the earlier corner, and
                // the column is the pattern of the next corner. Unset entries stay null and place
                // nothing.
                string[,] transitions = new string[24, 6];
                SetBorderRow(transitions, 0, true, borders.Top.Corner.ToCorner, borders.Top.Corner.ToStraight, borders.Top.Corner.ToInnerCorner);
                SetBorderRow(transitions, 1, true, borders.Top.Straight.ToCorner, borders.Top.Straight.ToStraight, borders.Top.Straight.ToInnerCorner);
                SetBorderRow(transitions, 3, true, borders.Top.InnerCorner.ToCorner, borders.Top.InnerCorner.ToStraight, borders.Top.InnerCorner.ToInnerCorner);
                SetBorderRow(transitions, 4, true, borders.Top.InnerCorner.ToCorner, borders.Top.InnerCorner.ToStraight, borders.Top.InnerCorner.ToInnerCorner);
                SetBorderRow(transitions, 6, false, borders.Right.Corner.ToCorner, borders.Right.Corner.ToStraight, borders.Right.Corner.ToInnerCorner);
                SetBorderRow(transitions, 8, false, borders.Right.Straight.ToCorner, borders.Right.Straight.ToStraight, borders.Right.Straight.ToInnerCorner);
                SetBorderRow(transitions, 9, false, borders.Right.InnerCorner.ToCorner, borders.Right.InnerCorner.ToStraight, borders.Right.InnerCorner.ToInnerCorner);
                SetBorderRow(transitions, 11, false, borders.Right.InnerCorner.ToCorner, borders.Right.InnerCorner.ToStraight, borders.Right.InnerCorner.ToInnerCorner);
                SetBorderRow(transitions, 12, true, borders.Bottom.Corner.ToCorner, borders.Bottom.Corner.ToStraight, borders.Bottom.Corner.ToInnerCorner);
                SetBorderRow(transitions, 13, true, borders.Bottom.Straight.ToCorner, borders.Bottom.Straight.ToStraight, borders.Bottom.Straight.ToInnerCorner);
                SetBorderRow(transitions, 15, true, borders.Bottom.InnerCorner.ToCorner, borders.Bottom.InnerCorner.ToStraight, borders.Bottom.InnerCorner.ToInnerCorner);
                SetBorderRow(transitions, 16, true, borders.Bottom.InnerCorner.ToCorner, borders.Bottom.InnerCorner.ToStraight, borders.Bottom.InnerCorner.ToInnerCorner);
                SetBorderRow(transitions, 18, false, borders.Left.Corner.ToCorner, borders.Left.Corner.ToStraight, borders.Left.Corner.ToInnerCorner);
                SetBorderRow(transitions, 20, false, borders.Left.Straight.ToCorner, borders.Left.Straight.ToStraight, borders.Left.Straight.ToInnerCorner);
                SetBorderRow(transitions, 21, false, borders.Left.InnerCorner.ToCorner, borders.Left.InnerCorner.ToStraight, borders.Left.InnerCorner.ToInnerCorner);
                SetBorderRow(transitions, 23, false, borders.Left.InnerCorner.ToCorner, borders.Left.InnerCorner.ToStraight, borders.Left.InnerCorner.ToInnerCorner);

                // In each 2x2 pattern, row 0 is the upper pair and row 1 the lower pair, and 'o'
                // marks a field cell. In its unflipped form the current cell is the bottom-right
                // one, and every pattern has it as 'o', so cells outside the field match nothing.
                string[,] patterns = new string[2, 6];
                for (int y = Item.MapRectangle.Y; y <= shooter.Position.Y; y++)
                {
                    for (int x = Item.MapRectangle.X; x <= Item.MapRectangle.Width; x++)
                    {
                        // The patterns are reset for every cell because the quadrant loop below
                        // flips them in place.
                        patterns[0, 0] = "..";
                        patterns[1, 0] = ".o";
                        patterns[0, 1] = "..";
                        patterns[1, 1] = "oo";
                        patterns[0, 2] = ".o";
                        patterns[1, 2] = ".o";
                        patterns[0, 3] = "o.";
                        patterns[1, 3] = ".o";
                        patterns[0, 4] = "o.";
                        patterns[1, 4] = "oo";
                        patterns[0, 5] = "oo";
                        patterns[1, 5] = ".o";
                        int[] matches = new int[4];
                        // Quadrants 0 to 3 are the top-left, top-right, bottom-right and
                        // bottom-left corners. Pass 4 only closes the loop, pairing quadrant 3
                        // with quadrant 0 for the left side.
                        for (int quadrant = 0; quadrant <= 4; quadrant++)
                        {
                            if (quadrant != 4)
                            {
                                // The offsets move the 2x2 block so the current cell stays its
                                // inner corner: for quadrant 2 the block spans x to x+1 and y to
                                // y+1.
                                int offsetX = 0;
                                int offsetY = 0;
                                switch (quadrant)
                                {
                                    case 1:
                                        offsetX = 1;
                                        offsetY = 0;
                                        break;
                                    case 2:
                                        offsetX = 1;
                                        offsetY = 1;
                                        break;
                                    case 3:
                                        offsetX = 0;
                                        offsetY = 1;
                                        break;
                                }
                                // Cells outside the map bounds or below the shooter row count as
                                // non-field, which makes borders appear along the map's outer
                                // edge.
                                bool topLeft = IsField(new Vector2(x - 1 + offsetX, y - 1 + offsetY));
                                bool topRight = IsField(new Vector2(x + offsetX, y - 1 + offsetY));
                                bool bottomLeft = IsField(new Vector2(x - 1 + offsetX, y + offsetY));
                                bool bottomRight = IsField(new Vector2(x + offsetX, y + offsetY));
                                // A value of -1 means no pattern matched, for example a fully
                                // surrounded block. No transition touching that corner is placed.
                                matches[quadrant] = -1;
                                for (int pattern = 0; pattern <= 5; pattern++)
                                {
                                    if (MatchesPattern(patterns, pattern, topLeft, topRight, bottomLeft, bottomRight))
                                    {
                                        matches[quadrant] = pattern;
                                        // Pattern 0 means only the current cell is field in this
                                        // block, so an outer corner piece goes on the diagonal
                                        // neighbour.
                                        if (pattern == 0)
                                        {
                                            PlaceOuterCorner(quadrant, x, y);
                                        }
                                    }
                                    // The flip is applied after each pattern is tested so that the
                                    // next quadrant sees mirrored patterns. Quadrants 0 and 2
                                    // mirror left-right and quadrants 1 and 3 mirror up-down.
                                    // After all four flips each pattern is back in its starting
                                    // form, and patterns 1 and 2 stay horizontal and vertical
                                    // edges in every quadrant.
                                    if (quadrant == 0 || quadrant == 2)
                                    {
                                        patterns[0, pattern] = patterns[0, pattern][1].ToString() + patterns[0, pattern][0];
                                        patterns[1, pattern] = patterns[1, pattern][1].ToString() + patterns[1, pattern][0];
                                    }
                                    else
                                    {
                                        string upper = patterns[1, pattern];
                                        patterns[1, pattern] = patterns[0, pattern];
                                        patterns[0, pattern] = upper;
                                    }
                                }
                            }
                            // A side gets a piece only when both corners that bound it matched a
                            // pattern; quadrant % 4 wraps pass 4 back to quadrant 0.
                            if (quadrant > 0 && matches[quadrant - 1] != -1 && matches[quadrant % 4] != -1)
                            {
                                // The piece goes on the neighbour across the side: above for
                                // quadrant 1, right for 2, below for 3, and left for 4.
                                int edgeX = 1;
                                int edgeY = 0;
                                switch (quadrant)
                                {
                                    case 2:
                                        edgeX = 2;
                                        edgeY = 1;
                                        break;
                                    case 3:
                                        edgeX = 1;
                                        edgeY = 2;
                                        break;
                                    case 4:
                                        edgeX = 0;
                                        edgeY = 1;
                                        break;
                                }
                                // For the right side (pass 2), with a vertical straight (pattern
                                // 2) at the top-right corner and an outer corner (pattern 0) at
                                // the bottom-right, the table entry is row 6 + 2 = 8, column 0.
                                string transition = transitions[6 * (quadrant - 1) + matches[quadrant - 1], matches[quadrant % 4]];
                                if (!string.IsNullOrEmpty(transition))
                                {
                                    PlaceBorder(transition, new Vector2(x - 1 + edgeX, y - 1 + edgeY));
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Fills one transition row. A straight edge is pattern 1 on horizontal sides and
            /// pattern 2 on vertical sides, and the inner corner uses pattern 3 plus pattern 4 or 5
            /// in the same way. The other columns stay null.
            /// </summary>
            private static void SetBorderRow(string[,] transitions, int row, bool horizontal, string toCorner, string toStraight, string toInnerCorner)
            {
                transitions[row, 0] = toCorner;
                // Only one straight column is written per row, so horizontal rows leave column 2
                // empty and vertical rows leave column 1 empty.
                transitions[row, horizontal ? 1 : 2] = toStraight;
                transitions[row, 3] = toInnerCorner;
                transitions[row, horizontal ? 4 : 5] = toInnerCorner;
            }

            /// <summary>
            /// Matches only when all four cells agree with the pattern, field for 'o' and non-field
            /// for anything else.
            /// </summary>
            private static bool MatchesPattern(string[,] patterns, int pattern, bool topLeft, bool topRight, bool bottomLeft, bool bottomRight)
            {
                return (patterns[0, pattern][0] == 'o') == topLeft
                    && (patterns[0, pattern][1] == 'o') == topRight
                    && (patterns[1, pattern][0] == 'o') == bottomLeft
                    && (patterns[1, pattern][1] == 'o') == bottomRight;
            }

            /// <summary>
            /// Places the corner piece for the given quadrant on the cell diagonally outward from
            /// (x, y); an empty setting places nothing.
            /// </summary>
            private void PlaceOuterCorner(int quadrant, int x, int y)
            {
                var corner = shooter.Settings.Borders.Corner;
                if (quadrant == 0 && !string.IsNullOrEmpty(corner.LeftTop))
                {
                    PlaceBorder(corner.LeftTop, new Vector2(x - 1, y - 1));
                }
                if (quadrant == 1 && !string.IsNullOrEmpty(corner.RightTop))
                {
                    PlaceBorder(corner.RightTop, new Vector2(x + 1, y - 1));
                }
                if (quadrant == 2 && !string.IsNullOrEmpty(corner.RightBottom))
                {
                    PlaceBorder(corner.RightBottom, new Vector2(x + 1, y + 1));
                }
                if (quadrant == 3 && !string.IsNullOrEmpty(corner.LeftBottom))
                {
                    PlaceBorder(corner.LeftBottom, new Vector2(x - 1, y + 1));
                }
            }

            /// <summary>
            /// Treats the area from MapRectangle.X to Width and from Y down to the shooter row as
            /// field, minus any cell holding a NoField.
            /// </summary>
            private bool IsField(Vector2 position)
            {
                return position.X >= Item.MapRectangle.X
                    && position.X <= Item.MapRectangle.Width
                    && position.Y >= Item.MapRectangle.Y
                    && position.Y <= shooter.Position.Y
                    && Shooter.IsItem<NoField>(position) == null;
            }

            /// <summary>
            /// Creates the border emitter at the given cell, without setting a layer. It may first
            /// add the NoDrop emitter there.
            /// </summary>
            private void PlaceBorder(string which, Vector2 position)
            {
                if (!string.IsNullOrEmpty(shooter.Settings.Borders.NoDrop))
                {
                    NoField noField = Shooter.IsItem<NoField>(position);
                    // The NoDrop effect is added only on a NoField whose type has NoDrop set and
                    // which has no NoField directly in the next row down (Y + 1).
                    if (noField != null && noField.Type.NoDrop && Shooter.IsItem<NoField>(position + Vector2.UnitY) == null)
                    {
                        new Particle.Emitter(shooter.Settings.Borders.NoDrop).Position = position;
                    }
                }
                // The border itself is always placed, whether or not the NoDrop effect was added.
                new Particle.Emitter(which).Position = position;
            }
        }

        /// <summary>
        /// Holds the control that the handlers of the scopes below act on.
        /// </summary>
        private sealed class ControlScope
        {
            public Control control;

            /// <summary>
            /// Has an event-handler signature. It removes the held control from the manager's list,
            /// and does nothing when no manager exists.
            /// </summary>
            public void RemoveControl(object sender, EventArgs e)
            {
                if (Shooter.manager != null)
                {
                    Shooter.manager.controls.Remove(control);
                }
            }
        }

        /// <summary>
        /// Binds a shoot-item slot number to its button's click handler.
        /// </summary>
        private sealed class ShootItemSlotScope
        {
            public ControlScope controlScope;
            public uint number;

            /// <summary>
            /// Plays the optional switching effect at the aiming position, then swaps this slot
            /// with the current shoot item. The effect disposes itself.
            /// </summary>
            public void SwitchShootItem(Button which)
            {
                if (Shooter.aimingParticleEffect != null)
                {
                    string switching = Shooter.manager.Settings != null ? Shooter.manager.Settings.ShootItemSwitching : "";
                    if (!string.IsNullOrEmpty(switching))
                    {
                        Particle.Emitter effect = new Particle.Emitter(switching);
                        effect.AutoDispose = true;
                        effect.Layer = Shooter.aimingParticleEffect.Layer;
                        effect.Position = Shooter.aimingParticleEffect.Position;
                    }
                }
                // The swap runs even when no aiming effect or switching effect exists.
                Shooter.SwapWithCurrentShootItem(number);
            }
        }

        /// <summary>
        /// Keeps a preview emitter over a slot's button in step with the item in that slot.
        /// </summary>
        private sealed class ShootItemPreviewScope
        {
            public ShootItemSlotScope slotScope;
            public ControlScope controlScope;
            public Particle.Emitter shootItemParticleEffect;

            /// <summary>
            /// With clear set, the preview is disposed. Otherwise the preview only updates while
            /// nothing is moving and nothing is being disposed. While either is busy, the button is
            /// disabled.
            /// </summary>
            public void UpdatePreview(bool clear)
            {
                if (clear)
                {
                    if (shootItemParticleEffect != null)
                    {
                        shootItemParticleEffect.Dispose();
                        shootItemParticleEffect = null;
                    }
                }
                else if (Shooter.Moving.Count == 0 && Shooter.manager.disposing.Count == 0)
                {
                    Control control = controlScope.control;
                    // The button is re-enabled here only while simulating.
                    if (global::Game.Game.Instance.Simulating && !control.Enabled)
                    {
                        control.Enabled = true;
                    }
                    Item.TypeClass shootItem = Shooter.GetShootItem(slotScope.number);
                    Matchable.TypeClass matchable = shootItem as Matchable.TypeClass;
                    string preview = matchable != null ? matchable.Preview : "";
                    // The emitter is recreated only when the preview name changes, so calling this
                    // every update does not rebuild it. A non-matchable item gives an empty name.
                    if (shootItemParticleEffect == null || shootItemParticleEffect.Name != preview)
                    {
                        if (shootItemParticleEffect != null)
                        {
                            shootItemParticleEffect.Dispose();
                        }
                        shootItemParticleEffect = new Particle.Emitter(preview);
                        shootItemParticleEffect.Layer = control.Layer;
                    }
                    if (shootItemParticleEffect.Position != control.Position)
                    {
                        shootItemParticleEffect.Position = control.Position;
                    }
                    // A right-click pushes this button only on the update where the right button
                    // goes from released to pressed, compared with the manager's last mouse state.
                    MouseState mouse = Input.Mouse.GetState();
                    if (mouse.RightButton == ButtonState.Pressed && mouse.RightButton != Shooter.manager.lastMouseState.RightButton)
                    {
                        ((Button)control).DoPush();
                    }
                }
                else if (controlScope.control.Enabled)
                {
                    // Disables the button while items move or are disposed, so the slot cannot be
                    // switched mid-shot.
                    controlScope.control.Enabled = false;
                }
            }
        }

        /// <summary>
        /// The states array holds two texture-name suffixes, for easy mode on at index 0 and off at
        /// index 1. Index 2 is the prefix that goes before them.
        /// </summary>
        private sealed class EasyModeToggleScope
        {
            public ControlScope controlScope;
            public Button toggle;
            public string[] states;

            /// <summary>
            /// Does nothing once the game has a result. Otherwise it asks for confirmation, and
            /// only the confirmed callback changes anything.
            /// </summary>
            public void ToggleEasyMode(Button which)
            {
                GameBase game = global::Game.Game.Instance;
                if (game.Result == default(GameBase.Results))
                {
                    game.CreateConfirmationGUI(() =>
                    {
                        // Flips the flag through its bool conversion, then picks suffix index 0
                        // when easy mode is now on and 1 when it is off.
                        Shooter.easyMode = (Shooter.EasyModeWrapper)!(bool)Shooter.easyMode;
                        int state = (bool)Shooter.easyMode ? 0 : 1;
                        // Textures are reloaded only when the current texture name does not
                        // already end with the wanted suffix.
                        if (!global::Game.Game.EndsWith(toggle.Texture.Name, states[state]))
                        {
                            toggle.Texture = global::Game.Game.Instance.ContentLoad<Microsoft.Xna.Framework.Graphics.TextureSections>(states[2] + states[state]);
                            // The hover, pushed and disabled textures are derived from the newly
                            // loaded texture's name, so the base texture must be set first.
                            toggle.TextureOver = global::Game.Game.Instance.ContentLoad<Microsoft.Xna.Framework.Graphics.TextureSections>(toggle.Texture.Name + "_Over");
                            toggle.TexturePush = global::Game.Game.Instance.ContentLoad<Microsoft.Xna.Framework.Graphics.TextureSections>(toggle.Texture.Name + "_Push");
                            toggle.TextureDisabled = global::Game.Game.Instance.ContentLoad<Microsoft.Xna.Framework.Graphics.TextureSections>(toggle.Texture.Name + "_Disabled");
                        }
                        // Any failure to save the setting is ignored, so the toggle and level
                        // change still happen.
                        try
                        {
                            global::Game.Game.WriteSettings(GameBase.Slot + GameBase.PlayerInfo, Shooter.easyMode);
                        }
                        catch
                        {
                        }
                        // Runs after the setting is written.
                        game.ChangeLevel(0);
                    }, "ToggleEasyModeConfirmationGUI");
                }
            }
        }

        /// <summary>
        /// Holds the spell that a spell button selects.
        /// </summary>
        private sealed class SpellScope
        {
            public Spell.TypeClass spell;
        }

        private sealed partial class SpellButtonScope
        {
            /// <summary>
            /// Mana is compared with the spell's cost when the button is clicked.
            /// </summary>
            public SpellScope spellScope;
            public ControlScope controlScope;
            public float mana;
            public Particle.Emitter selected;
            public Particle.Emitter readyParticleEffect;
            public Particle.Emitter manaParticleEffect;

            /// <summary>
            /// Makes the spell the current shoot item only when the stored mana reaches its cost;
            /// otherwise the click does nothing.
            /// </summary>
            public void SelectSpell(Button which)
            {
                if (mana >= spellScope.spell.ManaCosts)
                {
                    Shooter.SetAsCurrentShootItem(spellScope.spell);
                }
            }
        }
    }
}
