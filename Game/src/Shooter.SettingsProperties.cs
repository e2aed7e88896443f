/*
 * Holds tuning values for the shooter and keeps a small per-level evaluation log. TypeClass groups
 * its values into plain nested objects: mana worth per match group, repetition limits, speeds,
 * border and sound asset names, and spell lists. Their state sits in [Serialize]-marked fields or
 * auto-properties, and get-only properties hand out the same owned instances for in-place editing.
 * Separately, _Logger finds GameBase's private level field once through reflection. Each Log call
 * then merges the finished game into Evaluation.txt, keeping a lost count and a sorted list of
 * winning shot counts for each level key.
 */
namespace Game
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Resources;
	using System.ComponentModel;
	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Audio;
	using SerializeAttribute = global::Game.SerializedAttribute;

	public partial class Shooter : GameObjectTile
	{
		#region Properties

		public abstract partial class ShooterSettings : GameObject
		{
			public partial class TypeClass : GameObject.TypeClass
			{
				/// <summary>
				/// Two lists of per-group worths, Direct and Indirect; neither property has a
				/// setter, so callers fill or clear the lists rather than replace them.
				/// </summary>
				[SerializationAttribute( typeof( SerializeAttribute ) )]
				public class ManaForMatchesValue
				{
					public class WorthItem
					{
						[Description( "The worth of each match group of 3 in mana points" )]
						[Serialize]
						public float Worth
						{
							get; set;
						}

						public override string ToString()
						{
							return "Worth " + Worth;
						}
					}

					[Description( "..." )]
					public List<WorthItem> Direct
					{
						get
						{
							return _direct;
						}
					}

					[Description( "..." )]
					public List<WorthItem> Indirect
					{
						get
						{
							return _indirect;
						}
					}

					public override string ToString()
					{
						return "";
					}

					/// <summary>
					/// Serialization is marked on these readonly fields rather than on the get-only
					/// properties above; the list objects made here are the only ones this instance
					/// ever holds.
					/// </summary>
					[Serialize]
					private readonly List<WorthItem> _direct = new List<WorthItem>();

					[Serialize]
					private readonly List<WorthItem> _indirect = new List<WorthItem>();
				}

				public class ItemWorthMultiplierItem : ItemItem
				{
					[Description( "The worth multiplier of each match group of 3 for this item" )]
					[Serialize]
					public float WorthMultiplier
					{
						get; set;
					}

					/// <summary>
					/// Appends to the base item's text, so a multiplier of 2 shows as the base text
					/// followed by ": 2".
					/// </summary>
					public override string ToString()
					{
						return base.ToString() + ": " + WorthMultiplier;
					}
				}

				public class ScoreFromManaMultiplierValue
				{
					[Description( "..." )]
					public float When1Star
					{
						get; set;
					}

					[Description( "..." )]
					public float When2Stars
					{
						get; set;
					}

					[Description( "..." )]
					public float When3Stars
					{
						get; set;
					}

					public override string ToString()
					{
						return "";
					}
				}

				/// <summary>
				/// Border asset names: one NoDrop name, four CornerValue names, and one SideValue
				/// per side. A side is split by the piece a segment starts from (Corner,
				/// InnerCorner, Straight) and then by the piece it leads to, so a lookup reads like
				/// Left.Corner.ToStraight.
				/// </summary>
				[SerializationAttribute( typeof( SerializeAttribute ) )]
				public class BordersValue
				{
					[SerializationAttribute( typeof( SerializeAttribute ) )]
					public class SideValue
					{
						public class FromValue
						{
							[Description( "..." )]
							[Serialize]
							public string ToCorner
							{
								get; set;
							}

							[Description( "..." )]
							[Serialize]
							public string ToInnerCorner
							{
								get; set;
							}

							[Description( "..." )]
							[Serialize]
							public string ToStraight
							{
								get; set;
							}

							public override string ToString()
							{
								return "";
							}
						}

						[Description( "..." )]
						public FromValue Corner
						{
							get
							{
								return _corner;
							}
						}

						[Description( "..." )]
						public FromValue InnerCorner
						{
							get
							{
								return _innerCorner;
							}
						}

						[Description( "..." )]
						public FromValue Straight
						{
							get
							{
								return _straight;
							}
						}

						public override string ToString()
						{
							return "";
						}

						/// <summary>
						/// As in the outer class, these readonly fields carry the serialized state
						/// and the get-only properties above expose them.
						/// </summary>
						[Serialize]
						private readonly FromValue _corner = new FromValue();

						[Serialize]
						private readonly FromValue _innerCorner = new FromValue();

						[Serialize]
						private readonly FromValue _straight = new FromValue();
					}

					public class CornerValue
					{
						[Description( "..." )]
						[Serialize]
						public string LeftBottom
						{
							get; set;
						}

						[Description( "..." )]
						[Serialize]
						public string LeftTop
						{
							get; set;
						}

						[Description( "..." )]
						[Serialize]
						public string RightBottom
						{
							get; set;
						}

						[Description( "..." )]
						[Serialize]
						public string RightTop
						{
							get; set;
						}

						public override string ToString()
						{
							return "";
						}
					}

					[Description( "..." )]
					[Serialize]
					public string NoDrop
					{
						get; set;
					}

					[Description( "..." )]
					public SideValue Bottom
					{
						get
						{
							return _bottom;
						}
					}

					[Description( "..." )]
					public SideValue Left
					{
						get
						{
							return _left;
						}
					}

					[Description( "..." )]
					public SideValue Right
					{
						get
						{
							return _right;
						}
					}

					[Description( "..." )]
					public SideValue Top
					{
						get
						{
							return _top;
						}
					}

					[Description( "..." )]
					public CornerValue Corner
					{
						get
						{
							return _corner;
						}
					}

					public override string ToString()
					{
						return "";
					}

					/// <summary>
					/// Each side gets its own instance, so editing Left never changes Right, Top or
					/// Bottom.
					/// </summary>
					[Serialize]
					private readonly SideValue _bottom = new SideValue();

					[Serialize]
					private readonly SideValue _left = new SideValue();

					[Serialize]
					private readonly SideValue _right = new SideValue();

					[Serialize]
					private readonly SideValue _top = new SideValue();

					[Serialize]
					private readonly CornerValue _corner = new CornerValue();
				}

				public class AccumulatedMatchCountRewardItem
				{
					[Description( "..." )]
					[Serialize]
					public uint AccumulatedMatchCount
					{
						get; set;
					}

					[Description( "..." )]
					[Serialize]
					public string ParticleEffect
					{
						get; set;
					}

					public override string ToString()
					{
						// An empty or null effect prints as "(None)", so a count of 12 with no
						// effect shows "12: (None)".
						return AccumulatedMatchCount + ": " + (string.IsNullOrEmpty( ParticleEffect ) ? "(None)" : ParticleEffect);
					}
				}

				public class SoundItem
				{
					[Description( "..." )]
					[Serialize]
					public string Sound
					{
						get; set;
					}

					public override string ToString()
					{
						// Null and empty both fall back to "(None)".
						if ( !string.IsNullOrEmpty( Sound ) )
							return Sound;
						return "(None)";
					}
				}

				public class SpellItem
				{
					[Description( "..." )]
					[Serialize]
					public string ParticleEffect
					{
						get; set;
					}

					[Description( "..." )]
					public Spell.TypeClass Spell
					{
						// A stored type marked obsolete is swapped for what
						// GameObject.TypeClass.Get returns for its name, and that result is cached
						// in _spell so later reads skip the lookup; a null spell stays null. The
						// setter stores whatever it is given without this check.
						get
						{
							if ( _spell != null )
							{
								if ( _spell.IsObsolete )
									_spell = (Spell.TypeClass)GameObject.TypeClass.Get( _spell.Name );
							}
							return _spell;
						}
						set
						{
							_spell = value;
						}
					}

					public override string ToString()
					{
						// Goes through the Spell getter, so printing can also refresh an obsolete
						// type; Path.GetFileName keeps only the text after the last directory
						// separator, e.g. "Spells/Fire" gives "Fire".
						return Spell == null ? "(None)" : Path.GetFileName( Spell.Name );
					}

					[Serialize]
					private Spell.TypeClass _spell;
				}

				[Description( "..." )]
				public List<ItemWorthMultiplierItem> ManaForMatchesMultiplier
				{
					get
					{
						return _manaForMatchesMultiplier;
					}
				}

				/// <summary>
				/// Unlike the auto-properties, this one and the two float settings below keep
				/// explicit backing fields so they can start from the non-zero defaults set further
				/// down.
				/// </summary>
				[Description( "..." )]
				[Serialize]
				public uint RepetitionMax
				{
					get
					{
						return _repetitionMax;
					}
					set
					{
						_repetitionMax = value;
					}
				}

				[Description( "..." )]
				[Serialize]
				public float RepetitionProbability
				{
					get
					{
						return _repetitionProbability;
					}
					set
					{
						_repetitionProbability = value;
					}
				}

				[Description( "..." )]
				[Serialize]
				public bool ReviseShootItems
				{
					get; set;
				}

				[Description( "..." )]
				[Serialize]
				public float RiseSpeed
				{
					get; set;
				}

				[Description( "..." )]
				public ScoreFromManaMultiplierValue ScoreFromManaMultiplier
				{
					get
					{
						return _scoreFromManaMultiplier;
					}
				}

				[Description( "..." )]
				[Serialize]
				public float ScoreToRewardMultiplier
				{
					get
					{
						return _scoreToRewardMultiplier;
					}
					set
					{
						_scoreToRewardMultiplier = value;
					}
				}

				[Description( "..." )]
				[Serialize]
				public float ShootSpeed
				{
					get; set;
				}

				[Description( "..." )]
				public BordersValue Borders
				{
					get
					{
						return _borders;
					}
				}

				[Description( "..." )]
				public List<AccumulatedMatchCountRewardItem> AccumulatedMatchCountRewards
				{
					get
					{
						return _accumulatedMatchCountRewards;
					}
				}

				float _aimSpeed = float.PositiveInfinity;

				[Serialize]
				readonly ManaForMatchesValue _manaForMatches = new ManaForMatchesValue();

				[Serialize]
				readonly List<ItemWorthMultiplierItem> _manaForMatchesMultiplier = new List<ItemWorthMultiplierItem>();

				/// <summary>
				/// Defaults used when nothing sets the properties: at most 2 repetitions,
				/// probability 1, score-to-reward multiplier 1.
				/// </summary>
				uint _repetitionMax = 2;

				float _repetitionProbability = 1f;

				[Serialize]
				readonly ScoreFromManaMultiplierValue _scoreFromManaMultiplier = new ScoreFromManaMultiplierValue();

				float _scoreToRewardMultiplier = 1f;

				[Serialize]
				readonly BordersValue _borders = new BordersValue();

				[Serialize]
				readonly List<AccumulatedMatchCountRewardItem> _accumulatedMatchCountRewards = new List<AccumulatedMatchCountRewardItem>();

				[Description( "..." )]
				[Serialize]
				public float AccumulatedMatchCountRewardsMinimumPause
				{
					get; set;
				}

				[Description( "..." )]
				[Serialize]
				public float DisposeLatency
				{
					get; set;
				}

				[Description( "..." )]
				[Serialize]
				public string Drop
				{
					get; set;
				}

				[Description( "..." )]
				[Serialize]
				public string FieldBackground
				{
					get; set;
				}

				[Description( "..." )]
				[Serialize]
				public string FieldBackgroundFireBallTarget
				{
					get; set;
				}

				[Description( "..." )]
				[Serialize]
				public string FieldBackgroundNoMiss
				{
					get; set;
				}

				[Description( "..." )]
				[Serialize]
				public string ManaForMatch
				{
					get; set;
				}

				[Description( "..." )]
				[Serialize]
				public string Match
				{
					get; set;
				}

				[Description( "..." )]
				public List<SoundItem> MatchGenerationSounds
				{
					get
					{
						return _matchGenerationSounds;
					}
				}

				/// <summary>
				/// Same readonly pattern as the other lists: MatchGenerationSounds and
				/// RemovedSpells always return these instances.
				/// </summary>
				[Serialize]
				readonly List<SoundItem> _matchGenerationSounds = new List<SoundItem>();

				[Description( "..." )]
				[Serialize]
				public string MissLeftConsumed
				{
					get; set;
				}

				[Description( "..." )]
				[Serialize]
				public string MissLeftRefilled
				{
					get; set;
				}

				[Description( "..." )]
				[Serialize]
				public string NoMissLeft
				{
					get; set;
				}

				[Description( "..." )]
				[Serialize]
				public float PreRiseLatency
				{
					get; set;
				}

				[Description( "..." )]
				public List<SpellItem> RemovedSpells
				{
					get
					{
						return _removedSpells;
					}
				}

				[Serialize]
				readonly List<SpellItem> _removedSpells = new List<SpellItem>();

				[Description( "..." )]
				[Serialize]
				public float ScoreToRewardDisplayDuration
				{
					get; set;
				}

				[Description( "..." )]
				[Serialize]
				public string Shooting
				{
					get; set;
				}

				[Description( "..." )]
				[Serialize]
				public string ShootItemSwitching
				{
					get; set;
				}

				[Description( "..." )]
				[Serialize]
				public string SpellButtonReady
				{
					get; set;
				}

				[Description( "..." )]
				[Serialize]
				public string StarFailed
				{
					get; set;
				}

				[Description( "..." )]
				[Serialize]
				public string StarWon
				{
					get; set;
				}
			}
		}

		#endregion

		/// <summary>
		/// Static helper with no instance state; its only shared value is the reflected level
		/// field.
		/// </summary>
		class _Logger
		{
			/// <summary>
			/// GetField returns null when the field is absent, and any exception here is swallowed;
			/// either way level stays null, each Log call then fails inside its outer try, and
			/// nothing is written.
			/// </summary>
			static _Logger()
			{
				try
				{
					level = typeof( GameBase ).GetField( "level", BindingFlags.NonPublic | BindingFlags.Instance );
				}
				catch
				{
				}
			}

			/// <summary>
			/// Reads the whole file, updates or adds the row for the current level key, sorts the
			/// rows and rewrites the file. Every exception is swallowed, so logging can never
			/// interrupt the game.
			/// </summary>
			public static void Log()
			{
				try
				{
					// Level path "Levels/Forest.lvl" with first seed 42 gives "Forest_42"; with no
					// seeds it is just "Forest".
					var heading = Path.GetFileNameWithoutExtension( (string)level.GetValue( global::Game.Game.Instance ) ) + ( manager.Seeds.Count > 0 ? "_" + manager.Seeds[ 0 ] : "" );
					// A default KeyValuePair has a null Value; the check below relies on this to
					// tell whether any row matched.
					var heading_line = new KeyValuePair<string, float[]>();
					var information = new List<KeyValuePair<string, float[]>>();
					try
					{
						// A missing or unreadable file is caught by this inner try, leaving
						// whatever rows were read so far, and the method goes on to write a fresh
						// file.
						using ( var reader = new StreamReader( global::Game.Game.OpenStorageStream( "Evaluation.txt", FileMode.Open ) ) )
						{
							string s;

							while ( ( s = reader.ReadLine() ) != null )
							{
								if ( !string.IsNullOrEmpty( s ) )
								{
									// Split() with no arguments splits on whitespace. A written
									// row "K - Lost Count: L Average Win Shots: A Individual Win
									// Shots: s1 s2" therefore gives K at [0], L at [4], A at [8],
									// and the shots from [12] on.
									var parts = s.Split();
									// Matches on the key and its dash only, so the row is found
									// whatever star thresholds it was saved under. The key is then
									// rebuilt with the current ShotsForThree/ShotsForTwo.
									if ( parts[ 0 ].StartsWith( heading + "-", StringComparison.Ordinal ) )
									{
										// parts.Length - 10 equals 2 plus the shot count; after a
										// win the matching row gets one extra slot (parts.Length -
										// 9), left at zero for the new shot.
										information.Add( heading_line = new KeyValuePair<string, float[]>( heading + "-" + manager.Stars.ShotsForThree + "/" + manager.Stars.ShotsForTwo, new float[ parts.Length - ( manager.Game.Result >= GameBase.Results.Won ? 9 : 10 ) ] ) );
									}
									else
									{
										information.Add( new KeyValuePair<string, float[]>( parts[ 0 ], new float[ parts.Length - 10 ] ) );
									}
									{
										// Slot 0 is the lost count and slot 1 the average; the
										// average is recomputed before writing anyway.
										var value = information.Last();
										value.Value[ 0 ] = float.Parse( parts[ 4 ], CultureInfo.InvariantCulture );
									}
									{
										var value = information.Last();
										value.Value[ 1 ] = float.Parse( parts[ 8 ], CultureInfo.InvariantCulture );
									}
									for ( var i = 12; i < parts.Length; ++i )
									{
										// Token i goes to slot i - 10, so parts[12] lands in slot
										// 2, the first shot slot.
										information.Last().Value[ i - 10 ] = float.Parse( parts[ i ], CultureInfo.InvariantCulture );
									}
								}
							}
						}
					}
					catch
					{
					}
					if ( heading_line.Value == null )
					{
						// A new row has 2 slots after a loss (the count becomes 1 below) or 3
						// after a win, the last one for the shot count.
						information.Add( heading_line = new KeyValuePair<string, float[]>( heading + "-" + manager.Stars.ShotsForThree + "/" + manager.Stars.ShotsForTwo, new float[ 2 + ( manager.Game.Result >= GameBase.Results.Won ? 1 : 0 ) ] ) );
					}
					if ( manager.Game.Result >= GameBase.Results.Won )
					{
						// Fills the zero slot added at the end for this win.
						heading_line.Value[ heading_line.Value.Length - 1 ] = manager.shotCount;
					}
					else
					{
						++heading_line.Value[ 0 ];
					}
					// Sorts only the shot slots, so the new shot moves into place. For example [2,
					// 22.5, 20, 25, 18] becomes [2, 22.5, 18, 20, 25].
					Array.Sort( heading_line.Value, 2, heading_line.Value.Length - 2 );
					// Ordinal key order keeps rows in the same place across rewrites.
					information.Sort( delegate( KeyValuePair<string, float[]> lhs, KeyValuePair<string, float[]> rhs )
					{
						return string.Compare( lhs.Key, rhs.Key, StringComparison.Ordinal );
					} );
					// FileMode.Create replaces the file, so every row read above must be written
					// back here.
					using ( var writer = new StreamWriter( global::Game.Game.OpenStorageStream( "Evaluation.txt", FileMode.Create ) ) )
					{
						foreach ( var data in information )
						{
							var sum = 0f;
							for ( var i = 2; i < data.Value.Length; ++i )
							{
								sum += data.Value[ i ];
							}
							// For shots 18, 20 and 25, the average is 63 / 3 = 21. A row with no
							// shots divides 0 by 0 and writes "NaN", which float.Parse reads back
							// on the next call.
							data.Value[ 1 ] = (float)Math.Round( sum / ( data.Value.Length - 2 ), 2 );
							var line = data.Key + " - Lost Count: " + data.Value[ 0 ] + " Average Win Shots: " + data.Value[ 1 ].ToString( CultureInfo.InvariantCulture ) + " Individual Win Shots:";
							for ( var i = 2; i < data.Value.Length; ++i )
							{
								line += " " + data.Value[ i ];
							}
							writer.WriteLine( line );
						}
					}
				}
				catch
				{
				}
			}

			/// <summary>
			/// FieldInfo for GameBase's private instance field "level", read against Game.Instance
			/// to build the row key.
			/// </summary>
			static readonly FieldInfo level;
		}
	}
}
