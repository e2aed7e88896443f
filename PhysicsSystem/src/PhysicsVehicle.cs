using System;
using System.Collections.Generic;
using Engine.MathEx;
using Engine.Utils;
using System.ComponentModel;

namespace Engine.PhysicsSystem
{
	/// <summary>
	/// Represents a vehicles that consists from four wheels.
	/// </summary>
	public abstract class PhysicsVehicle : IDisposable
	{
		/// <summary>
		/// Defines the distribution of torque between wheels.
		/// </summary>
		public enum DifferentialTypes
		{
			/// <summary>
			/// All Wheel Drive.
			/// Torque is evenly distributed over both front wheels and rear wheels.
			/// A differential is used between the front and rear wheels to allow them 
			/// to rotate at different speeds.A limited slip differential divides torque 
			/// between left and right wheels according to their slip rates but limits 
			/// the difference in wheel rotation speed between left and right wheels.
			/// </summary>
			LimitedSlipAllWheelDrive,
			/// <summary>
			/// Front Wheel Drive.
			/// Torque is evenly distributed between both front wheels. A limited slip 
			/// differential divides torque between left and right wheels according to 
			/// their slip rates but limits the difference in wheel rotation speed between 
			/// left and right wheels.
			/// </summary>
			LimitedSlipFrontWheelDrive,
			/// <summary>
			/// Rear Wheel Drive.
			/// Torque is evenly distributed between both rear wheels.A limited slip differential 
			/// divides torque between left and right wheels according to their slip rates but limits 
			/// the difference in wheel rotation speed between left and right wheels.
			/// </summary>
			LimitedSlipRearWheelDrive,
			/// <summary>
			/// All Wheel Drive.
			/// Torque is evenly distributed over both front wheels and rear wheels.
			/// A differential is used between the front and rear wheels to allow them 
			/// to rotate at different speeds. An open differential divides torque evenly 
			/// between left and right wheels even though they may spin at different rates. 
			/// In open differentials, the speed of the slower wheel determines the speed of the faster wheel.
			/// </summary>
			OpenAllWheelDrive,
			/// <summary>
			/// Front Wheel Drive.
			/// Torque is evenly distributed between both front wheels. A single open differential
			/// divides torque evenly between left and right wheels even though they may spin at 
			/// different rates. In open differentials, the speed of the slower wheel determines 
			/// the speed of the faster wheel.
			/// </summary>
			OpenFrontWheelDrive,
			/// <summary>
			/// Rear Wheel Drive.
			/// Torque is evenly distributed between both rear wheels.A single open differential 
			/// divides torque evenly between left and right wheels even though they may spin at 
			/// different rates. In open differentials, the speed of the slower wheel determines 
			/// the speed of the faster wheel.
			/// </summary>
			OpenRearWheelDrive,
		}

		/// <summary>
		/// Defines the normalized sets of interrelated parameters that specify which particular vehicle will be constructed. 
		/// </summary>
		public class InitDataClass
		{
			/// <summary>
			/// Engine torque against engine revolutions curve item.
			/// </summary>
			public class EngineTorqueCurveItem
			{
				float normalizedTorque;
				float normalizedRev;

				public EngineTorqueCurveItem( float normalizedTorque, float normalizedRev )
				{
					this.normalizedTorque = normalizedTorque;
					this.normalizedRev = normalizedRev;
				}

				public float NormalizedTorque
				{
					get { return normalizedTorque; }
					set { normalizedTorque = value; }
				}

				public float NormalizedRev
				{
					get { return normalizedRev; }
					set { normalizedRev = value; }
				}
				
				public override string ToString()
				{
					return string.Format( "Torque " + NormalizedTorque + ", Rev " + NormalizedRev );
				}
			}

			/// <summary>
			/// Gear item. Number and ratio.
			/// </summary>
			public class GearItem
			{
				int number;
				float ratio;

				public GearItem( int number, float ratio )
				{
					this.number = number;
					this.ratio = ratio;
				}

				public int Number
				{
					get { return number; }
					set { number = value; }
				}

				public float Ratio
				{
					get { return ratio; }
					set { ratio = value; }
				}

