/*
 * Base class for scene objects: it keeps a static registry of every live instance, moves each one
 * toward its MoveTo target over simulation time, and handles collisions between objects whose
 * CollisionGroups masks match another object's MoveTo.CollideOn. Update first sweeps the movement
 * against resting group members to find blocking hits, then checks for overlaps with moving
 * members and keeps the intersectingWith lists on both objects in step. One shared formatter with
 * two callbacks handles saving, loading and Clone: GameObjects become constructor arguments, and
 * they are rebuilt through TypeClass, a content-loaded template that gives itself to the
 * constructor through the static _getType slot.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using BinaryFormatter = System.Runtime.Serialization.Formatters.Binary.HierarchicBinaryFormatter;

namespace Game
{
	[Serializable, SerializationAttribute(typeof(SerializedAttribute))]
	public abstract partial class GameObject : Particle.Emitter, ICloneable
	{
		#region Path
		/// <summary>
		/// Keyed by the whole mask value, not by single bits; an object with mask 3 sits only under
		/// key 3, but CollideOn 1 or 2 still finds it through the bitwise AND in
		/// ProcessCollisionsAndIntersections. Each pair's Key list holds resting members and its
		/// Value list holds moving members.
		/// </summary>
		readonly static Dictionary<uint, KeyValuePair<LinkedList<GameObject>, LinkedList<GameObject>>> collisionGroups = new Dictionary<uint, KeyValuePair<LinkedList<GameObject>, LinkedList<GameObject>>>();
		/// <summary>
		/// One node per object, reused for every list, so the object is in at most one group list
		/// at a time and must be removed from its current List before it is added to another.
		/// </summary>
		readonly LinkedList<GameObject>.LinkedListNode<GameObject> collisionGroupsNode;
		/// <summary>
		/// Set on each simulated Update when the position is about to change; it chooses the moving
		/// or the resting list of the pair.
		/// </summary>
		bool moving;

		uint _collisionGroups;
		/// <summary>
		/// A change moves the node to the pair for the new mask and creates that pair on first use.
		/// Zero leaves all groups and drops every intersection link.
		/// </summary>
		public uint CollisionGroups
		{
			get { return _collisionGroups; }
			set
			{
				if (_collisionGroups != value)
				{
					if (collisionGroup.HasValue)
					{
						// The node's List is whichever list of the pair it is in now, so the
						// moving state does not need to be known here.
						collisionGroupsNode.List.Remove(collisionGroupsNode);
						collisionGroup = null;
					}
					_collisionGroups = value;
					if (_collisionGroups != 0)
					{
						KeyValuePair<LinkedList<GameObject>, LinkedList<GameObject>> groups;
						// Pairs are never removed, so an emptied mask keeps its two empty lists.
						if (!collisionGroups.TryGetValue(_collisionGroups, out groups))
							collisionGroups.Add(_collisionGroups, groups = new KeyValuePair<LinkedList<GameObject>, LinkedList<GameObject>>(new LinkedList<GameObject>(), new LinkedList<GameObject>()));
						collisionGroup = groups;
						(moving ? groups.Value : groups.Key).AddLast(collisionGroupsNode);
					}
					else
					{
						// Removes both sides of each link: this object from the partner's list,
						// and the handler the partner put on this object's Disposed event.
						foreach (var intersectingWithItem in intersectingWith)
						{
							intersectingWithItem.intersectingWith.Remove(this);
							Disposed -= intersectingWithItem.RemoveFromIntersectingWith;
						}
						intersectingWith.Clear();
					}
				}
			}
		}
		#endregion

		#region Info
		[DisplayName("Instance Name"), Category("Common"), DefaultValue(""), Serialized]
		public string InstanceName { get; set; }
		/// <summary>
		/// One-element array so that objects built by a TypeClass can share that TypeClass's
		/// typeWrapper array, which the constructor puts here; objects built without one keep this
		/// array with a null element.
		/// </summary>
		TypeClass[] _type = new TypeClass[1];
		public TypeClass Type { get { return _type[0]; } }
		public override string ToString()
		{
			return InstanceName ?? "";
		}
		#endregion

		#region Movement
		/// <summary>
		/// lastPosition is the position at the end of the previous Update, and moveToStartPosition
		/// is the position at the moment the current target or speed was set.
		/// </summary>
		Vector2 lastPosition = Vector2.Zero, moveToStartPosition = Vector2.Zero;
		/// <summary>
		/// The duration is in simulation time and equals distance divided by speed; for example 10
		/// units at speed 5 gives 2.
		/// </summary>
		double moveToDuration, moveToStartTime;

		public readonly MoveToDefinition MoveTo;
		/// <summary>
		/// Factory set by MoveToDefinition's static constructor, because that type's instance
		/// constructor is private and GameObject cannot call it directly.
		/// </summary>
		static Func<GameObject, MoveToDefinition> newMoveToDefinition;
		/// <summary>
		/// Per-object movement order. Position and Speed drive the straight-line movement run by
		/// Update, and Degree and Distance are a polar view of the target measured from the owner's
		/// current position.
		/// </summary>
		public sealed class MoveToDefinition
		{
			Vector2 _position = Vector2.Zero;
			float _degree, _speed;
			readonly GameObject Parent;

			MoveToDefinition(GameObject parent)
			{
				this.Parent = parent;
				// Passes the owner's private MoveToCompleted event on to the public Completed
				// event.
				parent.MoveToCompleted += _parent => { if (Completed != null) Completed(_parent); };
			}

			/// <summary>
			/// Runs before the first instance is built, so it fills the factory that the GameObject
			/// constructor needs.
			/// </summary>
			static MoveToDefinition()
			{
				if (GameObject.newMoveToDefinition == null)
					GameObject.newMoveToDefinition = parent => new MoveToDefinition(parent);
			}

			/// <summary>
			/// Angle from owner to target in degrees, wrapped to (-180, 180]; a target at (0,1)
			/// from (0,0) gives Atan2(1,0), which is 90. The stored value is replaced only when it
			/// points differently, so a set value of 370 stays 370 while it matches 10. When target
			/// and owner coincide, the normalized delta is NaN and the last stored angle is
			/// returned.
			/// </summary>
			public float Degree
			{
				get
				{
					var delta = Position - Parent.Position;
					delta.Normalize();
					var degree = MathHelper.ToDegrees(MathHelper.WrapAngle((float)(Math.Atan2(delta.Y, delta.X) - Math.Atan2(0, 1))));
					if (!float.IsNaN(degree) && Math.Abs(MathHelper.ToDegrees(MathHelper.WrapAngle(MathHelper.ToRadians(_degree))) - degree) > .0001f)
						_degree = degree;
					return _degree;
				}
				set
				{
					// Keeps the current distance and turns the target to the new angle.
					_degree = value;
					SetDegreeAndDistance(_degree, Distance);
				}
			}

			/// <summary>
			/// Setting the distance keeps the current direction.
			/// </summary>
			public float Distance { get { return Vector2.Distance(Position, Parent.Position); } set { SetDegreeAndDistance(Degree, value); } }

			void SetDegreeAndDistance(float degree, float distance)
			{
				// Turns the unit X vector by the angle; at 90 degrees and distance 5 from (0,0)
				// this gives (0,5).
				Position = Parent.Position + distance * Vector2.Transform(Vector2.UnitX, Matrix.CreateRotationZ(MathHelper.ToRadians(degree)));
			}

			public Vector2 Position
			{
				get { return _position; }
				set
				{
					// Only a real change restarts the move from the owner's present position and
					// last update time; with speed 0 the duration becomes infinite, or NaN when
					// the distance is also 0.
					if (_position != value)
					{
						Parent.moveToStartPosition = Parent.Position;
						Parent.moveToDuration = (value - Parent.Position).Length() / Speed;
						Parent.moveToStartTime = Parent.lastUpdateSimulationTime;
						_position = value;
					}
				}
			}

			/// <summary>
			/// After the speed changes, the target is nudged away and back so that the Position
			/// setter runs and restarts the move from where the owner is now, with a duration
			/// worked out from the new speed; the target itself ends up the same.
			/// </summary>
			public float Speed { get { return _speed; } set { if (_speed != value) { _speed = value; var oldPosition = Position; Position += Vector2.One; Position = oldPosition; } } }

			/// <summary>
			/// Mask tested against the group keys; zero turns off all collision work in Update.
			/// </summary>
			public uint CollideOn { get; set; }

			public event Action<GameObject> Completed;
		}
		#endregion

		#region Collision
		/// <summary>
		/// CollideOn as seen on the previous update; a change makes the next overlap pass check
		/// resting group members too.
		/// </summary>
		uint lastCollideOn;

		#region Contacts
		/// <summary>
		/// Objects this one was stopped against, mapped to their positions at that time; an entry
		/// is dropped when either object moves, and while it exists the pair is not treated as an
		/// earlier overlap.
		/// </summary>
		readonly Dictionary<GameObject, Vector2> contacts = new Dictionary<GameObject, Vector2>();
		#endregion

		/// <summary>
		/// Kept symmetric: when A lists B, B lists A, and each has a Disposed handler on the other.
		/// </summary>
		readonly List<GameObject> intersectingWith = new List<GameObject>();
		public readonly ReadOnlyCollection<GameObject> IntersectingWith;

		/// <summary>
		/// The pair for the current mask, or null while the mask is zero.
		/// </summary>
		KeyValuePair<LinkedList<GameObject>, LinkedList<GameObject>>? collisionGroup;

		/// <summary>
		/// Collision outline in local coordinates before scale and rotation, computed once in the
		/// constructor.
		/// </summary>
		public readonly ReadOnlyCollection<Vector2> Points;

		/// <summary>
		/// Ellipses are approximated by a polygon with this many vertices.
		/// </summary>
		const int EllipseEdges = 16;
		#endregion

		#region MouseSensitive
		/// <summary>
		/// Per runtime type: whether it overrides any mouse hook. It is worked out once, at the
		/// first construction of that type.
		/// </summary>
		readonly static Dictionary<Type, bool> mouseSensitives = new Dictionary<Type, bool>();
		readonly bool mouseSensitive;
		/// <summary>
		/// Previous mouse state, used to detect left-button presses and releases.
		/// </summary>
		Microsoft.Xna.Framework.Input.MouseState lastMouseState = default(Microsoft.Xna.Framework.Input.MouseState);
		#endregion

		#region IndexedGameObjectReadOnlyCollection
		/// <summary>
		/// Read-only view of all live objects, plus a grid of GameObjectTile lists indexed by
		/// whole-number cell; left and top are the cell coordinates of map[0,0], and the grid grows
		/// as tiles are placed outside it.
		/// </summary>
		public class IndexedGameObjectReadOnlyCollection : ReadOnlyCollection<GameObject>
		{
			int left, top;
			List<GameObjectTile>[,] map;

			public IndexedGameObjectReadOnlyCollection(IList<GameObject> list)
				: base(list)
			{
				// Every tile move updates the grid; a NaN X in a position means the tile is not
				// placed.
				GameObjectTile.CurrentPositionChanged += (gameObject, currentPosition, oldPosition) =>
				{
					// Dispose unplaces a tile before removing it from the registry, so a count
					// below 2 means only the disposing object is left; the grid and its origin are
					// then reset.
					if (gameObjects.Count < 2 && float.IsNaN(currentPosition.X))
					{
						left = top = 0;
						map = null;
						return;
					}

					// The cell is the position cast to int (truncated toward zero) minus the
					// origin, so 2.7 falls into cell 2.
					if (!float.IsNaN(oldPosition.X))
					{
						var x = (int)oldPosition.X - left;
						var y = (int)oldPosition.Y - top;
						map[x, y].Remove(gameObject);
					}

					if (!float.IsNaN(currentPosition.X))
					{
						var x = (int)currentPosition.X - left;
						var y = (int)currentPosition.Y - top;

						// The first placed tile creates a 1x1 grid with its own cell as the
						// origin.
						if (map == null)
						{
							left = x;
							top = y;
							x = y = 0;
							map = new List<GameObjectTile>[1, 1];
							map[0, 0] = new List<GameObjectTile>();
						}
						else if (x < 0 || y < 0 || x > map.GetLength(0) - 1 || y > map.GetLength(1) - 1)
						{
							// A negative index moves the origin by that much and becomes 0; for
							// example, a 1x1 grid at origin (5,5) with a tile going to cell (3,5)
							// gives x = -2, left = 3, x = 0.
							var oldLeft = left;
							var oldTop = top;

							if (x < 0)
							{
								left += x;
								x = 0;
							}
							if (y < 0)
							{
								top += y;
								y = 0;
							}

							// Each dimension grows by the origin shift plus the index; in the
							// example above the width becomes 1 + 2 + 0 = 3, and a 1-wide grid hit
							// at x = 1 grows to 2.
							var newMap = new List<GameObjectTile>[map.GetLength(0) + (oldLeft - left) + x, map.GetLength(1) + (oldTop - top) + y];

							for (var i = 0; i < newMap.GetLength(0); i++)
								for (var j = 0; j < newMap.GetLength(1); j++)
								{
									// Old cells are copied to their shifted places, so the
									// example's old cell moves to newMap[2,0]; every other cell
									// gets a new empty list, so no cell is null.
									if (i - (oldLeft - left) >= 0 && i - (oldLeft - left) < map.GetLength(0) && j - (oldTop - top) >= 0 && j - (oldTop - top) < map.GetLength(1))
										newMap[i, j] = map[i - (oldLeft - left), j - (oldTop - top)];
									if (newMap[i, j] == null)
										newMap[i, j] = new List<GameObjectTile>();
								}

							map = newMap;
						}

						map[x, y].Add(gameObject);
					}
				};
			}

			/// <summary>
			/// One shared empty result for positions outside the grid or when there is no grid.
			/// </summary>
			readonly static ReadOnlyCollection<GameObjectTile> empty = Array.AsReadOnly(new GameObjectTile[] { });
			/// <summary>
			/// Returns the tiles whose cell contains the given position.
			/// </summary>
			public ReadOnlyCollection<GameObjectTile> this[Vector2 currentPosition]
			{
				get
				{
					if (map == null || (int)currentPosition.X - left < 0 || (int)currentPosition.X - left >= map.GetLength(0) || (int)currentPosition.Y - top < 0 || (int)currentPosition.Y - top >= map.GetLength(1))
						return empty;
					return map[(int)currentPosition.X - left, (int)currentPosition.Y - top].AsReadOnly();
				}
			}

			/// <summary>
			/// The result is thrown away: each object rebuilt by the formatter is added to the
			/// registry by its own constructor.
			/// </summary>
			public void Load(Stream stream)
			{
				Formatter.Deserialize(stream);
			}

			/// <summary>
			/// Writes a copy of the list; making that copy the currentlySerializing root puts the
			/// formatter callback into write mode. An empty collection writes nothing to the
			/// stream.
			/// </summary>
			public void Save(Stream stream)
			{
				if (Count > 0)
				{
					currentlySerializing = new List<GameObject>(this);
					Formatter.Serialize(stream, currentlySerializing);
					currentlySerializing = null;
				}
			}
		}

		public static readonly IndexedGameObjectReadOnlyCollection GameObjects = null;
		readonly static List<GameObject> gameObjects = new List<GameObject>();
		#endregion

		#region Serialization

		#region Common
		/// <summary>
		/// When not null, the callback writes surrogates; it also holds the root, so a TypeClass
		/// being saved is written in full and not as a name.
		/// </summary>
		static object currentlySerializing = null;
		/// <summary>
		/// Shared by GameObjects.Save/Load, Clone and TypeClass.Save/Load.
		/// </summary>
		static readonly BinaryFormatter Formatter = null;
		/// <summary>
		/// Set by TypeClass.Create only while it calls the constructor, so the base constructor can
		/// read the type; null at all other times.
		/// </summary>
		static TypeClass[] _getType = null;

		static GameObject()
		{
			GameObjects = new IndexedGameObjectReadOnlyCollection(gameObjects);
			// The first callback swaps an object for a surrogate when writing and turns a
			// surrogate string back into an object when reading; the second builds GameObject
			// subclasses from the constructor arguments the first one wrote.
			Formatter = new BinaryFormatter(
				(obj, customAttributes) =>
				{
					if (currentlySerializing != null)
					{
						if (obj is GameObject)
						{
							// While cloning, other GameObjects are written as references by hash
							// code, so the clone points at the same live objects.
							if (currentlyCloning != null && currentlyCloning != obj)
								return typeof(GameObject).FullName + "@" + obj.GetHashCode();
							var typeName = ((GameObject)obj).Type == null ? "" : ((GameObject)obj).Type.Name;
							// A type class without a content name is stored by its .NET type,
							// marked with "!", and rebuilt through its parameterless constructor.
							// An object without a type class is stored with an empty type name.
							if (((GameObject)obj).Type != null && string.IsNullOrEmpty(typeName))
								typeName = "!" + ((GameObject)obj).Type.GetType().AssemblyQualifiedName;
							// A GameObject is written as three constructor arguments: a tile's
							// CurrentPosition or else Position, the content folder, and the type
							// name.
							return new object[] { obj is GameObjectTile ? ((GameObjectTile)obj).CurrentPosition : ((GameObject)obj).Position, ((GameObject)obj).ContentFolder, typeName };
						}
						// Other TypeClasses are stored by name and textures by asset name, and
						// both are reloaded from content when read.
						if (obj is TypeClass && obj != currentlySerializing)
							return typeof(TypeClass).FullName + "@" + ((TypeClass)obj).Name;
						if (obj is Texture2D)
							return typeof(Texture2D).FullName + "@" + ((Texture2D)obj).Name;
					}
					else if (obj is string)
					{
						object ret = null;
						var text = (string)obj;
						var gameObjectPrefix = typeof(GameObject).FullName + "@";
						if (text.StartsWith(gameObjectPrefix))
						{
							// A reference is found by a linear search of live objects by hash
							// code, and the first match is used.
							var hashCode = int.Parse(text.Substring(gameObjectPrefix.Length));
							foreach (var gameObject in GameObjects)
							{
								if (gameObject.GetHashCode() == hashCode)
								{
									ret = gameObject;
									if (currentlyCloning != null)
									{
										foreach (var customAttribute in customAttributes)
										{
											if (customAttribute is CloneAsNewInstanceAttribute)
											{
												// A member marked CloneAsNewInstance gets a clone of
												// the object it points to; the static state is saved
												// and put back because the nested Clone sets it to
												// null when it ends.
												var oldCloning = currentlyCloning;
												var oldSerializing = currentlySerializing;
												currentlyCloning = currentlySerializing = ret;
												ret = ((GameObject)ret).Clone();
												currentlyCloning = oldCloning;
												currentlySerializing = oldSerializing;
												break;
											}
										}
									}
									break;
								}
							}
						}
						var typeClassPrefix = typeof(TypeClass).FullName + "@";
						if (text.StartsWith(typeClassPrefix))
							ret = TypeClass.Get(text.Substring(typeClassPrefix.Length));
						var texturePrefix = typeof(Texture2D).FullName + "@";
						if (text.StartsWith(texturePrefix))
							ret = global::Game.Game.Instance.ContentLoad<Texture2D>(text.Substring(texturePrefix.Length));
						// A string that matches no prefix, or whose target is not found, throws.
						if (ret == null)
							throw new DeserializationException();
						return ret;
					}
					return null;
				},
				(type, constructorParameters) =>
				{
					// Any exception while building is caught, and null is returned as it is for
					// types that are not GameObjects.
					if (type.IsSubclassOf(typeof(GameObject)))
					{
						try
						{
							var typeName = (string)constructorParameters[2];
							// An empty type name means the object had no TypeClass, so it is
							// rebuilt through the generic two-argument Create<T>, found by
							// reflection.
							if (typeName.Length == 0)
								return typeof(TypeClass).GetMethods().First(m => m.Name == "Create" && m.IsGenericMethodDefinition && m.GetParameters().Length == 2).MakeGenericMethod(type).Invoke(null, new object[] { constructorParameters[0], constructorParameters[1] });
							TypeClass typeClass;
							// A "!" name is built through the public parameterless constructor of
							// the named TypeClass subclass; other names are loaded from content.
							if (typeName.StartsWith("!"))
							{
								var typeClassType = System.Type.GetType(typeName.Substring(1));
								if (typeClassType == null || typeClassType.IsAbstract || !typeClassType.IsSubclassOf(typeof(TypeClass)))
									return null;
								typeClass = (TypeClass)typeClassType.GetConstructor(System.Type.EmptyTypes).Invoke(null);
							}
							else
								typeClass = TypeClass.Get(typeName);
							return typeClass.Create((Vector2)constructorParameters[0], (string)constructorParameters[1]);
						}
						catch
						{
						}
					}
					return null;
				}
			);
		}
		#endregion

		#region Clone

		#region Common
		/// <summary>
		/// The root of the Clone in progress, or null.
		/// </summary>
		static object currentlyCloning = null;
		#endregion

		/// <summary>
		/// Copies this object by writing it and reading it back in memory; the copy is a new object
		/// in the registry.
		/// </summary>
		public object Clone()
		{
			GameObject ret = null;

			var gameObject = this;

			currentlySerializing = gameObject;
			currentlyCloning = gameObject;

			using (var stream = new MemoryStream())
			{
				Formatter.Serialize(stream, this);
				stream.Position = 0;

				// Cleared before reading so the callback switches to read mode.
				currentlySerializing = null;
				ret = Formatter.Deserialize(stream) as GameObject;
			}

			currentlyCloning = null;

			return ret;
		}
		#endregion

		/// <summary>
		/// Template whose declaring type is the GameObject subclass it builds. It has to be nested
		/// in that class; when that class is abstract, gameObjectConstructor stays null and Create
		/// returns null.
		/// </summary>
		[Serializable, SerializationAttribute(typeof(SerializedAttribute))]
		public abstract class TypeClass
		{
			readonly ConstructorInfo gameObjectConstructor;

			public bool IsObsolete;

			/// <summary>
			/// Every object this template creates shares typeWrapper, so their Type is this
			/// instance.
			/// </summary>
			public TypeClass()
			{
				typeWrapper[0] = this;
				var declaringType = this.GetType().DeclaringType;
				if (!declaringType.IsAbstract)
					this.gameObjectConstructor = this.GetType().DeclaringType.GetConstructor(
						BindingFlags.Instance | BindingFlags.NonPublic,
						null,
						new Type[] { typeof(Vector2), typeof(string) },
						null
					);
			}

			#region Name
			/// <summary>
			/// Get sets it to the content path without ".got".
			/// </summary>
			string _name = "";
			public string Name { get { return _name; } private set { _name = value; } }
			public override string ToString()
			{
				return Name ?? "";
			}
			#endregion

			#region CollisionShape
			/// <summary>
			/// ToString shows the shape's class name.
			/// </summary>
			[SerializationAttribute(typeof(SerializedAttribute))]
			public abstract class CollisionShapeType
			{
				public override string ToString()
				{
					return GetType().Name;
				}

				protected CollisionShapeType() { }
			}
			/// <summary>
			/// Points are fractions of the object's size; the default is a unit square centered on
			/// the origin.
			/// </summary>
			[Serializable]
			public class Polygon : CollisionShapeType
			{
				[DisplayName("Poylgon Points")]
				public List<PointItem> Points { get { return _points; } }
				[Serialized]readonly List<PointItem> _points = new List<PointItem>();
				public Polygon()
				{
					Points.Add(new PointItem(new Vector2(-.5f, -.5f)));
					Points.Add(new PointItem(new Vector2(.5f, -.5f)));
					Points.Add(new PointItem(new Vector2(.5f, .5f)));
					Points.Add(new PointItem(new Vector2(-.5f, .5f)));
				}
				[SerializationAttribute(typeof(SerializedAttribute))]
				public class PointItem
				{
					[TypeConverter(typeof(ExpandableObjectConverter)), DisplayName("Point"), Serialized]
					public Vector2 Point { get; set; }
					public PointItem() { }
					public PointItem(Vector2 point)
					{
						Point = point;
					}

					public override string ToString()
					{
						return Point.ToString();
					}
				}
			}
			/// <summary>
			/// Center and Radius are fractions of the object's size; the default radius of .5 fills
			/// the object's box.
			/// </summary>
			public class Ellipse : CollisionShapeType
			{
				[TypeConverter(typeof(ExpandableObjectConverter)), DisplayName("Ellipse Center"), Serialized]
				public Vector2 Center { get; set; }
				[TypeConverter(typeof(ExpandableObjectConverter)), DisplayName("Ellipse Radius"), Serialized]
				public Vector2 Radius { get { return _radius; } set { _radius = value; } }
				Vector2 _radius = .5f * Vector2.One;
				public Ellipse() { }
			}
			CollisionShapeType _collisionShape = new Polygon();
			[TypeConverter(typeof(ExpandableObjectConverter)), DisplayName("Collision Shape"), Category("Physics"), Serialized]
			public CollisionShapeType CollisionShape { get { return _collisionShape; } set { _collisionShape = value; } }
			#endregion

			[Category("Common"), Serialized]
			public int Layer { get; set; }

			#region Path
			/// <summary>
			/// "Enemies/Bat" becomes "Enemies/Bat.got", and Name becomes "Enemies/Bat". Null or
			/// empty input, or a path with no loadable content, gives null.
			/// </summary>
			public static TypeClass Get(string path)
			{
				if (string.IsNullOrEmpty(path))
					return null;

				if (!global::Game.Game.EndsWith(path, ".got"))
					path += ".got";

				var instance = global::Game.Game.Instance.ContentLoad<TypeClass>(path);

				// When the content cache has no TypeClass, raw bytes are read, deserialized and
				// cached under the path, so later calls skip the deserialization.
				if (instance == null)
				{
					var data = global::Game.Game.Instance.ContentLoad<byte[]>(path);

					if (data != null)
					{
						using (var stream = new MemoryStream(data))
						{
							try
							{
								instance = Load(stream);
							}
							catch (SerializationException)
							{
								throw new SerializationException(path);
							}
						}

						global::Game.Game.Instance.AddToContent(path, instance);
					}
				}

				if (instance != null && instance.Name != path.Substring(0, path.Length - ".got".Length))
				{
					instance.Name = path.Substring(0, path.Length - ".got".Length);
				}

				return instance;
			}
			#endregion

			#region Serialization
			/// <summary>
			/// Returns null when the stream's root is not a TypeClass.
			/// </summary>
			public static TypeClass Load(Stream stream)
			{
				return Formatter.Deserialize(stream) as TypeClass;
			}

			/// <summary>
			/// This TypeClass becomes the root, so it is written in full, while other TypeClasses
			/// it refers to are written as names.
			/// </summary>
			public void Save(Stream stream)
			{
				currentlySerializing = this;
				Formatter.Serialize(stream, this);
				currentlySerializing = null;
			}
			#endregion

			#region Creation
			public GameObject Create(Vector2 position)
			{
				return Create(position, "");
			}
			public GameObject Create(Vector2 position, string contentFolder)
			{
				var ret = Create(this.gameObjectConstructor, this.typeWrapper, position, contentFolder);

				return ret;
			}

			TypeClass[] typeWrapper = new TypeClass[1];
			/// <summary>
			/// Publishes the type in _getType for the base constructor during the call and clears
			/// it afterward.
			/// </summary>
			static GameObject Create(ConstructorInfo gameObjectConstructor, TypeClass[] typeWrapper, Vector2 position, string contentFolder)
			{
				GameObject ret = null;

				if (gameObjectConstructor != null)
				{
					GameObject._getType = typeWrapper;
					ret = gameObjectConstructor.Invoke(new object[] { position, contentFolder }) as GameObject;
					GameObject._getType = null;
				}

				return ret;
			}

			public static T Create<T>(Vector2 position) where T : GameObject
			{
				return Create<T>(position, "");
			}
			/// <summary>
			/// Builds an object with no TypeClass; an abstract T gives null.
			/// </summary>
			public static T Create<T>(Vector2 position, string contentFolder) where T : GameObject
			{
				return typeof(T).IsAbstract ? default(T) : Create(
					typeof(T).GetConstructor(
						BindingFlags.NonPublic | BindingFlags.Instance,
						null,
						new Type[] { typeof(Vector2), typeof(string) },
						null
					),
					null,
					position,
					contentFolder
				) as T;
			}
			#endregion
		}
		#endregion

		#region UnplaceableAttribute
		/// <summary>
		/// Marker attribute for classes; it holds no data.
		/// </summary>
		[AttributeUsage(AttributeTargets.Class)]
		public class UnplaceableAttribute : Attribute { }
		#endregion

		#region CloneAsNewInstanceAttribute
		/// <summary>
		/// Tells Clone to copy the GameObject a field or property points to, instead of sharing it.
		/// </summary>
		[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
		public class CloneAsNewInstanceAttribute : Attribute { }
		#endregion

		#region This
		public GameBase Game { get { return base.Game as GameBase; } }

		/// <summary>
		/// The base receives the name of the pending TypeClass, or null when the object is built
		/// without one.
		/// </summary>
		protected GameObject(Vector2 position, string contentFolder)
			: base(_getType == null ? null : _getType[0].Name, contentFolder ?? "")
		{
			// GetMethod on the runtime type finds the most-derived declaration of each hook, so a
			// declaring type other than GameObject means the hook is overridden.
			if (!mouseSensitives.TryGetValue(GetType(), out this.mouseSensitive))
			{
				this.mouseSensitive = false;

				foreach (var method in new Action[] { OnMouseOver, OnLeftMouseButtonDown, OnLeftMouseButtonUp })
				{
					if (GetType().GetMethod(method.Method.Name, BindingFlags.NonPublic | BindingFlags.Instance).DeclaringType != typeof(GameObject))
					{
						this.mouseSensitive = true;
						break;
					}
				}

				mouseSensitives[GetType()] = this.mouseSensitive;
			}

			// A MoveTo set before the first Update is timed from the moment of creation.
			this.lastUpdateSimulationTime = Game.SimulationTime;

			this.collisionGroupsNode = new LinkedList<GameObject>.LinkedListNode<GameObject>(this);

			this.lastPosition = position;

			this.IntersectingWith = this.intersectingWith.AsReadOnly();

			// Calling the private constructor by reflection runs MoveToDefinition's static
			// constructor, which fills the factory; the instance created here is thrown away, and
			// its Completed event has no subscribers.
			if (GameObject.newMoveToDefinition == null)
			{
				var constructor = typeof(MoveToDefinition).GetConstructor(
					BindingFlags.NonPublic | BindingFlags.Instance,
					null,
					new Type[] { typeof(GameObject) },
					null
				);
				constructor.Invoke(new object[] { this });
			}
			this.MoveTo = GameObject.newMoveToDefinition(this);

			// Takes the TypeClass's shared wrapper array.
			if (GameObject._getType != null)
				this._type = GameObject._getType;

			if (Type != null)
				Layer = Type.Layer;

			// Tiles are placed through CurrentPosition so that the grid index is updated.
			if (this is GameObjectTile)
				((GameObjectTile)this).CurrentPosition = position;
			else
				Position = position;
			// From here on the object can be found through GameObjects and by hash-code
			// references.
			gameObjects.Add(this);

			this.lastMouseState = Input.Mouse.GetState();

			// Width and Height are read here, after the base constructor has run.
			this.Points = GetPoints(Type, Width, Height);
		}
		/// <summary>
		/// Returns an empty list when there is no type or the size is zero. For a 64x32 object, a
		/// polygon with fewer than 3 points becomes the box (-32,-16), (32,-16), (32,16), (-32,16).
		/// </summary>
		public static ReadOnlyCollection<Vector2> GetPoints(TypeClass type, float width, float height)
		{
			var ret = new List<Vector2>();
			if (type != null && width != 0 && height != 0)
			{
				if (type.CollisionShape is TypeClass.Polygon)
				{
					// Fewer than 3 points cannot enclose an area, so the object's box is used.
					if (((TypeClass.Polygon)type.CollisionShape).Points.Count < 3)
					{
						ret.Add(.5f * new Vector2(-width, -height));
						ret.Add(.5f * new Vector2(width, -height));
						ret.Add(.5f * new Vector2(width, height));
						ret.Add(.5f * new Vector2(-width, height));
					}
					else
					{
						foreach (var point in ((TypeClass.Polygon)type.CollisionShape).Points)
							ret.Add(point.Point * new Vector2(width, height));
					}
				}
				else if (type.CollisionShape is TypeClass.Ellipse)
				{
					// Works out to x = cx·w + rx·w·sin and y = cy·h − ry·h·cos. With 64x32 and the
					// default ellipse, i = 0 gives (0,-16) and i = 4 gives (32,0).
					for (var i = 0; i < EllipseEdges; i++)
						ret.Add(new Vector2(width, height) * ((TypeClass.Ellipse)type.CollisionShape).Center + new Vector2(1, -height * ((TypeClass.Ellipse)type.CollisionShape).Radius.Y / (width * ((TypeClass.Ellipse)type.CollisionShape).Radius.X))
									* (((TypeClass.Ellipse)type.CollisionShape).Radius.X * width * new Vector2((float)Math.Sin(i * (2 * Math.PI / EllipseEdges)), (float)Math.Cos(i * (2 * Math.PI / EllipseEdges)))));
				}
			}
			var readOnlyPoints = ret.AsReadOnly();
			return readOnlyPoints;
		}
		bool disposed = false;
		/// <summary>
		/// The disposed flag stops new intersection links to this object; leaving the groups also
		/// removes existing links.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			disposed = true;
			CollisionGroups = 0;
			if (this is GameObjectTile)
				((GameObjectTile)this).CurrentPosition = new Vector2(float.NaN, float.NaN);
			gameObjects.Remove(this);
			base.Dispose(disposing);
		}
		#endregion

		#region Update
		/// <summary>
		/// Passes the screen mouse position through the layer's FromViewport matrix, then moves it
		/// by half the layer's base size divided by the isometric scale factors.
		/// </summary>
		public Vector2 MousePosition
		{
			get
			{
				var mouse = Input.Mouse.GetState();
				return Vector2.Transform(new Vector2(mouse.X, mouse.Y), Sprite.Layers[Layer].FromViewport) - .5f * new Vector2(Sprite.Layers[Layer].Base.Width, Sprite.Layers[Layer].Base.Height) / new Vector2(Sprite.Layers[Layer].Viewport.IsometricTranslation.X.X, Sprite.Layers[Layer].Viewport.IsometricTranslation.Y.Y);
			}
		}
		double lastUpdateSimulationTime;
		/// <summary>
		/// lastPosition, the time stamp and the mouse state are updated on every call; movement and
		/// collisions run only while the game is simulating.
		/// </summary>
		public override void Update(GameTime gameTime)
		{
			base.Update(gameTime);

			if (Game.IsGame && Game.Simulating)
			{
				// Any movement of this object since the last update ends all of its contacts.
				if (lastPosition != Position)
				{
					contacts.Clear();
				}

				{
					List<GameObject> deadContacts = null;
					// Contacts whose partner has moved are collected first and removed afterward,
					// because the dictionary cannot change while it is being enumerated.
					foreach (var contact in contacts)
					{
						if (contact.Key.Position != contact.Value)
						{
							(deadContacts ?? (deadContacts = new List<GameObject>())).Add(contact.Key);
						}
					}
					if (deadContacts != null)
					{
						foreach (var deadContact in deadContacts)
							contacts.Remove(deadContact);
					}
				}

				var newPosition = Position;
				{
					if (MoveTo.Speed != 0 && MoveTo.Position != Position)
					{
						// For example, a start at 10 with duration 2 at time 11 gives 0.5, which
						// is halfway; 1 or more puts the object on the target.
						var progress = (Game.SimulationTime - moveToStartTime) / moveToDuration;
						if (progress >= 1)
						{
							// Reading Degree while owner and target are still apart stores the
							// final direction; once they coincide, Degree keeps that stored value.
							var degree = MoveTo.Degree;
							newPosition = MoveTo.Position;
						}
						else
						{
							newPosition = moveToStartPosition + (float)progress * (MoveTo.Position - moveToStartPosition);
						}
					}

					moving = lastPosition != newPosition;

					{
						var collideOnChanged = false;
						// A change of mask is noticed once, on the next update.
						if (lastCollideOn != MoveTo.CollideOn)
						{
							lastCollideOn = MoveTo.CollideOn;
							collideOnChanged = true;
						}

						{
							if (MoveTo.CollideOn != 0)
							{
								if (lastPosition != newPosition)
								{
									// The sweep pass checks resting group members and returns hits
									// as squared distance, stop position, other object and edge
									// normal.
									var collisionDistances = ProcessCollisionsAndIntersections(newPosition, false, false);
									if (collisionDistances != null)
									{
										// Hits are handled nearest first. For each one the object
										// is placed at the stop position, and both sides are told
										// about it with the movement direction reflected about the
										// normal.
										collisionDistances.Sort((lhs, rhs) => lhs.Key.CompareTo(rhs.Key));
										var oldPosition = Position;
										foreach (var collisionDistance in collisionDistances)
										{
											Position = collisionDistance.Value.Key;
											var moveToNewPosition = MoveTo.Position;
											var bounceDirection = Vector2.Reflect(Vector2.Normalize(newPosition - oldPosition), collisionDistance.Value.Value.Value);
											OnCollisionWith(collisionDistance.Value.Value.Key, bounceDirection);
											collisionDistance.Value.Value.Key.OnCollisionWith(this, bounceDirection);
											// If a handler changed the target or set the speed to
											// 0, the hit blocks: it is recorded as a contact and
											// the move stops here. Otherwise the objects pass
											// through and are linked.
											if (MoveTo.Position != moveToNewPosition || MoveTo.Speed == 0)
											{
												contacts[collisionDistance.Value.Value.Key] = collisionDistance.Value.Value.Key.Position;
												newPosition = Position;
												break;
											}
											else if (!disposed && !collisionDistance.Value.Value.Key.disposed)
											{
												// The handlers are removed before being added so
												// each object keeps only one subscription on the
												// other.
												intersectingWith.Add(collisionDistance.Value.Value.Key);
												collisionDistance.Value.Value.Key.Disposed -= RemoveFromIntersectingWith;
												collisionDistance.Value.Value.Key.Disposed += RemoveFromIntersectingWith;

												collisionDistance.Value.Value.Key.intersectingWith.Add(this);
												Disposed -= collisionDistance.Value.Value.Key.RemoveFromIntersectingWith;
												Disposed += collisionDistance.Value.Value.Key.RemoveFromIntersectingWith;
											}
										}
									}
								}

								// The overlap pass needs Position and lastPosition at the end
								// point; lastPosition is put back afterward so the arrival check
								// below still sees the move.
								var oldPosition2 = lastPosition;
								lastPosition = Position = newPosition;
								ProcessCollisionsAndIntersections(newPosition, true, collideOnChanged);
								lastPosition = oldPosition2;
							}
							else if (this.CollisionGroups == 0)
							{
								// With no CollideOn and no groups, the object cannot keep
								// intersection links.
								foreach (var intersectingWithItem in intersectingWith)
								{
									intersectingWithItem.intersectingWith.Remove(this);
									Disposed -= intersectingWithItem.RemoveFromIntersectingWith;
								}
								intersectingWith.Clear();
							}

							this.Position = newPosition;
							if (this.collisionGroup.HasValue)
							{
								// Moves the node when the moving state no longer matches the list
								// it is in.
								if (this.moving != (this.collisionGroupsNode.List == this.collisionGroup.Value.Value))
								{
									this.collisionGroupsNode.List.Remove(this.collisionGroupsNode);
									(this.moving ? this.collisionGroup.Value.Value : this.collisionGroup.Value.Key).AddLast(this.collisionGroupsNode);
								}
							}

							// Fires once, on the update that moves the object onto its target.
							if (lastPosition != Position && MoveTo.Position == Position)
							{
								OnMoveToCompleted();
								if (this.MoveToCompleted != null)
									this.MoveToCompleted(this);
							}
						}
					}
				}
			}

			this.lastPosition = Position;

			this.lastUpdateSimulationTime = Game.SimulationTime;

			// OnMouseOver fires every update while the pointer is over the outline; the press and
			// release hooks fire only when the button state changes.
			if (this.mouseSensitive)
			{
				var mouse = Input.Mouse.GetState();
				if (Game.IsActive && this.Visible && Contains(MousePosition))
				{
					OnMouseOver();
					// lastMouseState is updated even when the pointer is elsewhere, so a button
					// pressed outside does not fire when the pointer enters.
					if (mouse.LeftButton != lastMouseState.LeftButton)
					{
						if (mouse.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed)
							OnLeftMouseButtonDown();
						else
							OnLeftMouseButtonUp();
					}
				}
				lastMouseState = mouse;
			}
		}

		/// <summary>
		/// Sweep mode (adjustIntersectingWith false) checks resting members of matching groups and
		/// collects hits. Overlap mode re-checks existing links, then checks moving members (and
		/// resting ones when CollideOn changed) for new overlaps. myPoints and myRadius are filled
		/// lazily once and shared across all calls.
		/// </summary>
		List<KeyValuePair<float, KeyValuePair<Vector2, KeyValuePair<GameObject, Vector2>>>> ProcessCollisionsAndIntersections(Vector2 newPosition, bool adjustIntersectingWith, bool collideOnChanged)
		{
			var collisionDistances = default(List<KeyValuePair<float, KeyValuePair<Vector2, KeyValuePair<GameObject, Vector2>>>>);
			var myPoints = new List<Vector2>(Points.Count);
			var myRadius = float.NaN;
			var movementDistanceSquared = (newPosition - lastPosition).LengthSquared();

			if (adjustIntersectingWith)
			{
				// Existing links are re-checked only if something could have changed: this object
				// moved, the mask changed, or a matching group has moving members.
				var flag = moving || collideOnChanged;

				if (!flag && intersectingWith.Count > 0)
				{
					foreach (var collisionGroup in collisionGroups)
					{
						if ((MoveTo.CollideOn & collisionGroup.Key) != 0 && collisionGroup.Value.Value.Count > 0)
						{
							flag = true;
							break;
						}
					}
				}

				if (flag)
				{
					// i is passed by ref; unlinking item 0 sets it to -1, and the loop's ++ then
					// reads the item that moved into slot 0.
					for (var i = 0; i < intersectingWith.Count; i++)
					{
						var intersectingWithItem = intersectingWith[i];
						ProcessCollisionsAndIntersectionsForGameObject(intersectingWithItem, newPosition, movementDistanceSquared, myPoints, ref myRadius, ref i, ref collisionDistances);
					}
				}
			}

			// -1 marks a sweep candidate and -2 a new overlap candidate; only indices of 0 or more
			// are decremented.
			var otherIndex = adjustIntersectingWith ? -2 : -1;
			foreach (var collisionGroup in collisionGroups)
			{
				if ((MoveTo.CollideOn & collisionGroup.Key) != 0)
				{
					// In sweep mode the second entry repeats the resting list only when CollideOn
					// changed, and the sweep call always passes false.
					foreach (var collection in new[] { adjustIntersectingWith ? collisionGroup.Value.Value : collisionGroup.Value.Key, collideOnChanged ? collisionGroup.Value.Key : null })
					{
						if (collection != null)
						{
							var currentNode = collection.First;
							while (currentNode != null)
							{
								var otherLocal = currentNode.Value;
								// Moves to the next node before the check, because collision
								// handlers may take the current node out of its list.
								currentNode = currentNode.Next;
								if (otherLocal != null && (!adjustIntersectingWith || !intersectingWith.Contains(otherLocal)))
									ProcessCollisionsAndIntersectionsForGameObject(otherLocal, newPosition, movementDistanceSquared, myPoints, ref myRadius, ref otherIndex, ref collisionDistances);
							}
						}
					}
				}
			}

			return collisionDistances;
		}

		static readonly ReadOnlyCollection<Vector2> EmptyPointCollection = (new List<Vector2>()).AsReadOnly();
		/// <summary>
		/// Ray-cast test: each vertex of each outline is cast along a ray through the other
		/// outline. The number of crossings before the vertex shows whether it is inside (odd means
		/// inside), and the crossings after it show how far it can move.
		/// </summary>
		void ProcessCollisionsAndIntersectionsForGameObject(GameObject other, Vector2 newPosition, float movementDistanceSquared, List<Vector2> myPoints, ref float myRadius, ref int otherIndex, ref List<KeyValuePair<float, KeyValuePair<Vector2, KeyValuePair<GameObject, Vector2>>>> collisionDistances)
		{
			if (other != this)
			{
				var epsilon = .0001f;

				var myRay = new Vector2(float.NaN, float.NaN);
				var closest = float.PositiveInfinity;
				var bounceDirection = Vector2.Zero;
				var normalY = Vector2.Zero;
				var intersects = false;
				var otherPoints = new List<Vector2>(other.Points.Count);
				var otherRadius = float.NaN;

				// The first pass casts this object's vertices; the second casts the other object's
				// vertices with the ray reversed, which gives the same relative motion.
				foreach (var analysable in new[] { this, other })
				{
					var sign = analysable == this ? 1 : -1;
					var otherAnalysable = analysable == this ? other : this;

					var analysablePoints = analysable == this ? myPoints : otherPoints;
					var otherAnalysablePoints = analysable == this ? otherPoints : myPoints;

					foreach (var analysablePoints2 in new[] { analysablePoints, otherAnalysablePoints })
					{
						var theOtherAnalysable = analysablePoints2 == analysablePoints ? analysable : otherAnalysable;
						if (analysablePoints2.Count == 0)
						{
							// World points are lastPosition plus each local point after scale and
							// rotation; the farthest point gives the radius.
							var analysableTransformation = Matrix.CreateScale(new Vector3(theOtherAnalysable.Scale.X, theOtherAnalysable.Scale.Y, 1)) * Matrix.CreateRotationZ(MathHelper.WrapAngle(MathHelper.ToRadians(theOtherAnalysable.Rotation)));
							var maxLengthSquared = 0f;
							foreach (var point in theOtherAnalysable.Points)
							{
								var localPoint = Vector2.Transform(point, analysableTransformation);
								analysablePoints2.Add(theOtherAnalysable.lastPosition + localPoint);
								maxLengthSquared = Math.Max(maxLengthSquared, localPoint.LengthSquared());
							}
							var maxLength = (float)Math.Sqrt(maxLengthSquared);
							if (analysablePoints2 == myPoints)
								myRadius = maxLength;
							else
								otherRadius = maxLength;
						}
					}

					if (float.IsNaN(myRay.X))
					{
						// Sweep uses the actual movement direction. A new overlap check uses the
						// direction toward the target while moving, and otherwise (1,1). The
						// length covers the distance between the objects plus both diameters, so a
						// distance of 10 with radii 3 and 2 gives 20.
						myRay = Vector2.Normalize((otherIndex != -1) ? ((otherIndex == -2 && moving) ? (MoveTo.Position - lastPosition) : Vector2.One) : (newPosition - lastPosition));
						myRay *= (other.Position - lastPosition).Length() + 2 * (myRadius + otherRadius);
					}

					for (var myPointIndex = 0; myPointIndex < analysablePoints.Count; myPointIndex++)
					{
						// The ray starts behind the vertex, so crossings are sorted from outside
						// both shapes.
						var rayStart = analysablePoints[myPointIndex] - sign * myRay;
						var rayEnd = analysablePoints[myPointIndex] + sign * myRay;
						var intersections = Intersections.GetIntersectionsWith(otherAnalysablePoints, rayStart, rayEnd);

						var mypointDistanceSquared = (analysablePoints[myPointIndex] - rayStart).LengthSquared();
						var intersectionsDistanceSquared = new List<KeyValuePair<float, Intersections.Intersection>>(intersections.Select(i => new KeyValuePair<float, Intersections.Intersection>((i.Point - rayStart).LengthSquared(), i)));
						intersectionsDistanceSquared.Sort((lhs, rhs) => lhs.Key.CompareTo(rhs.Key));
						for (var i = 0; i < intersectionsDistanceSquared.Count; i++)
						{
							// Finds the first crossing at or past the vertex, within epsilon; its
							// index i counts the crossings before the vertex.
							if (mypointDistanceSquared - intersectionsDistanceSquared[i].Key < epsilon)
							{
								var jump = 1;
								// An odd i means the vertex is inside the other outline. For a
								// first-time sweep or a new overlap, the crossing behind the
								// vertex (jump -1) is where it went in.
								if (i % 2 != 0)
								{
									intersects = true;
									if ((otherIndex == -1 && !intersectingWith.Contains(other) && !contacts.ContainsKey(other)) || otherIndex == -2)
									{
										// Intersects prior
										jump = -1;
									}
								}
								// In sweep mode, a crossing ahead that the movement reaches and
								// that is nearer than any found so far becomes the stop point
								// (jump 0).
								if (otherIndex == -1 && !intersects && (intersectionsDistanceSquared[i].Value.Point - analysablePoints[myPointIndex]).LengthSquared() <= movementDistanceSquared)
								{
									if (closest > intersectionsDistanceSquared[i].Key && !intersectingWith.Contains(other))
										jump = 0;
								}

								// When neither case applies, this vertex records nothing.
								if (jump == 1)
									break;

								closest = intersectionsDistanceSquared[i + jump].Key;
								bounceDirection = sign * (intersectionsDistanceSquared[i + jump].Value.Point - analysablePoints[myPointIndex]);
								normalY = intersectionsDistanceSquared[i + jump].Value.Normal;
								break;
							}
						}

						// In overlap mode, an edge that crosses the other outline also counts as
						// an overlap, even when no vertex is inside.
						if (otherIndex != -1 && !intersects)
						{
							var yHitCount = Intersections.GetIntersectionsWith(otherAnalysablePoints, analysablePoints[myPointIndex], analysablePoints[myPointIndex == analysablePoints.Count - 1 ? 0 : myPointIndex + 1]).Count;
							if (yHitCount > 0)
								intersects = true;
						}
					}
				}

				if (otherIndex != -1)
				{
					// Adjust intersectingWith
					if (otherIndex >= 0 && !intersects)
					{
						// A link that no longer overlaps is removed from both sides; decrementing
						// the index lets the caller's loop read the item that moved into its slot.
						other.intersectingWith.Remove(this);
						Disposed -= other.RemoveFromIntersectingWith;

						intersectingWith.RemoveAt(otherIndex);
						other.Disposed -= RemoveFromIntersectingWith;

						otherIndex--;
					}

					// Process collisions and add new potential items to intersectingWith
					if (otherIndex == -2 && intersects)
					{
						// The normal is the target direction reflected about the edge normal while
						// moving, and zero otherwise.
						var collisionNormal = Vector2.Zero;
						if (moving)
						{
							collisionNormal = Vector2.Reflect(Vector2.Normalize(MoveTo.Position - lastPosition), normalY);
						}

						OnCollisionWith(other, collisionNormal);
						other.OnCollisionWith(this, collisionNormal);

						if (!disposed && !other.disposed)
						{
							intersectingWith.Add(other);
							other.Disposed -= RemoveFromIntersectingWith;
							other.Disposed += RemoveFromIntersectingWith;

							other.intersectingWith.Add(this);
							Disposed -= other.RemoveFromIntersectingWith;
							Disposed += other.RemoveFromIntersectingWith;
						}
					}
				}
				else if (!float.IsPositiveInfinity(closest))
				{
					if (collisionDistances == null)
						collisionDistances = new List<KeyValuePair<float, KeyValuePair<Vector2, KeyValuePair<GameObject, Vector2>>>>();
					// Stored as squared offset, stop position (lastPosition plus the offset from
					// vertex to crossing), other object and edge normal.
					collisionDistances.Add(new KeyValuePair<float, KeyValuePair<Vector2, KeyValuePair<GameObject, Vector2>>>(bounceDirection.LengthSquared(), new KeyValuePair<Vector2, KeyValuePair<GameObject, Vector2>>(lastPosition + bounceDirection, new KeyValuePair<GameObject, Vector2>(other, normalY))));
				}
			}
		}

		/// <summary>
		/// Put on a partner's Disposed event; removes that partner from this list.
		/// </summary>
		void RemoveFromIntersectingWith(object sender, EventArgs e)
		{
			this.intersectingWith.Remove(sender as GameObject);
		}
		#endregion

		#region Intersections
		/// <summary>
		/// Segment intersection helpers used for collisions and for hit testing.
		/// </summary>
		static class Intersections
		{
			#region Intersection
			public class Intersection
			{
				public readonly Vector2 Point;
				public readonly Vector2 Normal;
				public Intersection(Vector2 point, Vector2 normal)
				{
					this.Point = point;
					this.Normal = normal;
				}

				public static readonly Intersection NoIntersection = new Intersection(new Vector2(float.NaN, float.NaN), new Vector2(float.NaN, float.NaN));
			}
			#endregion
			static ReadOnlyCollection<Intersection> GetIntersectionsWith(Vector2 start0, Vector2 end0, Vector2 start1, Vector2 end1)
			{
				var ret = new List<Intersection>();
				// Parametric test: both ua and ub must be in [0,1]. Parallel or collinear segments
				// give a zero denominator and no result. For edge (0,0)-(2,0) and segment
				// (1,-1)-(1,1): denominator 4, ua = ub = .5, point (1,0).
				double denominator = (end1.Y - start1.Y) * (end0.X - start0.X) - (end1.X - start1.X) * (end0.Y - start0.Y);
				if (denominator != 0)
				{
					double ua = ((end1.X - start1.X) * (start0.Y - start1.Y) - (end1.Y - start1.Y) * (start0.X - start1.X)) / denominator;
					double ub = ((end0.X - start0.X) * (start0.Y - start1.Y) - (end0.Y - start0.Y) * (start0.X - start1.X)) / denominator;
					if (ua >= 0 && ua <= 1 && ub >= 0 && ub <= 1)
					{
						// The edge turned +90 degrees and normalized: (2,0) gives (0,1).
						var normal = end0 - start0;
						normal = new Vector2(-normal.Y, normal.X);
						normal.Normalize();
						ret.Add(new Intersection(new Vector2((float)(start0.X + ua * (end0.X - start0.X)), (float)(start0.Y + ua * (end0.Y - start0.Y))), normal));
					}
				}
				return ret.AsReadOnly();
			}
			/// <summary>
			/// NoIntersection is a single shared object that callers compare by reference.
			/// </summary>
			static Intersection GetIntersectionWith(Vector2 start0, Vector2 end0, Vector2 start1, Vector2 end1)
			{
				var intersections = GetIntersectionsWith(start0, end0, start1, end1);
				if (intersections.Count != 0)
					return intersections[0];
				return Intersection.NoIntersection;
			}
			/// <summary>
			/// Includes the closing edge from the last point to the first; the results come in edge
			/// order.
			/// </summary>
			public static ReadOnlyCollection<Intersection> GetIntersectionsWith(IList<Vector2> points, Vector2 start, Vector2 end)
			{
				var intersectionList = new List<Intersection>();
				if (points.Count > 0)
				{
					var lastpoint = points[points.Count - 1];
					Intersection intersection;
					foreach (var point in points)
					{
						intersection = GetIntersectionWith(lastpoint, point, start, end);
						if (intersection != Intersection.NoIntersection)
							intersectionList.Add(intersection);
						lastpoint = point;
					}
				}
				return intersectionList.AsReadOnly();
			}
		}
		#endregion

		#region Mouse Sensitiveness
		/// <summary>
		/// Moves the point into the object's local frame (isometric scale, then inverse rotation
		/// and inverse scale) and applies the even-odd rule to the outline.
		/// </summary>
		public bool Contains(Vector2 p)
		{
			p = Vector2.Transform((p - Position) * new Vector2(Sprite.Layers[Layer].Viewport.IsometricTranslation.X.X, Sprite.Layers[Layer].Viewport.IsometricTranslation.Y.Y), Matrix.CreateRotationZ(MathHelper.WrapAngle(MathHelper.ToRadians(-Rotation))) * Matrix.CreateScale(new Vector3(1 / Scale.X, 1 / Scale.Y, 1)));
			var topLeft = new Vector2(float.PositiveInfinity);
			var bottomRight = new Vector2(float.NegativeInfinity);
			foreach (var point in Points)
			{
				topLeft.X = Math.Min(topLeft.X, point.X);
				topLeft.Y = Math.Min(topLeft.Y, point.Y);
				bottomRight.X = Math.Max(bottomRight.X, point.X);
				bottomRight.Y = Math.Max(bottomRight.Y, point.Y);
			}
			// The segment ends at .6 of the outline's diagonal along (1,1); for 64x32 that is
			// about (42.9,42.9), outside the box. An odd number of crossings means inside, and an
			// empty outline gives false.
			return Intersections.GetIntersectionsWith(Points, p, .6f * (bottomRight - topLeft).Length() * Vector2.One).Count % 2 != 0;
		}

		/// <summary>
		/// Overriding any of these three makes the type mouse sensitive.
		/// </summary>
		protected virtual void OnMouseOver() { }
		protected virtual void OnLeftMouseButtonDown() { }
		protected virtual void OnLeftMouseButtonUp() { }
		#endregion

		#region Events
		/// <summary>
		/// Kept private here; outside code subscribes through MoveTo.Completed.
		/// </summary>
		event Action<GameObject> MoveToCompleted;
		protected virtual void OnMoveToCompleted() { }
		/// <summary>
		/// Called on both objects. In a sweep hit, changing the target or setting the speed to 0
		/// turns the hit into a blocking stop.
		/// </summary>
		protected virtual void OnCollisionWith(GameObject other, Vector2 bounceDirection) { }
		#endregion
	}
}
