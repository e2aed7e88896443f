using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Runtime.CompilerServices;
using Engine.Utils;
using Engine.MathEx;
using Engine.FileSystem;

namespace Engine.PhysicsSystem
{
	/// <summary>
	/// Defines a joint of <see cref="Body"/> objects which constrains them.
	/// </summary>
	public abstract class Joint : IDisposable
	{
		internal LinkedListNode<Joint> wJ;
		Type type;
		Body body1;
		Body body2;
		object internalUserData;
		object userData;
		string name = "";
		float breakMaxForce;
		float breakMaxTorque;
		bool broken;
		bool pushedToWorld;
		bool disposed;
		/// <summary>
		/// Defaults to true, matching the DefaultValue on ContactsEnabled and the way OnSave omits
		/// it when true.
		/// </summary>
		bool contactsEnabled = true;

		public delegate void BreakDelegate( Joint joint );
		IList<Motor> relatedMotors;
		BreakDelegate breakHandlers;

		/// <summary>
		/// Types of joint.
		/// </summary>
		public enum Type
		{
			/// <summary>
			/// Constrains two <see cref="Body"/> objects to rotate around a single axis. Used to model doors and wheels.
			/// </summary>
			Hinge,

			/// <summary>
			/// Constrains two <see cref="Body"/> objects to rotate around two axes.
			/// </summary>
			Universal,

			/// <summary>
			/// Constrains two <see cref="Body"/> objects to rotate around any axis. Used to model rag dolls.
			/// </summary>
			Ball,

			/// <summary>
			/// Constrains two <see cref="Body"/> objects to move along linear axis. Used to model sliding doors.
			/// </summary>
			Slider,

			/// <summary>
			/// Constrains two <see cref="Body"/> objects to rotate around two perpendicular axes.
			/// </summary>
			Hinge2,

			/// <summary>
			/// Constrains two or more <see cref="Body"/> objects together. This is actually a fusion of two objects. If this joint is broken objects automatically restore position and unite into one body object.
			/// </summary>
			Fixed,

			_Custom1,
			_Custom2,
			_Custom3,
			_Custom4,
			_Custom5,
			_Custom6,
			_Custom7,
			_Custom8
		}

		/// <summary>
		/// Registers the joint in the RelatedJoints list of both bodies, creating each list on first use.
		/// Dispose removes it from both lists again.
		/// </summary>
		protected Joint( Type jointType, Body body1, Body body2 )
		{
			// The node is created once and reused, so PushedToWorld can link and unlink the joint
			// in Scene.joints without searching for it.
			wJ = new LinkedListNode<Joint>( this );

			type = jointType;

			this.body1 = body1;
			this.body2 = body2;

			if( body1.RelatedJoints == null )
				body1.RelatedJoints = new List<Joint>();
			body1.RelatedJoints.Add( this );
			if( body2.RelatedJoints == null )
				body2.RelatedJoints = new List<Joint>();
			body2.RelatedJoints.Add( this );
		}

		public void Dispose()
		{
			if( !disposed )
			{
				// Leaving the world comes first, while body1 is still linked, because Scene is
				// read through Body1.
				PushedToWorld = false;

				if( relatedMotors != null )
				{
					// Each motor's Dispose must remove that motor from relatedMotors, otherwise
					// Count never drops and this loop never ends. Disposing from the end avoids
					// shifting the remaining items.
					while( relatedMotors.Count != 0 )
						relatedMotors[ relatedMotors.Count - 1 ].Dispose();
				}

				body1.RelatedJoints.Remove( this );
				body2.RelatedJoints.Remove( this );
				disposed = true;
			}

			// This also runs on repeated calls, which otherwise do nothing.
			GC.SuppressFinalize( this );
		}

		/// <summary>
		/// Gets the <see cref="PhysicsScene"/> where joint is placed.
		/// </summary>
		[Browsable( false )]
		public PhysicsScene Scene
		{
			// The scene is always taken from Body1.
			get { return body1.Scene; }
		}

		/// <summary>
		/// Gets the type of the joint.
		/// </summary>
		[Browsable( false )]
		public Type JointType
		{
			get { return type; }
		}

		/// <summary>
		/// Gets the <see cref="Body"/> object linked by this joint.
		/// </summary>
		[LocalizedDisplayName( "Body1", "PhysicsSystem" )]
		[LocalizedCategory( "General", "PhysicsSystem" )]
		[LocalizedDescription( "The first body linked by this joint.", "PhysicsSystem" )]
		public Body Body1
		{
			get { return body1; }
		}

