using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Boolean=System.Boolean;
using Char=System.Char;
using Math=System.Math;
using String=System.String;

namespace Game
{
    /// <summary>
    /// Spiel-Steuerung des Schießenden
    /// </summary>
    public partial class Shooter : GameObjectTile
    {
        /// <summary>
        /// Wird aufgerufen, wenn eine Steuerung erstellt wurde
        /// </summary>
        private static void OnControlCreated(Control control, String id, ReadOnlyCollection<String> arguments, Particle.Emitter emitter, ref Boolean omit, ReadOnlyCollection<String> modifiers)
        {
            // Leerstellen am Ende
            if (manager.controls.Count == 0)
            {
                // The first time, index 0 is filled with null, so real controls start at index 1.
                // Anything iterating this list meets a null first. The Disposed handler below
                // removes only the control itself, so the null stays.
                manager.controls.Add(null);
            }

            // Wird die Steuerung behalten?
            Boolean visible = true;

            // Shared by the handlers attached to this control below
            ControlScope controlScope = new ControlScope { control = control };

            // Schaltflächen
            if (control is Button)
            {
                // Münzen-Symbol für Münztragetier?
                if (id == "CoinIcon")
                {
                    // Standard-Emitter überspringen
                    omit = true;

                    // Und auch die Steuerung
                    visible = false;

                    // Noch ein Münzensymbol
                    if (manager.coinIconParticleEffects.Count == 0)
                    {
                        // Same placeholder rule as the control list. Index 0 stays null and coin
                        // emitters follow from index 1 in creation order.
                        manager.coinIconParticleEffects.Add(null);
                    }
                    manager.coinIconParticleEffects.Add(emitter);

                    // Steuerung abräumen
                    control.Dispose();
                }

                // Misserfolgsanzeige für anzeigbare Misserfolge?
                if (id == "MissDisplay")
                {
                    // Standard-Emitter überspringen
                    omit = true;

                    // Und auch die Steuerung
                    visible = false;

                    // Wenn anzeigbare Misserfolge vorhanden sind
                    if (manager.DropAmountMisses > 0)
                    {
                        // Emitter für die Misserfolgsanzeige sichtbar schalten
                        emitter.Visible = true;
                    }

                    // Steuerung abräumen
                    control.Dispose();
                }

                // Misserfolg-Effekt für zählbare Misserfolge?
                if (id == "MissLeft")
                {
                    // Standard-Emitter überspringen
                    omit = true;

                    // Und auch die Steuerung
                    visible = false;

                    // Noch einen Misserfolg-Effekt
                    if (manager.missLeftParticleEffects.Count == 0)
                    {
                        // Same placeholder rule. Index 0 is null and the miss emitters occupy
                        // index 1 upward in creation order.
                        manager.missLeftParticleEffects.Add(null);
                    }
                    manager.missLeftParticleEffects.Add(emitter);

                    // Steuerung abräumen
                    control.Dispose();
                }

                // Misserfolglos-Effekt für zählbare Misserfolge?
                if (id == "NoMissLeft")
                {
                    // Standard-Emitter überspringen
                    omit = true;

                    // Und auch die Steuerung
                    visible = false;

                    // Misserfolglos-Effekt zwischenspeichern
                    manager.noMissLeftParticleEffect = emitter;

                    // Steuerung abräumen
                    control.Dispose();
                }

                // Punkteanzeige?
                if (id.StartsWith("ScoreDisplay"))
                {
                    // Standard-Emitter überspringen
                    omit = true;

                    // Und auch die Steuerung
                    visible = false;

                    // Punkteanzeigeemitter zwischenspeichern
                    manager.scoreDisplay = emitter;

                    // Emitter für die Punkteanzeige ausblenden
                    manager.scoreDisplay.Visible = manager.FixedScore == 0;

                    // Schriftart extrahieren
                    manager.scoreDisplay.Font = control.Font;

                    // Bereits erreichte Münzen und ersten Münzgewinn als Zähler initialisieren
                    manager.scoreDisplay.Text = (manager.CoinsWin.Count == 0) ? "0" : "0 / " + manager.CoinsWin[0].Count;

                    // Steuerung abräumen
                    control.Dispose();
                }

                // Schussauswahl?
                if (id.StartsWith("ShootItemDisplay"))
                {
                    // Eingestellte Nummer überprüfen
                    UInt32 number;
                    // The text after "ShootItemDisplay" must parse as an unsigned number. A bare
                    // "ShootItemDisplay", a sign or any other character fails the parse; then omit
                    // is not set, no handler is attached and the control is kept.
                    if (UInt32.TryParse(id.Substring("ShootItemDisplay".Length, id.Length - "ShootItemDisplay".Length), out number))
                    {
                        // Standard-Emitter überspringen
                        omit = true;

                        // Pushing the button swaps slot number with the current shot.
                        ShootItemSlotScope slotScope = new ShootItemSlotScope { controlScope = controlScope, number = number };
                        ((Button)control).Push += slotScope.SwitchShootItem;

                        // One preview action is registered per parsed button, in creation order:
                        // true clears the preview, false shows slot number's item on the button.
                        manager.shootItemDisplays.AddLast(new ShootItemPreviewScope { slotScope = slotScope, controlScope = controlScope }.UpdatePreview);
                    }
                }

                // Zeitanzeige für zählbare Sekundenmisserfolge?
                if (id == "TimeDisplay")
                {
                    // Standard-Emitter überspringen
                    omit = true;

                    // Und auch die Steuerung
                    visible = false;

                    // Wenn für Sekundenziel anzeigbare Misserfolge vorhanden sind
                    if ((manager.DropAmountSeconds > 0) && (manager.DropAfterSeconds > 0))
                    {
                        // Emitter für die Misserfolgsanzeige sichtbar schalten
                        emitter.Visible = true;
                    }

                    // Steuerung abräumen
                    control.Dispose();
                }

                // Schussleiste?
                if ((id == "ShotBar") || (id == "TimeBar"))
                {
                    // Standardemitter überspringen
                    omit = true;

                    // Und auch die Steuerung
                    visible = false;

                    // Schussleistenemitter sichtbar schalten
                    emitter.Visible = true;

                    // Passendes Clippingfenster finden
                    Single clipFactor = (id == "ShotBar") ? 0.6f : 0.5f;
                    // The window spans twice the factor times the emitter size around its
                    // position. ShotBar at 0.6 yields 1.2 times its width and height; TimeBar at
                    // 0.5 yields exactly its size.
                    Vector2[] clip =
                    {
                        emitter.Position - clipFactor * new Vector2(emitter.Width, emitter.Height),
                        emitter.Position + clipFactor * new Vector2(emitter.Width, emitter.Height),
                    };
                    for (int corner = 0; corner < 2; corner++)
                    {
                        // Moves each corner from layer coordinates to screen coordinates. It
                        // offsets by half the layer base size divided by the isometric scale,
                        // applies the inverse of FromViewport, then subtracts half the viewport so
                        // the screen centre becomes the origin.
                        clip[corner] = Vector2.Transform(
                            clip[corner] + 0.5f * new Vector2(Sprite.Layers[emitter.Layer].Base.Width, Sprite.Layers[emitter.Layer].Base.Height) / new Vector2(Sprite.Layers[emitter.Layer].Viewport.IsometricTranslation.X.X, Sprite.Layers[emitter.Layer].Viewport.IsometricTranslation.Y.Y),
                            Matrix.Invert(Sprite.Layers[emitter.Layer].FromViewport)) -
                            0.5f * new Vector2(manager.GraphicsDevice.Viewport.Width, manager.GraphicsDevice.Viewport.Height);
                        // Rescales from actual viewport pixels to base-size units with the larger
                        // of the two ratios. A base width of 1280 on a viewport 640 pixels wide
                        // gives a factor of 2 when that ratio is the larger one.
                        clip[corner] *= Math.Max(manager.Game.Settings.BaseSize.X / manager.GraphicsDevice.Viewport.Width, manager.Game.Settings.BaseSize.Y / manager.GraphicsDevice.Viewport.Height);
                    }
                    // The rectangle's X and Y are the midpoint of the two corners, not the
                    // top-left corner. Width and height are the corner differences. Corners (-50,
                    // -10) and (50, 10) give (0, 0, 100, 20). Math.Round rounds halves to the
                    // nearest even integer.
                    emitter.ClipRectangle = new Rectangle(
                        (Int32)(Math.Round(clip[0].X + 0.5f * (clip[1].X - clip[0].X))),
                        (Int32)(Math.Round(clip[0].Y + 0.5f * (clip[1].Y - clip[0].Y))),
                        (Int32)(Math.Round(clip[1].X - clip[0].X)),
                        (Int32)(Math.Round(clip[1].Y - clip[0].Y)));

                    // Steuerung abräumen
                    control.Dispose();

                    // Cachen für schnellere Aktualisierung
                    if (id == "ShotBar")
                    {
                        manager.shotBar = emitter;
                    }
                    if (id == "TimeBar")
                    {
                        // The time bar is cached only when both the seconds amount and the seconds
                        // interval are positive. Otherwise timeBar stays null, so every user of it
                        // has to check for null.
                        if ((manager.DropAmountSeconds > 0) && (manager.DropAfterSeconds > 0))
                        {
                            manager.timeBar = emitter;
                            manager.timeBarInitialPosition = emitter.Position;
                            // timeBarInitialPosition keeps the unshifted position as the
                            // reference. The bar itself starts moved left by its own full width.
                            manager.timeBar.Position = manager.timeBarInitialPosition - manager.timeBar.Width * Vector2.UnitX;
                        }
                        else
                        {
                            // Komplett ausblenden
                            emitter.Visible = false;
                        }
                    }
                }

                // Einfachmodus?
                if (id == "ToggleEasyMode")
                {
                    // Standard-Emitter überspringen
                    omit = true;
                    Button toggle = (Button)control;

                    // Für den 3. Fall Wahrheitswert und Zustände vorbereiten
                    string[] states = { "On", "Off", "" };
                    Boolean found = false;

                    // Für jeden Wahrheitswert
                    for (int test = 0; test < states.Length - 1; test++)
                    {
                        // Textur passend?
                        if (global::Game.Game.EndsWith(toggle.Texture.Name, states[test]))
                        {
                            // Textur laden
                            states[2] = toggle.Texture.Name.Substring(0, toggle.Texture.Name.Length - states[test].Length);
                            // The On/Off naming is accepted only if the texture with the opposite
                            // suffix loads as well. For a name ending in "On", the prefix plus
                            // "Off" is tried. If no suffix matches or the partner does not load,
                            // states falls back to the bare texture name below.
                            if (global::Game.Game.Instance.ContentLoad<TextureSections>(states[2] + states[1 - test]) != null)
                            {
                                found = true;
                                break;
                            }
                        }
                    }

                    // Keine passenden Texturen?
                    if (!found)
                    {
                        // Eigenen Texturnamen nutzen
                        states = new string[] { "", "", toggle.Texture.Name };
                    }

                    // Spieldaten für Schwierigkeitsgrad laden
                    easyMode = (EasyModeWrapper)((EasyModeWrapper)global::Game.Game.LoadSettings(global::Game.Game.OpenStorageStream(GameBase.Slot + GameBase.PlayerInfo, FileMode.Open), default(EasyModeWrapper))).EasyMode;

                    // Schwierigkeitsgrad bestimmen
                    Int32 current = (Boolean)easyMode ? 0 : 1;
                    // Index 0 selects the "On" suffix for easy mode and index 1 the "Off" suffix.
                    // Textures are swapped only when the current name does not already end with
                    // the wanted suffix.
                    if (!global::Game.Game.EndsWith(toggle.Texture.Name, states[current]))
                    {
                        // Textur anpassen
                        toggle.Texture = global::Game.Game.Instance.ContentLoad<TextureSections>(states[2] + states[current]);
                        // The hover, push and disabled variants are looked up by appending
                        // "_Over", "_Push" and "_Disabled" to the new base name. The content
                        // therefore has to provide all three under those names.
                        toggle.TextureOver = global::Game.Game.Instance.ContentLoad<TextureSections>(toggle.Texture.Name + "_Over");
                        toggle.TexturePush = global::Game.Game.Instance.ContentLoad<TextureSections>(toggle.Texture.Name + "_Push");
                        toggle.TextureDisabled = global::Game.Game.Instance.ContentLoad<TextureSections>(toggle.Texture.Name + "_Disabled");
                    }

                    // Auswahlhandler: asks for confirmation, then flips easyMode, swaps the
                    // textures to the new state, saves it and restarts the level.
                    toggle.Push += new EasyModeToggleScope { controlScope = controlScope, toggle = toggle, states = states }.ToggleEasyMode;
                }

                // Schussanzeige?
                if (id == "ShotCount")
                {
                    // Standard-Emitter überspringen
                    omit = true;

                    // Und auch die Steuerung
                    visible = false;

                    // Vorbereitung
                    Single red, yellow, green;
                    UInt32 shootsOutOfLuck, game;
                    // The shot counter is set up only when shootsOutOfLuck is 1. For any other
                    // value shotCountDisplay stays null, and the control is still disposed.
                    GetUpperLower(out red, out yellow, out green, out shootsOutOfLuck, out game);

                    // Wird gezeigt
                    if (shootsOutOfLuck == 1)
                    {
                        // Schussanzeigeemitter zwischenspeichern
                        manager.shotCountDisplay = emitter;

                        // Schriftart extrahieren
                        manager.shotCountDisplay.Font = control.Font;

                        // Aktuellen Zählerstand setzen
                        manager.shotCountDisplay.Text = "0";

                        // Emitter für die Schussanzeige einblenden
                        manager.shotCountDisplay.Visible = true;
                    }

                    // Steuerung abräumen
                    control.Dispose();
                }

                // Schussleisten-Fähnchen?
                if ((id == "ShotBarStarsMarker") || (id == "ShotBarStarsMarkerFixedTop") || (id == "ShotBarStarsMarkerFixedBottom"))
                {
                    // Standard-Emitter überspringen
                    omit = true;

                    // Und auch die Steuerung
                    visible = false;

                    // Vorbereitung
                    Single red, yellow, green;
                    UInt32 shootsOutOfLuck, game;
                    GetUpperLower(out red, out yellow, out green, out shootsOutOfLuck, out game);

                    // Emitter für die Schussleisten-Fähnchen zeigen
                    emitter.Visible = true;

                    // Zwischenspeichern
                    if (id == "ShotBarStarsMarker")
                    {
                        // The main marker shows yellow minus red when shootsOutOfLuck is 0, and
                        // red otherwise. Red 10 and yellow 15 give "5". Single.ToString formats
                        // with the current culture.
                        manager.shotBarStarsMarker = emitter;

                        // Aktuellen Zählerstand setzen
                        manager.shotBarStarsMarker.Text = ((shootsOutOfLuck == 0) ? (yellow - red) : red).ToString();
                    }
                    else if (id == "ShotBarStarsMarkerFixedTop")
                    {
                        // Aktuellen Zählerstand setzen
                        if (shootsOutOfLuck == 0)
                        {
                            // Exactly one of the two fixed markers stays visible: the top one when
                            // shootsOutOfLuck is 0, the bottom one otherwise. Both show yellow.
                            emitter.Text = yellow.ToString();
                        }
                        else
                        {
                            // Fähnchen ausblenden
                            emitter.Visible = false;
                        }
                    }
                    else
                    {
                        // Aktuellen Zählerstand setzen
                        if (shootsOutOfLuck == 0)
                        {
                            // Fähnchen ausblenden
                            emitter.Visible = false;
                        }
                        else
                        {
                            emitter.Text = yellow.ToString();
                        }
                    }

                    // Schriftart extrahieren
                    emitter.Font = control.Font;

                    // Steuerung abräumen
                    control.Dispose();
                }

                // Spell-Schaltflächen?
                if (id.StartsWith("SpellButton\\"))
                {
                    // Spell anhand des ID-Teils suchen
                    Spell.TypeClass spell = GameObject.TypeClass.Get(id.Substring("SpellButton\\".Length, id.Length - "SpellButton\\".Length)) as Spell.TypeClass;
                    // The text after "SpellButton\\" must name a spell type. Any other type or an
                    // unknown name gives null, and the control is then kept without any mana
                    // handling.
                    if (spell != null)
                    {
                        // Entfernen?
                        foreach (SpellItem remove in manager.RemoveSpells)
                        {
                            // Betreffend?
                            if (remove.Spell == spell)
                            {
                                // Aktuelle Schaltfläche nicht behalten
                                visible = false;

                                // Effekt für Spell-Schaltfläche
                                if (manager.Settings != null)
                                {
                                    // Definition des Effekts vorbereiten
                                    foreach (ShooterSettings.TypeClass.SpellItem settings in manager.Settings.RemovedSpells)
                                    {
                                        // Steht ein Partikeleffekt bereit
                                        if (!String.IsNullOrEmpty(settings.ParticleEffect) && (settings.Spell == spell))
                                        {
                                            // Steuerung doch behalten
                                            visible = true;

                                            // Partikeleffekt erstellen
                                            Particle.Emitter summon = new Particle.Emitter(settings.ParticleEffect);
                                            // The effect is placed on the button's layer and
                                            // position.
                                            summon.Layer = control.Layer;
                                            summon.Position = control.Position;
                                        }
                                    }
                                }

                                // Steuerung ausblenden
                                control.Visible = false;
                                // Only the first matching removal entry is handled. The control is
                                // hidden even when a particle effect keeps it in the list. The
                                // mana setup below requires control.Visible, so it is skipped for
                                // removed spells.
                                break;
                            }
                        }

                        // Sichtbar?
                        if (control.Visible)
                        {
                            // Standard-Emitter überspringen
                            omit = true;

                            // Mana, selection image and effects of this spell button
                            SpellButtonScope spellButton = new SpellButtonScope { spellScope = new SpellScope { spell = spell }, controlScope = controlScope };

                            // Pushing the button makes the spell the current shot when its mana suffices
                            ((Button)control).Push += spellButton.SelectSpell;

                            // Auswahlbild vorbereiten
                            Particle.Emitter selected = spellButton.selected = new Particle.Emitter((control.TextureDisabled != null) ? control.TextureDisabled.Name : "");
                            selected.Layer = control.Layer;
                            selected.Position = control.Position;
                            // Shown in the button's place while its spell is the current shot.
                            selected.Visible = false;

                            // Adds mana (null spell), spends it (this spell used) or, with
                            // +infinity, attaches the nearest mana bar
                            manager.spellButtons.AddLast(spellButton.SetManaBarID);

                            // Anfangsmana aus den Levelregeln lesen
                            Single initialMana = 0;
                            // Any exception ends the scan, for example a rule with fewer than
                            // three parts or a value that does not parse. initialMana then keeps
                            // what was parsed before, or 0.
                            try
                            {
                                foreach (String rule in GameBase.LevelSettings.Rules)
                                {
                                    // An empty separator array splits on white space, so a rule
                                    // reads "InitialMana <spell name> <value>". The value is
                                    // parsed with the invariant culture, so "2.5" gives 2.5. If
                                    // several rules match, the last one wins.
                                    String[] parts = rule.Split(new Char[0]);
                                    if ((parts[0] == "InitialMana") && (parts[1] == spell.Name))
                                    {
                                        initialMana = Single.Parse(parts[2], CultureInfo.InvariantCulture);
                                    }
                                }
                            }
                            catch
                            {
                            }

                            // Spell mit Anfangsmana vermerken
                            if ((initialMana > 0) && !manager.AchievementData.spellsWithInitialMana.Contains(spell))
                            {
                                // A spell is recorded only for a positive amount, and only once.
                                manager.AchievementData.spellsWithInitialMana.Add(spell);
                            }

                            // Anzeige initialisieren
                            manager.spellButtons.Last.Value(initialMana, null);
                        }
                    }
                }

                // Manaanzeige betrifft nur die Spell-Schaltflächen
                if (id == "SpellButtonMana")
                {
                    // Manaanzeigeeffektdistanzwert auf individuellem Wert registrieren
                    control.Text = manager.GetHashCode() + (control.Text ?? "");

                    // Steuerung ausblenden
                    control.Visible = false;
                }

                // Leerer Stern?
                if (id == "StarEmpty")
                {
                    // Standard-Emitter überspringen
                    omit = true;

                    // Und auch die Steuerung
                    visible = false;

                    // Leeren Sternemitter zwischenspeichern
                    manager.starEmptyParticleEffects.Add(emitter);

                    // Steuerung abräumen
                    control.Dispose();
                }

                // Gefüllter Stern?
                if (id == "StarFull")
                {
                    // Standard-Emitter überspringen
                    omit = true;

                    // Und auch die Steuerung
                    visible = false;

                    // Gefüllten Sternemitter sichtbar schalten
                    emitter.Visible = true;

                    // Gefüllten Sternemitter zwischenspeichern
                    manager.starFullParticleEffects.Add(emitter);

                    // Steuerung abräumen
                    control.Dispose();
                }

                // Ergebnisanzeigen
                Result.OnControlCreated(control, id, emitter, ref omit);

                // HUD-Sektionen korrigieren
                if ((((Game)global::Game.Game.Instance).SimulationTime == 0) && (manager.shotBar != null) && (manager.shotBarStarsMarker != null))
                {
                    // Leiste korrigieren
                    HandleShotBar(true);

                    // Fähnchen anpassen
                    if (manager.starFullParticleEffects.Count > 1)
                    {
                        // Moves the second full star in creation order onto the marker. This block
                        // runs again for every later control created at simulation time 0 once
                        // both the bar and the marker exist, so HandleShotBar and this move
                        // repeat.
                        manager.starFullParticleEffects[1].Position = manager.shotBarStarsMarker.Position;
                    }

                    // Reihenfolge immer wie eingestellt einhalten
                    manager.starEmptyParticleEffects.Sort((lhs, rhs) => lhs.Position.Y.CompareTo(rhs.Position.Y));
                    // Both star lists end up ordered top to bottom by Y. List.Sort is not stable,
                    // so stars with equal Y may swap places.
                    manager.starFullParticleEffects.Sort((lhs, rhs) => lhs.Position.Y.CompareTo(rhs.Position.Y));
                }
            }

            // Steuerung behalten?
            if (visible)
            {
                // A kept control stays listed until it is disposed. Its Disposed handler removes
                // only that control, never the leading null.
                manager.controls.Add(control);

                // Beim Abräumen austragen
                control.Disposed += controlScope.RemoveControl;
            }
        }

