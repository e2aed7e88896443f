/*
 * Moves the shot bar along its Y axis in proportion to the current value from GetUpperLower and
 * keeps the star particle effects in step with the current star index. A call with initialization
 * set places the star marker and records the bar's start position; later calls offset the bar from
 * that stored position, so the initialization call must come first. When the star index changes,
 * the full and empty star effects are toggled, a won or failed sound may be emitted at a changed
 * star, and manager.stars is updated.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace Game
{
    public partial class Shooter : GameObjectTile
    {
        #region Definitions
        private static void HandleShotBar(bool initialization)
        {
            float sbUpper, sbLower, curValue;
            uint sbCCount, sbCur;
            GetUpperLower(out sbUpper, out sbLower, out curValue, out sbCCount, out sbCur);
            if (initialization)
            {
                // Initialize star marker and initial shot bar position...
                manager.shotBarStarsMarker.Position = new Vector2(manager.shotBarStarsMarker.Position.X, manager.shotBar.Position.Y + (0.5f - (Math.Max(sbUpper, sbLower) - Math.Min(sbUpper, sbLower)) / (float)(Math.Max(sbUpper, sbLower) + sbCCount)) * manager.shotBar.Height);
                manager.shotBarInitialPosition = manager.shotBar.Position;
                return;
            }
            // Skips the update when the maximum is zero or the value is negative or not below max
            // + 2.
            if (manager.shotBar != null && Math.Max(sbUpper, sbLower) != 0.0f && curValue < Math.Max(sbUpper, sbLower) + 2.0f && curValue >= 0.0f)
            {
                // Each unit of value moves the bar height/(max + count) down; with height 100, max
                // 3 and count 2, a value of 1.5 moves it 30.
                manager.shotBar.Position = manager.shotBarInitialPosition + curValue * (manager.shotBar.Height / (Math.Max(sbUpper, sbLower) + sbCCount)) * Vector2.UnitY;
                // manager.stars holds the index minus one, so this branch runs only after the
                // index has changed.
                if (manager.stars + 1 != sbCur)
                {// Update stars
                    Particle.Emitter pe = null;
                    // Lists are walked from the end; with three effects and index 2, only the last
                    // full effect is shown, and pe keeps the last one whose visibility changed.
                    for (int i = 0; i < manager.starFullParticleEffects.Count; ++i)
                        if (manager.starFullParticleEffects[manager.starFullParticleEffects.Count - i - 1].Visible != sbCur > i + 1)
                        {
                            pe = manager.starFullParticleEffects[manager.starFullParticleEffects.Count - i - 1];
                            manager.starFullParticleEffects[manager.starFullParticleEffects.Count - i - 1].Visible = sbCur > i + 1;
                        }
                    for (int i = 0; i < manager.starEmptyParticleEffects.Count; ++i)
                        if (manager.starEmptyParticleEffects[manager.starEmptyParticleEffects.Count - i - 1].Visible != sbCur <= i + 1)
                            manager.starEmptyParticleEffects[manager.starEmptyParticleEffects.Count - i - 1].Visible = sbCur <= i + 1;
                    // Play sound:
                    string soundFile = null;
                    // A null pe means no full star changed, so no sound plays.
                    if (manager.OverallTime > 0 && pe != null && manager.Settings != null)
                    {
                        string snd = (!float.IsPositiveInfinity(manager.StarsTimed.TimeForOne) || !float.IsPositiveInfinity(manager.StarsTimed.TimeForTwo) || !float.IsPositiveInfinity(manager.StarsTimed.TimeForThree)) && manager.StarsTimed.TimeForOne < manager.StarsTimed.TimeForThree ? manager.Settings.StarWon : manager.Settings.StarFailed;
                        soundFile = snd;
                        if (!String.IsNullOrEmpty(snd))
                        {
                            var emitter = new Particle.Emitter(soundFile);
                            emitter.AutoDispose = true;
                            emitter.Layer = pe.Layer;
                            emitter.Position = pe.Position;
                        }
                    }

                    if (global::Game.Game.Instance.Result == GameBase.Results.Nothing)
                    {
                        // An index of 0 also stores 0.
                        manager.stars = Math.Max(1u, sbCur) - 1;
                    }
                }
            }
        }

        /// <summary>
        /// While a pause start time is set, that value is returned unchanged instead of the elapsed
        /// simulation time.
        /// </summary>
        double OverallTime
        {
            get
            {
                if (!double.IsNaN(overallPauseStartTime))
                    return overallPauseStartTime;
                return global::Game.Game.Instance.SimulationTime - overallStartTime;
            }
        }
        #endregion Definitions
    }
}