		/// <summary>
		/// Gets the <see cref="Body"/> object linked by this joint.
		/// </summary>
		[LocalizedDisplayName( "Body2", "PhysicsSystem" )]
		[LocalizedCategory( "General", "PhysicsSystem" )]
		[LocalizedDescription( "The second body linked by this joint.", "PhysicsSystem" )]
		public Body Body2
		{
			get { return body2; }
		}

		/// <summary>
		/// Gets is joint was disposed or not.
		/// </summary>
		[Browsable( false )]
		public bool IsDisposed
		{
			get { return disposed; }
		}

		/// <summary>
		/// Gets or sets whether the two bodies have contact with each other.
		/// </summary>
		[LocalizedDisplayName( "ContactsEnabled", "PhysicsSystem" )]
		[LocalizedCategory( "General", "PhysicsSystem" )]
		[LocalizedDescription( "Setting this to True will allow the joined bodies to contact each other. Setting to False will cause the object to freely intersect without influencing each other.", "PhysicsSystem" )]
		[DefaultValue( true )]
		[TypeConverter( typeof( LocalizedBooleanConverter ) )]
		public bool ContactsEnabled
		{
			get { return contactsEnabled; }
			set
			{
				// OnUpdateContactsEnabled runs only on an actual change.
				if( contactsEnabled == value )
					return;
				contactsEnabled = value;

				OnUpdateContactsEnabled();
			}
		}

		protected virtual void OnUpdateContactsEnabled()
		{
		}

		/// <summary>
		/// Gets or sets name of the joint object.
		/// </summary>
		[LocalizedDisplayName( "Name", "PhysicsSystem" )]
		[LocalizedDescription( "Name of the joint.", "PhysicsSystem" )]
		[LocalizedCategory( "General", "PhysicsSystem" )]
		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		[Browsable( false )]
		[EditorBrowsable( EditorBrowsableState.Never )]
		public object _InternalUserData
		{
			get { return internalUserData; }
			set { internalUserData = value; }
		}

		/// <summary>
		/// Gets or sets user data.
		/// </summary>
		[Browsable( false )]
		public object UserData
		{
			get { return userData; }
			set { userData = value; }
		}

		/// <summary>
		/// Gets or sets break force. If groster than 0f, jont could be broken.
		/// </summary>
		[LocalizedDisplayName( "BreakMaxForce", "PhysicsSystem" )]
		[LocalizedCategory( "Break", "PhysicsSystem" )]
		[LocalizedDescription( "Defines how much force this joint can take on specified axis before breaking. 0 means it is not breakable.", "PhysicsSystem" )]
		[DefaultValue( 0.0f )]
		public float BreakMaxForce
		{
			get { return breakMaxForce; }
			set
			{
				// Negative values clamp to 0, which means unbreakable. The change check follows
				// the clamp, so passing -5 while the value is already 0 raises no
				// OnSetBreakProperties.
				if( value < 0.0f )
					value = 0.0f;
				if( breakMaxForce == value )
					return;
				breakMaxForce = value;
				OnSetBreakProperties();
			}
		}

		/// <summary>
		/// Gets or sets break torque. If groster than 0f, jont could be broken.
		/// </summary>
		[LocalizedDisplayName( "BreakMaxTorque", "PhysicsSystem" )]
		[LocalizedCategory( "Break", "PhysicsSystem" )]
		[LocalizedDescription( "Defines how much torsion force can be applied to this joint before breaking. 0 means it is not breakable.", "PhysicsSystem" )]
		[DefaultValue( 0.0f )]
		public float BreakMaxTorque
		{
			get { return breakMaxTorque; }
			set
			{
				// Same clamping as BreakMaxForce: 0 means unbreakable, and the hook runs only on a
				// real change.
				if( value < 0.0f )
					value = 0.0f;
				if( breakMaxTorque == value )
					return;
				breakMaxTorque = value;
				OnSetBreakProperties();
			}
		}

		protected virtual void OnSetBreakProperties()
		{
		}

		/// <summary>
		/// Indicates that joint was broken when <see cref="BreakMaxForce"/> or <see cref="BreakMaxTorque"/> setted. This property can be set to False to reinstate joint.
		/// </summary>
		[Browsable( false )]
		public bool Broken
		{
			get { return broken; }
			set
			{
				if( broken == value )
					return;
				broken = value;
				OnSetBroken();
			}
		}

