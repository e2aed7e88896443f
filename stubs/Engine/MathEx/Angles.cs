// Stand-in for the engine's Angles (Engine.MathEx): the engine is the host program and is not rebuilt.
// Roll, pitch and yaw in degrees, computed for real.
using System;
using System.Globalization;

namespace Engine.MathEx
{
	public struct Angles
	{
		public float Roll, Pitch, Yaw;

		public Angles( float roll, float pitch, float yaw ) { Roll = roll; Pitch = pitch; Yaw = yaw; }

		public float this[ int index ]
		{
			get { return index == 0 ? Roll : index == 1 ? Pitch : index == 2 ? Yaw : throw new ArgumentOutOfRangeException( "index" ); }
			set
			{
				if( index == 0 ) Roll = value;
				else if( index == 1 ) Pitch = value;
				else if( index == 2 ) Yaw = value;
				else throw new ArgumentOutOfRangeException( "index" );
			}
		}

		/// <summary>Brings each angle into [0, 360).</summary>
		public void Normalize360()
		{
			for( int n = 0; n < 3; n++ )
			{
				float v = this[ n ] % 360;
				if( v < 0 )
					v += 360;
				this[ n ] = v;
			}
		}

		/// <summary>Rotation about X by Roll, then about Y by Pitch, then about Z by Yaw.</summary>
		public Quat ToQuat()
		{
			float r = MathFunctions.DegToRad( Roll ) * .5f, p = MathFunctions.DegToRad( Pitch ) * .5f, y = MathFunctions.DegToRad( Yaw ) * .5f;
			float cr = MathFunctions.Cos( r ), sr = MathFunctions.Sin( r );
			float cp = MathFunctions.Cos( p ), sp = MathFunctions.Sin( p );
			float cy = MathFunctions.Cos( y ), sy = MathFunctions.Sin( y );
			return new Quat(
				sr * cp * cy - cr * sp * sy,
				cr * sp * cy + sr * cp * sy,
				cr * cp * sy - sr * sp * cy,
				cr * cp * cy + sr * sp * sy );
		}

		public static Angles Parse( string text )
		{
			if( text == null )
				throw new ArgumentNullException( "text" );
			string[] vals = text.Split( new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries );
			if( vals.Length != 3 )
				throw new FormatException( string.Format( "Cannot parse the text \"{0}\" as Angles: 3 numbers are expected.", text ) );
			return new Angles( float.Parse( vals[ 0 ], CultureInfo.InvariantCulture ),
				float.Parse( vals[ 1 ], CultureInfo.InvariantCulture ), float.Parse( vals[ 2 ], CultureInfo.InvariantCulture ) );
		}

		public override string ToString() { return string.Format( CultureInfo.InvariantCulture, "{0} {1} {2}", Roll, Pitch, Yaw ); }
	}
}
