/*
 * Holds menu state and the actions that menu controls trigger: saving this settings object,
 * jumping between loaded levels, and showing multi-page dialogs that are loaded into the current
 * level and faded in and out. Level jumps turn a target name into an offset from the current
 * level's index in the level list, and pass that offset to ChangeLevel. While a dialog is open,
 * ShowDialog takes over the Escape handler and the DrawEnds hook until the last page is dismissed.
 */
using Microsoft.Xna.Framework;

namespace Game
{
	public abstract partial class GameBase : global::Game.Game
	{
		public partial class MenuExtensions
		{
			/// <summary>
			/// Entries whose keys start with "-" stay in memory but are left out of saved settings;
			/// see Save.
			/// </summary>
			public readonly System.Collections.Generic.Dictionary<string, string>
				Contributed = new System.Collections.Generic.Dictionary<string, string>();



			/// <summary>
			/// Unless the editor launched the game, writes this object under Slot + PlayerInfo.
			/// Keys starting with "-" are gathered first, removed for the write and then added
			/// back, so they never reach storage. They are removed after the loop because the
			/// dictionary cannot change during enumeration.
			/// </summary>
			private void Save()
			{
				if (!((GameBase)Game.Instance).editorLaunched)
				{
					System.Collections.Generic.LinkedList<System.Collections.Generic.KeyValuePair<string, string>>
						negatives = null;
					foreach (System.Collections.Generic.KeyValuePair<string, string> keyValuePair in Contributed)
					{
						if (keyValuePair.Key.StartsWith("-"))
						{
							(negatives ?? (negatives = new System.Collections.Generic.LinkedList<System.Collections.Generic.KeyValuePair<string, string>>())).AddLast(keyValuePair);
						}
					}
					if (negatives != null)
					{
						foreach (System.Collections.Generic.KeyValuePair<string, string> keyValuePair in negatives)
						{
							Contributed.Remove(keyValuePair.Key);
						}
					}
					global::Game.Game.WriteSettings(Slot + PlayerInfo, this);
					if (negatives != null)
					{
						foreach (System.Collections.Generic.KeyValuePair<string, string> keyValuePair in negatives)
						{
							Contributed.Add(keyValuePair.Key, keyValuePair.Value);
						}
					}
				}
			}



			/// <summary>
			/// Finds the indices of the current level and the target and calls ChangeLevel with
			/// their difference; e.g. current 2 and target 5 gives ChangeLevel(3). If either name
			/// is missing, the level does not change, but GroupedLevelWon is still cleared.
			/// </summary>
			private static void ReturnToLevel(string returnToLevel)
			{
				((GameBase)Game.Instance).GroupedLevelWon = null;
				int
					current = -1,
					position = -1;
				for (int id = 0; id < ((GameBase)Game.Instance).levels.Count; id++)
				{
					if (((GameBase)Game.Instance).level == ((GameBase)Game.Instance).levels[id])
					{
						current = id;
					}
					if (returnToLevel == ((GameBase)Game.Instance).levels[id])
					{
						position = id;
					}
					if (current != -1 && position != -1)
					{
						((GameBase)Game.Instance).ChangeLevel(position - current);
						break;
					}
				}
			}