		protected abstract void OnSetBroken();

		/// <summary>
		/// Indicates that joint was pushed to physics engine.
		/// </summary>
		[Browsable( false )]
		public bool PushedToWorld
		{
			get { return pushedToWorld; }
			set
			{
				if( pushedToWorld == value )
					return;
				// The flag is stored before the list changes and before OnUpdatePushedToWorld, so
				// the override already sees the new state.
				pushedToWorld = value;

				if( pushedToWorld )
					Scene.joints.AddLast( wJ );
				else
				{
					// While Scene.insideAfterSimulate is true, the node stays in Scene.joints and the
					// joint is added to Scene.jointsToDelete instead. Otherwise it is unlinked at once.
					if( Scene.insideAfterSimulate )
						Scene.jointsToDelete.Add( this );
					else
						Scene.joints.Remove( wJ );
				}

				OnUpdatePushedToWorld();
			}
		}

		protected abstract void OnUpdatePushedToWorld();

		/// <summary>
		/// Gets the position of the joint in world coordinates.
		/// </summary>
		public abstract Vec3 GetPosition();

		protected virtual void OnDebugRender( DebugGeometry debugGeometry, float timeInterpolate, float alpha, bool simpleGeometry, bool specialColorEnabled, ref ColorValue specialColor )
		{
			//render position
			bool bothBodiesAreSleep = Body1.Sleeping && Body2.Sleeping;
			// A special color takes priority over the broken and sleeping colors. Otherwise the
			// color is red when broken, blue when both bodies sleep, and yellow in all other
			// cases.
			if( specialColorEnabled )
				debugGeometry.Color = specialColor;
			else if( !Broken )
				debugGeometry.Color = bothBodiesAreSleep ? new ColorValue( 0, 0, 1, alpha ) : new ColorValue( 1, 1, 0, alpha );
			else
				debugGeometry.Color = new ColorValue( 1, 0, 0, alpha );
			debugGeometry.AddSphere( new Sphere( GetPosition(), .075f ) );
		}

		/// <summary>
		/// Displays this joint using debug geometry.
		/// </summary>
		/// <param name="debugGeometry">The <see cref="DebugGeometry"/> object used to add new debug geometry.</param>
		/// <param name="timeInterpolate">The value for time interpolation.</param>
		/// <param name="alpha">The displaying alpha.</param>
		/// <param name="simpleGeometry">Simple lines will be used to render joint.</param>
		/// <param name="specialColorEnabled">If <b>true</b> then custom color will be used to display.</param>
		/// <param name="specialColor">Custom color.</param>
		public void DebugRender( DebugGeometry debugGeometry, float timeInterpolate, float alpha, bool simpleGeometry, bool specialColorEnabled, ColorValue specialColor )
		{
			// specialColor is passed by reference to a local copy, so overrides that change it do
			// not affect the caller.
			OnDebugRender( debugGeometry, timeInterpolate, alpha, simpleGeometry, specialColorEnabled, ref specialColor );
		}

		/// <summary>
		/// Occurs when joint break.
		/// </summary>
		public event BreakDelegate Break
		{
			// Synchronized locks the instance, so concurrent subscribe and unsubscribe calls do
			// not lose handlers.
			[MethodImpl( MethodImplOptions.Synchronized )]
			add { breakHandlers += value; }
			[MethodImpl( MethodImplOptions.Synchronized )]
			remove { breakHandlers -= value; }
		}
		internal void A()
		{
			// Broken is set first, which runs OnSetBroken, so the handlers already see Broken as
			// true.
			Broken = true;

			if( breakHandlers != null )
				breakHandlers( this );
		}

		#region Axis
		/// <summary>
		/// Defines the base axis of the <see cref="Joint"/>.
		/// </summary>
		public abstract class BaseAxis
		{
			Joint joint;
			/// <summary>
			/// Axes start along the X axis, the same value the Direction setter uses for a zero
			/// vector.
			/// </summary>
			internal Vec3 direction = new Vec3( 1, 0, 0 );
			bool limitsEnabled;
			float limitsRestitution;
			float limitsSpring;
			float limitsDamping;

			protected BaseAxis()
			{
			}