        /// <summary>
        /// Wird aufgerufen, wenn sich ein Rang verbessert hat
        /// </summary>
        private static void OnResultImproved(GameBase.Results result, GameBase.Results oldResult)
        {
            // Arrys-Magie
            UInt32[] results =
            {
                (UInt32)result,
                (UInt32)oldResult,
            };

            // Result
            for (Int32 here = 0; here < results.Length; here++)
            {
                // Maps each result to one less than its numeric value and keeps zero at zero. So 0
                // stays 0, 1 becomes 0 and 4 becomes 3. The new and the old result both go through
                // this mapping before they are compared below.
                results[here] = (results[here] == 0) ? 0 : results[here] - 2 + 1;
            }

            // Überhaupt gewonnen?
            if (results[1] == 0)
            {
                // 1-Stern-Achievements
                foreach (AchievementDataValue.Achievement achievement in new AchievementDataValue.Achievement[]
                {
                    default(AchievementDataValue.Achievement),
                    AchievementDataValue.Achievement.OneStar1,
                    AchievementDataValue.Achievement.OneStar2,
                })
                {
                    // Runs only when the mapped old result is 0. Each counter in the list is read
                    // and written back one higher.
                    GameBase.SetAchievement((UInt32)achievement, GameBase.GetAchievement((UInt32)achievement) + 1);
                }
            }

            // Noch ein Spiel mit zwei Sternen?
            if ((results[0] >= 2) && (results[1] < 2))
            {
                // Counted only when this change crosses the two-star line (new at least 2, old
                // below 2), so a later rise from 2 to 3 does not count here again. Going from old
                // 1 to new 3 increments both this counter and the three-star counter.
                GameBase.SetAchievement((UInt32)AchievementDataValue.Achievement.TwoStar, GameBase.GetAchievement((UInt32)AchievementDataValue.Achievement.TwoStar) + 1);
            }

            // Noch ein Spiel mit drei Sternen?
            if ((results[0] >= 3) && (results[1] < 3))
            {
                GameBase.SetAchievement((UInt32)AchievementDataValue.Achievement.ThreeStar, GameBase.GetAchievement((UInt32)AchievementDataValue.Achievement.ThreeStar) + 1);
            }

            // Sterne in allen Modi werden dazugerechnet
            GameBase.SetAchievement((UInt32)AchievementDataValue.Achievement.Stars, GameBase.GetAchievement((UInt32)AchievementDataValue.Achievement.Stars) + (results[0] - results[1]));
        }