				public override string ToString()
				{
					return string.Format( "Gear " + Number + ", Ratio " + Ratio );
				}
			}

			/// <summary>
			/// Tire friction multiplier item.
			/// </summary>
			public class TireFrictionMultiplierItem
			{
				/// <summary>
				/// Both defaults are overwritten by the only constructor.
				/// </summary>
				string surfaceMaterialName = "";
				float value = 1;

				public TireFrictionMultiplierItem( string surfaceMaterialName, float value )
				{
					this.surfaceMaterialName = surfaceMaterialName;
					this.value = value;
				}

				public string SurfaceMaterialName
				{
					get { return surfaceMaterialName; }
					set { surfaceMaterialName = value; }
				}

				public float Value
				{
					get { return value; }
					set { this.value = value; }
				}

				public override string ToString()
				{
					return surfaceMaterialName + "; " + this.value;
				}
			}

			/// <summary>
			/// Defines wheel of the vehicle. It consists from the set of interrelated initiation parameters.
			/// </summary>
			public class WheelItem
			{
				WheelNames index;
				float mass = 20;
				float wheelDampingRate = .25f;
				float wheelMaxBrakeTorque = 1500;
				/// <summary>
				/// This defaults to 0, as wheelMaxSteer below defaults to zero degrees, so a wheel
				/// neither handbrakes nor steers until these are set.
				/// </summary>
				float wheelMaxHandBrakeTorque;
				Degree wheelMaxSteer;
				Degree wheelToeAngle;
				float suspensionSpringStrength = 35000;
				float suspensionSpringDamperRate = 4500;
				float suspensionMaxCompression = .3f;
				float suspensionMaxDroop = .1f;
				float suspensionSprungMassCoefficient = .25f;
				Vec3 suspensionForceApplicationPointOffset = new Vec3( 0, 0, 0 );
				Vec3 tireForceApplicationPointOffset = new Vec3( 0, 0, 0 );
				float tireLatStiffX = 2;
				float tireLatStiffY = 18;
				float tireLongitudinalStiffnessPerUnitGravity = 1000;
				float tireCamberStiffness = 57;
				float frictionVsSlipGraphZeroLongitudinalSlip = 1;
				float frictionVsSlipGraphLongitudinalSlipWithMaximumFriction = .1f;
				float frictionVsSlipGraphMaximumFriction = 1;
				float frictionVsSlipGraphEndPointOfGraph = 1;
				float frictionVsSlipGraphValueOfFrictionForSlipsGreaterThanEndPointOfGraph = 1;

				/// <summary>
				/// A special constructor.
				/// </summary>
				/// <param name="index"></param>
				internal WheelItem( WheelNames index )
				{
					// The constructor is internal, so wheel items come from the four fixed fields
					// of InitDataClass, each tagged with its WheelNames value.
					this.index = index;
				}

				public override string ToString()
				{
					return "Wheel: " + index;
				}

				public float Mass
				{
					get { return mass; }
					set
					{
						// Lower bounds of .0001 keep these values strictly positive, while the
						// setters that clamp at 0 allow zero. Values are clamped silently and no
						// error is raised.
						if( value < .0001f )
							value = .0001f;
						mass = value;
					}
				}

				public float WheelDampingRate
				{
					get { return wheelDampingRate; }
					set
					{
						if( value < 0 )
							value = 0;
						wheelDampingRate = value;
					}
				}

				public float WheelMaxBrakeTorque
				{
					get { return wheelMaxBrakeTorque; }
					set
					{
						if( value < 0 )
							value = 0;
						wheelMaxBrakeTorque = value;
					}
				}

				public float WheelMaxHandBrakeTorque
				{
					get { return wheelMaxHandBrakeTorque; }
					set
					{
						if( value < 0 )
							value = 0;
						wheelMaxHandBrakeTorque = value;
					}
				}

				public Degree WheelMaxSteer
				{
					get { return wheelMaxSteer; }
					set
					{
						// Steer stays in 0..89.9999 degrees, so it is never negative and never
						// reaches a right angle.
						if( value < new Degree( 0 ) )
							value = new Degree( 0 );
						if( value > new Degree( 89.9999f ) )
							value = new Degree( 89.9999f );
						wheelMaxSteer = value;
					}
				}