			/// <summary>
			/// Initialize the <see cref="BaseAxis"/>.
			/// </summary>
			/// <param name="joint"></param>
			public void _InitInternal( Joint joint )
			{
				this.joint = joint;
			}

			/// <summary>
			/// Gets <see cref="Joint"/> of this axis.
			/// </summary>
			[Browsable( false )]
			public Joint Joint
			{
				get { return joint; }
			}

			/// <summary>
			/// Gets or sets direction of the axis.
			/// </summary>
			[LocalizedDisplayName( "Direction", "PhysicsSystem" )]
			[LocalizedDescription( "Specifies direction of the axis.", "PhysicsSystem" )]
			[RefreshProperties( RefreshProperties.Repaint )]
			public Vec3 Direction
			{
				get { return direction; }
				set
				{
					// A zero vector cannot be normalized, so it falls back to the X axis.
					if( value == Vec3.Zero )
						value = new Vec3( 1, 0, 0 );
					value.Normalize();

					// For a joint that exposes an axis at index 3, this setter keeps axis 3 equal
					// to the cross product of axes 1 and 2. A value given for axis 3 itself is
					// discarded. Setting axis 1 or 2 recomputes axis 3 through its own setter,
					// which then takes the first branch, so this does not recurse further.
					// Example: axis 1 (1,0,0) and axis 2 (0,1,0) give axis 3 (0,0,1).
					direction = value;
					Joint.BaseAxis axis3 = joint.GetAxisByIndex( 3 );
					if( axis3 != null )
					{
						//fix axises only
						if( axis3 == this )
							value = Vec3.Cross( joint.GetAxisByIndex( 1 ).Direction, joint.GetAxisByIndex( 2 ).Direction );
						else
							axis3.Direction = Vec3.Cross( joint.GetAxisByIndex( 1 ).Direction, joint.GetAxisByIndex( 2 ).Direction );
					}

					direction = value;
					joint.OnUpdateAxisParameter( this, UpdateAxisParameters.Direction );
				}
			}

			/// <summary>
			/// Gets or sets a flag to enable the axis rotation limit.
			/// </summary>
			[LocalizedDisplayName( "LimitsEnabled", "PhysicsSystem" )]
			[LocalizedDescription( "Enables you to use LimitHigh and LimitLow if set to True. If set to False above limits will not be taken into account.", "PhysicsSystem" )]
			[DefaultValue( false )]
			[TypeConverter( typeof( LocalizedBooleanConverter ) )]
			public bool LimitsEnabled
			{
				get { return limitsEnabled; }
				set
				{
					if( value )
					{
						// Axis index 2 of a Hinge2Joint cannot have limits. A request to enable
						// them is logged and turned into false, so the equality check below may
						// return without any notification.
						if( ( object )joint is Hinge2Joint && joint.GetAxisIndex( this ) == 2 )
						{
							Log.Warning( "Hinge2Joint: Limits for axis2 are not supported." );
							value = false;
						}
					}

					if( limitsEnabled == value )
						return;
					limitsEnabled = value;
					joint.OnUpdateAxisParameter( this, UpdateAxisParameters.LimitsEnabled );
				}
			}

			/// <summary>
			/// Gets or sets the restitution value for the rotation limit.
			/// </summary>
			[LocalizedDisplayName( "LimitsRestitution", "PhysicsSystem" )]
			[LocalizedDescription( "Controls the amount of bounce when the joint hits a limit. A restitution value of 1.0 causes the joint to bounce back with the velocity which it hit the limit. A value of zero causes the joint to stop dead.", "PhysicsSystem" )]
			[DefaultValue( 0.0f )]
			[Editor( typeof( SingleValueEditor ), typeof( UITypeEditor ) )]
			[EditorLimitsRange( 0.0f, 1.0f )]
			[RefreshProperties( RefreshProperties.Repaint )]
			public float LimitsRestitution
			{
				get { return limitsRestitution; }
				set
				{
					// Clamped to [0, 1], the same range the editor enforces. Example: 1.5 is
					// stored as 1.
					MathFunctions.Clamp( ref value, 0, 1 );

					if( limitsRestitution == value )
						return;
					limitsRestitution = value;
					joint.OnUpdateAxisParameter( this, UpdateAxisParameters.LimitsRestitution );
				}
			}