        /// <summary>
        /// Wird aufgerufen, wenn parametrischer Text angefragt wird
        /// </summary>
        private static void OnParametrizedText(String id, ref Object[] args)
        {
            // Nur mit aktiver Schussleiste
            if (manager != null)
            {
                // Münzgewinn?
                if (id == "CoinWinCount" || global::Game.Game.EndsWith(id, "\\CoinWinCount"))
                {
                    // Anzahl der Münzen
                    args = new Object[] { (UInt32)((manager.CoinsWin.Count > 0) ? manager.CoinsWin[0].Count : 0) };
                    // The coin count skips the switch and reports 0 when there are no coin
                    // entries. Ids not handled below leave args unchanged, and so does every id
                    // while manager is null.
                    return;
                }

                // Fall unterscheiden
                switch (id)
                {
                    case "DropAfterMisses":
                        // Misserfolgsziel
                        args = new Object[] { manager.DropAfterMisses };
                        break;
                    case "DropAmount":
                        // Anzeigbare Misserfolge
                        args = new Object[] { manager.DropAmountMisses };
                        break;
                    case "StarsShotsForThree":
                        // Schussleistensterntest für drei Sterne
                        args = new Object[] { manager.Stars.ShotsForThree };
                        break;
                    case "StarsShotsForTwo":
                        // Schussleistensterntest für zwei Sterne
                        args = new Object[] { manager.Stars.ShotsForTwo };
                        break;
                }
            }
        }