			/// <summary>
			/// Returns a one-element array so the caller can keep polling it. Element 0 becomes
			/// false once every page is dismissed, or at once if no page is found.
			/// </summary>
			protected static bool[] ShowDialog(string dialog)
			{
				bool[] dialogActive = { true };
				int current = -1;
				System.Collections.Generic.LinkedListNode<int>
					target = null;
				// Each '|'-separated name adds pages name_0.lvl, name_1.lvl and so on, also
				// matched with a "..\\" prefix, up to the first missing suffix; e.g. "a|b" with
				// a_0, a_1 and b_0 gives three pages in that order.
				foreach (string alternative in dialog.Split('|'))
				{
					dialog = alternative;
					if (Game.EndsWith(dialog, ".lvl"))
					{
						dialog = dialog.Substring(0, dialog.Length - ".lvl".Length);
					}
					uint suffix = 0;
					for (int id = 0; id < ((GameBase)Game.Instance).levels.Count; id++)
					{
						if (((GameBase)Game.Instance).level == ((GameBase)Game.Instance).levels[id])
						{
							current = id;
						}
						if (dialog + "_" + suffix + ".lvl" == ((GameBase)Game.Instance).levels[id] ||
							"..\\" + dialog + "_" + suffix + ".lvl" == ((GameBase)Game.Instance).levels[id])
						{
							// Appends the index but keeps target on the first node, so paging
							// starts at the first page.
							target = (target != null ? target.List : new System.Collections.Generic.LinkedList<int>()).AddLast(id).List.First;
							suffix++;
							// Restarts the scan so the next suffix is found wherever it sits in
							// the list.
							id = -1;
						}
					}
				}
				System.Action next = null;
				// Loads the page at target into the current level and fades it in. Escape fades it
				// out, restores the saved Escape handler, advances target and calls next again.
				next = () =>
				{
					if (current != -1 &&
						target != null)
					{
						((GameBase)Game.Instance).LoadAdditiveTo = ((GameBase)Game.Instance).level;
						// The counts taken before and after ChangeLevel bound the tiles and
						// controls this page added, and only those are faded.
						int firstDecorativeTile = DecorativeTile.DecorativeTiles.Count;
						int firstControl = ((GameBase)Game.Instance).controls.Count;
						((GameBase)Game.Instance).ChangeLevel(target.Value - current);
						int lastDecorativeTile = DecorativeTile.DecorativeTiles.Count;
						int lastControl = ((GameBase)Game.Instance).controls.Count;
						float duration = 0.25f;
						double startTime = 0;
						System.Action afterFadeAction = null;
						System.Action<GameTime>
							fade = null;
						fade =
							gameTime =>
							{
								// Alpha rises from 0 to 1 over 0.25 s until Escape sets
								// afterFadeAction, then falls; e.g. 0.1 s into a fade-out gives 1
								// - 0.4 = 0.6, clamped to [0, 1].
								double
									fadeProgress = (Game.Instance.SimulationTime - startTime) / duration;
								for (int id = firstDecorativeTile; id < lastDecorativeTile; id++)
								{
									// A page's first decorative tile fades in only on the first
									// page and fades out only on the last; otherwise it keeps its
									// alpha.
									if (id != firstDecorativeTile ||
										target == (afterFadeAction == null ? target.List.First : target.List.Last))
									{
										DecorativeTile.DecorativeTiles[id].Color =
											new Color(
												DecorativeTile.DecorativeTiles[id].Color.R / 255f,
												DecorativeTile.DecorativeTiles[id].Color.G / 255f,
												DecorativeTile.DecorativeTiles[id].Color.B / 255f,
												(float)System.Math.Min(1, System.Math.Max(0, afterFadeAction == null ? fadeProgress : (1 - fadeProgress))));
									}
								}
								for (int id = firstControl; id < lastControl; id++)
								{
									((GameBase)Game.Instance).controls[id].Color =
										new Color(
											((GameBase)Game.Instance).controls[id].Color.R / 255f,
											((GameBase)Game.Instance).controls[id].Color.G / 255f,
											((GameBase)Game.Instance).controls[id].Color.B / 255f,
											(float)System.Math.Min(1, System.Math.Max(0, afterFadeAction == null ? fadeProgress : (1 - fadeProgress))));
								}
								// Input stays disabled during a fade. At the end, the fade unhooks
								// itself, re-enables input and runs any pending page change.
								if (Game.Instance.SimulationTime >= startTime + duration)
								{
									((GameBase)Game.Instance).DrawEnds -= fade;
									Input.Enabled = true;
									if (afterFadeAction != null)
									{
										afterFadeAction();
									}
								}
								else if (Input.Enabled)
								{
									Input.Enabled = false;
								}
							};
						startTime = Game.Instance.SimulationTime;
						// Applied once at progress 0 so the new elements start transparent.
						fade(new GameTime());
						((GameBase)Game.Instance).DrawEnds += fade;
						System.Action<Button> keepEscapePressed = ((GameBase)Game.Instance).EscapePressed;
						((GameBase)Game.Instance).EscapePressed =
							escape =>
							{
								afterFadeAction =
									() =>
									{
										((GameBase)Game.Instance).EscapePressed = keepEscapePressed;
										keepEscapePressed(null);
										// Moving past the last node sets target to null, so the
										// next call marks the dialog inactive.
										target = target.Next;
										next();
									};
								startTime = Game.Instance.SimulationTime;
								((GameBase)Game.Instance).DrawEnds += fade;
							};
						((GameBase)Game.Instance).LoadAdditiveTo = null;
					}
					else
					{
						dialogActive[0] = false;
					}
				};
				next();
				return dialogActive;
			}



			/// <summary>
			/// Contains positions on the level grind.
			/// </summary>
			public readonly System.Collections.Generic.List<int>
				PoolPosition = new System.Collections.Generic.List<int>();

			/// <summary>
			/// The shop item that the next and previous buttons step through.
			/// </summary>
			public static int SelectedShopItem;

			/// <summary>
			/// The practice pools of a "Grind|" button: each folder with its levels, sorted.
			/// </summary>
			private sealed class LevelsInGrindingLevelFolderCollection
			{
				public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<string>>> levelsInGrindingLevelFolder;

				/// <summary>
				/// Loads the level at PoolPosition (pool, level), and moves on to the pool's next
				/// level, after its last to its first again.
				/// </summary>
				public void OnGrindButtonPushed(Button which)
				{
					var position = Instance.PoolPosition;
					var pool = levelsInGrindingLevelFolder[position[0]].Value;
					var level = pool[position[1]] + ".lvl";
					// PoolPosition[0] picks the pool and PoolPosition[1] the level in it. The
					// level index wraps, so with three levels, 2 becomes 0, and this happens
					// before Save runs.
					position[1] = (position[1] + 1) % pool.Count;
					Instance.Save();
					// Uses the bare name if the level list contains it, otherwise the
					// "..\\"-prefixed name.
					ReturnToLevel(((GameBase)Game.Instance).levels.Contains(level) ? level : "..\\" + level);
				}
			}



			private class InsertPrice : GameBase.GUIFunction
			{
				public static int
					Price;



				public void OnControlCreated(GameBase.XControl control, string arguments)
				{
					// Ignores the arguments text and passes the Price current at creation as the
					// control's only argument.
					control.Arguments = new object[] { Price };
				}
			}
		}
	}
}