			/// <summary>
			/// Gets or sets the spring coefficient for the rotation limit.
			/// </summary>
			[LocalizedDisplayName( "LimitsSpring", "PhysicsSystem" )]
			[LocalizedDescription( "If greater than zero, the limit is soft, i.e. a spring pulls the joint back to the limit.", "PhysicsSystem" )]
			[DefaultValue( 0.0f )]
			[RefreshProperties( RefreshProperties.Repaint )]
			public float LimitsSpring
			{
				get { return limitsSpring; }
				set
				{
					// Negative values become 0. The change check follows, so the hook runs only
					// for a real change.
					if( value < 0 )
						value = 0;
					if( limitsSpring == value )
						return;
					limitsSpring = value;
					joint.OnUpdateAxisParameter( this, UpdateAxisParameters.LimitsSpring );
				}
			}

			/// <summary>
			/// Gets or sets the damping coefficient for the rotation limit.
			/// </summary>
			[LocalizedDisplayName( "LimitsDamping", "PhysicsSystem" )]
			[LocalizedDescription( "If spring is greater than zero, this is the damping of the limit spring.", "PhysicsSystem" )]
			[DefaultValue( 0.0f )]
			[RefreshProperties( RefreshProperties.Repaint )]
			public float LimitsDamping
			{
				get { return limitsDamping; }
				set
				{
					if( value < 0 )
						value = 0;
					if( limitsDamping == value )
						return;
					limitsDamping = value;
					joint.OnUpdateAxisParameter( this, UpdateAxisParameters.LimitsDamping );
				}
			}

			/// <summary>
			/// Values are copied through the setters, so clamping, the Hinge2 limit rule and the
			/// axis-3 cross product all apply, and the joint gets an OnUpdateAxisParameter call for
			/// each changed value.
			/// </summary>
			protected internal virtual void OnCopyDataFrom( Joint.BaseAxis source )
			{
				Direction = source.direction;
				LimitsEnabled = source.limitsEnabled;
				LimitsRestitution = source.LimitsRestitution;
				LimitsSpring = source.LimitsSpring;
				LimitsDamping = source.LimitsDamping;
			}
			public void _CopyDataFromInternal( Joint.BaseAxis source )
			{
				OnCopyDataFrom( source );
			}

			/// <summary>
			/// Only attributes that are present are applied. Missing ones keep the axis's current
			/// values.
			/// </summary>
			protected internal virtual bool OnLoad( TextBlock block, string modelFileName )
			{
				if( block.IsAttributeExist( "direction" ) )
					Direction = Vec3.Parse( block.GetAttribute( "direction" ) );
				if( block.IsAttributeExist( "limitsEnabled" ) )
					LimitsEnabled = bool.Parse( block.GetAttribute( "limitsEnabled" ) );
				if( block.IsAttributeExist( "limitsRestitution" ) )
					LimitsRestitution = float.Parse( block.GetAttribute( "limitsRestitution" ) );
				if( block.IsAttributeExist( "limitsSpring" ) )
					LimitsSpring = float.Parse( block.GetAttribute( "limitsSpring" ) );
				if( block.IsAttributeExist( "limitsDamping" ) )
					LimitsDamping = float.Parse( block.GetAttribute( "limitsDamping" ) );

				return true;
			}

			public bool _LoadInternal( TextBlock block, string modelFileName )
			{
				return OnLoad( block, modelFileName );
			}

			/// <summary>
			/// Direction is always written. The other values are written only when they differ from
			/// their defaults, which matches OnLoad leaving absent keys untouched.
			/// </summary>
			protected internal virtual void OnSave( TextBlock block )
			{
				block.SetAttribute( "direction", Direction.ToString() );
				if( LimitsEnabled )
					block.SetAttribute( "limitsEnabled", LimitsEnabled.ToString() );
				if( LimitsRestitution != 0 )
					block.SetAttribute( "limitsRestitution", LimitsRestitution.ToString() );
				if( LimitsSpring != 0 )
					block.SetAttribute( "limitsSpring", LimitsSpring.ToString() );
				if( LimitsDamping != 0 )
					block.SetAttribute( "limitsDamping", LimitsDamping.ToString() );
			}
			public void _SaveInternal( TextBlock block )
			{
				OnSave( block );
			}
		}

		/// <summary>
		/// Defines a <see cref="BaseAxis"/> joint axis that moves a <see cref="Body"/> around an axis.
		/// </summary>
		public abstract class RotationAxis : BaseAxis
		{
			Degree limitLow;