				public Degree WheelToeAngle
				{
					get { return wheelToeAngle; }
					set
					{
						// Unlike steer, toe may be negative, in the range -89.9999..89.9999
						// degrees.
						if( value < new Degree( -89.9999f ) )
							value = new Degree( -89.9999f );
						if( value > new Degree( 89.9999f ) )
							value = new Degree( 89.9999f );
						wheelToeAngle = value;
					}
				}

				public float SuspensionSpringStrength
				{
					get { return suspensionSpringStrength; }
					set
					{
						if( value < .0001f )
							value = .0001f;
						suspensionSpringStrength = value;
					}
				}

				public float SuspensionSpringDamperRate
				{
					get { return suspensionSpringDamperRate; }
					set
					{
						if( value < 0 )
							value = 0;
						suspensionSpringDamperRate = value;
					}
				}

				public float SuspensionMaxCompression
				{
					get { return suspensionMaxCompression; }
					set
					{
						if( value < .0001f )
							value = .0001f;
						suspensionMaxCompression = value;
					}
				}

				public float SuspensionMaxDroop
				{
					get { return suspensionMaxDroop; }
					set
					{
						if( value < .0001f )
							value = .0001f;
						suspensionMaxDroop = value;
					}
				}
				public float SuspensionSprungMassCoefficient
				{
					get { return suspensionSprungMassCoefficient; }
					set
					{
						if( value < .0001f )
							value = .0001f;
						suspensionSprungMassCoefficient = value;
					}
				}

				public Vec3 SuspensionForceApplicationPointOffset
				{
					get { return suspensionForceApplicationPointOffset; }
					set { suspensionForceApplicationPointOffset = value; }
				}

				public Vec3 TireForceApplicationPointOffset
				{
					get { return tireForceApplicationPointOffset; }
					set { tireForceApplicationPointOffset = value; }
				}

				public float TireLatStiffX
				{
					get { return tireLatStiffX; }
					set
					{
						if( value < .0001f )
							value = .0001f;
						tireLatStiffX = value;
					}
				}

				public float TireLatStiffY
				{
					get { return tireLatStiffY; }
					set
					{
						if( value < .0001f )
							value = .0001f;
						tireLatStiffY = value;
					}
				}

				public float TireLongitudinalStiffnessPerUnitGravity
				{
					get { return tireLongitudinalStiffnessPerUnitGravity; }
					set
					{
						if( value < .0001f )
							value = .0001f;
						tireLongitudinalStiffnessPerUnitGravity = value;
					}
				}

				public float TireCamberStiffness
				{
					get { return tireCamberStiffness; }
					set
					{
						if( value < 0 )
							value = 0;
						tireCamberStiffness = value;
					}
				}

				public float FrictionVsSlipGraphZeroLongitudinalSlip
				{
					get { return frictionVsSlipGraphZeroLongitudinalSlip; }
					set
					{
						if( value < .0001f )
							value = .0001f;
						frictionVsSlipGraphZeroLongitudinalSlip = value;
					}
				}

				public float FrictionVsSlipGraphLongitudinalSlipWithMaximumFriction
				{
					get { return frictionVsSlipGraphLongitudinalSlipWithMaximumFriction; }
					set
					{
						if( value < .0001f )
							value = .0001f;
						frictionVsSlipGraphLongitudinalSlipWithMaximumFriction = value;
					}
				}

				/// <summary>
				/// The last three friction graph values are stored unclamped, unlike the first two.
				/// </summary>
				public float FrictionVsSlipGraphMaximumFriction
				{
					get { return frictionVsSlipGraphMaximumFriction; }
					set { frictionVsSlipGraphMaximumFriction = value; }
				}

				public float FrictionVsSlipGraphEndPointOfGraph
				{
					get { return frictionVsSlipGraphEndPointOfGraph; }
					set { frictionVsSlipGraphEndPointOfGraph = value; }
				}