        /// <summary>
        /// Eingestellter statischer Typ
        /// </summary>
        public new TypeClass Type
        {
            get
            {
                // Null when the type set on the base is not this TypeClass.
                return base.Type as TypeClass;
            }
        }

        /// <summary>
        /// Endlosmodus wird benutzt?
        /// </summary>
        [EditorBrowsable]
        [Serialized]
        public Boolean AdInfinitumMode { get; set; }

        /// <summary>
        /// Trennen erlauben?
        /// </summary>
        [Serialized]
        [EditorBrowsable]
        public Boolean AllowDisconnect { get; set; }

        /// <summary>
        /// Mindestmünzen-Abräumer
        /// </summary>
        [Serialized]
        private readonly List<CoinsWinItem> _coinsWin;

        /// <summary>
        /// Mindestmünzen-Abräumer
        /// </summary>
        [EditorBrowsable]
        public List<CoinsWinItem> CoinsWin
        {
            get
            {
                // Returns the same list instance each time, so callers edit it in place.
                return _coinsWin;
            }
        }

        /// <summary>
        /// Abzuräumender Abräumer, wenn der Schießende abräumt
        /// </summary>
        [EditorBrowsable]
        public Movable.TypeClass CreatedByMatch
        {
            get
            {
                // Ist neu?
                if ((_createdByMatch != null) && _createdByMatch.IsObsolete)
                {
                    // A cached type marked obsolete is replaced on read by the current type of the
                    // same name. The setter stores the value as given.
                    _createdByMatch = (Movable.TypeClass)GameObject.TypeClass.Get(_createdByMatch.Name);
                }
                return _createdByMatch;
            }
            set
            {
                _createdByMatch = value;
            }
        }