			/// <summary>
			/// Gets velocity of this axis.
			/// </summary>
			/// <returns><see cref="Radian"/></returns>
			public Radian GetVelocity()
			{
				// Relative angular velocity of Body2 against Body1, projected on this axis.
				// Example: Direction (0,0,1), Body2 (0,0,3) and Body1 (0,0,1) give 3 - 1 = 2.
				return ( Radian )( float )( Vec3.Dot( Direction, Joint.Body2.AngularVelocity ) - Vec3.Dot( Direction, Joint.Body1.AngularVelocity ) );
			}

			Degree limitHigh;

			/// <summary>
			/// Gets angle of this axis.
			/// </summary>
			/// <returns><see cref="Radian"/></returns>
			public abstract Radian GetAngle();

			protected RotationAxis()
			{
			}

			/// <summary>
			/// Gets or sets bottom limit for movement on this axis.
			/// </summary>
			[LocalizedDisplayName( "LimitLow", "PhysicsSystem" )]
			[LocalizedDescription( "Determines the bottom limit for movement on this axis.", "PhysicsSystem" )]
			[DefaultValue( typeof( Degree ), "0" )]
			[RefreshProperties( RefreshProperties.Repaint )]
			public Degree LimitLow
			{
				get { return limitLow; }
				set
				{
					// No ordering against LimitHigh is enforced here. Low may be set above High.
					if( limitLow == value )
						return;
					limitLow = value;
					Joint.OnUpdateAxisParameter( this, UpdateAxisParameters.LimitLow );
				}
			}

			/// <summary>
			/// Gets or sets top limit for movement on this axis.
			/// </summary>
			[LocalizedDisplayName( "LimitHigh", "PhysicsSystem" )]
			[LocalizedDescription( "Determines the upper limit for movement on this axis.", "PhysicsSystem" )]
			[DefaultValue( typeof( Degree ), "0" )]
			[RefreshProperties( RefreshProperties.Repaint )]
			public Degree LimitHigh
			{
				get { return limitHigh; }
				set
				{
					if( limitHigh == value )
						return;
					limitHigh = value;
					Joint.OnUpdateAxisParameter( this, UpdateAxisParameters.LimitHigh );
				}
			}

			protected internal override void OnCopyDataFrom( Joint.BaseAxis source )
			{
				base.OnCopyDataFrom( source );
				// The base fields are copied before this cast. The source must also be a
				// RotationAxis, or the cast throws.
				Joint.RotationAxis axis = ( Joint.RotationAxis )source;
				LimitLow = axis.limitLow;
				LimitHigh = axis.limitHigh;
			}

			protected internal override bool OnLoad( TextBlock block, string modelFileName )
			{
				if( !base.OnLoad( block, modelFileName ) )
					return false;

				if( block.IsAttributeExist( "limitLow" ) )
					LimitLow = Degree.Parse( block.GetAttribute( "limitLow" ) );
				if( block.IsAttributeExist( "limitHigh" ) )
					LimitHigh = Degree.Parse( block.GetAttribute( "limitHigh" ) );
				return true;
			}

			protected internal override void OnSave( TextBlock block )
			{
				base.OnSave( block );

				if( LimitLow != 0 )
					block.SetAttribute( "limitLow", LimitLow.ToString() );
				if( LimitHigh != 0 )
					block.SetAttribute( "limitHigh", LimitHigh.ToString() );
			}

			/// <summary>
			/// Returns string representation of this axis.
			/// </summary>
			/// <returns></returns>
			public override string ToString()
			{
				return ToolsLocalization.Translate( "PhysicsSystem", "RotationAxis" );
			}

			/// <summary>
			/// Checks whether the desired velocity of this axis is supported by physics driver or not.
			/// </summary>
			/// <returns></returns>
			public virtual bool IsDesiredVelocitySupported()
			{
				return false;
			}

			/// <summary>
			/// Sets the desired velocity to this axis.
			/// </summary>
			/// <param name="velocity">The desired velocity.</param>
			/// <param name="maxTorque">The max torque.</param>
			public virtual void SetDesiredVelocity( Radian velocity, float maxTorque )
			{
				// Callers should check IsDesiredVelocitySupported first. This default only logs a
				// warning.
				Log.Warning( "Joint: SetDesiredVelocity: Desired Velocity is not supported for {0} joint on {1}.", Joint.type, PhysicsWorld.Instance.DriverName );
			}
		}