				public float FrictionVsSlipGraphValueOfFrictionForSlipsGreaterThanEndPointOfGraph
				{
					get { return frictionVsSlipGraphValueOfFrictionForSlipsGreaterThanEndPointOfGraph; }
					set { frictionVsSlipGraphValueOfFrictionForSlipsGreaterThanEndPointOfGraph = value; }
				}
			}

			/// <summary>
			/// Left unassigned, this defaults to the first enum member, LimitedSlipAllWheelDrive.
			/// </summary>
			DifferentialTypes differentialType;
			float massChassis = 1500;
			float differentialFrontRearSplit = .45f;
			float differentialFrontLeftRightSplit = .5f;
			float differentialRearLeftRightSplit = .5f;
			float differentialCenterBias = 1.3f;
			float differentialFrontBias = 1.3f;
			float differentialRearBias = 1.3f;
			float enginePeakTorque = 500;
			float engineMaxRPM = 6000;
			float engineDampingRateFullThrottle = .15f;
			float engineDampingRateZeroThrottleClutchEngaged = 2;
			float engineDampingRateZeroThrottleClutchDisengaged = .35f;
			List<EngineTorqueCurveItem> engineTorqueCurve = new List<EngineTorqueCurveItem>();
			List<GearItem> gears = new List<GearItem>();
			float gearsSwitchTime = .5f;
			float clutchStrength = 10;
			float ackermannSteerAccuracy = 1;
			WheelItem wheelFrontLeft = new WheelItem( WheelNames.FrontLeft );
			WheelItem wheelFrontRight = new WheelItem( WheelNames.FrontRight );
			WheelItem wheelRearLeft = new WheelItem( WheelNames.RearLeft );
			WheelItem wheelRearRight = new WheelItem( WheelNames.RearRight );
			List<TireFrictionMultiplierItem> tireFrictionMultipliers = new List<TireFrictionMultiplierItem>();

			public float MassChassis
			{
				get { return massChassis; }
				set
				{
					if( value < .0001f )
						value = .0001f;
					massChassis = value;
				}
			}

			public DifferentialTypes DifferentialType
			{
				get { return differentialType; }
				set { differentialType = value; }
			}

			public float DifferentialFrontRearSplit
			{
				get { return differentialFrontRearSplit; }
				set
				{
					// Saturate limits the split to the 0..1 range. The default .45 is the value
					// written as the front/rear split.
					MathFunctions.Saturate( ref value );
					differentialFrontRearSplit = value;
				}
			}

			public float DifferentialFrontLeftRightSplit
			{
				get { return differentialFrontLeftRightSplit; }
				set
				{
					MathFunctions.Saturate( ref value );
					differentialFrontLeftRightSplit = value;
				}
			}

			public float DifferentialRearLeftRightSplit
			{
				get { return differentialRearLeftRightSplit; }
				set
				{
					MathFunctions.Saturate( ref value );
					differentialRearLeftRightSplit = value;
				}
			}

			public float DifferentialCenterBias
			{
				get { return differentialCenterBias; }
				set
				{
					// Bias values below 1 are raised to 1.
					if( value < 1 )
						value = 1;
					differentialCenterBias = value;
				}
			}

			public float DifferentialFrontBias
			{
				get { return differentialFrontBias; }
				set
				{
					if( value < 1 )
						value = 1;
					differentialFrontBias = value;
				}
			}

			public float DifferentialRearBias
			{
				get { return differentialRearBias; }
				set
				{
					if( value < 1 )
						value = 1;
					differentialRearBias = value;
				}
			}

			public float EnginePeakTorque
			{
				get { return enginePeakTorque; }
				set
				{
					if( value < .0001f )
						value = .0001f;
					enginePeakTorque = value;
				}
			}

			public float EngineMaxRPM
			{
				get { return engineMaxRPM; }
				set
				{
					if( value < .0001f )
						value = .0001f;
					engineMaxRPM = value;
				}
			}

			public float EngineDampingRateFullThrottle
			{
				get { return engineDampingRateFullThrottle; }
				set
				{
					if( value < .0001f )
						value = .0001f;
					engineDampingRateFullThrottle = value;
				}
			}

			public float EngineDampingRateZeroThrottleClutchEngaged
			{
				get { return engineDampingRateZeroThrottleClutchEngaged; }
				set
				{
					if( value < .0001f )
						value = .0001f;
					engineDampingRateZeroThrottleClutchEngaged = value;
				}
			}