        /// <summary>
        /// Angeforderter Schießender
        /// </summary>
        [Serialized]
        private Movable.TypeClass _createdByMatch;

        /// <summary>
        /// CreatedByMatch-Spieloption
        /// </summary>
        [Serialized]
        [EditorBrowsable]
        public CreatedByMatchIncludesSpellsValue CreatedByMatchIncludesSpells { get; set; }

        /// <summary>
        /// Abzuräumende Elemente beim Abräumen
        /// </summary>
        [Serialized]
        private readonly List<ItemItem> _dropAfterMatched;

        /// <summary>
        /// Abzuräumende Elemente beim Abräumen
        /// </summary>
        [EditorBrowsable]
        public List<ItemItem> DropAfterMatched
        {
            get
            {
                return _dropAfterMatched;
            }
        }

        /// <summary>
        /// Schließe--nach-Misserfolgen-Abräumermisserfolge
        /// </summary>
        [Serialized]
        [EditorBrowsable]
        public UInt32 DropAfterMisses { get; set; }

        /// <summary>
        /// Misserfolgszählung wird dynamisch auf den eingestellten Misserfolgszähler gerundet
        /// </summary>
        [EditorBrowsable]
        [Serialized]
        public Boolean DropAfterMissesDynamic { get; set; }

        /// <summary>
        /// Schließen-nach-Sekunden-Abräumerzählung
        /// </summary>
        [EditorBrowsable]
        [Serialized]
        public Single DropAfterSeconds { get; set; }

