/*
 * Updates one spell button's mana state through SetManaBarID. Positive infinity is a sentinel that
 * claims the nearest mana bar; a finite value is a mana change, or a cost deduction when a spell
 * is passed. Both paths then sync the ready effect with affordability and clip the mana emitter to
 * the filled fraction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.ComponentModel.Design;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace Game
{
    public partial class Shooter : GameObjectTile
    {
        private sealed partial class SpellButtonScope
        {
            /// <summary>
            /// The infinity branch leaves mana, Enabled and Visible untouched; only the effect
            /// updates after the if/else run.
            /// </summary>
            public void SetManaBarID(float addMana, Spell.TypeClass used)
            {
                if (float.IsPositiveInfinity(addMana))
                {
                    List<Control> manaBars = new List<Control>();
                    // Bars not yet claimed carry the manager's hash code as a text prefix; null
                    // text counts as empty and never matches.
                    foreach (Control control in manager.controls)
                    {
                        if ((control.Text ?? "").StartsWith(manager.GetHashCode().ToString()))
                        {
                            manaBars.Add(control);
                        }
                    }
                    if (manaBars.Count > 0)
                    {
                        // Nearest bar first; squared distances order the same as true ones.
                        manaBars.Sort(delegate(Control lhs, Control rhs)
                        {
                            float l = (lhs.Position - controlScope.control.Position).LengthSquared(), r = (rhs.Position - controlScope.control.Position).LengthSquared();
                            return l.CompareTo(r);
                        });
                        // The first claim seeds the emitter from the bar; a later sentinel call
                        // keeps it but still strips and disposes another bar.
                        if (manaParticleEffect == null)
                        {
                            manaParticleEffect = new Particle.Emitter(manaBars[0].Texture.Name);
                            manaParticleEffect.Layer = manaBars[0].Layer;
                            manaParticleEffect.Position = manaBars[0].Position;
                        }
                        // Stripping the prefix keeps this bar out of later searches.
                        manaBars[0].Text = manaBars[0].Text.Substring(manager.GetHashCode().ToString().Length);
                        manaBars[0].Dispose();
                    }
                }
                else
                {
                    if (used == null)
                    {
                        // Keeps only the part actually added: capacity 10, mana 8, addMana 5 gives
                        // addMana 2 and mana 10. A negative value lowers mana.
                        addMana = Math.Min(spellScope.spell.ManaCapacity, this.mana + addMana) - this.mana;
                        this.mana += addMana;
                        if (addMana > 0 && !manager.AchievementData.spellsWithInitialMana.Contains(spellScope.spell))
                        {
                            // One step per started unit: addMana 2.5 runs for i = 0, 1, 2.
                            for (int i = 0; i < addMana; ++i)
                            {
                                manager.AchievementData.IncreaseEver(AchievementDataValue.Achievement.Mana);
                            }
                        }
                    }
                    else
                    {
                        // Spells used from other buttons leave this mana alone.
                        if (used == spellScope.spell)
                        {
                            mana -= spellScope.spell.ManaCosts;
                        }
                    }
                    controlScope.control.Enabled = mana >= spellScope.spell.ManaCosts;
                    // The button hides while its spell is the current shot, and the selected
                    // marker shows in its place. The queue is only read: the buttons are made
                    // before the level's load seeds the shot picks.
                    controlScope.control.Visible = !(selected.Visible = shootItems.Count > 0 && shootItems[0] == spellScope.spell);
                }

                // True only when the effect's presence and affordability disagree, so the emitter
                // is created or disposed once per change.
                if ((readyParticleEffect != null) != (mana >= spellScope.spell.ManaCosts))
                {
                    if (readyParticleEffect != null)
                    {
                        readyParticleEffect.Dispose();
                        readyParticleEffect = null;
                    }
                    else
                    {
                        readyParticleEffect = new Particle.Emitter(manager.Settings == null ? "" : manager.Settings.SpellButtonReady);
                        readyParticleEffect.Layer = controlScope.control.Layer;
                        readyParticleEffect.Position = controlScope.control.Position;
                    }
                }
                if (manaParticleEffect != null)
                {
                    // Hidden when the button is hidden or mana is not above zero.
                    manaParticleEffect.Visible = controlScope.control.Visible && mana > 0;
                    if (manaParticleEffect.Visible)
                    {
                        // Top-left of the fill and bottom-right of the bar; the fill rises from
                        // the bottom edge. With Height 100 and mana 3 of capacity 10, its top sits
                        // 30 above the bottom.
                        Vector2[] keyPoints = new Vector2[]
                        {
                            manaParticleEffect.Position + new Vector2(-.5f * manaParticleEffect.Width, .5f * manaParticleEffect.Height - manaParticleEffect.Height * mana / spellScope.spell.ManaCapacity),
                            manaParticleEffect.Position + .5f * new Vector2(manaParticleEffect.Width, manaParticleEffect.Height)
                        };
                        for (int i = 0; i < 2; ++i)
                        {
                            // Shifts by half the layer base over the isometric scale, applies the
                            // inverse FromViewport, recentres on the viewport and scales by the
                            // larger BaseSize ratio: 1280x720 on 640x480 gives 2.
                            keyPoints[i] = Vector2.Transform(keyPoints[i] + (.5f * new Vector2(Sprite.Layers[manaParticleEffect.Layer].Base.Width, Sprite.Layers[manaParticleEffect.Layer].Base.Height) / new Vector2(Sprite.Layers[manaParticleEffect.Layer].Viewport.IsometricTranslation.X.X, Sprite.Layers[manaParticleEffect.Layer].Viewport.IsometricTranslation.Y.Y)), Matrix.Invert(Sprite.Layers[manaParticleEffect.Layer].FromViewport));
                            keyPoints[i] -= .5f * new Vector2(manager.GraphicsDevice.Viewport.Width, manager.GraphicsDevice.Viewport.Height);
                            keyPoints[i] *= Math.Max(manager.Game.Settings.BaseSize.X / manager.GraphicsDevice.Viewport.Width, manager.Game.Settings.BaseSize.Y / manager.GraphicsDevice.Viewport.Height);
                        }
                        // X and Y hold the midpoint of the two points, not a corner.
                        manaParticleEffect.ClipRectangle = new Rectangle((int)Math.Round(keyPoints[0].X + .5f * (keyPoints[1].X - keyPoints[0].X)), (int)Math.Round(keyPoints[0].Y + .5f * (keyPoints[1].Y - keyPoints[0].Y)), (int)Math.Round(keyPoints[1].X - keyPoints[0].X), (int)Math.Round(keyPoints[1].Y - keyPoints[0].Y));
                    }
                }
            }
        }

        private sealed class HorizontalEmitterOrder
        {
            /// <summary>
            /// 1 sorts by ascending X, -1 by descending X, and 0 makes every emitter compare equal.
            /// </summary>
            public int sign;

            /// <summary>
            /// Matches the Comparison&lt;Particle.Emitter&gt; signature, so it can be passed to
            /// List.Sort.
            /// </summary>
            public int Compare(Particle.Emitter lhs, Particle.Emitter rhs)
            {
                return sign * lhs.Position.X.CompareTo(rhs.Position.X);
            }
        }

        public enum CreatedByMatchIncludesSpellsValue
        {
            /// <summary>
            /// Never is the zero value and so the default.
            /// </summary>
            Never,
            Direct,
            Indirect
        }
    }
}