			public float EngineDampingRateZeroThrottleClutchDisengaged
			{
				get { return engineDampingRateZeroThrottleClutchDisengaged; }
				set
				{
					if( value < .0001f )
						value = .0001f;
					engineDampingRateZeroThrottleClutchDisengaged = value;
				}
			}

			/// <summary>
			/// Only the reference is read-only. Callers edit the list in place, and its items are
			/// not validated or sorted here.
			/// </summary>
			public List<EngineTorqueCurveItem> EngineTorqueCurve
			{
				get { return engineTorqueCurve; }
			}

			public List<GearItem> Gears
			{
				get { return gears; }
			}

			public float GearsSwitchTime
			{
				get { return gearsSwitchTime; }
				set
				{
					if( value < 0 )
						value = 0;
					gearsSwitchTime = value;
				}
			}

			public float ClutchStrength
			{
				get { return clutchStrength; }
				set
				{
					if( value < .0001f )
						value = .0001f;
					clutchStrength = value;
				}
			}

			public float AckermannSteerAccuracy
			{
				get { return ackermannSteerAccuracy; }
				set
				{
					MathFunctions.Saturate( ref value );
					ackermannSteerAccuracy = value;
				}
			}

			public WheelItem WheelFrontLeft
			{
				get { return wheelFrontLeft; }
			}

			public WheelItem WheelFrontRight
			{
				get { return wheelFrontRight; }
			}

			public WheelItem WheelRearLeft
			{
				get { return wheelRearLeft; }
			}

			public WheelItem WheelRearRight
			{
				get { return wheelRearRight; }
			}

			/// <summary>
			/// Surface names are not checked for duplicates or empties here.
			/// </summary>
			public List<TireFrictionMultiplierItem> TireFrictionMultipliers
			{
				get { return tireFrictionMultipliers; }
			}

			/// <summary>
			/// Gets the wheel item by its index. Returns null for an unknown index.
			/// </summary>
			public WheelItem GetWheelItem( int wheelIndex )
			{
				// Indices follow the WheelNames values: 0 FrontLeft, 1 FrontRight, 2 RearLeft, 3
				// RearRight. Any other index gives null, so callers looping past WheelCount get
				// null.
				switch( wheelIndex )
				{
				case 0:
					return WheelFrontLeft;
				case 1:
					return WheelFrontRight;
				case 2:
					return WheelRearLeft;
				case 3:
					return WheelRearRight;
				default:
					return null;
				}
			}

			/// <summary>
			/// Finds the gear with the given number. Returns null if there is no such gear.
			/// </summary>
			public GearItem FindGearByNumber( int number )
			{
				// Linear scan that returns the first gear with a matching number. If the list
				// holds duplicate numbers, the later ones are never found, because the list itself
				// does not reject duplicates.
				for( int n = 0; n < gears.Count; n++ )
				{
					if( gears[ n ].Number == number )
						return gears[ n ];
				}
				return null;
			}
		}

		/// <summary>
		/// Defines a way of vehicle control.
		/// </summary>
		public enum InputDataTypes
		{
			/// <summary>
			/// Analog values of accelerating, braking and steering. 
			/// </summary>
			Analog,
			/// <summary>
			/// Digital values of accelerating, braking and steering. 
			/// </summary>
			Digital
		}

		/// <summary>
		/// Vehicle settings for smoothing input of keyboard or controller.
		/// </summary>
		public class InputSmoothingSettings
		{
			/// <summary>
			/// These rates are stored exactly as given, with no clamping, so zero or negative
			/// values reach SetInputData unchanged.
			/// </summary>
			float riseRateAccel = 3;
			float riseRateBrake = 3;
			float riseRateSteer = 2.5f;
			float riseRateHandbrake = 10;

			float fallRateAccel = 5;
			float fallRateBrake = 5;
			float fallRateSteer = 5;
			float fallRateHandbrake = 10;


			public float RiseRateAccel
			{
				get { return riseRateAccel; }
				set { riseRateAccel = value; }
			}