		/// <summary>
		/// Defines a <see cref="BaseAxis"/> joint axis that moves a <see cref="Body"/> along an axis.
		/// </summary>
		public abstract class TranslationAxis : BaseAxis
		{
			float limitLow;
			float limitHigh;

			protected TranslationAxis()
			{
			}

			/// <summary>
			/// Gets or sets top limit for movement on this axis.
			/// </summary>
			[LocalizedDisplayName( "LimitHigh", "PhysicsSystem" )]
			[LocalizedDescription( "Determines the upper limit for movement on this axis.", "PhysicsSystem" )]
			[DefaultValue( 0.0f )]
			[RefreshProperties( RefreshProperties.Repaint )]
			public float LimitHigh
			{
				get { return limitHigh; }
				set
				{
					// No ordering against LimitLow is enforced here.
					if( limitHigh == value )
						return;
					limitHigh = value;
					Joint.OnUpdateAxisParameter( this, UpdateAxisParameters.LimitHigh );
				}
			}

			/// <summary>
			/// Gets or sets bottom limit for movement on this axis.
			/// </summary>
			[LocalizedDisplayName( "LimitLow", "PhysicsSystem" )]
			[LocalizedDescription( "Determines the bottom limit for movement on this axis.", "PhysicsSystem" )]
			[DefaultValue( 0.0f )]
			[RefreshProperties( RefreshProperties.Repaint )]
			public float LimitLow
			{
				get { return limitLow; }
				set
				{
					if( limitLow == value )
						return;
					limitLow = value;
					Joint.OnUpdateAxisParameter( this, UpdateAxisParameters.LimitLow );
				}
			}

			protected internal override void OnCopyDataFrom( Joint.BaseAxis source )
			{
				base.OnCopyDataFrom( source );
				// The source must also be a TranslationAxis, or the cast throws after the base
				// fields have been copied.
				Joint.TranslationAxis axis = ( Joint.TranslationAxis )source;
				LimitLow = axis.limitLow;
				LimitHigh = axis.limitHigh;
			}

			protected internal override bool OnLoad( TextBlock block, string modelFileName )
			{
				if( !base.OnLoad( block, modelFileName ) )
					return false;

				if( block.IsAttributeExist( "limitLow" ) )
					LimitLow = float.Parse( block.GetAttribute( "limitLow" ) );
				if( block.IsAttributeExist( "limitHigh" ) )
					LimitHigh = float.Parse( block.GetAttribute( "limitHigh" ) );
				return true;
			}

			protected internal override void OnSave( TextBlock block )
			{
				base.OnSave( block );

				if( LimitLow != 0 )
					block.SetAttribute( "limitLow", LimitLow.ToString() );
				if( LimitHigh != 0 )
					block.SetAttribute( "limitHigh", LimitHigh.ToString() );
			}

			/// <summary>
			/// Returns string representation of this axis.
			/// </summary>
			/// <returns></returns>
			public override string ToString()
			{
				return ToolsLocalization.Translate( "PhysicsSystem", "TranslationAxis" );
			}
		}
		#endregion

		/// <summary>
		/// Gets axes by the axis index.
		/// </summary>
		/// <param name="index"></param>
		/// <returns></returns>
		public virtual BaseAxis GetAxisByIndex( int index )
		{
			// The base class exposes no axes. Subclasses that override this decide whether an axis
			// exists at index 3.
			return null;
		}
		/// <summary>
		/// Gets index of the axis. Returns -1 if wasn't found.
		/// </summary>
		/// <param name="axis"></param>
		/// <returns></returns>
		public virtual int GetAxisIndex( BaseAxis axis )
		{
			// -1 means the axis does not belong to this joint.
			return -1;
		}

		public virtual object CallCustomMethod( string message, object param )
		{
			return null;
		}

		public void _AddRelatedMotorInternal( Motor motor )
		{
			// The list is created on the first motor, so RelatedMotors stays null until then.
			if( relatedMotors == null )
				relatedMotors = new List<Motor>();
			relatedMotors.Add( motor );
		}
		public void _RemoveRelatedMotorInternal( Motor motor )
		{
			// Call this only after _AddRelatedMotorInternal has created the list.
			relatedMotors.Remove( motor );
		}
		[Browsable( false )]
		public IList<Motor> RelatedMotors
		{
			// This is null for a joint that never had a motor added.
			get { return relatedMotors; }
		}

