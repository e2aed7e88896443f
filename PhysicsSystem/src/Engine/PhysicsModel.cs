/*
 * Keeps one group of bodies, joints and motors that belong to a physics scene, stored in three
 * arrays that change only through shared static allocators. New items come from the scene and get
 * a free generated name before they are appended. DestroyBody and DestroyJoint then drop any
 * dependent joints or motors that report themselves disposed. Load and Save read and write the
 * items as child text blocks in the order bodies, joints, motors. Joints refer to bodies by name,
 * and motors refer to a joint plus an axis index or to two bodies. Pairing by array index links
 * this model to its model declaration for world serialization and transform reset, so the order of
 * the arrays matters.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Diagnostics;
using Engine.MathEx;
using Engine.Utils;

#endregion

namespace Engine
{
	namespace PhysicsSystem
	{
		/// <summary>
		/// Represents a physics model. 
		/// </summary>
		public sealed class PhysicsModel : IDisposable
		{
			/// <summary>
			/// Scene that creates every new body, joint and motor; set only by the internal
			/// constructor, so a model built with the private constructor has none.
			/// </summary>
			PhysicsScene scene;

			/// <summary>
			/// Template model whose items are matched to this model's items by array index;
			/// LoadWorldSerialization, SaveWorldSerialization and
			/// ResetTransformFromModelDeclaration report a null value through Log.Fatal.
			/// </summary>
			internal PhysicsModel modelDeclaration;

			/// <summary>
			/// Static, so one allocator per item type is shared by every PhysicsModel; each change
			/// passes the array field by ref, because the allocator may hand back a different
			/// array.
			/// </summary>
			static ArrayAllocator<Body> bodyAllocator = new ArrayAllocator<Body>( 8, true, 4 );
			static ArrayAllocator<Joint> jointAllocator = new ArrayAllocator<Joint>( 8, true, 4 );
			static ArrayAllocator<Motor> motorAllocator = new ArrayAllocator<Motor>( 8, true, 4 );

			/// <summary>
			/// Arrays start as the allocator's ZeroArray, so loops over an empty model run zero
			/// times; Dispose sets them to null.
			/// </summary>
			Body[] bodies = bodyAllocator.ZeroArray;
			Joint[] joints = jointAllocator.ZeroArray;
			Motor[] motors = motorAllocator.ZeroArray;

			/// <summary>
			/// Value stamped on the _InternalUserData of each child as it is created or attached;
			/// the _ChildrenInternalUserData setter also pushes it onto the current children.
			/// </summary>
			object childrenInternalUserData;

			/////////////////////////////////////////

			PhysicsModel()
			{
			}

			/// <summary>
			/// Models that create items must come through here; a null scene is reported through
			/// Log.Fatal.
			/// </summary>
			internal PhysicsModel( PhysicsScene scene )
			{
				if( scene == null )
					Log.Fatal( "PhysicsModel: Constructor: scene == null." );
				this.scene = scene;
			}

			/// <summary>
			/// Clears this model.
			/// </summary>
			public void Clear()
			{
				// The arrays are null only after Dispose, so a second Clear or Dispose returns
				// here.
				if( bodies == null )
					return;

				// Motors go first, then joints, then bodies: motors reference joints or bodies and
				// joints reference bodies, so each item is disposed before the items it points to.
				foreach( Motor motor in motors )
					motor.Dispose();
				// Empties the array through the allocator once its items are disposed, leaving the
				// model reusable.
				motorAllocator.RemoteAllElements( ref motors );

				foreach( Joint joint in joints )
					joint.Dispose();
				jointAllocator.RemoteAllElements( ref joints );

				foreach( Body body in bodies )
					body.Dispose();
				bodyAllocator.RemoteAllElements( ref bodies );
			}

			/// <summary>
			/// Destroys allocated for object resources.
			/// </summary>
			public void Dispose()
			{
				// Clear disposes every item before the arrays are nulled; after this, members that
				// loop over the arrays (GetBody, Save, Bodies and others) must not be used.
				Clear();
				motors = null;
				joints = null;
				bodies = null;
				GC.SuppressFinalize( this );
			}

			/// <summary>
			/// Gets the scene.
			/// </summary>
			[Browsable( false )]
			public PhysicsScene Scene
			{
				get { return scene; }
			}

			/// <summary>
			/// Gets the model declaration.
			/// </summary>
			[Browsable( false )]
			public PhysicsModel ModelDeclaration
			{
				get { return modelDeclaration; }
			}

			/////////////////////////////////////////

			void AddBody( Body body )
			{
				// These private helpers are the only places that change the three arrays; each
				// keeps the existing order and adds, inserts or removes one item.
				bodyAllocator.AddElement( ref bodies, body );
			}

			void InsertBody( Body body, int toIndex )
			{
				bodyAllocator.InsertElement( ref bodies, toIndex, body );
			}

			void RemoveBody( Body body )
			{
				// An item that is not in the array gives -1 and is ignored, so removing twice does
				// no harm.
				int index = Array.IndexOf( bodies, body );
				if( index != -1 )
					bodyAllocator.RemoveElementAt( ref bodies, index );
			}

			void AddJoint( Joint joint )
			{
				jointAllocator.AddElement( ref joints, joint );
			}

			void InsertJoint( Joint joint, int toIndex )
			{
				jointAllocator.InsertElement( ref joints, toIndex, joint );
			}

			void RemoveJoint( Joint joint )
			{
				int index = Array.IndexOf( joints, joint );
				if( index != -1 )
					jointAllocator.RemoveElementAt( ref joints, index );
			}

			void AddMotor( Motor motor )
			{
				motorAllocator.AddElement( ref motors, motor );
			}

			void InsertMotor( Motor motor, int toIndex )
			{
				motorAllocator.InsertElement( ref motors, toIndex, motor );
			}

			void RemoveMotor( Motor motor )
			{
				int index = Array.IndexOf( motors, motor );
				if( index != -1 )
					motorAllocator.RemoveElementAt( ref motors, index );
			}

			/////////////////////////////////////////

			/// <summary>
			/// Attaches a body to the model. This method doesn't push to the physics world.
			/// </summary>
			/// <param name="body">The body to be bound.</param>
			/// <param name="index">The index at which the body will be.</param>
			public void _AttachBody( Body body, int index )
			{
				// Out-of-range indices are clamped rather than rejected: with 3 bodies, index -2
				// inserts at 0 and index 10 appends at 3.
				if( index < 0 )
					index = 0;
				if( index > Bodies.Length )
					index = Bodies.Length;
				// The shared user data is set before the insert, so the body carries it as soon as
				// it appears in Bodies.
				body._InternalUserData = childrenInternalUserData;
				InsertBody( body, index );
			}

			/// <summary>
			/// Attaches a body to the model. This method doesn't push to the physics world.
			/// </summary>
			/// <param name="body">The body to be bound.</param>
			public void _AttachBody( Body body )
			{
				// Appends by passing the current length, which the clamp keeps in range.
				_AttachBody( body, Bodies.Length );
			}

			public Body CreateBody()
			{
				// The scene builds the body; the name loop then takes the first unused "bodyN":
				// with "body1" and "body3" present it picks "body2". The body is not in the array
				// yet, so it cannot match itself.
				Body body = scene.CreateBody();

				string name = null;
				for( int n = 1; ; n++ )
				{
					name = "body" + n.ToString();
					if( GetBody( name ) == null )
						break;
				}
				body.Name = name;

				body._InternalUserData = childrenInternalUserData;
				AddBody( body );

				return body;
			}

			/// <summary>
			/// Dettaches a body from the model. This method doesn't remove from the physics world.
			/// </summary>
			/// <param name="body">The body to be bound.</param>
			public void _DetachBody( Body body )
			{
				// Removes the body and clears its user data but does not dispose it, so it can be
				// attached again later.
				RemoveBody( body );
				body._InternalUserData = null;
			}

			public void DestroyBody( Body body )
			{
				// The body is removed before Dispose; after that, the sweeps below remove each
				// joint and motor that now reports IsDisposed.
				RemoveBody( body );
				body.Dispose();

				//destroy property joints
				for( int n = 0; n < Joints.Length; n++ )
				{
					// Joints is read again on each pass because RemoveJoint may replace the array.
					if( Joints[ n ].IsDisposed )
					{
						RemoveJoint( Joints[ n ] );
						// A removal moves the next joint into slot n, so n is stepped back to
						// check that slot again.
						n--;
					}
				}

				//destroy property motors
				for( int n = 0; n < Motors.Length; n++ )
				{
					if( Motors[ n ].IsDisposed )
					{
						RemoveMotor( Motors[ n ] );
						n--;
					}
				}
			}

			/////////////////////////////////////////

			/// <summary>
			/// Attaches a joint to the model. This method doesn't push to the physics world.
			/// </summary>
			/// <param name="joint">The joint to be bound.</param>
			/// <param name="index">The index at which the joint will be.</param>
			public void _AttachJoint( Joint joint, int index )
			{
				// Same clamping as _AttachBody, for example index -1 becomes 0.
				if( index < 0 )
					index = 0;
				if( index > Joints.Length )
					index = Joints.Length;
				joint._InternalUserData = childrenInternalUserData;
				InsertJoint( joint, index );
			}

			/// <summary>
			/// Attaches a joint to the model. This method doesn't push to the physics world.
			/// </summary>
			/// <param name="joint">The joint to be bound.</param>
			public void _AttachJoint( Joint joint )
			{
				_AttachJoint( joint, Joints.Length );
			}

			void InitializeNewJoint( Joint joint )
			{
				// Builds the name prefix from the joint type: a type whose text is "Abc" gives
				// "abcJoint", and the loop then tries "abcJoint1", "abcJoint2" and so on until
				// GetJoint finds no match.
				string text = joint.JointType.ToString();
				string name = text.Substring( 0, 1 ).ToLower() + text.Substring( 1 ) + "Joint";

				string jointName = null;
				for( int n = 1; ; n++ )
				{
					jointName = name + n.ToString();
					if( GetJoint( jointName ) == null )
						break;
				}
				joint.Name = jointName;

				// User data is set and the joint appended only after naming, so the name search
				// never sees the new joint.
				joint._InternalUserData = childrenInternalUserData;
				AddJoint( joint );
			}

			public Joint CreateJoint( Joint.Type jointType, Body body1, Body body2 )
			{
				// The scene creates the joint for the two bodies; InitializeNewJoint names it and
				// adds it to this model.
				Joint job = scene.CreateJointByType( jointType, body1, body2 );
				InitializeNewJoint( job );
				return job;
			}

			/// <summary>
			/// Dettaches a joint from the model. This method doesn't remove from the physics world.
			/// </summary>
			/// <param name="joint">The joint to be bound.</param>
			public void _DetachJoint( Joint joint )
			{
				// Like _DetachBody: the joint leaves the array and loses its user data but is not
				// disposed.
				RemoveJoint( joint );
				joint._InternalUserData = null;
			}

			public void DestroyJoint( Joint joint )
			{
				// Only motors are swept afterwards, since among this model's items only motors can
				// reference a joint.
				RemoveJoint( joint );
				joint.Dispose();

				//destroy property motors
				for( int n = 0; n < Motors.Length; n++ )
				{
					// Motors is read again on each pass and n is stepped back after a removal, for
					// the same reason as in DestroyBody.
					if( Motors[ n ].IsDisposed )
					{
						RemoveMotor( Motors[ n ] );
						n--;
					}
				}
			}

			/////////////////////////////////////////

			/// <summary>
			/// Attaches a motor to the model. This method doesn't push to the physics world.
			/// </summary>
			/// <param name="motor">The motor to be bound.</param>
			/// <param name="index">The index at which the motor will be.</param>
			public void _AttachMotor( Motor motor, int index )
			{
				if( index < 0 )
					index = 0;
				if( index > Motors.Length )
					index = Motors.Length;
				// Same clamping and user-data stamping as for bodies and joints.
				motor._InternalUserData = childrenInternalUserData;
				InsertMotor( motor, index );
			}

			/// <summary>
			/// Attaches a motor to the model. This method doesn't push to the physics world.
			/// </summary>
			/// <param name="motor">The motor to be bound.</param>
			public void _AttachMotor( Motor motor )
			{
				_AttachMotor( motor, Motors.Length );
			}

			void InitializeNewMotor( Motor motor )
			{
				// Same naming scheme as InitializeNewJoint with the suffix "Motor": a type text
				// "Abc" gives "abcMotor1" first.
				string text = motor.MotorType.ToString();
				string name = text.Substring( 0, 1 ).ToLower() + text.Substring( 1 ) + "Motor";

				string motorName = null;
				for( int n = 1; ; n++ )
				{
					motorName = name + n.ToString();
					if( GetMotor( motorName ) == null )
						break;
				}
				motor.Name = motorName;

				motor._InternalUserData = childrenInternalUserData;
				AddMotor( motor );
			}

			public GearedMotor CreateGearedMotor( Joint joint, Joint.RotationAxis jointAxis )
			{
				// The scene creates the geared motor for the given joint axis; InitializeNewMotor
				// names it, stamps the user data and appends it.
				GearedMotor motor = scene.CreateGearedMotor( joint, jointAxis );
				InitializeNewMotor( motor );
				return motor;
			}

			public ServoMotor CreateServoMotor( Joint joint, Joint.RotationAxis jointAxis )
			{
				// Same creation path as CreateGearedMotor, for a servo motor.
				ServoMotor motor = scene.CreateServoMotor( joint, jointAxis );
				InitializeNewMotor( motor );
				return motor;
			}

			public AttractorMotor CreateAttractorMotor( Body body1, Body body2 )
			{
				// Attractor motors reference two bodies instead of a joint axis.
				AttractorMotor motor = scene.CreateAttractorMotor( body1, body2 );
				InitializeNewMotor( motor );
				return motor;
			}

			/// <summary>
			/// Dettaches a motor from the model. This method doesn't remove from the physics world.
			/// </summary>
			/// <param name="motor">The motor to be bound.</param>
			public void _DetachMotor( Motor motor )
			{
				// The motor leaves the array and loses its user data but is not disposed.
				RemoveMotor( motor );
				motor._InternalUserData = null;
			}

			public void DestroyMotor( Motor motor )
			{
				// No sweep follows, since no body or joint here references a motor.
				RemoveMotor( motor );
				motor.Dispose();
			}

			/////////////////////////////////////////

			/// <summary>
			/// Gets all of bodies.
			/// </summary>
			[Browsable( false )]
			public Body[] Bodies
			{
				// Returns the live array, not a copy; an add or remove may replace it, so callers
				// should read it again after changing the model.
				get { return bodies; }
			}

			[EditorBrowsable( EditorBrowsableState.Never )]
			[Editor( "Engine.PhysicsSystem.Editor.BodiesCollectionEditor, PhysicsSystem.Editor", typeof( UITypeEditor ) )]
			[TypeConverter( typeof( CollectionTypeConverter ) )]
			[LocalizedDisplayName( "Bodies", "PhysicsSystem" )]
			[LocalizedCategory( "General", "PhysicsSystem" )]
			public List<Body> _BodiesAsListForEditor
			{
				// The editor gets a new list built from the array, so edits to the list are not
				// written back; _SetBodiesForEditor writes them.
				get { return new List<Body>( bodies ); }
			}

			[EditorBrowsable( EditorBrowsableState.Never )]
			public void _SetBodiesForEditor( Body[] value )
			{
				// Empties the array without disposing the old bodies, then appends the given
				// bodies in order; the added bodies do not get childrenInternalUserData here.
				bodyAllocator.RemoteAllElements( ref bodies );
				foreach( Body element in value )
					AddBody( element );
			}

			/// <summary>
			/// Gets all of joints.
			/// </summary>
			[Browsable( false )]
			public Joint[] Joints
			{
				get { return joints; }
			}

			[EditorBrowsable( EditorBrowsableState.Never )]
			[Editor( "Engine.PhysicsSystem.Editor.JointsCollectionEditor, PhysicsSystem.Editor", typeof( UITypeEditor ) )]
			[TypeConverter( typeof( CollectionTypeConverter ) )]
			[LocalizedDisplayName( "Joints", "PhysicsSystem" )]
			[LocalizedCategory( "General", "PhysicsSystem" )]
			public List<Joint> _JointsAsListForEditor
			{
				get { return new List<Joint>( joints ); }
			}

			[EditorBrowsable( EditorBrowsableState.Never )]
			public void _SetJointsForEditor( Joint[] value )
			{
				// Same replace-without-dispose behaviour as _SetBodiesForEditor, for joints.
				jointAllocator.RemoteAllElements( ref joints );
				foreach( Joint element in value )
					AddJoint( element );
			}

			/// <summary>
			/// Gets all of motors.
			/// </summary>
			[Browsable( false )]
			public Motor[] Motors
			{
				get { return motors; }
			}

			[EditorBrowsable( EditorBrowsableState.Never )]
			[Editor( "Engine.PhysicsSystem.Editor.MotorsCollectionEditor, PhysicsSystem.Editor", typeof( UITypeEditor ) )]
			[TypeConverter( typeof( CollectionTypeConverter ) )]
			[LocalizedDisplayName( "Motors", "PhysicsSystem" )]
			[LocalizedCategory( "General", "PhysicsSystem" )]
			public List<Motor> _MotorsAsListForEditor
			{
				get { return new List<Motor>( motors ); }
			}

			[EditorBrowsable( EditorBrowsableState.Never )]
			public void _SetMotorsForEditor( Motor[] value )
			{
				// Same replace-without-dispose behaviour, for motors.
				motorAllocator.RemoteAllElements( ref motors );
				foreach( Motor element in value )
					AddMotor( element );
			}

			/// <summary>
			/// Gets a body of the model by the given name.
			/// </summary>
			/// <param name="name">The name of a body to be retrived.</param>
			/// <returns>Returns the body or <b>null</b> if undefined.</returns>
			public Body GetBody( string name )
			{
				// Linear scan that returns the first body with an equal name, so with duplicate
				// names the later ones cannot be found; the name generators and Load rely on this
				// lookup.
				foreach( Body body in bodies )
					if( body.Name == name )
						return body;
				return null;
			}

			/// <summary>
			/// Gets a joint of the model by the given name.
			/// </summary>
			/// <param name="name">The name of a joint to be retrived.</param>
			/// <returns>Returns the joint or <b>null</b> if undefined.</returns>
			public Joint GetJoint( string name )
			{
				// Same first-match scan over joints; CreateJoint naming and motor loading use it.
				foreach( Joint body in joints )
					if( body.Name == name )
						return body;
				return null;
			}

			/// <summary>
			/// Gets a motor of the model by the given name.
			/// </summary>
			/// <param name="name">The name of a motor to be retrived.</param>
			/// <returns>Returns the motor or <b>null</b> if undefined.</returns>
			public Motor GetMotor( string name )
			{
				// Same first-match scan over motors, used by InitializeNewMotor.
				foreach( Motor body in motors )
					if( body.Name == name )
						return body;
				return null;
			}

			/////////////////////////////////////////

			[Browsable( false )]
			[EditorBrowsable( EditorBrowsableState.Never )]
			public object _ChildrenInternalUserData
			{
				get { return childrenInternalUserData; }
				set
				{
					// The value is stored first, so children attached or created later get it too;
					// the loops then overwrite it on every current child.
					childrenInternalUserData = value;

					foreach( Body body in bodies )
						body._InternalUserData = value;
					foreach( Joint job in joints )
						job._InternalUserData = value;
					foreach( Motor motor in motors )
						motor._InternalUserData = value;
				}
			}

			/////////////////////////////////////////

			public void GetGlobalBounds( out Bounds result )
			{
				// One body copies that body's bounds; no bodies gives Bounds.Cleared; otherwise
				// the bounds start from body 0 and each further body's bounds are merged in with
				// Add.
				if( bodies.Length == 1 )
				{
					bodies[ 0 ].GetGlobalBounds( out result );
				}
				else if( bodies.Length == 0 )
				{
					result = Bounds.Cleared;
				}
				else
				{
					Bounds b;
					bodies[ 0 ].GetGlobalBounds( out b );
					for( int n = 1; n < bodies.Length; n++ )
					{
						Bounds b2; bodies[ n ].GetGlobalBounds( out b2 );
						b.Add( ref b2 );
					}
					result = b;
				}
			}

			public Bounds GetGlobalBounds()
			{
				Bounds result;
				// Convenience overload that returns the result of the out-parameter version.
				GetGlobalBounds( out result );
				return result;
			}

			/////////////////////////////////////////

			public void InternalCopyDataFrom( PhysicsModel source )
			{
				//copy bodies
				foreach( Body body in source.Bodies )
				{
					// Bodies are created in source order and appended, so the later index lookups
					// assume this model was empty before the call: source body i must become
					// bodies[i].
					Body newBody = scene.CreateBody();
					AddBody( newBody );
					// The body is appended before its data is copied, so it is already in the
					// array while InternalCopyDataFrom runs.
					newBody.InternalCopyDataFrom( body );
				}

				//copy joints
				foreach( Joint job in source.Joints )
				{
					// Each joint's bodies are found by their position in the source and taken at
					// the same position here, which keeps the copy's links separate from the
					// source objects.
					Body body1 = bodies[ Array.IndexOf( source.bodies, job.Body1 ) ];
					Body body2 = bodies[ Array.IndexOf( source.bodies, job.Body2 ) ];

					Joint newJob = scene.CreateJointByType( job.JointType, body1, body2 );

					AddJoint( newJob );
					newJob.OnCopyDataFrom( job );
				}

				//copy motors
				foreach( Motor motor in source.Motors )
				{
					Motor newMotor = null;
					switch( motor.MotorType )
					{
					case Motor.Type.Geared:
						{
							GearedMotor srcMsr = ( GearedMotor )motor;
							Joint srcJob = srcMsr.Joint;

							// The axis is carried over as an index, because axis values belong to
							// each joint; the index is turned back into the matching axis on the
							// copied joint.
							int jobAxisIndex = srcJob.GetAxisIndex( srcMsr.JointAxis );
							Joint newJob = joints[ Array.IndexOf( source.joints, srcJob ) ];
							Joint.RotationAxis newJobRotationAxis = ( Joint.RotationAxis )newJob.GetAxisByIndex( jobAxisIndex );

							newMotor = scene.CreateGearedMotor( newJob, newJobRotationAxis );
							break;
						}

					case Motor.Type.Servo:
						{
							ServoMotor srcMsr = ( ServoMotor )motor;
							Joint srcJob = srcMsr.Joint;

							int jobAxisIndex = srcJob.GetAxisIndex( srcMsr.JointAxis );
							// As for geared motors, the joint at the source joint's index is used,
							// relying on joints having been copied in the same order.
							Joint newJob = joints[ Array.IndexOf( source.joints, srcJob ) ];
							Joint.RotationAxis newJobRotationAxis = ( Joint.RotationAxis )newJob.GetAxisByIndex( jobAxisIndex );

							newMotor = scene.CreateServoMotor( newJob, newJobRotationAxis );
							break;
						}

					case Motor.Type.Attractor:
						{
							AttractorMotor srcMsr = ( AttractorMotor )motor;
							// Attractor motors are linked to the copied bodies by source position,
							// like joints.
							Body body1 = bodies[ Array.IndexOf( source.bodies, srcMsr.Body1 ) ];
							Body body2 = bodies[ Array.IndexOf( source.bodies, srcMsr.Body2 ) ];

							newMotor = scene.CreateAttractorMotor( body1, body2 );
							break;
						}

					default:
						Trace.Assert( false );
						break;
					}

					AddMotor( newMotor );
					// The motor is appended before OnCopyDataFrom copies the rest of its settings.
					newMotor.OnCopyDataFrom( motor );
				}
			}

			internal bool Load( FileSystem.TextBlock block, string fileName )
			{
				// The model data must sit under a "physicsModel" child; without it nothing is
				// created and false is returned.
				FileSystem.TextBlock physicsModel = block.FindChild( "physicsModel" );
				if( physicsModel == null )
				{
					Log.Error( "PhysicsModel.Load: \"physicsModel\" element not defined \"{0}\".", fileName );
					return false;
				}

				//create bodies
				foreach( FileSystem.TextBlock node in physicsModel.Children )
				{
					// "solid" is accepted as another name for a body block.
					if( node.Name == "body" || node.Name == "solid" )//back compatibility
					{
						Body newBody = scene.CreateBody();
						AddBody( newBody );

						// On the first failure the method returns false, and the items already
						// added stay in the arrays.
						if( !newBody.Load( node, fileName ) )
							return false;
					}
				}

				//create joints
				foreach( FileSystem.TextBlock node in physicsModel.Children )
				{
					if( node.Name == "joint" )
					{
						// Enum.Parse ignores case, so the lowercase type text written by Save
						// reads back; an unknown type makes Enum.Parse throw.
						Joint.Type type = ( Joint.Type )Enum.Parse( typeof( Joint.Type ), node.GetAttribute( "type" ), true );

						string body1Name = node.GetAttribute( "body1" );
						// When a "solid1" or "solid2" attribute is present it takes the place of
						// "body1" or "body2".
						if( node.IsAttributeExist( "solid1" ) )//back compatibility
							body1Name = node.GetAttribute( "solid1" );
						string body2Name = node.GetAttribute( "body2" );
						if( node.IsAttributeExist( "solid2" ) )//back compatibility
							body2Name = node.GetAttribute( "solid2" );

						Body body1 = GetBody( body1Name );
						Body body2 = GetBody( body2Name );
						// A missing body name fails the load with a logged error before any joint
						// is created for this node.
						if( body1 == null )
						{
							Log.Error( "Body with name \"{0}\" not exists \"{1}\"", body1Name, fileName );
							return false;
						}
						if( body2 == null )
						{
							Log.Error( "Body with name \"{0}\" not exists \"{1}\"", body2Name, fileName );
							return false;
						}

						Joint job = scene.CreateJointByType( type, body1, body2 );

						AddJoint( job );

						if( !job.OnLoad( node, fileName ) )
							return false;
					}
				}

				//create motors
				foreach( FileSystem.TextBlock node in physicsModel.Children )
				{
					if( node.Name == "motor" )
					{
						Motor.Type type = ( Motor.Type )Enum.Parse( typeof( Motor.Type ), node.GetAttribute( "type" ), true );

						Motor motor = null;
						switch( type )
						{
						case Motor.Type.Geared:
							{
								string jointName = node.GetAttribute( "joint" );
								// The axis is stored as an integer index; GetAxisByIndex turns it
								// back into the axis that Save turned into an index with
								// GetAxisIndex.
								int jointAxisIndex = int.Parse( node.GetAttribute( "jointAxis" ) );

								// The joint is looked up by name, which works because the joint
								// pass has already run.
								Joint joint = GetJoint( jointName );
								if( joint == null )
								{
									Log.Error( "Joint with name \"{0}\" not exists \"{1}\"", jointName, fileName );
									return false;
								}

								Joint.RotationAxis jointAxis = ( Joint.RotationAxis )joint.GetAxisByIndex( jointAxisIndex );

								motor = scene.CreateGearedMotor( joint, jointAxis );
							}
							break;

						case Motor.Type.Servo:
							{
								string jointName = node.GetAttribute( "joint" );
								int jointAxisIndex = int.Parse( node.GetAttribute( "jointAxis" ) );

								Joint joint = GetJoint( jointName );
								if( joint == null )
								{
									Log.Error( "Joint with name \"{0}\" not exists \"{1}\"", jointName, fileName );
									return false;
								}

								Joint.RotationAxis jointAxis = ( Joint.RotationAxis )joint.GetAxisByIndex( jointAxisIndex );

								motor = scene.CreateServoMotor( joint, jointAxis );
							}
							break;

						case Motor.Type.Attractor:
							{
								// Uses the same "solid1"/"solid2" fallback as joint blocks.
								string body1Name = node.GetAttribute( "body1" );
								if( node.IsAttributeExist( "solid1" ) )//back compatibility
									body1Name = node.GetAttribute( "solid1" );
								string body2Name = node.GetAttribute( "body2" );
								if( node.IsAttributeExist( "solid2" ) )//back compatibility
									body2Name = node.GetAttribute( "solid2" );

								Body body1 = GetBody( body1Name );
								Body body2 = GetBody( body2Name );
								if( body1 == null )
								{
									Log.Error( "Body with name \"{0}\" not exists \"{1}\"", body1Name, fileName );
									return false;
								}
								if( body2 == null )
								{
									Log.Error( "Body with name \"{0}\" not exists \"{1}\"", body2Name, fileName );
									return false;
								}

								motor = scene.CreateAttractorMotor( body1, body2 );
							}
							break;

						default:
							Trace.Assert( false );
							break;
						}

						// The motor is appended before OnLoad reads its own settings from the
						// node.
						AddMotor( motor );

						if( !motor.OnLoad( node, fileName ) )
							return false;
					}
				}

				// Reached only when every body, joint and motor node loaded without error.
				return true;
			}

			public void Save( FileSystem.TextBlock block )
			{
				// Writes one "physicsModel" child holding body, joint and motor blocks in array
				// order, the order that Load and LoadWorldSerialization read back.
				FileSystem.TextBlock physicsModel = block.AddChild( "physicsModel" );

				//save bodies
				foreach( Body body in Bodies )
				{
					FileSystem.TextBlock bodyBlock = physicsModel.AddChild( "body" );
					body.Save( bodyBlock );
				}

				//save joints
				foreach( Joint job in Joints )
				{
					FileSystem.TextBlock jobBlock = physicsModel.AddChild( "joint" );
					jobBlock.SetAttribute( "type", job.JointType.ToString().ToLower() );
					// Joints store their bodies by name, so body names must be unique for Load to
					// find the right body again, because GetBody returns the first match.
					jobBlock.SetAttribute( "body1", job.Body1.Name );
					jobBlock.SetAttribute( "body2", job.Body2.Name );
					job.OnSave( jobBlock );
				}

				//save motors
				foreach( Motor motor in Motors )
				{
					FileSystem.TextBlock motorBlock = physicsModel.AddChild( "motor" );
					// Type text is lowercased; Load parses it case-insensitively.
					motorBlock.SetAttribute( "type", motor.MotorType.ToString().ToLower() );

					switch( motor.MotorType )
					{
					case Motor.Type.Geared:
						{
							GearedMotor gearedMotor = ( GearedMotor )motor;
							// The axis is written as its index on the joint rather than as the
							// axis value, matching int.Parse plus GetAxisByIndex in Load.
							int jointAxisInteger = gearedMotor.Joint.GetAxisIndex( gearedMotor.JointAxis );
							motorBlock.SetAttribute( "joint", gearedMotor.Joint.Name );
							motorBlock.SetAttribute( "jointAxis", jointAxisInteger.ToString() );
						}
						break;

					case Motor.Type.Servo:
						{
							ServoMotor servoMotor = ( ServoMotor )motor;
							int jointAxisInteger = servoMotor.Joint.GetAxisIndex( servoMotor.JointAxis );
							motorBlock.SetAttribute( "joint", servoMotor.Joint.Name );
							motorBlock.SetAttribute( "jointAxis", jointAxisInteger.ToString() );
						}
						break;

					case Motor.Type.Attractor:
						{
							AttractorMotor attractorMotor = ( AttractorMotor )motor;
							// Attractor motors store their two body names instead of a joint and
							// axis.
							motorBlock.SetAttribute( "body1", attractorMotor.Body1.Name );
							motorBlock.SetAttribute( "body2", attractorMotor.Body2.Name );
						}
						break;

					default:
						Trace.Assert( false );
						break;
					}

					// Each motor writes its own settings after the reference attributes.
					motor.OnSave( motorBlock );
				}
			}

			/// <summary>
			/// Loads the world serialization of the model as children of a block.
			/// </summary>
			/// <param name="block">The block to load.</param>
			public void LoadWorldSerialization( FileSystem.TextBlock block )
			{
				if( ModelDeclaration == null )
					Log.Fatal( "PhysicsModel: LoadWorldSerialization: ModelDeclaration == null." );

				// No "physicsModelData" child means nothing is loaded and no error is raised.
				FileSystem.TextBlock modelBlock = block.FindChild( "physicsModelData" );
				if( modelBlock != null )
				{
					//load bodies
					{
						// The nth "body" block goes to Bodies[n]; children with other names are
						// skipped, extra body blocks are ignored by the break, and bodies without
						// a block keep their state.
						int n = 0;
						foreach( FileSystem.TextBlock bodyBlock in modelBlock.Children )
						{
							if( bodyBlock.Name != "body" )
								continue;
							if( n == Bodies.Length )
								break;

							Body body = Bodies[ n ];
							body.InternalLoadWorldSerialization( bodyBlock );

							n++;
						}
					}

					//load joints
					{
						// Joints use the same position-based matching: the nth "joint" block goes
						// to Joints[n].
						int n = 0;
						foreach( FileSystem.TextBlock jointBlock in modelBlock.Children )
						{
							if( jointBlock.Name != "joint" )
								continue;
							if( n == Joints.Length )
								break;

							Joint job = Joints[ n ];
							job.OnLoadWorldSerialization( jointBlock );

							n++;
						}
					}

					//load motors
					{
						// Motors use the same position-based matching: the nth "motor" block goes
						// to Motors[n].
						int n = 0;
						foreach( FileSystem.TextBlock motorBlock in modelBlock.Children )
						{
							if( motorBlock.Name != "motor" )
								continue;
							if( n == Motors.Length )
								break;

							Motor motor = Motors[ n ];
							motor.OnLoadWorldSerialization( motorBlock );

							n++;
						}
					}
				}
			}

			/// <summary>
			/// Saves the world serialization of the model as children of a block.
			/// </summary>
			/// <param name="block">The block to save.</param>
			public void SaveWorldSerialization( FileSystem.TextBlock block )
			{
				if( ModelDeclaration == null )
					Log.Fatal( "PhysicsModel: SaveWorldSerialization: ModelDeclaration == null." );

				// Each item is saved with the declaration item at the same index; items past the
				// declaration's count are not written, so 5 bodies against a 3-body declaration
				// give 3 body blocks.
				FileSystem.TextBlock modelBlock = block.AddChild( "physicsModelData" );

				//save bodies
				for( int n = 0; n < Bodies.Length; n++ )
				{
					Body body = Bodies[ n ];
					if( n < ModelDeclaration.Bodies.Length )
					{
						Body declarationBody = ModelDeclaration.Bodies[ n ];

						FileSystem.TextBlock bodyBlock = modelBlock.AddChild( "body" );
						body.InternalSaveWorldSerialization( declarationBody, bodyBlock );
					}
				}

				//save joints
				for( int n = 0; n < Joints.Length; n++ )
				{
					Joint job = Joints[ n ];
					// Joints past the declaration's joint count are skipped, as for bodies.
					if( n < ModelDeclaration.Joints.Length )
					{
						Joint declarationJoint = ModelDeclaration.Joints[ n ];

						FileSystem.TextBlock jointBlock = modelBlock.AddChild( "joint" );
						job.OnSaveWorldSerialization( declarationJoint, jointBlock );
					}
				}

				//save motors
				for( int n = 0; n < Motors.Length; n++ )
				{
					Motor motor = Motors[ n ];
					// Motors past the declaration's motor count are skipped, as for bodies and
					// joints.
					if( n < ModelDeclaration.Motors.Length )
					{
						Motor declarationMotor = ModelDeclaration.Motors[ n ];

						FileSystem.TextBlock motorBlock = modelBlock.AddChild( "motor" );
						motor.OnSaveWorldSerialization( declarationMotor, motorBlock );
					}
				}
			}

			/////////////////////////////////////////

			/// <summary>
			/// Pushes the model recursive to the physics world to update changes.
			/// </summary>
			public void PushToWorld()
			{
				// Bodies go first, then joints, then motors, so each item is marked pushed after
				// the items it references.
				foreach( Body body in Bodies )
					body.PushedToWorld = true;
				foreach( Joint job in Joints )
					job.PushedToWorld = true;
				foreach( Motor motor in Motors )
					motor.PushedToWorld = true;
			}

			/// <summary>
			/// Pops all model's objects from the physics world.
			/// </summary>
			public void PopFromWorld()
			{
				// Reverse of PushToWorld: motors, then joints, then bodies, so dependents are
				// cleared before what they reference.
				foreach( Motor motor in Motors )
					motor.PushedToWorld = false;
				foreach( Joint job in Joints )
					job.PushedToWorld = false;
				foreach( Body body in Bodies )
					body.PushedToWorld = false;
			}

			/// <summary>
			/// Resets the transform after the given model declaration and position and rotation.
			/// </summary>
			/// <param name="position">The position where the model will be.</param>
			/// <param name="rotation">The rotation where the model will be.</param>
			public void ResetTransformFromModelDeclaration( ref Vec3 position, ref Quat rotation )
			{
				if( modelDeclaration == null )
					Log.Fatal( "PhysicsModel: ResetTransformFromModelDeclaration: modelDeclaration == null." );
				// Body and joint counts must equal the declaration's, because items are paired by
				// index below; motors are not checked or reset.
				if( modelDeclaration.Bodies.Length != bodies.Length )
					Log.Fatal( "PhysicsModel: ResetTransformFromModelDeclaration: modelDeclaration.Bodies.Length != bodies.Length." );
				if( modelDeclaration.Joints.Length != joints.Length )
					Log.Fatal( "PhysicsModel: ResetTransformFromModelDeclaration: modelDeclaration.Joints.Length != joints.Length." );

				//reset transform for bodies
				for( int n = 0; n < bodies.Length; n++ )
				{
					Body body = bodies[ n ];
					Body declarationBody = modelDeclaration.Bodies[ n ];

					Vec3 declarationPosition = declarationBody.Position;
					Quat declarationRotation = declarationBody.Rotation;

					// The declaration position is combined with the model rotation and then offset
					// by the model position, and the model rotation is composed with the
					// declaration rotation. With identity rotation, position (10,0,0) and
					// declaration position (0,2,0), the body lands at (10,2,0).
					Vec3 resultPosition; Quat.Multiply( ref declarationPosition, ref rotation, out resultPosition );
					Vec3.Add( ref position, ref resultPosition, out resultPosition );
					Quat resultRotation; Quat.Multiply( ref rotation, ref declarationRotation, out resultRotation );

					body.SetTransform( resultPosition, resultRotation );
				}

				//reset transform for joints
				for( int n = 0; n < joints.Length; n++ )
				{
					Joint job = joints[ n ];
					Joint declarationJob = modelDeclaration.Joints[ n ];

					// Each joint gets its declaration joint and the same model transform and
					// updates itself through OnResetTransformFromModelDeclaration.
					job.OnResetTransformFromModelDeclaration( declarationJob, ref position, ref rotation );
				}
			}

		}
	}
}