			/// <summary>
			/// Gets or sets a rising rate of braking pedal.
			/// </summary>
			public float RiseRateBrake
			{
				get { return riseRateBrake; }
				set { riseRateBrake = value; }
			}

			public float RiseRateSteer
			{
				get { return riseRateSteer; }
				set { riseRateSteer = value; }
			}

			public float RiseRateHandbrake
			{
				get { return riseRateHandbrake; }
				set { riseRateHandbrake = value; }
			}

			public float FallRateAccel
			{
				get { return fallRateAccel; }
				set { fallRateAccel = value; }
			}

			public float FallRateBrake
			{
				get { return fallRateBrake; }
				set { fallRateBrake = value; }
			}

			public float FallRateSteer
			{
				get { return fallRateSteer; }
				set { fallRateSteer = value; }
			}

			public float FallRateHandbrake
			{
				get { return fallRateHandbrake; }
				set { fallRateHandbrake = value; }
			}
		}

		/// <summary>
		/// Defines names of wheels of the vehicle. This class is used for identification of wheels. 
		/// </summary>
		public enum WheelNames : int
		{
			FrontLeft,
			FrontRight,
			RearLeft,
			RearRight
		}

		PhysicsScene scene;

		Body baseBody;

		int wheelCount;

		bool disposed;

		internal LinkedListNode<PhysicsVehicle> baseNode;
		

		/// <summary>
		/// Creates a vehicle. Do not use the constructor directly. Use PhysicsScene.CreateVehicle().
		/// </summary>
		protected PhysicsVehicle( PhysicsScene scene, Body baseBody )
		{
			this.scene = scene;
			this.baseBody = baseBody;
			// Fixed at four. This matches the four WheelItem fields, the 0..3 cases in
			// GetWheelItem and the WheelNames values.
			wheelCount = 4;

			// One node is created for the vehicle's lifetime and reused on every push, so it must
			// never be linked into any other list.
			baseNode = new LinkedListNode<PhysicsVehicle>( this );
		}

		/// <summary>
		/// Releases resources of the vehicle.
		/// </summary>
		public void Dispose()
		{
			// Disposing unpushes the vehicle through the PushedToWorld setter, so it leaves the
			// scene list (or the removal queue) and OnUpdatePushedToWorld runs. The disposed flag
			// makes later calls do nothing except SuppressFinalize.
			if( !disposed )
			{
				//remove from the physical scene
				PushedToWorld = false;

				disposed = true;
			}
			GC.SuppressFinalize( this );
		}


		/// <summary>
		/// Gets linked scene.
		/// </summary>
		[Browsable( false )]
		public PhysicsScene Scene
		{
			get { return scene; }
		}

		/// <summary>
		/// Gets linked body.
		/// </summary>
		[Browsable( false )]
		public Body BaseBody
		{
			get { return baseBody; }
		}

		/// <summary>
		/// Gets wheel count.
		/// </summary>
		public int WheelCount
		{
			get { return wheelCount; }
		}

		/// <summary>
		/// Gets the source data of the vehicle.
		/// </summary>
		public InitDataClass InitData
		{
			// The property always returns the same instance created with the field, so edits
			// through it change this vehicle's live configuration rather than a copy.
			get { return initData; }
		}

		/// <summary>
		/// Gets the vehicle disposing state.
		/// </summary>
		[Browsable( false )]
		public bool IsDisposed
		{
			get { return disposed; }
		}

		bool pushedToWorld;

		/// <summary>
		/// Gets or sets to push the vehicle to the physical scene.
		/// </summary>
		public bool PushedToWorld
		{
			get { return pushedToWorld; }
			set
			{
				// This guard is required by the list handling below. A LinkedListNode can belong
				// to one list only, so adding baseNode twice throws InvalidOperationException, and
				// LinkedList.Remove on an unlinked node throws as well. A repeated false would
				// also queue the vehicle twice.
				if( pushedToWorld == value )
					return;
				// The field is set before the list work and before OnUpdatePushedToWorld, so the
				// override already sees the new state in both directions.
				pushedToWorld = value;

				// Adding and removal go through the same preallocated baseNode. While the scene
				// reports a running simulation, the vehicle is queued on vehiclesToDelete
				// instead of being unlinked, so vehicles does not change under a running
				// simulation. The node therefore stays in vehicles until the scene drains that
				// queue.
				if( pushedToWorld )
				{
					//vehicles list adding
					scene.vehicles.AddLast( baseNode );
				}
				else
				{
					//vehicles list removing
					if( scene.insideAfterSimulate )
						scene.vehiclesToDelete.Add( this );
					else
						scene.vehicles.Remove( baseNode );
				}

				//additional usage create/delete from core
				OnUpdatePushedToWorld();
			}
		}