        /// <summary>
        /// Abräumerwettlauf wird zurückgestellt, wenn eine Kugel abgeräumt wird
        /// </summary>
        [EditorBrowsable]
        [Serialized]
        public Boolean DropAfterSecondsResetByMatch { get; set; }

        /// <summary>
        /// Abzuräumende Anzahl von dem eingehenden Schuss als erstes Element beim Abräumen
        /// </summary>
        private UInt32 _dropAmountMatched;

        /// <summary>
        /// Abzuräumende Anzahl von dem eingehenden Schuss als erstes Element beim Abräumen
        /// </summary>
        [Serialized]
        [EditorBrowsable]
        public UInt32 DropAmountMatched
        {
            get
            {
                return _dropAmountMatched;
            }
            set
            {
                _dropAmountMatched = value;
            }
        }

        /// <summary>
        /// Misserfolge, die sichtbar werden sollen
        /// </summary>
        [EditorBrowsable]
        [Serialized]
        public UInt32 DropAmountMisses
        {
            get
            {
                return _dropAmountMisses;
            }
            set
            {
                _dropAmountMisses = value;
            }
        }

        /// <summary>
        /// Misserfolge, die sichtbar werden sollen
        /// </summary>
        private UInt32 _dropAmountMisses;

        /// <summary>
        /// Mit dem vorgesehenen Erfolg verbrauchte Zeit, um die eingeräumten Misserfolge abzuziehen
        /// </summary>
        [EditorBrowsable]
        [Serialized]
        public UInt32 DropAmountSeconds
        {
            get
            {
                return _dropAmountSeconds;
            }
            set
            {
                _dropAmountSeconds = value;
            }
        }

        /// <summary>
        /// Mit dem vorgesehenen Erfolg verbrauchte Zeit, um die eingeräumten Misserfolge abzuziehen
        /// </summary>
        private UInt32 _dropAmountSeconds;

        /// <summary>
        /// Elementwahrscheinlichkeiten
        /// </summary>
        [Serialized]
        private readonly List<ItemProbabilityItem> _dropProbabilities;

        /// <summary>
        /// Elementwahrscheinlichkeiten
        /// </summary>
        [EditorBrowsable]
        public List<ItemProbabilityItem> DropProbabilities
        {
            get
            {
                return _dropProbabilities;
            }
        }

        /// <summary>
        /// Minimal abzuräumende Anzahl von eingehenden Schüssen
        /// </summary>
        [Serialized]
        [EditorBrowsable]
        public UInt32 ForceAvailabilityMatchablesCount
        {
            get
            {
                return _forceAvailabilityMatchablesCount;
            }
            set
            {
                _forceAvailabilityMatchablesCount = value;
            }
        }

        /// <summary>
        /// Minimal abzuräumende Anzahl von eingehenden Schüssen
        /// </summary>
        private UInt32 _forceAvailabilityMatchablesCount;

        /// <summary>
        /// Abzuräumende Elemente ohne indirekter Abräumvorgang
        /// </summary>
        [Serialized]
        private readonly List<ItemItem> _noIndirectMatches;

        /// <summary>
        /// Abzuräumende Elemente ohne indirekter Abräumvorgang
        /// </summary>
        [EditorBrowsable]
        public List<ItemItem> NoIndirectMatches
        {
            get
            {
                return _noIndirectMatches;
            }
        }

        /// <summary>
        /// Im Einfachmodus zu entfernende Elemente
        /// </summary>
        [Serialized]
        private readonly List<MatchableItem> _removeForEasyMode;

