/*
 * Holds the closure state objects behind the shop's controls, each pairing a ShopControlScope with
 * handlers hooked to game and shop events. Ownership is read from Variants with two bits per shop
 * item: item i uses mask 3ul << i*2, and zero means unowned. VisibilityUpdater shows or hides a
 * control from per-item conditions, and SelectShopItemScope handles selection, purchase checks and
 * hover info. TutorialScope runs a tutorial while nothing is owned, and ShopItemIconScope keeps an
 * item icon in step with its control. Deferred work is queued on Game.Instance.DrawEnds, and the
 * disposal handlers unhook what the scopes subscribed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using StringT = System.String;

namespace Game
{
	public abstract partial class GameBase: Game
	{
		public partial class Shop: MenuExtensions
		{
			internal sealed partial class ShopItemExtensionScope
			{
				/// <summary>
				/// Evaluates visibility once with no item info, then re-evaluates on profile
				/// changes and on shop item info, and unhooks both when the button's emitter is
				/// disposed.
				/// </summary>
				internal void StartVisibilityUpdates()
				{
					VisibilityUpdater g = new VisibilityUpdater();
					g.owner = this;
					g.conditionsEntry = conditionsEntry;
					g.buttonEntry = closure;
					g.setVisible = new Action<string>(g.UpdateVisibility);
					((GameBase)Game.Instance).OnLevelLoaded -= onLevelLoaded;
					g.setVisible.Invoke(null);
					g.onProfileChanged = new Action(g.HandleProfileChanged);
					((GameBase)Game.Instance).OnProfileChanged += g.onProfileChanged;
					g.onShowShopItemInfo = new Action<string>(g.HandleShowShopItemInfo);
					closure.shop.OnShowShopItemInfo += g.onShowShopItemInfo;
					closure.emitter.Disposed += g.HandleEmitterDisposed;
				}
				private sealed class VisibilityUpdater
				{
					/// <summary>
					/// Each condition is a 1-based item number, negated for inversion. A condition
					/// holds when the item is owned or is the item whose info is showing, and its
					/// Alternative is true; negative numbers invert this. The loop stops at the
					/// first failure, and an empty list leaves the control visible. For example, -2
					/// tests mask 3ul &lt;&lt; 2 on item index 1 and passes when that item is
					/// neither owned nor shown, or its Alternative is false.
					/// </summary>
					internal void UpdateVisibility(string showShopItemInfo)
					{
						bool visible = true;
						foreach(int condition in conditionsEntry.conditions)
						{
							if(!(visible &= (((Shop.Variants & 3ul << (Math.Abs(condition) - 1) * 2) != 0 || showShopItemInfo == buttonEntry.shop.ShopItems[Math.Abs(condition) - 1].Name) && buttonEntry.shop.ShopItems[Math.Abs(condition) - 1].Alternative.Value) ^ condition < 0))
							{
								break;
							}
						}
						// Writes Visible only when it changes.
						if(buttonEntry.emitter.Visible != visible)
						{
							buttonEntry.emitter.Visible = visible;
						}
					}
					/// <summary>
					/// Defers the re-evaluation to the next end of draw, where the handler runs
					/// once and unhooks itself.
					/// </summary>
					internal void HandleProfileChanged()
					{
						Action<GameTime> drawEnds = null;
						drawEnds = (gameTime) =>
						{
							Game.Instance.DrawEnds -= drawEnds;
							setVisible.Invoke(null);
						};
						Game.Instance.DrawEnds += drawEnds;
					}
					/// <summary>
					/// Only info strings of the form 'a|b' pass a on; any other value, including a
					/// bare item name, re-evaluates as if no info were shown.
					/// </summary>
					internal void HandleShowShopItemInfo(string showShopItemInfo)
					{
						setVisible.Invoke(showShopItemInfo != null && showShopItemInfo.Contains("|")? showShopItemInfo.Split(new char[] {'|'})[0]: null);
					}
					/// <summary>
					/// Unhooks the shop and game events subscribed in StartVisibilityUpdates.
					/// </summary>
					internal void HandleEmitterDisposed(object sender, EventArgs e)
					{
						buttonEntry.shop.OnShowShopItemInfo -= onShowShopItemInfo;
						((GameBase)Game.Instance).OnProfileChanged -= onProfileChanged;
					}
					public GameBase.Shop.ShopItemExtensionScope owner;
					public GameBase.Shop.ShopItemConditions conditionsEntry;
					public GameBase.Shop.ShopControlScope buttonEntry;
					public Action<string> setVisible;
					public Action onProfileChanged;
					public Action<string> onShowShopItemInfo;
				}
			}
			private sealed class SelectShopItemScope
			{
				/// <summary>
				/// In buy mode the index adds shopItemOffset, and in change mode it is used as is;
				/// for example, selectedShopItem_ 2 with offset 4 in buy mode checks item 6 against
				/// mask 3ul &lt;&lt; 12. OnTryBuyShopItem is notified first when set. Selection
				/// succeeds for the slot one past the last item, or when some price is affordable
				/// and ownership fits the mode: change mode needs the item owned, and buy mode
				/// needs it unowned.
				/// </summary>
				internal void TrySelectShopItem(Button which)
				{
					uint shopItem = selectedShopItem_ + (selectShopItemToChange? 0u: closure.shop.shopItemOffset);
					if(closure.shop.OnTryBuyShopItem != null)
					{
						closure.shop.OnTryBuyShopItem(shopItem, 0);
					}

					bool ok = selectedShopItem_ == closure.shop.ShopItems.Count;
					if(!ok)
					{
						ulong shopItemVariant = Variants & 3ul << (int)shopItem * 2;
						System.Collections.ObjectModel.ReadOnlyCollection<ulong> prices = selectShopItemToChange? closure.shop.ShopItems[(int)shopItem].PriceChangeTo: closure.shop.ShopItems[(int)shopItem].PriceBuy;
						// The ownership check does not depend on the price, so the first
						// affordable price decides.
						for(uint pricePos = 0; pricePos < prices.Count; ++pricePos)
						{
							if(Shop.Credits >= prices[(int)pricePos])
							{
								if(selectShopItemToChange && shopItemVariant != 0 || !selectShopItemToChange && shopItemVariant == 0)
								{
									if(GameBase.Shop.Instance != null)
									{
										GameBase.Shop.Instance.selectShopItemToChange = selectShopItemToChange;
									}
									if(closure.shop.OnShowShopItemInfo != null)
									{
										closure.shop.OnShowShopItemInfo(null);
									}
									ok = true;
									break;
								}
							}
						}
					}
					// After a successful selection, ResetOnClick checks each end of draw for a
					// left click released over no enabled, visible control and then calls OnReset.
					// It unhooks itself when no shop instance exists, and onReset removes it, and
					// itself, when the shop resets.
					if(ok && closure.shop.OnShopItemSelected != null)
					{
						Action<GameTime> ResetOnClick = null;
						ResetOnClick = (gameTime) =>
						{
							if(Shop.Instance != null)
							{
								bool done = false;
								MouseState state = Input.Mouse.GetState();
								// A release means the button is up now but was down in
								// lastMouseState; the point is converted through each control's
								// layer FromViewport before Contains is called.
								if(Game.Instance.IsActive && state.LeftButton == ButtonState.Released && ((GameBase)Game.Instance).lastMouseState.LeftButton == ButtonState.Pressed)
								{
									done = true;
									foreach(Sprite x in ((GameBase)Game.Instance).controls)
									{
										if(((OrderedDrawableGameComponent)x).Enabled && ((OrderedDrawableGameComponent)x).Visible && x.Contains(Vector2.Transform(new Vector2(state.X, state.Y), Sprite.Layers[x.Layer].FromViewport)))
										{
											done = false;
											break;
										}
									}
								}
								if(done)
								{
									closure.shop.OnReset();
								}
							}
							else
							{
								Game.Instance.DrawEnds -= ResetOnClick;
							}
						};
						Game.Instance.DrawEnds -= ResetOnClick;
						Game.Instance.DrawEnds += ResetOnClick;
						Action onReset = null;
						onReset = () =>
						{
							Game.Instance.DrawEnds -= ResetOnClick;
							GameBase.Shop.Instance.OnReset -= onReset;
						};
						GameBase.Shop.Instance.OnReset += onReset;
						// The callback receives the absolute item index and the control's
						// position.
						closure.shop.OnShopItemSelected(shopItem, ((Sprite)closure.control).Position);
					}
				}
				/// <summary>
				/// Uses the same index and offset rule as TrySelectShopItem, and writes only the
				/// first entry of the button's state array.
				/// </summary>
				internal void UpdateButtonState()
				{
					// The state is disabled when change mode meets an unowned item or buy mode meets
					// an owned one, because the sum is then nonzero.
					GroupsDescription.LevelState state = (selectShopItemToChange? 1: 0) + ((Variants & 3ul << (int)(selectedShopItem_ + (selectShopItemToChange? 0u: closure.shop.shopItemOffset)) * 2) == 0? 0: -1) == 0? GroupsDescription.LevelState.Shop_Visible: GroupsDescription.LevelState.Shop_Visible_Disabled;
					GroupsDescription.LevelState[] buttonStates = ((GameBase)Game.Instance).buttonStates[(Button)closure.control];
					if(buttonStates[0] != state)
					{
						buttonStates[0] = state;
					}
				}
				/// <summary>
				/// Runs for every button except a SelectShopItem button whose state is disabled.
				/// The first frame the pointer is over or pushing this button makes it shop.over
				/// and, if the scope has arguments, raises item info. Buy buttons send
				/// 'arguments[0]|arguments[1]', and other buttons send the name of the item at
				/// arguments[0] plus the buy-mode offset. Leaving the button clears shop.over and
				/// the info.
				/// </summary>
				internal void TrackOver(GameTime gameTime)
				{
					if(closure.buttonFunction != ButtonFunctions.SelectShopItem || ((selectShopItemToChange? 1: 0) + ((Variants & 3ul << (int)(selectedShopItem_ + (selectShopItemToChange? 0u: closure.shop.shopItemOffset)) * 2) == 0? 0: -1) == 0))
					{
						if(((Button)closure.control).Over || ((Button)closure.control).Pushed)
						{
							if(closure.shop.over != closure.control)
							{
								closure.shop.over = (Button)closure.control;
								if(closure.arguments.Count > 0 && closure.shop.OnShowShopItemInfo != null)
								{
									if(closure.buttonFunction == ButtonFunctions.SelectShopItem)
									{
										// Select buttons copy their mode to the shop before the
										// info is raised, so listeners see the matching mode.
										closure.shop.selectShopItemToChange = selectShopItemToChange;
									}
									// The null call clears the previous info before the new info
									// is shown.
									closure.shop.OnShowShopItemInfo(null);
									closure.shop.OnShowShopItemInfo(closure.buttonFunction == ButtonFunctions.BuyShopItem? closure.arguments[0] + "|" + closure.arguments[1]: closure.shop.ShopItems[(int)(uint.Parse(closure.arguments[0]) + (selectShopItemToChange? 0u: closure.shop.shopItemOffset))].Name);
								}
							}
						}
						else if(closure.shop.over == closure.control)
						{
							closure.shop.over = null;
							if(closure.shop.OnShowShopItemInfo != null)
							{
								closure.shop.OnShowShopItemInfo(null);
							}
						}
					}
				}
				/// <summary>
				/// Position relative to shopItemOffset; the offset is added only in buy mode.
				/// </summary>
				public uint selectedShopItem_;
				public GameBase.Shop.ShopControlScope closure;
				/// <summary>
				/// True for change mode and false for buy mode; it decides the offset and which
				/// price list applies.
				/// </summary>
				public bool selectShopItemToChange;
			}
			/// <summary>
			/// Keeps onShowVariants so the shop subscription can be removed when the sender is
			/// disposed.
			/// </summary>
			private sealed class SelectStateScope
			{
				internal void UnhookShowVariants(object sender, EventArgs e)
				{
					closure.shop.OnShowVariants -= onShowVariants;
				}
				public GameBase.Shop.SelectShopItemScope select;
				public GameBase.Shop.ShopControlScope closure;
				public Action onShowVariants;
			}
			private sealed class TutorialScope
			{
				/// <summary>
				/// Ignores its arguments and sets show at the next end of draw, so the next
				/// UpdateTutorial call runs the tutorial again.
				/// </summary>
				internal void ScheduleReshow(IDrawable drawable, bool visible, ref bool handled)
				{
					Action<GameTime> doReshow = null;
					doReshow = (gameTime) =>
					{
						Game.Instance.DrawEnds -= doReshow;
						show = true;
					};
					Game.Instance.DrawEnds += doReshow;
				}
				/// <summary>
				/// Acts once per raised show flag, and only while the control is visible and input
				/// is enabled. While nothing is owned, it highlights a button by disabling every
				/// other control until that button is pushed, shows the shop dialog, grants the
				/// first item's first price when credits are zero, and creates the tutorial
				/// effects. Once something is owned, it disposes the effects.
				/// </summary>
				internal void UpdateTutorial(GameTime gameTime)
				{
					if(closure.control.Visible && Input.Enabled && show)
					{
						show = false;
						if(Variants == 0)
						{
							if(closure.control is Button)
							{
								LinkedList<Sprite> disableds = new LinkedList<Sprite>();
								foreach(Sprite x in ((GameBase)Game.Instance).controls)
								{
									if(x != closure.control)
									{
										disableds.AddLast(x);
										x.Enabled = false;
									}
								}
								// Removing the previous handler keeps a single Push subscription
								// across repeated shows.
								if(enable != null)
								{
									((Button)closure.control).Push -= enable;
								}
								enable = (which) =>
								{
									((Button)closure.control).Push -= enable;
									enable = null;
									// The push re-enables only the controls disabled here, then
									// schedules the next show through reshow.
									foreach(Sprite x in disableds)
									{
										x.Enabled = true;
									}
									bool dummy = false;
									reshow(null, false, ref dummy);
								};
								((Button)closure.control).Push += enable;
							}
							// The dialog choice reads credits before the grant below.
							ShowDialog("Levels\\Menu\\StoryPopUp\\ShopDialog_" + (Credits == 0? "0": "BUY"));
							if(Credits == 0)
							{
								Credits = closure.shop.ShopItems[0].PriceBuy[0];
							}
							if(tutorialFXs == null)
							{
								tutorialFXs = new LinkedList<Particle.Emitter>();
								// Effects load as 01, 02 and so on, and the first one with zero
								// width and height is disposed and removed, which ends the loop;
								// with three such assets, the fourth load stops it and three
								// effects remain.
								for(int i = 1; ; ++i)
								{
									tutorialFXs.AddLast(new Particle.Emitter(@"Decoration\GUI\Tutorial\TutorialFX_" + string.Format("{0:D2}", i)));
									// Each effect sits one layer above the control, at the
									// control's position.
									tutorialFXs.Last.Value.Layer = ((Sprite)closure.control).Layer + 1;
									tutorialFXs.Last.Value.Position = ((Sprite)closure.control).Position;
									if(tutorialFXs.Last.Value.Width == 0 && tutorialFXs.Last.Value.Height == 0)
									{
										tutorialFXs.Last.Value.Dispose();
										tutorialFXs.RemoveLast();
										break;
									}
								}
							}
						}
						else if(tutorialFXs != null)
						{
							foreach(Particle.Emitter tutorialFx in tutorialFXs)
							{
								tutorialFx.Dispose();
							}
							tutorialFXs = null;
						}
					}
					if(tutorialFXs != null)
					{
						foreach(Particle.Emitter tutorialFx in tutorialFXs)
						{
							// An effect shows only while nothing is owned and the control is
							// enabled, not hovered or pushed, and still at the effect's position;
							// moving the control hides it.
							bool visible = Variants == 0 && ((Sprite)closure.control).Enabled && (!(closure.control is Button) || !((Button)closure.control).Over && !((Button)closure.control).Pushed) && ((Sprite)closure.control).Position == tutorialFx.Position;
							if(tutorialFx.Visible != visible)
							{
								tutorialFx.Visible = visible;
							}
						}
					}
				}
				/// <summary>
				/// Unhooks the per-frame and reshow handlers and disposes any effects.
				/// </summary>
				internal void DisposeTutorial(object sender, EventArgs e)
				{
					Game.Instance.DrawEnds -= handleTutorial;
					((GameBase)Game.Instance).OnSubScreenVisibleChanged -= reshow;
					if(tutorialFXs != null)
					{
						foreach(Particle.Emitter tutorialFx in tutorialFXs)
						{
							tutorialFx.Dispose();
						}
						tutorialFXs = null;
					}
				}
				public GameBase.Shop.SelectStateScope state;
				public GameBase.Shop.SelectShopItemScope select;
				public GameBase.Shop.ShopControlScope closure;
				/// <summary>
				/// Set by ScheduleReshow and cleared when UpdateTutorial acts.
				/// </summary>
				public bool show;
				public GameBase.ActionRef<IDrawable, bool, bool> reshow;
				public Action<Button> enable;
				/// <summary>
				/// Null until the tutorial first runs with nothing owned, and reset to null on
				/// disposal.
				/// </summary>
				public LinkedList<Particle.Emitter> tutorialFXs;
				public Action<GameTime> handleTutorial;
			}
			private sealed class ShopItemIconScope
			{
				/// <summary>
				/// Only change-mode scopes update hideIcon, setting it true exactly when the item
				/// is unowned; buy-mode scopes leave it unchanged.
				/// </summary>
				internal void UpdateHideIcon()
				{
					if(select.selectShopItemToChange)
					{
						hideIcon = !((select.selectShopItemToChange? 1: 0) + ((Variants & 3ul << (int)(select.selectedShopItem_ + (select.selectShopItemToChange? 0u: closure.shop.shopItemOffset)) * 2) == 0? 0: -1) == 0);
						if(icon != null)
						{
							icon.Visible = closure.control.Visible && !hideIcon;
						}
					}
				}
				/// <summary>
				/// Replaces any earlier icon. Buy buttons use shopItem as an absolute index and
				/// pick the icon numbered by arguments[1]. Other buttons take the item's last icon
				/// and add shopItemOffset in buy mode. The icon copies layer, colour, position and
				/// clip rectangle from the control.
				/// </summary>
				internal void CreateIcon()
				{
					if(icon != null)
					{
						icon.Dispose();
					}
					uint shopItemPos = shopItem + (uint)(closure.buttonFunction == ButtonFunctions.BuyShopItem? 0: select.selectShopItemToChange? 0: closure.shop.shopItemOffset);
					icon = new Particle.Emitter(closure.shop.ShopItems[(int)shopItemPos].Icon[closure.buttonFunction == ButtonFunctions.BuyShopItem? (int)uint.Parse(closure.arguments[1]): closure.shop.ShopItems[(int)shopItemPos].Icon.Count - 1]);
					icon.Layer = ((Sprite)closure.control).Layer;
					icon.Color = ((Sprite)closure.control).Color;
					icon.Position = ((Sprite)closure.control).Position;
					icon.ClipRectangle = ((Sprite)closure.control).ClipRectangle;
					icon.Visible = closure.control.Visible && !hideIcon;
					// A purchase changes ownership: the change button's icon shows once the item is owned.
					UpdateHideIcon();
				}
				internal void UpdateIconColor()
				{
					if(icon != null)
					{
						icon.Color = ((Sprite)closure.control).Color;
					}
				}
				internal void UpdateIconPosition()
				{
					if(icon != null)
					{
						icon.Position = ((Sprite)closure.control).Position;
					}
				}
				/// <summary>
				/// The clip rectangle is refreshed only when the icon is to be visible.
				/// </summary>
				internal void UpdateIconVisibility(object sender, EventArgs e)
				{
					if(icon != null)
					{
						if(closure.control.Visible && !hideIcon)
						{
							icon.ClipRectangle = ((Sprite)closure.control).ClipRectangle;
						}
						icon.Visible = closure.control.Visible && !hideIcon;
					}
				}
				/// <summary>
				/// Disposes the icon and unhooks the two shop events held in this scope.
				/// </summary>
				internal void DisposeIcon(object sender, EventArgs e)
				{
					if(icon != null)
					{
						icon.Dispose();
						icon = null;
					}
					closure.shop.OnShowVariants -= onShowVariants;
					closure.shop.OnShopItemOffsetChanged -= onShopItemOffsetChanged;
				}
				public GameBase.Shop.SelectShopItemScope select;
				public GameBase.Shop.ShopControlScope closure;
				public Particle.Emitter icon;
				public uint shopItem;
				public bool hideIcon;
				public Action onShowVariants;
				public Action onShopItemOffsetChanged;
			}
			private sealed class TrackOverScope
			{
				/// <summary>
				/// Removes the per-frame hover tracker when the sender is disposed.
				/// </summary>
				internal void StopTrackOver(object sender, EventArgs e)
				{
					Game.Instance.DrawEnds -= TrackOver;
				}
				public GameBase.Shop.SelectShopItemScope select;
				public GameBase.Shop.ShopControlScope closure;
				public Action<GameTime> TrackOver;
			}
			/// <summary>
			/// Roles a shop control is set up with; the scopes above branch on BuyShopItem and
			/// SelectShopItem.
			/// </summary>
			internal enum ButtonFunctions
			{
				BuyShopItem,
				NextSelectChangeToShopItem,
				PreviousSelectChangeToShopItem,
				ShopCredits,
				ShopItem,
				ShopItemExtension,
				ShopItemInfo,
				SelectShopItem,
			}
		}
	}
}
