/*
 * Implements the shop menu: a credit and variant state kept in the player's settings, and shop
 * items read from ShopItems.txt next to the current level. The first read of Credits loads the
 * saved state and reloads it on every profile change, notifying the live instance through its
 * offset and variant callbacks. The constructor also reads an optional header of info sizes and
 * fonts from the file, and leaves the rest of its setup to the first OnLevelLoaded event.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;

namespace Game
{
	public abstract partial class GameBase : global::Game.Game
	{
		public partial class Shop : MenuExtensions
		{
			/// <summary>
			/// The setter uses state directly, so the getter must have run once before any
			/// assignment.
			/// </summary>
			public static ulong Credits
			{
				get
				{
					if (state == null)
					{
						// Set before load runs so that the Variants read inside load, which goes
						// through Credits, finds state already set instead of recursing.
						state = new StateWrapper();
						System.Action load =
							() =>
							{
								ulong variants = Variants;
								Game.LoadSettings(
									Game.OpenStorageStream(
										Slot + PlayerInfo,
										FileMode.Open), state = new StateWrapper());
								Variants = state.Variants;
								if (Instance != null)
								{
									// The offset callback fires only when AdjustShopItemOffset
									// reports a change. The variants callback fires only when the
									// variant value differs from the value before the load.
									if (Instance.AdjustShopItemOffset() &&
										Instance.OnShopItemOffsetChanged != null)
									{
										Instance.OnShopItemOffsetChanged();
									}
									if (variants != Variants &&
										Instance.OnShowVariants != null)
									{
										Instance.OnShowVariants();
									}
								}
							};
						load();
						((GameBase)Game.Instance).OnProfileChanged += load;
					}
					return state.Credits;
				}
				set
				{
					// Writes only on an actual change, and never when the editor launched the
					// game.
					if (state.Credits != value)
					{
						state.Credits = value;
						if (!((GameBase)Game.Instance).editorLaunched)
						{
							Game.WriteSettings(
								Slot + PlayerInfo,
								state);
						}
					}
				}
			}



			private Button
				over = null;



			private readonly ReadOnlyCollection<ShopItem> ShopItems;



			private Action<uint, Vector2> OnShopItemSelected;
			private Action<string> OnShowShopItemInfo;
			private Action OnShowVariants;
			private Action OnReset;
			private Action OnShopItemOffsetChanged;
			private Action<uint, uint> OnTryBuyShopItem;



			private uint shopItemOffset = 0;
			private bool selectShopItemToChange = false;



			private static ulong Variants
			{
				get
				{
					// Reads Credits only to make sure state is loaded.
					ulong buffer = Credits;
					return state.Variants;
				}
				set
				{
					state.Variants = value;
				}
			}



			private ReadOnlyCollection<float>
				shopItemInfoSizes = Array.AsReadOnly(new float[0]);
			private ReadOnlyCollection<SpriteFontWrapper>
				shopItemInfoFonts = Array.AsReadOnly(new SpriteFontWrapper[0]);



			/// <summary>
			/// The level-loaded handler removes itself before calling OnLevelLoaded, so it runs
			/// only on the next level load.
			/// </summary>
			private Shop()
			{
				System.Action
					onLevelLoaded = null;
				onLevelLoaded =
					() =>
					{
						((GameBase)Game.Instance).OnLevelLoaded -= onLevelLoaded;
						OnLevelLoaded();
					};
				((GameBase)Game.Instance).OnLevelLoaded += onLevelLoaded;
				var shopItems = new LinkedList<ShopItem>();
				TextReader reader = null;
				{
					byte[] buffer = null;
					byte[] array = ((GameBase)Game.Instance).ContentLoad<byte[]>(Game.PathGetDirectoryName(((GameBase)Game.Instance).level) + "\\ShopItems.txt");
					buffer = array;
					// A missing ShopItems.txt leaves reader null, giving no shop items and empty
					// info size and font lists.
					reader = ((array != null) ? new StreamReader(new MemoryStream(buffer)) : null);
				}
				if (reader != null)
				{
					LinkedList<float>
						shopItemInfoSizes = null;
					LinkedList<SpriteFontWrapper>
						shopItemInfoFonts = null;
					string
						shopItem = null;
					while ((shopItem = reader.ReadLine()) != null)
					{
						if (!string.IsNullOrEmpty(shopItem))
						{
							bool
								add = true;
							// Non-empty lines count as header until one yields a number. Tokens
							// that parse as invariant floats become info sizes, and other tokens
							// that load as fonts become info fonts. A line with any such token is
							// not an item.
							if (this.shopItemInfoSizes.Count == 0 &&
								shopItemInfoSizes == null)
							{
								float
									shopItemInfoSize;
								foreach (string _shopItemInfo in shopItem.Split())
								{
									if (float.TryParse(_shopItemInfo, NumberStyles.Any, CultureInfo.InvariantCulture, out shopItemInfoSize))
									{
										(shopItemInfoSizes ?? (shopItemInfoSizes = new LinkedList<float>())).AddLast(shopItemInfoSize);
										add = false;
									}
									else
									{
										SpriteFontWrapper
											shopItemInfoFont = Game.Instance.ContentLoad<SpriteFontWrapper>(_shopItemInfo);
										if (shopItemInfoFont != null)
										{
											(shopItemInfoFonts ?? (shopItemInfoFonts = new LinkedList<SpriteFontWrapper>())).AddLast(shopItemInfoFont);
											add = false;
										}
									}
								}
							}
							if (add)
							{
								// Each remaining non-empty line is parsed into a shop item.
								shopItems.AddLast(ShopItem.Parse(shopItem));
							}
						}
					}
					reader.Close();
					// Pads sizes with 0 and fonts with null up to four entries; e.g. the header
					// "12 16 Title", with Title loading as a font, gives sizes 12, 16, 0, 0 and
					// fonts Title, null, null, null.
					while ((shopItemInfoSizes ?? (shopItemInfoSizes = new LinkedList<float>())).Count < 0 + 4)
					{
						(shopItemInfoSizes ?? (shopItemInfoSizes = new LinkedList<float>())).AddLast(0f);
					}
					while ((shopItemInfoFonts ?? (shopItemInfoFonts = new LinkedList<SpriteFontWrapper>())).Count < 0 + 4)
					{
						(shopItemInfoFonts ?? (shopItemInfoFonts = new LinkedList<SpriteFontWrapper>())).AddLast((SpriteFontWrapper)null);
					}
					this.shopItemInfoSizes = new ReadOnlyCollection<float>(new List<float>(shopItemInfoSizes));
					this.shopItemInfoFonts = new ReadOnlyCollection<SpriteFontWrapper>(new List<SpriteFontWrapper>(shopItemInfoFonts));
				}
				ShopItems = new ReadOnlyCollection<ShopItem>(new List<ShopItem>(shopItems));
			}
		}
	}
}