        /// <summary>
        /// Im Einfachmodus zu entfernende Elemente
        /// </summary>
        [EditorBrowsable]
        public List<MatchableItem> RemoveForEasyMode
        {
            get
            {
                return _removeForEasyMode;
            }
        }

        /// <summary>
        /// Auszulassende Zauber
        /// </summary>
        [Serialized]
        private readonly List<SpellItem> _removeSpells;

        /// <summary>
        /// Auszulassende Zauber
        /// </summary>
        [EditorBrowsable]
        public List<SpellItem> RemoveSpells
        {
            get
            {
                return _removeSpells;
            }
        }

        /// <summary>
        /// Abräumer, die zum indirekten Abräumen starten
        /// </summary>
        [Serialized]
        private readonly List<SeedItem> _seeds;

        /// <summary>
        /// Abräumer, die zum indirekten Abräumen starten
        /// </summary>
        [EditorBrowsable]
        public List<SeedItem> Seeds
        {
            get
            {
                return _seeds;
            }
        }

        /// <summary>
        /// Default-Einstellung
        /// </summary>
        [Serialized]
        private ShooterSettings.TypeClass _settings;

        /// <summary>
        /// Eingestellte Einstellung
        /// </summary>
        [EditorBrowsable]
        public ShooterSettings.TypeClass Settings
        {
            get
            {
                // Ist neu?
                if ((_settings != null) && _settings.IsObsolete)
                {
                    // Same refresh rule: an obsolete cached type is looked up again by name on
                    // read.
                    _settings = (ShooterSettings.TypeClass)GameObject.TypeClass.Get(_settings.Name);
                }
                return _settings;
            }
            set
            {
                _settings = value;
            }
        }

        /// <summary>
        /// Sternebewertungen
        /// </summary>
        [Serialized]
        private readonly StarsValue _stars;

        /// <summary>
        /// Sternebewertungen
        /// </summary>
        [EditorBrowsable]
        public StarsValue Stars
        {
            get
            {
                return _stars;
            }
        }

        /// <summary>
        /// Sternebewertungen mit Zeit
        /// </summary>
        [Serialized]
        private readonly StarsTimedValue _starsTimed;

        /// <summary>
        /// Sternebewertungen mit Zeit
        /// </summary>
        [EditorBrowsable]
        public StarsTimedValue StarsTimed
        {
            get
            {
                return _starsTimed;
            }
        }

        /// <summary>
        /// Angezeigtes Anfangselement
        /// </summary>
        [EditorBrowsable]
        public new Matchable.TypeClass FirstShootItem
        {
            get
            {
                // Ist neu?
                if ((_firstShootItem != null) && _firstShootItem.IsObsolete)
                {
                    // Same refresh rule: an obsolete cached type is looked up again by name on
                    // read.
                    _firstShootItem = (Matchable.TypeClass)GameObject.TypeClass.Get(_firstShootItem.Name);
                }
                return _firstShootItem;
            }
            set
            {
                _firstShootItem = value;
            }
        }

        /// <summary>
        /// Angezeigtes Anfangselement
        /// </summary>
        [Serialized]
        private Matchable.TypeClass _firstShootItem;

        /// <summary>
        /// Wird ein fester Punktestand benutzt?
        /// </summary>
        [EditorBrowsable]
        [Serialized]
        public UInt32 FixedScore
        {
            get
            {
                return _fixedScore;
            }
            set
            {
                _fixedScore = value;
            }
        }

        /// <summary>
        /// Wird ein fester Punktestand benutzt?
        /// </summary>
        private UInt32 _fixedScore;

        /// <summary>
        /// Junkman-Handling benutzen?
        /// </summary>
        [EditorBrowsable]
        [Serialized]
        public Boolean SuddenDeath { get; set; }

        /// <summary>
        /// Empfangene Zahl von Schüssen
        /// </summary>
        private UInt32 shotCount;

        /// <summary>
        /// Verfügbare Steuerungen
        /// </summary>
        private readonly List<Control> controls;

        /// <summary>
        /// Schussauswahlanzeigen
        /// </summary>
        private readonly LinkedList<Action<Boolean>> shootItemDisplays;

        /// <summary>
        /// Anzeigen der Spell-Schaltflächen
        /// </summary>
        private readonly LinkedList<Action<Single, Spell.TypeClass>> spellButtons;

        /// <summary>
        /// Emitter für angezeigte Punkte
        /// </summary>
        private Particle.Emitter scoreDisplay;

        /// <summary>
        /// Emitter für angezeigte Misserfolge
        /// </summary>
        private readonly List<Particle.Emitter> missLeftParticleEffects;

        /// <summary>
        /// Emitter für angezeigte Misserfolge
        /// </summary>
        private Particle.Emitter noMissLeftParticleEffect;

        /// <summary>
        /// Emitter für die Schussleiste
        /// </summary>
        private Particle.Emitter shotBar;

        /// <summary>
        /// Anfangsposition der Schussleiste
        /// </summary>
        private Vector2 shotBarInitialPosition;

        /// <summary>
        /// Anfangsposition der Zeitleiste
        /// </summary>
        private Vector2 timeBarInitialPosition;

        /// <summary>
        /// Emitter für die zu ubefüllenden Silbersterne
        /// </summary>
        private readonly List<Particle.Emitter> starEmptyParticleEffects;

        /// <summary>
        /// Emitter für die zu uberückenden Goldsterne
        /// </summary>
        private readonly List<Particle.Emitter> starFullParticleEffects;

        /// <summary>
        /// Emitter für die Fähnchen am Ende der Schussleiste
        /// </summary>
        private Particle.Emitter shotBarStarsMarker;

