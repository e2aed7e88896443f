/*
 * Turns menu controls into shop widgets and parses the shop's item definitions from pipe-separated
 * text. The static OnControlCreated runs for each created control: it aligns the scroll slider to
 * four-item notches, reads the control id as a ButtonFunctions name, and on a match creates the
 * shared Shop Instance and passes the control to the instance overload. Buy buttons, select
 * buttons and the credits, item and info controls each subscribe to Shop events such as
 * OnShowVariants, OnShopItemSelected and OnReset. "MoveFor…" and "FadeForSubScreen…" modifiers add
 * per-frame slide and fade animations on DrawEnds. Each control undoes its subscriptions when it
 * is disposed.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System;
using System.Globalization;
using Microsoft.Xna.Framework;
using static Game.Particle;

namespace Game
{
	public abstract partial class GameBase
	{
		public partial class Shop : MenuExtensions
		{
			/// <summary>
			/// Holds a credit count and a variants value together; the static field below starts as
			/// null.
			/// </summary>
			private class StateWrapper
			{
				public ulong Credits;
				public ulong Variants;
			}

			private static StateWrapper state = null;

			/// <summary>
			/// One shop entry, parsed once from a definition line. Every field is fixed after
			/// construction except Alternative.
			/// </summary>
			private class ShopItem
			{
				#region new (, default)
				public readonly string Name;
				public readonly ReadOnlyCollection<ulong> PriceBuy;
				public readonly ReadOnlyCollection<ulong> PriceChangeTo;
				public readonly ReadOnlyCollection<string> Description;
				public readonly ReadOnlyCollection<string> Icon;
				public readonly ReadOnlyCollection<string> Variant;
				public readonly ReadOnlyCollection<string> VariantPreview;
				/// <summary>
				/// Stays null until field 8 of the definition parses or the credits control
				/// resolves it; after that it is true or false.
				/// </summary>
				public bool? Alternative = null;

				/// <summary>
				/// Fields are split on '|' in the order name, buy prices, change-to prices,
				/// description files, icons, variants, previews and alternative chance. A missing
				/// field throws IndexOutOfRangeException, which the outer catch swallows, so the
				/// lists keep whatever was parsed before that point.
				/// </summary>
				private ShopItem(string parse)
				{
					var priceBuy = new LinkedList<ulong>();
					var priceChangeTo = new LinkedList<ulong>();
					var description = new LinkedList<string>();
					var icon = new LinkedList<string>();
					var variant = new LinkedList<string>();
					var variantPreview = new LinkedList<string>();

					var split = parse.Split('|');
					try
					{
						Name = split[0];

						// Split() with no arguments splits on whitespace. Tokens that fail
						// ulong.Parse, including empty ones from doubled spaces, are skipped, so
						// "10 20 x" gives [10, 20].
						foreach (var price in split[1].Split())
							try
							{
								priceBuy.AddLast(ulong.Parse(price));
							}
							catch {}

						foreach (var priceChange in split[2].Split())
							try
							{
								priceChangeTo.AddLast(ulong.Parse(priceChange));
							}
							catch {}

						// Each token names a text asset, with ".txt" appended when missing. The
						// asset is tried at that path and then one directory up; if neither loads,
						// the token text itself becomes the description.
						foreach (var item in split[3].Split())
						{
							var path = item;
							if (!Game.EndsWith(path, ".txt"))
								path += ".txt";
							byte[] raw = null;
							try
							{
								raw = Game.Instance.ContentLoad<byte[]>(path) ?? Game.Instance.ContentLoad<byte[]>("..\\" + path);
							}
							catch {}
							description.AddLast(raw != null ? Encoding.UTF8.GetString(raw, 0, raw.Length) : item);
						}

						// Moves the first description to the end, so [a, b, c] becomes [b, c, a].
						if (description.Count > 0)
						{
							description.AddLast(description.First.Value);
							description.RemoveFirst();
						}

						foreach (var item in split[4].Split())
							icon.AddLast(item);

						// Rotates the icons the same way as the descriptions.
						if (icon.Count > 0)
						{
							icon.AddLast(icon.First.Value);
							icon.RemoveFirst();
						}

						foreach (var item in split[5].Split())
							variant.AddLast(item);

						// Empty tokens are dropped, so an empty preview field leaves this list
						// empty and the variants are used as previews below.
						foreach (var item in split[6].Split())
							if (!string.IsNullOrEmpty(item))
								variantPreview.AddLast(item);

						try
						{
							// The field is a threshold compared with Random.NextDouble(). A
							// missing or unparsable value leaves Alternative null.
							Alternative = float.Parse(split[7], CultureInfo.InvariantCulture) >= Random.NextDouble();
						}
						catch {}
					}
					catch {}

					if (variantPreview.Count == 0)
						variantPreview = variant;

					// Each collection wraps a new List copy of its linked list.
					this.PriceBuy = new ReadOnlyCollection<ulong>(new List<ulong>(priceBuy));
					this.PriceChangeTo = new ReadOnlyCollection<ulong>(new List<ulong>(priceChangeTo));
					this.Description = new ReadOnlyCollection<string>(new List<string>(description));
					this.Icon = new ReadOnlyCollection<string>(new List<string>(icon));
					this.Variant = new ReadOnlyCollection<string>(new List<string>(variant));
					this.VariantPreview = new ReadOnlyCollection<string>(new List<string>(variantPreview));
				}
				#endregion

				#region Parse
				public static ShopItem Parse(string parse)
				{
					return new ShopItem(parse);
				}
				#endregion
			}

			/// <summary>
			/// Handles every created control. The shared menu behaviour runs first, and the
			/// shop-specific wiring follows.
			/// </summary>
			public static void OnControlCreated(Control control, string id, ReadOnlyCollection<string> arguments, Particle.Emitter emitter, ref bool omit, ReadOnlyCollection<string> modifiers)
			{
				MenuExtensions.OnControlCreated(control, id, arguments, emitter, ref omit, modifiers);

				// -1 marks "no button function" until the id parses.
				var buttonFunction = (ButtonFunctions)(-1);
				if (Instance != null && control is Slider && id == GameBase.ButtonFunctions.ScrollCanvas.ToString()) // align scrollbar correctly
				{
					var lastPushed = false;
					// One notch per scroll position of the four-item window, so 7 items give 3
					// notches.
					var notches = (uint)(Instance.ShopItems.Count - 4);
					var speed = 0.5;
					// Runs after every draw. While the user drags, the slider is left alone; after
					// release it eases toward Notch.
					Action<GameTime> align = null;
					align = (gameTime) =>
						{
							var pushed = (control as Slider).Pushed;
							if (pushed != lastPushed)
							{
								// When a drag ends, snaps to the nearest notch. Example:
								// Value = 0.6 (of 0 to 1) with 3 notches gives round(1.8) = 2.
								if (!pushed && notches > 0)
									Notch = (uint)Math.Round((control as Slider).Value * notches);
								lastPushed = pushed;
							}
							if (pushed || notches == 0)
								return;

							// Eases toward the notch at half the slider range per second, with the
							// step clamped so it never overshoots. Example: at 60 fps on the 0 to
							// 1 range, it moves about 0.0083 per frame.
							var diff = (double)Notch / notches - (control as Slider).Value;
							// When no GameTime is passed, the game's current time supplies the
							// frame duration.
							var step = speed * (gameTime ?? Game.Instance.Time).ElapsedGameTime.TotalSeconds;
							if (Math.Abs(diff) < step)
								step = Math.Abs(diff);

							var value = Math.Max(0, Math.Min(1, (control as Slider).Value + (double)Math.Sign(diff) * step));
							(control as Slider).Value = (float)value;
						};
					// Both subscriptions are removed when the slider is disposed, so the lambdas
					// stop running once the control is gone.
					Game.Instance.DrawEnds += align;
					// A new profile starts the scroll again at the first notch.
					Action resetOnProfileChanged = () => Notch = 0;
					(Game.Instance as GameBase).OnProfileChanged += resetOnProfileChanged;
					control.Disposed += (sender, e) =>
						{
							Game.Instance.DrawEnds -= align;
							(Game.Instance as GameBase).OnProfileChanged -= resetOnProfileChanged;
						};
				}
				else
				{
					try
					{
						// Only the part of the id before ':' names the function; the rest carries
						// parameters such as the credits timing.
						buttonFunction = (ButtonFunctions)Enum.Parse(typeof(ButtonFunctions), id.Split(':')[0]);
						// Enum.Parse also accepts numeric strings. A prefix like "3" would turn
						// into the value whose number prints as "3", so this check rejects such
						// ids and only names pass.
						if (((int)buttonFunction).ToString() != id.Split(':')[0])
						{
							// The first shop control creates the shared Instance, and disposing
							// that same control clears it.
							if (Instance == null)
							{
								Instance = new Shop();
								control.Disposed += (sender, e) => Instance = null;
							} 
							(control as Sprite).Text = "";
							// omit tells the caller the control is now handled by the shop, and
							// the cleared text hides the raw id.
							omit = true;
							Instance.OnControlCreated(control, id, buttonFunction, arguments, emitter, modifiers);
						}
					}
					catch (ArgumentException e) // "id" is no ButtonFunction
					{
						// Only a plain ArgumentException, which Enum.Parse throws for an unknown
						// name, means "not a shop control". Derived exception types are rethrown.
						if (e.GetType() != typeof(ArgumentException))
							throw e;
					}
				}

				// These three values are shared by the buy-button handlers below and the modifier
				// loop. NaN means "not set yet", and triggerMove stays null unless a move modifier
				// assigns it.
				Action<IDrawable, bool> triggerMove = null;
				Vector2 maxDelta = new Vector2(float.NaN, float.NaN);
				Vector2 initialPositionControl = new Vector2(float.NaN, float.NaN);
				// A buy button reacts when its item is selected and hides again on reset.
				if (buttonFunction == ButtonFunctions.BuyShopItem && Instance != null)
				{
					Action<uint, Vector2> onShopItemSelected = null;
					var shopItem = arguments[0];
					onShopItemSelected = (uint selected, Vector2 offset) =>
						{
							// The event passes an index, so the handler compares item names to
							// react only to its own item.
							if (Instance.ShopItems[(int)selected].Name != shopItem)
								return;
							// Without a move modifier the control just shows.
							if (triggerMove == null)
								control.Visible = true;
							else
							{
								// A visible button slides by the negated selection offset. A
								// hidden one gets NaN, so triggerMove moves nothing and only the
								// visibility logic runs.
								maxDelta = new Vector2(control.Visible ? -offset.X : float.NaN, control.Visible ? -offset.Y : float.NaN);
								triggerMove.Invoke(control, control.Visible);
							}
						};
					Instance.OnShopItemSelected += onShopItemSelected;
					// On reset, a visible button with a move animation slides out by maxDelta and
					// hides at the end. A button without one simply hides.
					Action onReset = () =>
						{
							if (control.Visible)
							{
								if (triggerMove != null)
								{
									Action onShowVariants = null;
									onShowVariants = () =>
										{
											// If variants are shown again before the hide
											// completes, maxDelta is cleared so the next selection
											// sets a fresh offset.
											Instance.OnShowVariants -= onShowVariants;
											maxDelta = new Vector2(float.NaN, float.NaN);
										};
									Instance.OnShowVariants += onShowVariants;
									triggerMove.Invoke(control, false);
									EventHandler<EventArgs> visibleChanged = null;
									// Once the slide-out hides the control, this restores full
									// alpha and the starting position. It then removes both
									// one-shot handlers.
									visibleChanged = (sender, e) =>
										{
											Instance.OnShowVariants -= onShowVariants;
											control.VisibleChanged -= visibleChanged;
											maxDelta = new Vector2(float.NaN, float.NaN);
											((Sprite)control).Color = new Color(((Sprite)control).Color.R / 255f, ((Sprite)control).Color.G / 255f, ((Sprite)control).Color.B / 255f, 1f);
											((Sprite)control).TextColor = new Color(((Sprite)control).TextColor.R / 255f, ((Sprite)control).TextColor.G / 255f, ((Sprite)control).TextColor.B / 255f, 1f);
											((Sprite)control).Position = initialPositionControl;
										};
									control.VisibleChanged += visibleChanged;
									return;
								}
								control.Visible = false;
							}
						};
					Instance.OnReset += onReset;
					control.Disposed += (sender, e) =>
						{
							// If the Instance is already gone, there is nothing to unsubscribe
							// from.
							if (Instance == null)
								return;
							Instance.OnReset -= onReset;
							Instance.OnShopItemSelected -= onShopItemSelected;
						};
				}

				// Modifiers take the form "Name:dx:dy:duration", or just "Name:duration" for
				// MoveForOnShopItemSelected and FadeForSubScreen; the duration is always the last
				// segment. "MoveForSubScreen:0:-100:0.5" gives maxDelta (0, -100) over 0.5 s. Any
				// parse error drops the modifier.
				foreach (var modifier in modifiers)
					if (modifier.StartsWith("MoveFor") || modifier.StartsWith("FadeForSubScreen"))
						try
						{
							Action<GameTime> move = null;
							var moveDuration = 0f;
							if (!modifier.StartsWith("MoveForOnShopItemSelected") && !modifier.StartsWith("FadeForSubScreen"))
								maxDelta = new Vector2(float.Parse(modifier.Split(':')[1], CultureInfo.InvariantCulture), float.Parse(modifier.Split(':')[2], CultureInfo.InvariantCulture));
							moveDuration = float.Parse(modifier.Split(':')[modifier.Split(':').Length - 1], CultureInfo.InvariantCulture);
							initialPositionControl = new Vector2(float.NaN, float.NaN); // default value
							var initialPositionEmitter = new Vector2(float.NaN, float.NaN); // default value
							var startTime = 0.0;
							IDrawable drawableControl = null, drawableEmitter = null;
							IDrawable target = null;
							var showing = false;
							// An axis whose delta is 0 keeps its current coordinate, so the
							// animation does not overwrite that axis.
							Action<IDrawable, Vector2> setPosition = (drawable, position) =>
								{
									var oldPosition = drawable is Control ? ((Sprite)drawable).Position : drawable is Particle.Emitter ? ((Particle.Emitter)drawable).Position : Vector2.Zero;
									if (maxDelta.X == 0)
										position.X = oldPosition.X;
									if (maxDelta.Y == 0)
										position.Y = oldPosition.Y;
									if (drawable is Control)
										((Sprite)drawable).Position = position;
									if (drawable is Particle.Emitter)
										((Particle.Emitter)drawable).Position = position;
								};
							move = (gameTime) =>
								{
									var now = (gameTime ?? Game.Instance.Time).TotalGameTime.TotalSeconds;
									// Progress is elapsed time over duration, capped at 1; a
									// duration of 0 jumps straight to the end. With 0.5 s and 0.25
									// s elapsed, progress is 0.5. Showing runs amount from 1 to 0
									// (from the offset back home), while hiding runs it from 0 to
									// 1.
									var progress = moveDuration > 0 ? (float)Math.Min(1, (now - startTime) / moveDuration) : 1f;
									var amount = showing ? 1 - progress : progress;
									if (drawableControl != null)
										setPosition(drawableControl, initialPositionControl + maxDelta * amount);
									if (drawableEmitter != null)
										setPosition(drawableEmitter, initialPositionEmitter + maxDelta * amount);
									// The fade sets alpha to 1 - amount, so showing fades in and
									// hiding fades out.
									if (modifier.StartsWith("FadeForSubScreen") && target is Control)
									{
										var color = ((Sprite)control).Color;
										((Sprite)control).Color = new Color(color.R / 255f, color.G / 255f, color.B / 255f, 1 - amount);
									}
									// At the end the handler unsubscribes itself. When hiding, it
									// then makes the target invisible.
									if (progress >= 1)
									{
										Game.Instance.DrawEnds -= move;
										drawableControl = drawableEmitter = null;
										if (!showing)
										{
											if (target is Control)
												control.Visible = false;
											else if (target is Particle.Emitter)
												emitter.Visible = false;
										}
									}
								};
							// Starts or restarts an animation toward the state given by visible.
							// It moves something only when both components of maxDelta are set.
							triggerMove = (drawable, visible) =>
								{
									target = drawable;
									showing = visible;
									drawableControl = null;
									drawableEmitter = null;
									startTime = Game.Instance.Time.TotalGameTime.TotalSeconds;
									if (!float.IsNaN(maxDelta.X) && !float.IsNaN(maxDelta.Y))
									{
										if (drawable is Control)
										{
											// The home position is captured only once, so a
											// restart mid-animation still measures from the
											// original place.
											if (float.IsNaN(initialPositionControl.X) || float.IsNaN(initialPositionControl.Y))
												initialPositionControl = ((Sprite)drawable).Position;
											drawableControl = drawable;
										}
										if (drawable is Particle.Emitter)
										{
											if (float.IsNaN(initialPositionEmitter.X) || float.IsNaN(initialPositionEmitter.Y))
												initialPositionEmitter = ((Particle.Emitter)drawable).Position;
											drawableEmitter = drawable;
										}
									}

									if (visible)
									{
										if (drawable is Control)
											control.Visible = true;
										if (drawable is Particle.Emitter)
											emitter.Visible = true;
									}
									// Removing before adding keeps a single subscription when a
									// trigger comes during a running animation.
									Game.Instance.DrawEnds -= move;
									Game.Instance.DrawEnds += move;
								};
							if (modifier.StartsWith("MoveForSubScreen") || modifier.StartsWith("FadeForSubScreen"))
							{
								ActionRef<IDrawable, bool, bool> onSubScreenVisibleChanged = null;
								// Claims the sub-screen change only for this control or its
								// emitter and sets handled so the event stops there.
								onSubScreenVisibleChanged += (IDrawable drawable, bool visible, ref bool handled) =>
									{
										if ((control != null && (object)control == drawable) || (emitter != null && (object)emitter == drawable))
										{
											triggerMove(drawable, visible);
											handled = true;
										}
									};
								(Game.Instance as GameBase).OnSubScreenVisibleChanged += onSubScreenVisibleChanged;
								control.Disposed += (sender, e) => (Game.Instance as GameBase).OnSubScreenVisibleChanged -= onSubScreenVisibleChanged;
								emitter.Disposed += (sender, e) => (Game.Instance as GameBase).OnSubScreenVisibleChanged -= onSubScreenVisibleChanged;
							}
							// The control, or its emitter when the control is hidden, makes way while
							// an item is selected and comes back on reset (SetMove).
							if (modifier.StartsWith("MoveForSubScreenOrOnShopItemSelected") && Instance != null)
								SetMove(control, emitter, null, null, !control.Visible ? (IDrawable)emitter : control, moveDuration, setPosition, null);
						}
						catch {}
			}

			/// <summary>
			/// Recomputes the item window, raising OnShopItemOffsetChanged only when it changed,
			/// and then refreshes the variant displays.
			/// </summary>
			private void OnLevelLoaded()
			{
				if (AdjustShopItemOffset() && OnShopItemOffsetChanged != null)
					OnShopItemOffsetChanged();
				if (OnShowVariants != null)
					OnShowVariants();
			}

			/// <summary>
			/// Wires one shop control according to the function named in its id.
			/// </summary>
			private void OnControlCreated(Control control, string id, ButtonFunctions buttonFunction, ReadOnlyCollection<string> arguments, Particle.Emitter emitter, ReadOnlyCollection<string> modifiers)
			{
				// What the handlers below share (ShopItemExtensionScope, SelectShopItemScope, TutorialScope, ShopItemIconScope, TrackOverScope).
				var closure = new ShopControlScope { shop = this, control = control, buttonFunction = buttonFunction, arguments = arguments, emitter = emitter };
				if (buttonFunction == ButtonFunctions.BuyShopItem)
				{
					// Buy buttons start hidden; they are connected to the item named in
					// arguments[0], with the variant number from arguments[1].
					control.Visible = false;
					for (uint shopItem = 0; shopItem < ShopItems.Count; shopItem++)
					{
						if (ShopItems[(int)shopItem].Name == arguments[0])
						{
							uint variant;
							// An unparsable variant skips this match, and the search continues
							// with later items.
							if (uint.TryParse(arguments[1], out variant))
							{
								ConnectWithControl(control, shopItem, variant);
								break;
							}
						}
					}
				}
				// Both buttons wrap around: with 5 items, Next moves from 4 to 0 and Previous
				// moves from 0 to 4.
				if (buttonFunction == ButtonFunctions.NextSelectChangeToShopItem || buttonFunction == ButtonFunctions.PreviousSelectChangeToShopItem)
				{
					((Button)control).Push += (button) =>
						{
							if (buttonFunction == ButtonFunctions.NextSelectChangeToShopItem)
								MenuExtensions.SelectedShopItem = MenuExtensions.SelectedShopItem + 1 == ShopItems.Count ? 0 : MenuExtensions.SelectedShopItem + 1;
							else
								MenuExtensions.SelectedShopItem = MenuExtensions.SelectedShopItem == 0 ? ShopItems.Count - 1 : MenuExtensions.SelectedShopItem - 1;
						};
				}
				if (buttonFunction == ButtonFunctions.ShopCredits)
				{
					((Sprite)control).Text = Credits.ToString();
					var time = 0.0;
					try
					{
						// An id of the form "ShopCredits:time:effect" supplies the animation
						// settings; a missing time gives 0 and a missing effect gives "".
						time = double.Parse(id.Split(':')[1], CultureInfo.InvariantCulture);
					}
					catch {}
					var effect = "";
					try
					{
						effect = id.Split(':')[2];
					}
					catch {}
					SetCredits(control, time, effect);

					// Each item uses two bits of Variants, starting at bit shopItem * 2; item 2
					// checks mask 0x30. An item with no Alternative value becomes true. An item
					// marked true becomes false when neither of its bits is set.
					for (int shopItem = 0; shopItem < Instance.ShopItems.Count; shopItem++)
						if (!Instance.ShopItems[shopItem].Alternative.HasValue)
							Instance.ShopItems[shopItem].Alternative = true;
						else if (Instance.ShopItems[shopItem].Alternative.Value && (Variants & (3UL << (shopItem * 2))) == 0)
							Instance.ShopItems[shopItem].Alternative = false;
				}
				// The control is hidden, and a ShopItem control shows its emitter instead. A
				// ShopItem with no arguments stops here.
				if (buttonFunction == ButtonFunctions.ShopItem || buttonFunction == ButtonFunctions.ShopItemInfo)
				{
					control.Visible = false;
					if (buttonFunction == ButtonFunctions.ShopItem)
						emitter.Visible = true;
					if (buttonFunction != ButtonFunctions.ShopItem || arguments.Count > 0)
					{
						uint shopItem = 0;
						// An unknown name leaves shopItem equal to Count.
						for (; shopItem < ShopItems.Count; shopItem++)
							if (arguments[0] == ShopItems[(int)shopItem].Name)
								break;
						// The size table is read in the order side border, title height,
						// description height, price height. The font table is read as title,
						// description, price and price-too-high.
						var sideBorder = shopItemInfoSizes[0];
						var startingHeightTitle = shopItemInfoSizes[1];
						var startingHeightDescription = shopItemInfoSizes[2];
						var startingHeightPrice = shopItemInfoSizes[3];
						var font = shopItemInfoFonts[0];
						var fontDescription = shopItemInfoFonts[1];
						var fontPrice = shopItemInfoFonts[2];
						var fontPriceToHigh = shopItemInfoFonts[3];
						MultilineTextDisplay titleDisplay = null, descriptionDisplay = null, priceDisplay = null;
						var variant = new ReadOnlyCollection<Particle.Emitter>[4];
						var variantPreview = new ReadOnlyCollection<Particle.Emitter>[4];
						// Only info controls get text displays, which are built on the emitter
						// cast to a DecorativeTile. For plain items the displays stay null.
						if (buttonFunction == ButtonFunctions.ShopItemInfo)
						{
							titleDisplay = new MultilineTextDisplay((DecorativeTile)(object)emitter);
							descriptionDisplay = new MultilineTextDisplay((DecorativeTile)(object)emitter);
							priceDisplay = new MultilineTextDisplay((DecorativeTile)(object)emitter);
							titleDisplay.HorizontalAlignment = descriptionDisplay.HorizontalAlignment = priceDisplay.HorizontalAlignment = Sprite.HorizontalAlignment.Left;
							titleDisplay.Font = font;
							descriptionDisplay.Font = fontDescription;
							priceDisplay.Font = fontPrice;
						}

						ConnectWithControl(variant, variantPreview, shopItem, emitter, titleDisplay, descriptionDisplay, priceDisplay, sideBorder, startingHeightTitle, startingHeightDescription, startingHeightPrice, fontPrice, fontPriceToHigh, buttonFunction, arguments);
					}
				}
				if (buttonFunction == ButtonFunctions.ShopItemExtension)
				{
					// The emitter shows while the conditions hold (ShopItemExtensionScope), checked after the level
					// loads, on a profile change and while an item is previewed.
					var extension = new ShopItemExtensionScope { conditionsEntry = new ShopItemConditions(), closure = closure };
					// Each argument names an item, with "!" in front for a negated condition.
					// Items are stored as signed 1-based indexes, so "!X" for item 2 is stored as
					// -3. Unknown names are skipped.
					foreach (var arg in arguments)
						for (int i = 0; i < ShopItems.Count; i++)
							if (ShopItems[i].Name == (arg.StartsWith("!") ? arg.Substring(1) : arg))
							{
								extension.conditionsEntry.conditions.Add((arg.StartsWith("!") ? -1 : 1) * (i + 1));
								break;
							}
					// With no valid conditions, nothing is hooked and the extension never shows.
					if (extension.conditionsEntry.conditions.Count > 0)
					{
						extension.onLevelLoaded = extension.StartVisibilityUpdates;
						(Game.Instance as GameBase).OnLevelLoaded += extension.onLevelLoaded;
					}
					// The control itself is not needed; only the emitter stays on screen.
					control.Dispose();
				}

				if (buttonFunction == ButtonFunctions.BuyShopItem || buttonFunction == ButtonFunctions.SelectShopItem)
				{
					// A "+" second argument makes a select button pick an owned item for changing
					// its variant rather than an unowned one for buying.
					var select = new SelectShopItemScope { closure = closure, selectShopItemToChange = buttonFunction == ButtonFunctions.SelectShopItem && arguments.Count > 1 && arguments[1] == "+" };
					var icon = new ShopItemIconScope { select = select, closure = closure };
					if (buttonFunction == ButtonFunctions.BuyShopItem)
					{
						// A buy button names its item: arguments are the name and the variant.
						for (icon.shopItem = 0; icon.shopItem < ShopItems.Count; icon.shopItem++)
							if (ShopItems[(int)icon.shopItem].Name == arguments[0])
								break;
					}
					else
					{
						// A select button holds a place in the four-item window (SelectShopItemScope and ShopItemIconScope add the
						// offset). An unparsable index becomes Count, which matches no item.
						if (!uint.TryParse(arguments[0], out select.selectedShopItem_))
							select.selectedShopItem_ = (uint)ShopItems.Count;
						icon.shopItem = select.selectedShopItem_;
						((Button)control).Push += select.TrySelectShopItem;
						// The select button's state refreshes each time variants are shown, and
						// the handler is unhooked on dispose.
						var state = new SelectStateScope { select = select, closure = closure, onShowVariants = select.UpdateButtonState };
						OnShowVariants += state.onShowVariants;
						control.Disposed += state.UnhookShowVariants;
						if (!select.selectShopItemToChange && select.selectedShopItem_ == 0)
						{
							// The tutorial (TutorialScope) shows while nothing is owned, and reshows
							// when a sub-screen changes.
							var tutorial = new TutorialScope { state = state, select = select, closure = closure, show = true };
							tutorial.reshow = tutorial.ScheduleReshow;
							tutorial.handleTutorial = tutorial.UpdateTutorial;
							(Game.Instance as GameBase).OnSubScreenVisibleChanged += tutorial.reshow;
							Game.Instance.DrawEnds += tutorial.handleTutorial;
							control.Disposed += tutorial.DisposeTutorial;
						}
					}
					// The icon is rebuilt when variants are shown and hidden or shown again when
					// the window offset changes.
					icon.onShowVariants = icon.CreateIcon;
					icon.onShopItemOffsetChanged = icon.UpdateHideIcon;
					// Called once right away so the icon state is correct before either event
					// fires.
					icon.UpdateHideIcon();
					OnShowVariants += icon.onShowVariants;
					OnShopItemOffsetChanged += icon.onShopItemOffsetChanged;
					((Sprite)control).ColorChanged += icon.UpdateIconColor;
					((Sprite)control).PositionChanged += icon.UpdateIconPosition;
					control.VisibleChanged += icon.UpdateIconVisibility;
					control.Disposed += icon.DisposeIcon;
					// Hovering shows the item's info, or the variant's preview (SelectShopItemScope.TrackOver).
					var over = new TrackOverScope { select = select, closure = closure, TrackOver = select.TrackOver };
					Game.Instance.DrawEnds += over.TrackOver;
					control.Disposed += over.StopTrackOver;
				}
			}

			#region AdjustShopItemOffset
			/// <summary>
			/// Finds the first item with neither variant bit set among the first Count - 4 items,
			/// then rounds that index down to a multiple of 4. With 10 items where items 0 to 4 are
			/// owned, i is 5 and the offset is 4. Returns whether the offset changed.
			/// </summary>
			private bool AdjustShopItemOffset()
			{
				var shopItemCount = 4U;
				var lastShopItemOffset = shopItemOffset;
				uint i = 0;
				for (; i < ShopItems.Count - shopItemCount; i++)
					if ((Variants & (3UL << ((int)i * 2))) == 0)
						break;
				shopItemOffset = i / shopItemCount * shopItemCount;
				return lastShopItemOffset != shopItemOffset;
			}
			#endregion

			#region static Shop Instance
			/// <summary>
			/// The single shop, created by the first shop control and cleared when that control is
			/// disposed.
			/// </summary>
			private static Shop Instance = null;

			/// <summary>
			/// The slider notch that the scroll bar eases toward, reset to 0 on a profile change.
			/// </summary>
			private static uint Notch = 0;

			private static ulong? lastDisplayedCredits = null;
			#endregion
		}
	}
}
