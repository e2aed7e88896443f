/*
 * Provides the abstract base for collision shapes attached to a Body. It holds the shape's
 * body-space position and rotation, its material coefficients, contact group and per-pair flags,
 * and leaves geometry (volume, bounds, point tests, debug drawing) to subclasses. Most setters
 * dereference Body, so SetBodyInternal must run first; several of them call Log.Fatal while the
 * body is pushed to the world. Transform changes mark the body's cached bounds stale, density
 * changes mark body volume and mass stale, and Volume is computed lazily and cached. OnLoad and
 * OnSave exchange values with a TextBlock, and OnCopyDataFrom replays another shape's values
 * through the same setters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using Engine.MathEx;
using Engine.Utils;
using Engine.PhysicsSystem;
using Engine.FileSystem;

namespace Engine.PhysicsSystem
{
	/// <summary>
	/// A base of shapes.
	/// </summary>
	public abstract class Shape
	{
		/// <summary>
		/// Shape types.
		/// </summary>
		public enum Type
		{
			Box,
			Sphere,
			Capsule,
			Cylinder,
			Mesh,
			HeightField,

			/// <summary>
			/// Extra type slots beyond the built-in kinds; nothing in this base class gives them a
			/// meaning.
			/// </summary>
			_Custom1,
			_Custom2,
			_Custom3,
			_Custom4,
			_Custom5,
			_Custom6,
			_Custom7,
			_Custom8,
		}

		//

		Type shapeType;
		Body body;
		/// <summary>
		/// Assigned only together with body, through SetBodyInternal.
		/// </summary>
		internal int bodyIndex;
		/// <summary>
		/// Internal rather than private so subclasses such as SphereShape can pass it by ref to
		/// math routines in GetGlobalBounds.
		/// </summary>
		internal Vec3 shapePosition;
		internal Quat shapeRotation = Quat.Identity;
		int contactGroup;
		float specialLiquidDensity;
		bool vehicleDrivableSurface;
		/// <summary>
		/// Entries are expected to be mirrored in each partner shape's dictionary, since
		/// DestroyInternal removes this shape from every partner's map; null when the shape has no
		/// pair flags.
		/// </summary>
		internal Dictionary<Shape, ShapePairFlags> shapePairFlags;
		object internalUserData;
		object userData;
		/// <summary>
		/// These defaults (0.5 for the four coefficients, 500 density, "Default" material) are
		/// repeated as literals in OnLoad and OnSave, so changing one here means changing it there
		/// too.
		/// </summary>
		float materialHardness = 0.5f;
		float materialStaticFriction = 0.5f;
		float materialDynamicFriction = 0.5f;
		float materialRestitution = 0.5f;
		float materialDensity = 500.0f;
		string materialName = "Default";
		/// <summary>
		/// A negative value marks the volume as not computed; Volume recalculates on the next read.
		/// </summary>
		float cachedVolume = -1;
		string shapeName = "";
		/// <summary>
		/// Kept in step by the Position and Rotation setters; lets bounds and debug rendering skip
		/// multiplying by the shape transform.
		/// </summary>
		bool identityTransform = true;

		///////////////////////////////////////////

		Shape()
		{
		}

		protected Shape( Type shapeType )
		{
			this.shapeType = shapeType;
		}

		/// <summary>
		/// Must be called before any setter that touches Body or body, or those setters dereference
		/// null.
		/// </summary>
		internal void SetBodyInternal( Body body, int bodyIndex )
		{
			this.body = body;
			this.bodyIndex = bodyIndex;
		}

		/// <summary>
		/// Unlinks this shape from every partner's pair-flag map so partners stop referring to it;
		/// nulling the field makes a second call do nothing.
		/// </summary>
		internal virtual void DestroyInternal()
		{
			if( shapePairFlags != null )
			{
				foreach( KeyValuePair<Shape, ShapePairFlags> pair in shapePairFlags )
					pair.Key.shapePairFlags.Remove( this );
				shapePairFlags = null;
			}
		}

		[LocalizedDisplayName( "ShapeType", "PhysicsSystem" )]
		[LocalizedCategory( "_General", "PhysicsSystem" )]
		[LocalizedDescription( "The shape type of the shape.", "PhysicsSystem" )]
		public Type ShapeType
		{
			get { return shapeType; }
		}

		[Browsable( false )]
		public Body Body
		{
			get { return body; }
		}

		[Browsable( false )]
		public int BodyIndex
		{
			get { return bodyIndex; }
		}

		[LocalizedCategory( "_General", "PhysicsSystem" )]
		[LocalizedDescription( "Name of the shape.", "PhysicsSystem" )]
		[LocalizedDisplayName( "Name", "PhysicsSystem" )]
		public string Name
		{
			get { return shapeName; }
			set
			{
				// Null is stored as an empty string, so Name never returns null and OnSave's empty
				// check covers both cases.
				if( value == null )
					value = "";
				shapeName = value;
			}
		}

		[LocalizedCategory( "Transform", "PhysicsSystem" )]
		[LocalizedDisplayName( "Position", "PhysicsSystem" )]
		[DefaultValue( typeof( Vec3 ), "0 0 0" )]
		[LocalizedDescription( "The position of the shape in body space, i.e. relative to the body they are owned by.", "PhysicsSystem" )]
		public Vec3 Position
		{
			get { return shapePosition; }
			set
			{
				if( Body.PushedToWorld )
					Log.Fatal( "Unable to change Shape.Position while body is created in the world." );

				shapePosition = value;
				// Recomputed from both parts: a zero position with a non-identity rotation still
				// counts as non-identity.
				identityTransform = shapePosition == Vec3.Zero && shapeRotation == Quat.Identity;

				//update cached bounds of body
				Body._NeedUpdateCachedBounds();
			}
		}

		[LocalizedCategory( "Transform", "PhysicsSystem" )]
		[DefaultValue( typeof( Quat ), "0 0 0" )]
		[LocalizedDescription( "The rotation of the shape in body space, i.e. relative to the body they are owned by.", "PhysicsSystem" )]
		[LocalizedDisplayName( "Rotation", "PhysicsSystem" )]
		public Quat Rotation
		{
			get { return shapeRotation; }
			set
			{
				if( Body.PushedToWorld )
					Log.Fatal( "Unable to change Shape.Rotation while body is created in the world." );

				shapeRotation = value;
				identityTransform = shapePosition == Vec3.Zero && shapeRotation == Quat.Identity;

				//update cached bounds of body
				Body._NeedUpdateCachedBounds();
			}
		}

		[Browsable( false )]
		public bool IsIdentityTransform
		{
			get { return identityTransform; }
		}

		public Mat4 GetTransform()
		{
			// Builds the body-space matrix from the rotation converted to a 3x3 matrix plus the
			// translation.
			Mat3 mat3;
			shapeRotation.ToMat3( out mat3 );
			return new Mat4( mat3, shapePosition );
		}

		public void GetTransform( out Mat4 result )
		{
			Mat3 mat3;
			shapeRotation.ToMat3( out mat3 );
			result = new Mat4( mat3, shapePosition );
		}

		[Editor( typeof( PhysicsWorld.MaterialNameEditor ), typeof( UITypeEditor ) )]
		[RefreshProperties( RefreshProperties.Repaint )]
		[DefaultValue( "Default" )]
		[LocalizedDisplayName( "MaterialName", "PhysicsSystem" )]
		[LocalizedDescription( "Template material lists provide easy configuration of physics properties. Available are: Metal, Wood, Rubber and Ice. You can specify new materials in the Data\\Base\\Constants\\PhysicsSystem.config.", "PhysicsSystem" )]
		[LocalizedCategory( "Material", "PhysicsSystem" )]
		public string MaterialName
		{
			get { return materialName; }
			set
			{
				if( Body.PushedToWorld )
					Log.Fatal( "Unable to change Shape.MaterialName while body is created in the world." );

				// "__NoChanges" is a sentinel that leaves the name and all coefficients untouched.
				if( value == "__NoChanges" )
					return;

				materialName = value;

				// A known material overwrites all five coefficients with its defaults; an unknown
				// name is still stored but the current coefficients stay.
				var materialData = PhysicsWorld.Instance.GetMaterialDataByName( materialName );

				if( materialData != null )
				{
					Hardness = materialData.DefaultHardness;
					StaticFriction = materialData.DefaultStaticFriction;
					DynamicFriction = materialData.DefaultDynamicFriction;
					Restitution = materialData.DefaultRestitution;
					Density = materialData.DefaultDensity;
				}

				if( Body.PushedToWorld )
					Body.OnShapeSetMaterialProperty( this );
			}
		}

		[Editor( typeof( SingleValueEditor ), typeof( UITypeEditor ) )]
		[DefaultValue( 0.5f )]
		[EditorLimitsRange( 0, 1 )]
		[LocalizedDisplayName( "Hardness", "PhysicsSystem" )]
		[LocalizedCategory( "Material", "PhysicsSystem" )]
		[LocalizedDescription( "Defines how resistant is the object to shape changes when force is applied. Affects on ODE physics only.", "PhysicsSystem" )]
		public float Hardness
		{
			get { return materialHardness; }
			set
			{
				// The value is clamped before the equality check, so 1.5 is stored as 1 and
				// setting 1.5 again returns early without notifying the body.
				MathFunctions.Clamp( ref value, 0, 1 );
				if( materialHardness == value )
					return;

				materialHardness = value;

				// The body is told about the change only while it exists in the world.
				if( Body.PushedToWorld )
					Body.OnShapeSetMaterialProperty( this );
			}
		}

		[DefaultValue( 0.5f )]
		[LocalizedDescription( "Defines the static friction of the shape. This type of friction occurs between two objects that do not move relatively to each other.", "PhysicsSystem" )]
		[LocalizedCategory( "Material", "PhysicsSystem" )]
		[LocalizedDisplayName( "StaticFriction", "PhysicsSystem" )]
		[Editor( typeof( SingleValueEditor ), typeof( UITypeEditor ) )]
		[EditorLimitsRange( 0, 1 )]
		public float StaticFriction
		{
			get { return materialStaticFriction; }
			set
			{
				MathFunctions.Clamp( ref value, 0, 1 );
				if( materialStaticFriction == value )
					return;

				materialStaticFriction = value;

				if( Body.PushedToWorld )
					Body.OnShapeSetMaterialProperty( this );
			}
		}

		[Editor( typeof( SingleValueEditor ), typeof( UITypeEditor ) )]
		[DefaultValue( 0.5f )]
		[EditorLimitsRange( 0, 1 )]
		[LocalizedDisplayName( "DynamicFriction", "PhysicsSystem" )]
		[LocalizedCategory( "Material", "PhysicsSystem" )]
		[LocalizedDescription( "Defines the dynamic friction of the shape. This type of friction occurs when two objects are moving relatively to each other and influence each other.", "PhysicsSystem" )]
		public float DynamicFriction
		{
			get { return materialDynamicFriction; }
			set
			{
				MathFunctions.Clamp( ref value, 0, 1 );
				if( materialDynamicFriction == value )
					return;

				materialDynamicFriction = value;

				if( Body.PushedToWorld )
					Body.OnShapeSetMaterialProperty( this );
			}
		}

		[DefaultValue( 0.5f )]
		[EditorLimitsRange( 0, 1 )]
		[Editor( typeof( SingleValueEditor ), typeof( UITypeEditor ) )]
		[LocalizedCategory( "Material", "PhysicsSystem" )]
		[LocalizedDisplayName( "Restitution", "PhysicsSystem" )]
		[LocalizedDescription( "Defines the coefficient of restitution of the material. Value range is from 0 to 1 and the higher it is the more bouncy will the shape be.", "PhysicsSystem" )]
		public float Restitution
		{
			get { return materialRestitution; }
			set
			{
				MathFunctions.Clamp( ref value, 0, 1 );
				if( materialRestitution == value )
					return;

				materialRestitution = value;

				if( Body.PushedToWorld )
					Body.OnShapeSetMaterialProperty( this );
			}
		}

		[LocalizedDescription( "Density has direct influence on the object's mass.", "PhysicsSystem" )]
		[LocalizedCategory( "Material", "PhysicsSystem" )]
		[Editor( typeof( SingleValueEditor ), typeof( UITypeEditor ) )]
		[DefaultValue( 500.0f )]
		[EditorLimitsRange( 0, 10000 )]
		[RefreshProperties( RefreshProperties.Repaint )]
		[LocalizedDisplayName( "Density", "PhysicsSystem" )]
		public float Density
		{
			get { return materialDensity; }
			set
			{
				if( Body.PushedToWorld )
					Log.Fatal( "Unable to change Shape.Density while body is created in the world." );

				// Floored at 0.0001 so that mass, Density times Volume, stays positive; setting 0
				// stores 0.0001.
				if( value < .0001f )
					value = .0001f;
				if( materialDensity == value )
					return;

				materialDensity = value;

				// Calls the body directly rather than the shape's own helper, so cachedVolume is
				// kept, since volume does not depend on density.
				body.NeedUpdateCachedVolumeAndBodyMass();
			}
		}

		[EditorLimitsRange( 0, 10000 )]
		[DefaultValue( 0.0f )]
		[Editor( typeof( SingleValueEditor ), typeof( UITypeEditor ) )]
		[LocalizedDescription( "Special density used only in calculation for water buoyancy.", "PhysicsSystem" )]
		[LocalizedDisplayName( "SpecialLiquidDensity", "PhysicsSystem" )]
		[LocalizedCategory( "Special", "PhysicsSystem" )]
		public float SpecialLiquidDensity
		{
			get { return specialLiquidDensity; }
			set
			{
				// Negative values become 0, which is also the value OnSave treats as unset.
				if( value < 0 )
					value = 0;
				specialLiquidDensity = value;
			}
		}

		[DefaultValue( false )]
		[LocalizedCategory( "Special", "PhysicsSystem" )]
		[LocalizedDescription( "Determines if the vehicles can move over the surface.", "PhysicsSystem" )]
		[LocalizedDisplayName( "VehicleDrivableSurface", "PhysicsSystem" )]
		public bool VehicleDrivableSurface
		{
			get { return vehicleDrivableSurface; }
			set
			{
				if( Body.PushedToWorld )
					Log.Fatal( "Unable to change Shape.VehicleDrivableSurface while body is created in the world." );

				vehicleDrivableSurface = value;
			}
		}

		[Browsable( false )]
		public int ContactGroup
		{
			get { return contactGroup; }
			set
			{
				// Unlike most setters there is no PushedToWorld check here, and the body is
				// notified on every assignment, including an unchanged value.
				contactGroup = value;
				body.OnShapeSetContactGroup( this );
			}
		}

		/// <summary>
		/// Blends the body's previous and current pose: timeInterpolate 0 gives the old pose, 1 the
		/// current one, and 0.25 puts the position 75% at the old point and 25% at the new. The
		/// subclass then applies the shape's own transform.
		/// </summary>
		public void DebugRender( DebugGeometry debugGeometry, float timeInterpolate, bool simpleGeometry )
		{
			// position and rotation may be interpolated
			Vec3 interpolatedPosition =
				body.OldPosition * ( 1.0f - timeInterpolate ) +
				body.Position * timeInterpolate;
			Quat interpolatedOrientation = Quat.Slerp( body.OldRotation,
				body.Rotation, timeInterpolate );
			Mat4 interpolatedTransform = new Mat4( interpolatedOrientation.ToMat3(), interpolatedPosition );

			// def render
			OnDebugRender( debugGeometry, ref interpolatedTransform, simpleGeometry );
		}

		public Bounds GetGlobalBounds()
		{
			Bounds result;
			GetGlobalBounds( out result );
			return result;
		}

		[DefaultValue( true )]
		[TypeConverter( typeof( LocalizedBooleanConverter ) )]
		[LocalizedDisplayName( "Contact", "PhysicsSystem" )]
		[LocalizedDescription( "If set to True, the shape will be able to come into contact with other shapes. Setting this to False will cause the object to pass through other object with no interaction.", "PhysicsSystem" )]
		[LocalizedCategory( "_General", "PhysicsSystem" )]
		public bool Contact
		{
			// Derived from the contact group rather than stored: true for any group other than
			// NoContactGroup.
			get { return contactGroup != PhysicsWorld.Instance.NoContactGroup; }
			set
			{
				if( Body.PushedToWorld )
					Log.Fatal( "Unable to change Shape.Contact while body is created in the world." );

				// Setting true replaces whatever group was set with DefaultDynamicContactGroup.
				if( value )
					contactGroup = PhysicsWorld.Instance.DefaultDynamicContactGroup;
				else
					contactGroup = PhysicsWorld.Instance.NoContactGroup;
			}
		}

		/// <summary>
		/// Applies three filters in order and rejects on the first match: the scene's contact-group
		/// table, a DisableContacts flag for this pair, then a joint shared by both bodies.
		/// </summary>
		public bool IsContactableWithShape( Shape shape )
		{
			//collision contact groups
			if( !Body.Scene.IsContactGroupsContactable( ContactGroup, shape.ContactGroup ) )
				return false;

			//disable contacts
			{
				ShapePairFlags flags;
				// The flag is checked only when both shapes have a pair-flag map, and it is looked
				// up in this shape's map only.
				if( _GetShapePairFlags() != null && shape._GetShapePairFlags() != null )
				{
					if( _GetShapePairFlags().TryGetValue( shape, out flags ) && ( flags & ShapePairFlags.DisableContacts ) != 0 )
						return false;
				}
			}

			//if attached via a joint, disable contacts via properties of a joint
			Joint attachedJoint = GetRelatedJoint( Body, shape.Body );
			if( attachedJoint != null )
			{
				if( attachedJoint.JointType == Joint.Type.Fixed )
					return false;//dont generate contacts for fixed joints
				if( !attachedJoint.ContactsEnabled )
					return false;//dont generate contacts for joints with ContactsEnabled = false
			}

			return true;
		}

		/// <summary>
		/// Returns the first joint in body1's list that also appears in body2's list, comparing
		/// every pair, or null when either list is null or none is shared. The object casts force
		/// reference comparison.
		/// </summary>
		static Joint GetRelatedJoint( Body body1, Body body2 )
		{
			IList<Joint> list1 = body1.RelatedJoints;
			IList<Joint> list2 = body2.RelatedJoints;
			if( list1 != null && list2 != null )
			{
				for( int n = 0; n < list1.Count; n++ )
				{
					for( int m = 0; m < list2.Count; m++ )
					{
						if( (object)list1[ n ] == (object)list2[ m ] )
							return list1[ n ];
					}
				}
			}
			return null;
		}

		///////////////////////////////////////////

		protected internal abstract void OnDebugRender( DebugGeometry debugGeometry, ref Mat4 bodyTransform, bool simpleGeometry );
		/// <summary>
		/// Geometry hooks each concrete shape supplies; positions passed to them are in the shape's
		/// local frame.
		/// </summary>
		protected internal abstract bool OnIsContainsPoint( ref Vec3 localPosition );
		protected internal abstract float OnGetPointDistance( ref Vec3 localPosition );
		public abstract void GetGlobalBounds( out Bounds bounds );
		protected internal abstract float OnCalculateVolume();

		/// <summary>
		/// Goes through the setters, so their PushedToWorld checks, clamping and body notifications
		/// apply. MaterialName is assigned before the coefficients because its setter overwrites
		/// them with material defaults, and the explicit assignments that follow restore the
		/// source's values.
		/// </summary>
		protected internal virtual void OnCopyDataFrom( Shape source )
		{
			//fill in parameters
			Name = source.shapeName;
			Position = source.shapePosition;
			Rotation = source.shapeRotation;
			this.ContactGroup = source.contactGroup;
			MaterialName = source.materialName;
			Hardness = source.materialHardness;
			StaticFriction = source.materialStaticFriction;
			DynamicFriction = source.materialDynamicFriction;
			Restitution = source.materialRestitution;
			Density = source.materialDensity;
			SpecialLiquidDensity = source.SpecialLiquidDensity;
			VehicleDrivableSurface = source.VehicleDrivableSurface;
		}

		/// <summary>
		/// Each coefficient ends at its attribute's value or its hard default, so those values
		/// replace whatever materialName applied. Later attributes override earlier ones:
		/// "friction" sets both frictions and "bounciness" sets restitution. For example,
		/// staticFriction="0.2" with friction="0.7" yields 0.7 for both. A child "material" block
		/// is read last and overrides everything. Returns false only for an unknown contact group;
		/// fields already set before that stay changed.
		/// </summary>
		protected internal virtual bool OnLoad( TextBlock block, string modelFileName )
		{
			//Name
			if( block.IsAttributeExist( "name" ) )
				Name = block.GetAttribute( "name" );

			//Position
			if( block.IsAttributeExist( "position" ) )
				Position = Vec3.Parse( block.GetAttribute( "position" ) );

			//Rotation
			if( block.IsAttributeExist( "rotation" ) )
				Rotation = Quat.Parse( block.GetAttribute( "rotation" ) );

			//ContactGroup
			string contactGroupName = block.GetAttribute( "contactGroup" );
			if( !string.IsNullOrEmpty( contactGroupName ) )
			{
				int v = PhysicsWorld.Instance.GetContactGroupByName( contactGroupName );
				// -1 is the lookup's result for a name it does not know.
				if( v == -1 )
				{
					Log.Error( "Invalid contact group name \"{0}\" \"{1}\"", contactGroupName, modelFileName );
					return false;
				}
				this.ContactGroup = v;
			}

			//MaterialName
			if( block.IsAttributeExist( "materialName" ) )
				MaterialName = block.GetAttribute( "materialName" );

			//Hardness
			if( block.IsAttributeExist( "hardness" ) )
				Hardness = float.Parse( block.GetAttribute( "hardness" ) );
			else
				Hardness = 0.5f;

			//StaticFriction
			if( block.IsAttributeExist( "staticFriction" ) )
				StaticFriction = float.Parse( block.GetAttribute( "staticFriction" ) );
			else
				StaticFriction = 0.5f;
			//DynamicFriction
			if( block.IsAttributeExist( "dynamicFriction" ) )
				DynamicFriction = float.Parse( block.GetAttribute( "dynamicFriction" ) );
			else
				DynamicFriction = 0.5f;
			//friction
			if( block.IsAttributeExist( "friction" ) )
			{
				StaticFriction = float.Parse( block.GetAttribute( "friction" ) );
				DynamicFriction = float.Parse( block.GetAttribute( "friction" ) );
			}
			//Restitution
			if( block.IsAttributeExist( "restitution" ) )
				Restitution = float.Parse( block.GetAttribute( "restitution" ) );
			else
				Restitution = 0.5f;
			//Restitution (bounciness)
			if( block.IsAttributeExist( "bounciness" ) )
				Restitution = float.Parse( block.GetAttribute( "bounciness" ) );

			//Density
			if( block.IsAttributeExist( "density" ) )
				Density = float.Parse( block.GetAttribute( "density" ) );
			else
				Density = 500;

			//SpecialLiquidDensity
			if( block.IsAttributeExist( "specialLiquidDensity" ) )
				SpecialLiquidDensity = float.Parse( block.GetAttribute( "specialLiquidDensity" ) );

			//VehicleDrivableSurface
			if( block.IsAttributeExist( "vehicleDrivableSurface" ) )
				VehicleDrivableSurface = bool.Parse( block.GetAttribute( "vehicleDrivableSurface" ) );

			//Material block
			{
				// Its "name" is applied first, resetting coefficients to that material's defaults,
				// then its own attributes override them.
				TextBlock block2 = block.FindChild( "material" );
				if( block2 != null )
				{
					if( block2.IsAttributeExist( "name" ) )
						MaterialName = block2.GetAttribute( "name" );
					if( block2.IsAttributeExist( "hardness" ) )
						Hardness = float.Parse( block2.GetAttribute( "hardness" ) );
					if( block2.IsAttributeExist( "friction" ) )
					{
						StaticFriction = float.Parse( block2.GetAttribute( "friction" ) );
						DynamicFriction = float.Parse( block2.GetAttribute( "friction" ) );
					}
					if( block2.IsAttributeExist( "bounciness" ) )
						Restitution = float.Parse( block2.GetAttribute( "bounciness" ) );
					if( block2.IsAttributeExist( "density" ) )
						Density = float.Parse( block2.GetAttribute( "density" ) );
				}
			}

			return true;
		}

		/// <summary>
		/// Writes only values that differ from the defaults OnLoad assumes, keeping saved blocks
		/// small while loading back to the same values.
		/// </summary>
		protected internal virtual void OnSave( TextBlock block )
		{
			//Name
			if( !string.IsNullOrEmpty( Name ) )
				block.SetAttribute( "name", Name );

			//Position
			if( Position != Vec3.Zero )
				block.SetAttribute( "position", Position.ToString() );

			//Rotation
			if( Rotation != Quat.Identity )
				block.SetAttribute( "rotation", Rotation.ToString() );

			//ContactGroup
			if( !Contact )
			{
				int v = PhysicsWorld.Instance.NoContactGroup;
				block.SetAttribute( "contactGroup", PhysicsWorld.Instance.GetContactGroupName( v ) );
			}

			//MaterialName
			if( MaterialName != "Default" )
				block.SetAttribute( "materialName", MaterialName );

			//Hardness
			if( Hardness != 0.5f )
				block.SetAttribute( "hardness", Hardness.ToString() );

			//StaticFriction
			if( StaticFriction != 0.5f )
				block.SetAttribute( "staticFriction", StaticFriction.ToString() );

			//DynamicFriction
			if( DynamicFriction != 0.5f )
				block.SetAttribute( "dynamicFriction", DynamicFriction.ToString() );

			//Restitution
			if( Restitution != 0.5f )
				block.SetAttribute( "restitution", Restitution.ToString() );

			//Density
			if( Density != 500 )
				block.SetAttribute( "density", Density.ToString() );

			//SpecialLiquidDensity
			if( SpecialLiquidDensity != 0 )
				block.SetAttribute( "specialLiquidDensity", SpecialLiquidDensity.ToString() );

			//VehicleDrivableSurface
			if( VehicleDrivableSurface )
				block.SetAttribute( "vehicleDrivableSurface", VehicleDrivableSurface.ToString() );
		}

		[Browsable( false )]
		public float Volume
		{
			get
			{
				// Computed once by the subclass and reused until NeedUpdateCachedVolumeAndBodyMass
				// resets the cache to -1.
				if( cachedVolume < 0 )
					cachedVolume = OnCalculateVolume();
				return cachedVolume;
			}
		}

		protected internal virtual float OnCalculateMass()
		{
			// For example, a density of 500 and a volume of 2 give a mass of 1000.
			return Density * Volume;
		}

		/// <summary>
		/// Clears this shape's cached volume and then marks the body's volume and mass stale;
		/// subclasses call it when their dimensions change.
		/// </summary>
		protected internal void NeedUpdateCachedVolumeAndBodyMass()
		{
			cachedVolume = -1;
			body.NeedUpdateCachedVolumeAndBodyMass();
		}

		public Dictionary<Shape, ShapePairFlags> _GetShapePairFlags()
		{
			// Returns the field itself, possibly null, so changes made through it affect this
			// shape's pair flags directly.
			return shapePairFlags;
		}

		[Browsable( false )]
		public object _InternalUserData
		{
			get { return internalUserData; }
			set { internalUserData = value; }
		}

		[Browsable( false )]
		public object UserData
		{
			get { return userData; }
			set { userData = value; }
		}
	}
}