        /// <summary>
        /// Emitter für angezeigte verbliebene Schüsse
        /// </summary>
        private Particle.Emitter shotCountDisplay;

        /// <summary>
        /// Emitter für die HUD für Sekundenabräumer
        /// </summary>
        private Particle.Emitter timeBar;

        /// <summary>
        /// Aktuelle Sterne
        /// </summary>
        private UInt32 stars;

        /// <summary>
        /// Anzahl der verbliebenen Wiederholungen bei Sternen in Zeit
        /// </summary>
        private Int32 repetitions;

        /// <summary>
        /// Aktueller Mausstatus
        /// </summary>
        private MouseState lastMouseState;

        /// <summary>
        /// Laufende Punkte
        /// </summary>
        private Single score;

        /// <summary>
        /// Ausgangszeitpunkt
        /// </summary>
        private Double levelStartTime;

        /// <summary>
        /// Startzeitpunkt des Sekundenabräumens
        /// </summary>
        private Double dropAfterSecondsStartTime;

        /// <summary>
        /// Pausenbeginn beim Sekundenabräumen
        /// </summary>
        private Double dropAfterSecondsPauseStartTime;

        /// <summary>
        /// Zeitpunkt des Spielanfangs
        /// </summary>
        private Double overallStartTime;

        /// <summary>
        /// Zeitpunkt des Spielanfangs für die Pausendarstellung
        /// </summary>
        private Double overallPauseStartTime;

        /// <summary>
        /// Emitter für die angezeigten Münzsysmbole
        /// </summary>
        private readonly List<Particle.Emitter> coinIconParticleEffects;

        /// <summary>
        /// Abzuräumende Elemente mit Emitter
        /// </summary>
        private readonly LinkedList<KeyValuePair<Item, String>> disposing;

        /// <summary>
        /// Zeitpunkt des letzten Abräumens
        /// </summary>
        private Double lastDisposeTime;

        /// <summary>
        /// Fensterstack für unbeschädigte Radbereiche
        /// </summary>
        private readonly LinkedList<Particle.Emitter> fieldBackgroundsNoMiss;

        /// <summary>
        /// Fensterstack für Feuerball-Zielbereiche
        /// </summary>
        private readonly LinkedList<Particle.Emitter> fieldBackgroundsFireBallTarget;

        /// <summary>
        /// Aktuell verzögertes Abräumerabräumen
        /// </summary>
        private Double disposeEndTime;

        /// <summary>
        /// Abzuräumende Schüsse, die verfärbt werden
        /// </summary>
        private readonly KeyValuePair<Double[], LinkedList<KeyValuePair<Vector2, String>>> pendingAccumulatedMatchCountRewards;

        /// <summary>
        /// Zu verzögernder Zeitpunkt
        /// </summary>
        private Double suspendRiseUntil;

        /// <summary>
        /// Laufende Sekundenerhöhung
        /// </summary>
        private Double suspendRiseLatency;

        /// <summary>
        /// Latenz bis zum nächsten Neuaufnehmen
        /// </summary>
        private Single disposeLatency;

        /// <summary>
        /// Aktuelle Generation - nach Relativieren alle Lagen mit größerer Generation und insgesamt gespeicherte Lagen abräumen
        /// </summary>
        private UInt32 matchGeneration;

        /// <summary>
        /// Partikeleffekt
        /// </summary>
        private Particle.Emitter targetParticleEffect;

        /// <summary>
        /// Charakterisiert dieses Objekt
        /// </summary>
        private readonly AchievementDataValue AchievementData;

        /// <summary>
        /// Abräumen ist ausgelöst - können die feststehenden Abräumer abgeräumt werden?
        /// </summary>
        private Boolean dropDueToMatched;

        /// <summary>
        /// Letzte geklickte Spell-Schaltfläche
        /// </summary>
        private Boolean wasSpell;

        /// <summary>
        /// Verfügbare Shooter
        /// </summary>
        private static ICollection<Item.TypeClass> Matchables
        {
            get
            {
                // Beim Endlosmodus ausnahmsweise einzeln
                if ((_matchables == null) || (_matchables.Count < Item.Matchables.Count))
                {
                    // The cache is rebuilt only while it is null or has fewer entries than
                    // Item.Matchables. In ad infinitum mode the existing entries keep their order
                    // and only missing items are appended. A cache of {A, B} with Item.Matchables
                    // {A, B, C} gives {A, B, C}.
                    if ((manager != null) && manager.AdInfinitumMode)
                    {
                        // Rücksetzen, falls notwendig
                        List<Item.TypeClass> matchables = new List<Item.TypeClass>();
                        foreach (ICollection<Item.TypeClass> collection in new ICollection<Item.TypeClass>[]
                        {
                            _matchables,
                            Item.Matchables,
                        })
                        {
                            if (collection != null)
                            {
                                foreach (Item.TypeClass item in collection)
                                {
                                    // Entries from the old cache are copied unconditionally. When
                                    // there was no cache, every Item.Matchables entry is taken,
                                    // duplicates included.
                                    if ((collection == _matchables) || (_matchables == null) || !matchables.Contains(item))
                                    {
                                        matchables.Add(item);
                                    }
                                }
                            }
                        }
                        // The new list is reachable only through this read-only wrapper.
                        _matchables = matchables.AsReadOnly();
                    }
                    else
                    {
                        // Outside ad infinitum mode the cache is Item.Matchables itself. Both
                        // counts then stay equal and no rebuild follows.
                        _matchables = Item.Matchables;
                    }
                }
                return _matchables;
            }
        }
    }
}
