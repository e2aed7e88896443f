/*
 * Wires shop menu controls to shared shop state and to the per-frame draw loop: a slider that
 * eases toward a discrete notch, controls and emitters that slide or fade in and out on shop
 * events, buttons that step the notch or buy a variant, a credits counter that counts toward the
 * new balance, and item panels that show variant emitters, title, description and price. Each
 * routine subscribes closures to Game.Instance.DrawEnds or to shop events, and removes them again
 * from the control's Disposed event. State lives in captured locals and in shared fields such as
 * Notch, Variants, Credits and lastDisplayedCredits. Purchases are kept in Variants as two bits
 * per shop item: 0 means none and k+1 means variant k. A buy button raises OnTryBuyShopItem before
 * it checks the price, so a visible info panel can react, and then raises OnReset and
 * OnShowVariants so the displays redraw.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;

namespace Game
{
    public abstract partial class GameBase : Game
    {
        public partial class Shop : MenuExtensions
        {
            /// <summary>
            /// Keeps a Slider in step with the shared Notch: while the slider is held, the user
            /// drags it freely; after release, Notch snaps to the nearest of notches steps, and the
            /// slider value eases toward Notch / notches at up to speed units per second.
            /// </summary>
            static void SetNotch(Control control, uint notches, double speed)
            {
                // Pressed state from the previous frame, so a release shows up as the change from
                // pushed to not pushed.
                bool lastPushed = false;

                Action<GameTime> Align = delegate(GameTime gameTime)
                {
                    // The notch buttons only floor Notch at zero, so the upper bound is enforced
                    // here each frame; with notches 4 and Notch 6, Notch becomes 4.
                    Notch = Math.Min(notches, Notch);

                    bool pushed = ((Slider)control).Pushed;

                    if (!pushed)
                    {
                        if (lastPushed)
                        {
                            // Just released: with notches 4 and slider value 0.6, Notch becomes
                            // round(2.4) = 2.
                            Notch = (uint)Math.Round(notches * ((Slider)control).Value);
                        }

                        float should = (float)Notch / notches;

                        if (should != ((Slider)control).Value)
                        {
                            // Largest step allowed this frame, for example speed 2 over a 0.016 s
                            // frame gives 0.032. The clamp lets the last step land exactly on the
                            // target, so the inequality check stops further moves.
                            float approximate = (float)(gameTime.ElapsedGameTime.TotalSeconds * speed);
                            float delta = MathHelper.Clamp(should - ((Slider)control).Value, -approximate, approximate);

                            ((Slider)control).Value += delta;
                        }
                    }

                    lastPushed = pushed;
                };

                Action resetOnProfileChanged = delegate
                {
                };

                // Align runs after every draw until the control is disposed, and the Disposed
                // handler removes both subscriptions.
                Game.Instance.DrawEnds += Align;
                ((GameBase)Game.Instance).OnProfileChanged += resetOnProfileChanged;

                control.Disposed += delegate
                {
                    Game.Instance.DrawEnds -= Align;
                    ((GameBase)Game.Instance).OnProfileChanged -= resetOnProfileChanged;
                };
            }

            /// <summary>
            /// Animates a control and/or emitter between hidden and shown over duration seconds. If
            /// maxDelta stays NaN, it fades by alpha in place; otherwise it slides by maxDelta.
            /// Shop selections, resets and the optional sub-screen handler drive the animation, and
            /// Input stays disabled while it runs.
            /// </summary>
            static void SetMove(Control control, Particle.Emitter emitter, string shopItem, Action onShopItemReset, IDrawable which, float duration, Action<IDrawable, Vector2> setPosition, ActionRef<IDrawable, bool, bool> onSubScreenVisibleChanged)
            {
                // NaN marks fade mode. The ShopItem region below can set a real offset once, and
                // the offset then applies to every later move.
                Vector2 maxDelta = new Vector2(float.NaN);
                // Filled on the first animated frame and never reset, so every later slide is
                // relative to where the control stood at that first move.
                Vector2 initialPositionControl = new Vector2(float.NaN);
                // Stays null when setPosition is null; the ShopItem region then only toggles
                // visibility.
                Action<IDrawable, bool> triggerMove = null;

                #region Move
                if (setPosition != null)
                {
                    Vector2 initialPositionEmitter = new Vector2(float.NaN);
                    // The sign encodes direction: negative means becoming visible and positive
                    // means hiding, and its absolute value is the simulation time the move began.
                    double startTime = 0;
                    Control drawableControl = null;
                    Particle.Emitter drawableEmitter = null;
                    Action<GameTime> move = null;

                    move = delegate(GameTime gameTime)
                    {
                        if (control != null && control == drawableControl && float.IsNaN(initialPositionControl.X))
                            initialPositionControl = ((Sprite)control).Position;

                        if (emitter != null && emitter == drawableEmitter && float.IsNaN(initialPositionEmitter.X))
                            initialPositionEmitter = emitter.Position;

                        // The move is over: it snaps to the end position and visibility, unhooks
                        // itself and re-enables input.
                        if (Game.Instance.SimulationTime >= Math.Abs(startTime) + duration)
                        {
                            // A hide ends displaced by maxDelta and a show ends at the start
                            // position; fade mode never offsets.
                            Vector2 finalDelta = float.IsNaN(maxDelta.X) ? Vector2.Zero : (startTime >= 0 ? 1f : 0f) * maxDelta;

                            if (control != null && control == drawableControl)
                                setPosition((IDrawable)control, initialPositionControl + finalDelta);
                            if (emitter != null && emitter == drawableEmitter)
                                setPosition((IDrawable)emitter, initialPositionEmitter + finalDelta);

                            bool visible = startTime < 0;

                            if (control != null && control == drawableControl)
                                ((OrderedDrawableGameComponent)control).Visible = visible;
                            if (emitter != null && emitter == drawableEmitter)
                                emitter.Visible = visible;

                            Game.Instance.DrawEnds -= move;
                            Input.Enabled = true;
                            return;
                        }

                        // A show started at time 10 with duration 0.5 gives progress 0.5 at 10.25,
                        // so the offset factor is 1 - 0.5 and alpha is 0.5.
                        double progress = (Game.Instance.SimulationTime - Math.Abs(startTime)) / duration;
                        // Hiding moves the offset from 0 to maxDelta; showing moves it from
                        // maxDelta back to 0. Both are clamped to [0, 1].
                        Vector2 delta = float.IsNaN(maxDelta.X) ? Vector2.Zero : (float)Math.Min(1, Math.Max(0, startTime >= 0 ? progress : 1 - progress)) * maxDelta;
                        // Alpha rises while showing and falls while hiding, but it is only applied
                        // in fade mode.
                        float alpha = (float)Math.Min(1, Math.Max(0, startTime < 0 ? progress : 1 - progress));

                        if (control != null && control == drawableControl)
                        {
                            setPosition((IDrawable)control, initialPositionControl + delta);

                            if (!((OrderedDrawableGameComponent)control).Visible)
                                ((OrderedDrawableGameComponent)control).Visible = true;

                            // Fade mode keeps RGB and replaces only alpha; the float Color
                            // constructor needs components in 0..1, hence the division by 255.
                            if (float.IsNaN(maxDelta.X))
                            {
                                Color color = ((Sprite)control).Color;
                                ((Sprite)control).Color = new Color(color.R / 255f, color.G / 255f, color.B / 255f, alpha);

                                Color textColor = ((Sprite)control).TextColor;
                                ((Sprite)control).TextColor = new Color(textColor.R / 255f, textColor.G / 255f, textColor.B / 255f, alpha);
                            }
                        }

                        if (emitter != null && emitter == drawableEmitter)
                        {
                            setPosition((IDrawable)emitter, initialPositionEmitter + delta);

                            if (!emitter.Visible)
                                emitter.Visible = true;

                            if (float.IsNaN(maxDelta.X))
                            {
                                Color color = emitter.Color;
                                emitter.Color = new Color(color.R / 255f, color.G / 255f, color.B / 255f, alpha);
                            }
                        }

                        // Input stays off for the whole animation and is turned back on only in
                        // the finishing branch above.
                        if (Input.Enabled)
                            Input.Enabled = false;
                    };

                    // Starts a move of drawable toward visible. It does nothing if drawable is
                    // null or already in that state, so repeated triggers don't restart a finished
                    // move.
                    triggerMove = delegate(IDrawable drawable, bool visible)
                    {
                        if (drawable != null && drawable.Visible != visible)
                        {
                            // Only the object that was passed in is animated; the other one is
                            // left untouched by move.
                            drawableControl = null;
                            if ((object)control == drawable)
                                drawableControl = control;

                            drawableEmitter = null;
                            if ((object)emitter == drawable)
                                drawableEmitter = emitter;

                            // At time 20, a show stores -20 and a hide stores +20.
                            startTime = (visible ? -1d : 1d) * Game.Instance.SimulationTime;

                            // Removing before adding keeps move subscribed at most once, so a
                            // retrigger restarts it instead of doubling its speed.
                            Game.Instance.DrawEnds -= move;
                            Game.Instance.DrawEnds += move;
                        }
                    };

                    // The caller's handler stays attached until either the control or the emitter
                    // is disposed.
                    if (onSubScreenVisibleChanged != null)
                    {
                        ((GameBase)Game.Instance).OnSubScreenVisibleChanged += onSubScreenVisibleChanged;

                        if (control != null)
                        {
                            control.Disposed += delegate
                            {
                                if (Instance != null)
                                    ((GameBase)Game.Instance).OnSubScreenVisibleChanged -= onSubScreenVisibleChanged;
                            };
                        }

                        if (emitter != null)
                        {
                            emitter.Disposed += delegate
                            {
                                if (Instance != null)
                                    ((GameBase)Game.Instance).OnSubScreenVisibleChanged -= onSubScreenVisibleChanged;
                            };
                        }
                    }

                    // which hides whenever any shop item is selected and shows again on reset.
                    if (which != null)
                    {
                        Action<uint, Vector2> onShopItemSelected = delegate
                        {
                            triggerMove(which, false);
                        };

                        Action onReset = delegate
                        {
                            triggerMove(which, true);
                        };

                        Instance.OnShopItemSelected += onShopItemSelected;
                        Instance.OnReset += onReset;

                        if (control != null)
                        {
                            control.Disposed += delegate
                            {
                                if (Instance != null)
                                {
                                    Instance.OnShopItemSelected -= onShopItemSelected;
                                    Instance.OnReset -= onReset;
                                }
                            };
                        }

                        if (emitter != null)
                        {
                            emitter.Disposed += delegate
                            {
                                if (Instance != null)
                                {
                                    Instance.OnShopItemSelected -= onShopItemSelected;
                                    Instance.OnReset -= onReset;
                                }
                            };
                        }
                    }
                }
                #endregion

                #region ShopItem
                // For a named item: selecting it shows control, and the caller's onShopItemReset
                // runs on reset. This region uses control without a null check, so it needs a
                // control.
                if (shopItem != null)
                {
                    Action<uint, Vector2> onShopItemSelected = delegate(uint selectedShopItem, Vector2 anchor)
                    {
                        // An index equal to ShopItems.Count is treated as no item and ignored.
                        if (selectedShopItem != Instance.ShopItems.Count)
                        {
                            try
                            {
                                if (Instance.ShopItems[(int)selectedShopItem].Name == shopItem)
                                {
                                    // The first selection stores the offset from the control to
                                    // the anchor, so the control appears at the anchor and slides
                                    // back to its own place. Because maxDelta is then no longer
                                    // NaN, later selections only set Visible.
                                    if (triggerMove != null && float.IsNaN(maxDelta.X))
                                    {
                                        maxDelta = anchor - ((Sprite)control).Position;
                                        triggerMove((IDrawable)control, true);
                                    }
                                    else
                                    {
                                        ((OrderedDrawableGameComponent)control).Visible = true;
                                    }
                                }
                            }
                            catch { }
                        }
                    };

                    Instance.OnShopItemSelected += onShopItemSelected;
                    Instance.OnReset += onShopItemReset;

                    control.Disposed += delegate
                    {
                        if (Instance != null)
                        {
                            Instance.OnShopItemSelected -= onShopItemSelected;
                            Instance.OnReset -= onShopItemReset;
                        }
                    };
                }
                #endregion
            }

            /// <summary>
            /// A step button: it moves Notch up by one for NextSelectChangeToShopItem and down by
            /// one otherwise, then redraws the variants.
            /// </summary>
            void ConnectWithControl(Control control, ButtonFunctions buttonFunction)
            {
                ((Button)control).Push += delegate(Button which)
                {
                    // The long arithmetic keeps a decrement at 0 from wrapping to a huge uint:
                    // Notch 0 minus 1 stays 0. SetNotch clamps the top.
                    Notch = (uint)Math.Max(0, (long)Notch + (buttonFunction == ButtonFunctions.NextSelectChangeToShopItem ? 1 : -1));
                    if (OnShowVariants != null)
                        OnShowVariants();
                };
            }

            /// <summary>
            /// A buy button for variant of shopItem. It announces the attempt first, then buys only
            /// if a price exists, Credits cover it and the stored variant would change.
            /// </summary>
            void ConnectWithControl(Control control, uint shopItem, uint variant)
            {
                ((Button)control).Push += delegate(Button which)
                {
                    // Raised before the price check, so a visible info panel compares its own
                    // price with Credits and can show its insufficient-funds message.
                    if (OnTryBuyShopItem != null)
                        OnTryBuyShopItem(shopItem, variant + 1u);

                    // Change mode (selectShopItemToChange) uses the change-to prices, and plain
                    // buying uses the buy prices.
                    ReadOnlyCollection<ulong> prices = selectShopItemToChange ? ShopItems[(int)shopItem].PriceChangeTo : ShopItems[(int)shopItem].PriceBuy;
                    if (prices.Count > variant)
                    {
                        ulong priceOfSelectedVariant = prices[(int)variant];
                        // Rewrites this item's two bits with variant + 1; for shopItem 2 and
                        // variant 1, bits 4–5 are cleared with mask 0x30 and set to 0x20.
                        ulong newVariants = Variants & ~(3ul << (int)shopItem * 2) | (ulong)(variant + 1u) << (int)shopItem * 2;

                        // Buying the variant already owned changes nothing, so it costs nothing.
                        if (Credits >= priceOfSelectedVariant && Variants != newVariants)
                        {
                            Variants = newVariants;
                            Credits -= priceOfSelectedVariant;

                            if (AdjustShopItemOffset() && OnShopItemOffsetChanged != null)
                                OnShopItemOffsetChanged();

                            if (!selectShopItemToChange)
                            {
                                uint choosenVariants = 0;

                                // Counts items with any purchased variant; that count picks which
                                // dialog follows a plain purchase.
                                for (uint shopItemIndex = 0; shopItemIndex < ShopItems.Count; shopItemIndex++)
                                {
                                    if (((long)Variants & (3L << (int)shopItemIndex * 2)) != 0)
                                    {
                                        choosenVariants++;
                                    }
                                }

                                ShowDialog("Levels\\Menu\\StoryPopUp\\ShopDialog_" + choosenVariants);
                            }

                            // Reset and then OnShowVariants make every display re-read Variants.
                            Shop.Instance.OnReset();

                            if (OnShowVariants != null)
                                OnShowVariants();
                        }
                    }
                };
            }

            /// <summary>
            /// Shows Credits in the control's text. When the balance changes, it counts from the
            /// last shown value to the new one over time seconds and plays effect once at the
            /// control as the count starts.
            /// </summary>
            static void SetCredits(Control control, double time, string effect)
            {
                // Progress of the count-up from 0 to 1; 1 means idle. It is shared by the closures
                // below.
                double displayedCreditsAmount = 1;

                Action<GameTime> onCreditsChanged = delegate(GameTime gameTime)
                {
                    // lastDisplayedCredits is shared by every credits control and holds the value
                    // the count starts from.
                    if (lastDisplayedCredits != Shop.Credits)
                    {
                        // With nothing shown yet or a zero duration, the text jumps straight to
                        // the new balance.
                        if (!lastDisplayedCredits.HasValue || time <= 0)
                        {
                            lastDisplayedCredits = Credits;
                        }
                        else
                        {
                            // The first frame of a change only arms the count, so that frame shows
                            // the old value.
                            if (displayedCreditsAmount == 1)
                            {
                                displayedCreditsAmount = 0;
                            }
                            else
                            {
                                // A new count waits while Input is disabled, for example during a
                                // SetMove animation; once begun, it continues regardless.
                                if (Input.Enabled || displayedCreditsAmount != 0)
                                {
                                    if (displayedCreditsAmount == 0 && !string.IsNullOrEmpty(effect))
                                    {
                                        Particle.Emitter emitter = new Particle.Emitter(effect);

                                        // An effect that loads with zero size is disposed at once
                                        // instead of shown.
                                        if (emitter.Width != 0 && emitter.Height != 0)
                                        {
                                            emitter.AutoDispose = true;

                                            emitter.Layer = ((Sprite)control).Layer;
                                            emitter.Position = ((Sprite)control).Position;
                                        }
                                        else
                                            emitter.Dispose();
                                    }

                                    // The Epsilon floor moves the amount off 0 even on a
                                    // zero-length frame, so the effect is not spawned twice. With
                                    // old 100, new 40 and time 2, halfway shows 100 + 0.5 × (-60)
                                    // = 70, because the ulong difference is cast to long.
                                    displayedCreditsAmount += Math.Max(double.Epsilon, gameTime.ElapsedGameTime.TotalSeconds / time);
                                }

                                // The count is finished: it becomes idle and the new balance
                                // becomes the start value for the next change.
                                if (displayedCreditsAmount >= 1)
                                {
                                    displayedCreditsAmount = 1;
                                    lastDisplayedCredits = Credits;
                                }
                            }
                        }
                        ((Sprite)control).Text = ((ulong)Math.Round(lastDisplayedCredits.Value + displayedCreditsAmount * (long)(Credits - lastDisplayedCredits.Value))).ToString();
                    }
                };

                Game.Instance.DrawEnds += onCreditsChanged;

                control.Disposed += delegate
                {
                    Game.Instance.DrawEnds -= onCreditsChanged;

                    // Disposal drops any running count, so the next credits display starts from
                    // the current balance.
                    displayedCreditsAmount = 1;
                    lastDisplayedCredits = Credits;
                };
            }

            /// <summary>
            /// The emitters of a variant slot the item has no variant for.
            /// </summary>
            static readonly ReadOnlyCollection<Particle.Emitter> EmptyVariant = Array.AsReadOnly(new Particle.Emitter[0]);

            /// <summary>
            /// Binds one shop panel emitter. For a ShopItem button, it shows the emitters of the
            /// purchased or hovered variant. For an info panel, it shows title, description and
            /// price while the hovered item matches, and it reports when the buy price is too high.
            /// </summary>
            void ConnectWithControl(ReadOnlyCollection<Particle.Emitter>[] _variants, ReadOnlyCollection<Particle.Emitter>[] _variantPreviews, uint shopItem, Particle.Emitter control, MultilineTextDisplay titleDisplay, MultilineTextDisplay descriptionDisplay, MultilineTextDisplay priceDisplay, float sideBorder, float startingHeightTitle, float startingHeightDescription, float startingHeightPrice, SpriteFontWrapper fontPrice, SpriteFontWrapper fontPriceToHigh, ButtonFunctions buttonFunction, ReadOnlyCollection<string> arguments)
            {
                // A read-only wrapper over the array, so slots that onShowVariants fills later are
                // seen through it.
                ReadOnlyCollection<ReadOnlyCollection<Particle.Emitter>> variants = Array.AsReadOnly(_variants);

                #region Variants
                {
                    // Index of the item whose purchase decides conditional variant names. It is
                    // worked out once and reused for every slot.
                    uint? shopItemCond = null;

                    Action onShowVariants = delegate
                    {
                        // Emitters are built on the first call only; once slot 0 is set, later
                        // calls just toggle visibility.
                        if (_variantPreviews[0] == null)
                        {
                            // Slot 0 is the panel emitter itself and is shown when nothing is
                            // bought; variant k goes in slot k + 1.
                            _variantPreviews[0] = _variants[0] = Array.AsReadOnly(new Particle.Emitter[] { control });

                            try
                            {
                                // Loads the emitters for one slot. An optional name.dcr lists
                                // "emitterName x y" lines giving sub-emitters and their offsets
                                // from the control; without it, the name itself is used at offset
                                // zero.
                                Action<string, ReadOnlyCollection<Particle.Emitter>[], int> addVariants = (name, storage, i) =>
                                {
                                    LinkedList<KeyValuePair<string, Vector2>> names = new LinkedList<KeyValuePair<string, Vector2>>();

                                    #region Find *.dcr
                                    byte[] content = null;
                                    TextReader reader;
                                    // Tries the content root first, then its parent; the first
                                    // file found is used, and its bad lines are skipped.
                                    foreach (string preifx in new string[] { "", @"..\" })
                                    {
                                        content = Game.Instance.ContentLoad<byte[]>(preifx + name + ".dcr");

                                        if (content == null)
                                            reader = null;
                                        else
                                            reader = new StreamReader(new MemoryStream(content));

                                        if (reader != null)
                                        {
                                            string line = null;
                                            while ((line = reader.ReadLine()) != null)
                                            {
                                                if (String.IsNullOrEmpty(line))
                                                    continue;

                                                string[] values = line.Split();

                                                try
                                                {
                                                    names.AddLast(new KeyValuePair<string, Vector2>(values[0], new Vector2(Single.Parse(values[1], CultureInfo.InvariantCulture), Single.Parse(values[2], CultureInfo.InvariantCulture))));
                                                }
                                                catch { }
                                            }

                                            break;
                                        }
                                    }

                                    if (names.Count == 0)
                                        names.AddLast(new KeyValuePair<string, Vector2>(name, Vector2.Zero));
                                    #endregion

                                    List<Particle.Emitter> displayNames = new List<Particle.Emitter>(names.Count);

                                    foreach (KeyValuePair<string, Vector2> item in names)
                                    {
                                        // It tries the bare name first and keeps only that if it
                                        // has size. Otherwise it adds name_00, name_01 and so on
                                        // until one has zero size. If nothing was found, that
                                        // empty emitter is kept so the list isn't empty.
                                        for (int variant = -1; ; variant++)
                                        {
                                            Particle.Emitter emitter = new Particle.Emitter(item.Key + (variant == -1 ? "" : "_" + string.Format("{0:D2}", variant)));
                                            bool yes = emitter.Width != 0 && emitter.Height != 0;
                                            // Stop after a bare name that exists, or after the
                                            // first missing numbered one.
                                            bool last = yes == (variant == -1);

                                            if (yes || last && displayNames.Count == 0)
                                            {
                                                displayNames.Add(emitter);
                                                displayNames[displayNames.Count - 1].Layer = control.Layer;
                                                // Each emitter starts hidden on the control's layer,
                                                // shifted by its offset from the .dcr file.
                                                displayNames[displayNames.Count - 1].Position = control.Position + item.Value;
                                                displayNames[displayNames.Count - 1].Visible = false;
                                            }

                                            if (last)
                                                break;
                                        }
                                    }

                                    storage[i + 1] = displayNames.AsReadOnly();
                                };

                                #region Variants options
                                for (int variant = 0; variant < _variants.Length; variant++)
                                {
                                    if (ShopItems[(int)shopItem].Variant.Count > variant)
                                    {
                                        // An emitter name in arguments[k + 1] takes the place of
                                        // the item's own variant name k.
                                        string varriant = arguments.Count > variant + 1 ? arguments[variant + 1] : ShopItems[(int)shopItem].Variant[variant];
                                        // A conditional name "a?b" or "a?b?otherItem" uses b only
                                        // when the condition item has a variant bought and its
                                        // Alternative flag is true; otherwise it uses a.
                                        if (varriant.Contains("?"))
                                        {
                                            if (!shopItemCond.HasValue)
                                            {
                                                shopItemCond = shopItem;

                                                if (varriant.Split('?').Length > 2)
                                                {
                                                    string otherShopItem = varriant.Split('?')[2];

                                                    // Looks up the named item by Name; if none matches,
                                                    // the index ends at ShopItems.Count.
                                                    shopItemCond = 0;
                                                    while (shopItemCond < ShopItems.Count)
                                                    {
                                                        if (ShopItems[(int)shopItemCond.Value].Name == otherShopItem)
                                                            break;

                                                        shopItemCond = shopItemCond + 1;
                                                    }
                                                }
                                            }

                                            string[] v = varriant.Split('?');
                                            varriant = v[((long)Variants & (3L << (int)shopItemCond.Value * 2)) == 0 || !ShopItems[(int)shopItemCond.Value].Alternative.Value ? 0 : 1];
                                        }

                                        addVariants(varriant, _variants, variant);
                                    }
                                }
                                #endregion

                                #region PreviewVariants options
                                for (int variant = 0; variant < _variantPreviews.Length; variant++)
                                {
                                    if (ShopItems[(int)shopItem].VariantPreview.Count > variant)
                                    {
                                        // The preview name comes from arguments[k + 4], then
                                        // arguments[k + 1], then the item's own VariantPreview
                                        // list.
                                        addVariants(arguments.Count > variant + 4 ? arguments[variant + 4] : arguments.Count > variant + 1 ? arguments[variant + 1] : ShopItems[(int)shopItem].VariantPreview[variant], _variantPreviews, variant);
                                    }
                                }
                                #endregion
                            }
                            catch
                            {
                                // On any failure during loading, the preview array becomes the
                                // variant array.
                                _variantPreviews = _variants;
                            }
                        }

                        // This item's two bits: 0 shows slot 0 (the control), and k + 1 shows the
                        // emitters of variant k.
                        uint selectedShopItem = (uint)((Variants & (3ul << (int)shopItem * 2)) >> (int)shopItem * 2);
                        for (int variant = 0; variant < variants.Count; variant++)
                        {
                            foreach (Particle.Emitter item in variants[variant] ?? EmptyVariant)
                            {
                                // Only emitters whose visibility must change are touched; a
                                // missing slot counts as empty.
                                if (item == null || item.Visible == (variant == selectedShopItem))
                                    continue;
                                item.Visible = variant == selectedShopItem;
                            }
                        }
                    };

                    // The variants are the preview of a ShopItem; an info panel only shows and
                    // hides with the hovered item (Messages).
                    if (buttonFunction == ButtonFunctions.ShopItem)
                        OnShowVariants += onShowVariants;

                    control.Disposed += delegate
                    {
                        OnShowVariants -= onShowVariants;
                    };
                }
                #endregion

                #region Messages
                // A panel naming its item matches that item's variants ("name|k"); a ShopItemInfo
                // given a place in the item window gets the name of the item there.
                string name = shopItem < ShopItems.Count ? ShopItems[(int)shopItem].Name + "|" : null;
                // The price last shown by this panel. A buy attempt compares it with Credits.
                ulong price = 0;

                string priceDisplayText = null;
                string priceDisplayTextBefore = null; // saves the value before showing message
                // PositiveInfinity means no message is pending; NaN means the one-second timer
                // starts on the next frame.
                double resetTime = Double.PositiveInfinity;
                const string message = "Insufficient funds!";

                // Keeps the untranslated text, so the comparison with message still works when a
                // translation is shown.
                Action<string> setPriceDisplayText = delegate(string text)
                {
                    priceDisplayText = text;

                    priceDisplay.SetText(Localization.FromSheet ? Localization.Translate(text) : text, sideBorder * Vector2.UnitX + startingHeightPrice * Vector2.UnitY, sideBorder * Vector2.UnitX);
                };

                Action<GameTime> reset = null;
                // Runs each frame after a failed purchase. While the panel is visible, it restores
                // the previous price text one second later. If the panel is hidden, it just stops.
                reset = delegate(GameTime gameTime)
                {
                    bool reseted = false;

                    if (control.Visible)
                    {
                        if (Double.IsNaN(resetTime))
                        {
                            // A failure at 5.00 s with the next frame at 5.02 s sets the deadline
                            // to 6.02 s.
                            resetTime = gameTime.TotalGameTime.TotalSeconds + 1;
                        }
                        else if (gameTime.TotalGameTime.TotalSeconds >= resetTime)
                        {
                            // The text is restored only if the message is still shown, so a price
                            // set in between is kept.
                            if (priceDisplayText == message)
                            {
                                setPriceDisplayText(priceDisplayTextBefore);
                            }
                            reseted = true;
                        }
                    }
                    else
                    {
                        reseted = true;
                    }

                    if (reseted)
                    {
                        Game.Instance.DrawEnds -= reset;

                        priceDisplayTextBefore = "";
                        resetTime = Double.PositiveInfinity;
                    }
                };

                // Subscribed only while the panel is visible. It ignores its arguments and checks
                // the price this panel shows.
                Action<uint, uint> onTryBuyShopItem = delegate(uint shopItemToBuy, uint variantToBuy)
                {
                    if (price > Credits)
                    {
                        // Saving only when the message isn't already up keeps a second click from
                        // saving the message as the text to restore.
                        if (priceDisplayText != message)
                        {
                            priceDisplayTextBefore = priceDisplayText;

                            setPriceDisplayText(message);
                        }

                        // Each failed click restarts the one-second timer.
                        resetTime = Double.NaN;

                        Game.Instance.DrawEnds -= reset;
                        Game.Instance.DrawEnds += reset;
                    }
                };

                // Called with the name of the hovered item, or with "name|k" for variant k, or
                // with null when nothing is hovered.
                Action<string> onShowShopItemInfo = delegate(string showShopItemInfo)
                {
                    uint secondaryIndex = 0;
                    // A ShopItemInfo panel with a numeric first argument follows the item at that
                    // place in the window, offset by Notch in change mode and by shopItemOffset
                    // otherwise.
                    if (buttonFunction == ButtonFunctions.ShopItemInfo && UInt32.TryParse(arguments[0], out secondaryIndex))
                    {
                        name = ShopItems[(int)(secondaryIndex + (selectShopItemToChange ? Notch : shopItemOffset))].Name;
                    }

                    bool match = showShopItemInfo == name;
                    uint tertiaryIndex = 0;

                    // "Hat|" with "Hat|0" gives tertiaryIndex 1, the same numbering as the
                    // Variants bits, and 0 means no variant.
                    if (!match && !String.IsNullOrEmpty(showShopItemInfo) && Game.EndsWith(name, "|") && showShopItemInfo.StartsWith(name) && UInt32.TryParse(showShopItemInfo.Substring(name.Length, showShopItemInfo.Length - name.Length), out tertiaryIndex))
                    {
                        tertiaryIndex++;
                        match = true;
                    }

                    if (buttonFunction == ButtonFunctions.ShopItem)
                    {
                        // With nothing hovered, the variant display falls back to what is bought.
                        if (showShopItemInfo == null)
                        {
                            if (OnShowVariants != null)
                                OnShowVariants();
                            return;
                        }
                        else if (tertiaryIndex != 0)
                        {
                            // A hovered variant of this item is previewed in place of the bought
                            // one.
                            for (int variant = 0; variant < variants.Count; variant++)
                            {
                                foreach (Particle.Emitter item in variants[variant] ?? EmptyVariant)
                                {
                                    if (item == null || item.Visible == (variant == tertiaryIndex))
                                        continue;
                                    item.Visible = variant == tertiaryIndex;
                                }
                            }
                            return;
                        }
                    }

                    // The panel's text is rebuilt only when its visibility changes.
                    if (control.Visible != match)
                    {
                        ShopItem selected = null;
                        if (match)
                        {
                            // A whole-item match uses the item at the window place; a variant
                            // match uses this panel's own item.
                            if (tertiaryIndex == 0)
                            {
                                selected = ShopItems[(int)(secondaryIndex + (selectShopItemToChange ? Notch : shopItemOffset))];
                            }
                            else
                            {
                                selected = ShopItems[(int)shopItem];
                            }

                            #region set title and description
                            {
                                string description = null;
                                // The variant's own description is used, or the item's last one
                                // for a whole item. Its first line becomes the title and the rest
                                // becomes the body.
                                foreach (string item in (Localization.FromSheet ? Localization.Translate("FileContent:" + selected.Description[tertiaryIndex != 0 ? (int)tertiaryIndex - 1 : selected.Description.Count - 1]) : selected.Description[tertiaryIndex != 0 ? (int)tertiaryIndex - 1 : selected.Description.Count - 1]).Replace("\r\n", "\n").Split('\n'))
                                {
                                    if (description == null)
                                    {
                                        titleDisplay.SetText(item, sideBorder * Vector2.UnitX + startingHeightTitle * Vector2.UnitY, sideBorder * Vector2.UnitX);
                                        description = "";
                                    }
                                    else
                                    {
                                        description += item + "\r\n";
                                    }
                                }

                                descriptionDisplay.SetText(description, sideBorder * Vector2.UnitX + startingHeightDescription * Vector2.UnitY, sideBorder * Vector2.UnitX);
                            }
                            #endregion

                            #region set price
                            {
                                // Uses the same price lists as the buy button, so the displayed
                                // price is the one charged.
                                ReadOnlyCollection<ulong> prices = selectShopItemToChange ? selected.PriceChangeTo : selected.PriceBuy;

                                price = 0;

                                // The appended "|" keeps values[1] defined even if the translation
                                // has no separator; index 0 is the range form and index 1 the
                                // single-price form.
                                string[] values = (Localization.Translate("{0} - {1}|{0}") + "|").Split('|');
                                // With prices [100, 250, 400]: a whole item shows "100 - 400" and
                                // checks 100; "Hat|1" shows 250 unless variant 1 is already owned.
                                // A missing price also reads "Already purchased".
                                setPriceDisplayText(tertiaryIndex == 0 ?
                                      prices.Count > 0 ? String.Format(values[0], price = prices[0], prices[prices.Count - 1]) : null :
                                      prices.Count > tertiaryIndex - 1 && (((long)Variants & (3L << (int)shopItem * 2)) >> (int)shopItem * 2) != tertiaryIndex ? String.Format(values[1], price = prices[(int)tertiaryIndex - 1]) : "Already purchased");

                                // The price is drawn in the second font when Credits can't cover
                                // it.
                                SpriteFontWrapper font = price <= Credits ? fontPrice : fontPriceToHigh;
                                if (priceDisplay.Font != font)
                                    priceDisplay.Font = font;
                            }
                            #endregion
                        }

                        control.Visible = match;

                        // Only visible panels listen for buy attempts, so a failure message
                        // appears just on the panel in view.
                        if (control.Visible)
                        {
                            OnTryBuyShopItem -= onTryBuyShopItem;
                            OnTryBuyShopItem += onTryBuyShopItem;
                        }
                        else
                        {
                            OnTryBuyShopItem -= onTryBuyShopItem;
                        }
                    }
                };

                OnShowShopItemInfo += onShowShopItemInfo;

                control.Disposed += delegate
                {
                    OnShowShopItemInfo -= onShowShopItemInfo;
                };
                #endregion
            }
        }
    }
}