		protected enum UpdateAxisParameters
		{
			Direction,
			LimitsEnabled,
			LimitsRestitution,
			LimitsSpring,
			LimitsDamping,
			LimitLow,
			LimitHigh
		}
		protected virtual void OnUpdateAxisParameter( BaseAxis axis, UpdateAxisParameters parameter )
		{
		}

		protected internal virtual void OnResetTransformFromModelDeclaration( Joint declarationJoint, ref Vec3 position, ref Quat rotation )
		{
		}

		public abstract bool IsStability();

		#region ReadWrite

		/// <summary>
		/// Copying runs through the setters, so OnSetBreakProperties, OnSetBroken and
		/// OnUpdateContactsEnabled fire only for values that actually change.
		/// </summary>
		protected internal virtual void OnCopyDataFrom( Joint source )
		{
			Name = source.name;
			BreakMaxForce = source.BreakMaxForce;
			BreakMaxTorque = source.BreakMaxTorque;
			Broken = source.Broken;
			ContactsEnabled = source.ContactsEnabled;
		}

		protected internal virtual bool OnLoad( TextBlock block, string modelFileName )
		{
			// The name is taken from the block's own data, not from an attribute, and is always
			// overwritten.
			Name = block.Data;

			if( block.IsAttributeExist( "breakMaxForce" ) )
				BreakMaxForce = float.Parse( block.GetAttribute( "breakMaxForce" ) );
			if( block.IsAttributeExist( "breakMaxTorque" ) )
				BreakMaxTorque = float.Parse( block.GetAttribute( "breakMaxTorque" ) );
			if( block.IsAttributeExist( "broken" ) )
				Broken = bool.Parse( block.GetAttribute( "broken" ) );

			if( block.IsAttributeExist( "contactsEnabled" ) )
				ContactsEnabled = bool.Parse( block.GetAttribute( "contactsEnabled" ) );

			return true;
		}

		/// <summary>
		/// Only values that differ from the defaults are written. contactsEnabled is written only
		/// when false, because its default is true.
		/// </summary>
		protected internal virtual void OnSave( TextBlock block )
		{
			block.Data = Name;
			if( BreakMaxForce != 0 )
				block.SetAttribute( "breakMaxForce", BreakMaxForce.ToString() );
			if( BreakMaxTorque != 0 )
				block.SetAttribute( "breakMaxTorque", BreakMaxTorque.ToString() );

			if( Broken )
				block.SetAttribute( "broken", Broken.ToString() );

			if( !ContactsEnabled )
				block.SetAttribute( "contactsEnabled", ContactsEnabled.ToString() );
		}

		/// <summary>
		/// Only the attributes present are applied over the values already held.
		/// </summary>
		protected internal virtual void OnLoadWorldSerialization( TextBlock block )
		{
			if( block.IsAttributeExist( "name" ) )
				Name = block.GetAttribute( "name" );
			if( block.IsAttributeExist( "breakMaxForce" ) )
				BreakMaxForce = float.Parse( block.GetAttribute( "breakMaxForce" ) );
			if( block.IsAttributeExist( "breakMaxTorque" ) )
				BreakMaxTorque = float.Parse( block.GetAttribute( "breakMaxTorque" ) );
			if( block.IsAttributeExist( "broken" ) )
				Broken = bool.Parse( block.GetAttribute( "broken" ) );
		}

		/// <summary>
		/// Only values that differ from the declaration joint are written, so an unchanged joint
		/// produces no attributes.
		/// </summary>
		protected internal virtual void OnSaveWorldSerialization( Joint jointDeclaration, TextBlock block )
		{
			if( Name != jointDeclaration.Name )
				block.SetAttribute( "name", Name.ToString() );
			if( BreakMaxForce != jointDeclaration.BreakMaxForce )
				block.SetAttribute( "breakMaxForce", BreakMaxForce.ToString() );
			if( BreakMaxTorque != jointDeclaration.BreakMaxTorque )
				block.SetAttribute( "breakMaxTorque", BreakMaxTorque.ToString() );

			if( Broken != jointDeclaration.Broken )
				block.SetAttribute( "broken", Broken.ToString() );
		}

		#endregion

		/// <summary>
		/// Checks whether the joint should break.
		/// </summary>
		/// <returns></returns>
		protected internal abstract bool OnUpdateBreakState();
	}
}