		/// <summary>
		/// To be implemented in the inherited class. Called when update the PushedToWorld property.
		/// </summary>
		protected abstract void OnUpdatePushedToWorld();



		bool autoGear = true;

		/// <summary>
		/// Gets or sets to use auto gearing in the vehicle.
		/// </summary>
		public bool AutoGear
		{
			get { return autoGear; }
			set
			{
				// OnUpdateAutoGearSettings runs only on an actual change, so assigning the current
				// value does not reach the implementation.
				if( autoGear == value )
					return;
				autoGear = value;

				OnUpdateAutoGearSettings();
			}
		}

		/// <summary>
		/// To be implemented in the inherited class. Called when update the AutoGear property.
		/// </summary>
		protected abstract void OnUpdateAutoGearSettings();


		bool enableUpdate = true;

		/// <summary>
		/// Gets or sets to enable update of the vehicle.
		/// </summary>
		public bool EnableUpdate
		{
			get { return enableUpdate; }
			// A plain flag with no callback, unlike PushedToWorld and AutoGear.
			set { enableUpdate = value; }
		}

		/// <summary>
		/// Called by PhysicsScene when it updates vehicles.
		/// </summary>
		protected internal virtual void OnUpdate() { }


		/// <summary>
		/// Sets a way of vehicle control.
		/// </summary>
		/// <param name="inputType">Analog values of accelerating, braking and steering or digital values.</param>
		/// <param name="smoothingSettings">The input smoothing setting object.</param>
		/// <param name="steerVsForwardSpeedTable">A table steer with forward speed. If it is null then the table is not used.</param>
		/// <param name="accel">A value of accelerating.</param>
		/// <param name="brake">A value of braking.</param>
		/// <param name="steer">A value of steering.</param>
		/// <param name="handbrake">A value of pulling the hendbrake.</param>
		public abstract void SetInputData( InputDataTypes inputType,
			InputSmoothingSettings smoothingSettings, Pair<float, float>[] steerVsForwardSpeedTable,
			float accel, float brake, float steer, float handbrake );

		/// <summary>
		/// Called when getting the vehicle to the state rest.
		/// </summary>
		public abstract void SetToRestState();

		/// <summary>
		/// Called when forceing the vehicle to change gear.
		/// </summary>
		public abstract void ForceGearChange( int gear );

		/// <summary>
		/// Called to start the vehicle to change gear.
		/// </summary>
		public abstract void StartGearChange( int gear );

		//debug visualization
		public void DebugRender( DebugGeometry debugGeometry, float timeInterpolate, float alpha, bool simpleGeometry,
			bool specialColorEnabled, ColorValue specialColor )
		{
			// Nothing is drawn unless the vehicle is pushed to the scene.
			if( pushedToWorld )
			{
				if( specialColorEnabled )
					debugGeometry.Color = specialColor;
				else
				{
					// Without a special color, a sleeping body is drawn blue and an awake one
					// green, both with the given alpha. specialColor is used as passed, including
					// its own alpha.
					if( baseBody.Sleeping )
						debugGeometry.Color = new ColorValue( 0, 0, 1, alpha );
					else
						debugGeometry.Color = new ColorValue( 0, 1, 0, alpha );
				}

				Radian[] steerAngles = GetWheelsSteer();
				Radian[] rotationAngles = GetWheelsRotationAngle();
				float[] jounceAngles = GetWheelsSuspensionJounce();

				// Blends the previous and current physics pose by timeInterpolate, where 0 gives
				// the old pose and 1 the new one. For example, with OldPosition (0,0,0), Position
				// (4,0,0) and timeInterpolate 0.25, the wheels are drawn at (1,0,0).
				Vec3 position = baseBody.OldPosition * ( 1 - timeInterpolate ) + baseBody.Position * timeInterpolate;
				// Rotation uses Slerp rather than a linear blend, so the interpolated orientation
				// stays a unit rotation.
				Quat rotation = Quat.Slerp( baseBody.OldRotation, baseBody.Rotation, timeInterpolate );

				Mat4 bodyTransform = new Mat4( rotation.ToMat3(), position );

				// Wheel n is drawn from baseBody.Shapes[n], so the body's first WheelCount shapes
				// must be the wheels in WheelNames order. Every array returned by the wheel
				// getters above needs at least WheelCount entries. Shapes that are not MeshShape
				// are skipped.
				for( int n = 0; n < WheelCount; n++ )
				{
					//init data
					InitDataClass.WheelItem initItem = initData.GetWheelItem( n );

					//shape
					Shape shape = baseBody.Shapes[ n ];
					MeshShape meshShape = shape as MeshShape;

					if( meshShape != null )
					{
						//build mesh shape transform
						Mat4 transform = bodyTransform;
						// The shape's local transform is applied after the interpolated body
						// transform, and only when it is not identity.
						if( !shape.IsIdentityTransform )
							transform *= shape.GetTransform();

						//add step transforms
						Mat3 steerAngle = Mat3.FromRotateByZ( -steerAngles[ n ] );
						// Each wheel is steered about Z and spun about Y, both by negated angles,
						// and moved along Z by its suspension jounce. The matrix product
						// steerAngle * rotationAngle fixes the order in which the two rotations
						// are combined, so swapping the factors changes the drawn orientation.
						Mat3 rotationAngle = Mat3.FromRotateByY( -rotationAngles[ n ] );
						transform *= new Mat4( steerAngle * rotationAngle,
							new Vec3( 0, 0, jounceAngles[ n ] ) );

						//add geometry
						Vec3[] vertices;
						int[] indexes;
						// If the mesh data cannot be fetched, that wheel is simply not drawn.
						if( meshShape.GetData( out vertices, out indexes ) )
							debugGeometry.AddVertexIndexBuffer( vertices, indexes, transform, true, false );
					}
				}
			}
		}



		//initialization data
		InitDataClass initData = new InitDataClass();


		//common
		bool updateFlightOrRestState = true;
		bool updateWheelFlightState = true;

		/// <summary>
		/// Gets the count of numbers the current gear.
		/// </summary>
		public abstract int GetCurrentGear();

		/// <summary>
		/// Gets the target gear.
		/// </summary>
		public abstract int GetTargetGear();

		/// <summary>
		/// Gets the engine rotation speed.
		/// </summary>
		public abstract Radian GetEngineRotationSpeed();

		/// <summary>
		/// Gets rotation speed of each wheel.
		/// </summary>
		public abstract Radian[] GetWheelsRotationSpeed();

		/// <summary>
		/// Gets the steer of each wheel.
		/// </summary>
		public abstract Radian[] GetWheelsSteer();

		/// <summary>
		/// Gets rotation angle of each wheel.
		/// </summary>
		public abstract Radian[] GetWheelsRotationAngle();

		/// <summary>
		/// Gets suspension jounce of each wheel.
		/// </summary>
		public abstract float[] GetWheelsSuspensionJounce();

		/// <summary>
		/// Gets longitudinal slip of each wheel.
		/// </summary>
		public abstract float[] GetWheelsTireLongitudinalSlip();

		/// <summary>
		/// Gets lateral slip of each wheel.
		/// </summary>
		public abstract float[] GetWheelsTireLateralSlip();

		/// <summary>
		/// Gets tyre friction of each wheel.
		/// </summary>
		public abstract float[] GetWheelsTireFriction();

		/// <summary>
		/// Gets whether the wheels are in the air.
		/// </summary>
		public abstract bool[] AreWheelsInAir();

		/// <summary>
		/// Called when a custom message need to send to the current implementation of the vehicle.
		/// </summary>
		public abstract object CallCustomMethod( string message, object param );
	}
}
