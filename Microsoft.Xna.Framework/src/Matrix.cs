using System;

namespace Microsoft.Xna.Framework
{
	/// <summary>
	/// A 4x4 matrix for row vectors (a point times the matrix), so the translation is M41, M42, M43.
	/// </summary>
	public struct Matrix : IEquatable<Matrix>
	{
		public float M11, M12, M13, M14;
		public float M21, M22, M23, M24;
		public float M31, M32, M33, M34;
		public float M41, M42, M43, M44;

		public static readonly Matrix Identity = new Matrix( 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 );

		public Matrix( float m11, float m12, float m13, float m14, float m21, float m22, float m23, float m24,
			float m31, float m32, float m33, float m34, float m41, float m42, float m43, float m44 )
		{
			M11 = m11; M12 = m12; M13 = m13; M14 = m14;
			M21 = m21; M22 = m22; M23 = m23; M24 = m24;
			M31 = m31; M32 = m32; M33 = m33; M34 = m34;
			M41 = m41; M42 = m42; M43 = m43; M44 = m44;
		}

		public Vector3 Translation { get { return new Vector3( M41, M42, M43 ); } }

		public static Matrix CreateTranslation( float x, float y, float z )
		{
			Matrix m = Identity;
			m.M41 = x; m.M42 = y; m.M43 = z;
			return m;
		}
		public static Matrix CreateTranslation( Vector3 position ) { return CreateTranslation( position.X, position.Y, position.Z ); }

		public static Matrix CreateScale( float x, float y, float z )
		{
			Matrix m = Identity;
			m.M11 = x; m.M22 = y; m.M33 = z;
			return m;
		}
		public static Matrix CreateScale( Vector3 scales ) { return CreateScale( scales.X, scales.Y, scales.Z ); }
		public static Matrix CreateScale( float scale ) { return CreateScale( scale, scale, scale ); }

		/// <summary>Turns X towards Y by radians.</summary>
		public static Matrix CreateRotationZ( float radians )
		{
			// Example: Pi/2 sends (1,0,0) to (0,1,0).
			float c = (float)Math.Cos( radians ), s = (float)Math.Sin( radians );
			Matrix m = Identity;
			m.M11 = c; m.M12 = s;
			m.M21 = -s; m.M22 = c;
			return m;
		}

		/// <summary>
		/// Expects a unit quaternion; nothing here normalizes it.
		/// </summary>
		public static Matrix CreateFromQuaternion( Quaternion q )
		{
			float xx = q.X * q.X, yy = q.Y * q.Y, zz = q.Z * q.Z;
			float xy = q.X * q.Y, zw = q.Z * q.W, zx = q.Z * q.X, yw = q.Y * q.W, yz = q.Y * q.Z, xw = q.X * q.W;
			return new Matrix(
				1 - 2 * ( yy + zz ), 2 * ( xy + zw ), 2 * ( zx - yw ), 0,
				2 * ( xy - zw ), 1 - 2 * ( zz + xx ), 2 * ( yz + xw ), 0,
				2 * ( zx + yw ), 2 * ( yz - xw ), 1 - 2 * ( yy + xx ), 0,
				0, 0, 0, 1 );
		}

		/// <summary>A right-handed view looking from cameraPosition at cameraTarget.</summary>
		public static Matrix CreateLookAt( Vector3 cameraPosition, Vector3 cameraTarget, Vector3 cameraUpVector )
		{
			// Z points from the target back to the camera, so the view looks down -Z. Position
			// must differ from target and up must not lie along the view line, or a normalize
			// divides by zero.
			Vector3 z = Vector3.Normalize( cameraPosition - cameraTarget );
			Vector3 x = Vector3.Normalize( Vector3.Cross( cameraUpVector, z ) );
			Vector3 y = Vector3.Cross( z, x );
			// The camera basis goes in as columns; the bottom row moves the camera position to the
			// origin.
			return new Matrix( x.X, y.X, z.X, 0, x.Y, y.Y, z.Y, 0, x.Z, y.Z, z.Z, 0,
				-Vector3.Dot( x, cameraPosition ), -Vector3.Dot( y, cameraPosition ), -Vector3.Dot( z, cameraPosition ), 1 );
		}

		/// <summary>Maps left..right and bottom..top to -1..1, and zNearPlane..zFarPlane to 0..1 (right-handed).</summary>
		public static Matrix CreateOrthographicOffCenter( float left, float right, float bottom, float top,
			float zNearPlane, float zFarPlane )
		{
			Matrix m = Identity;
			m.M11 = 2 / ( right - left );
			m.M22 = 2 / ( top - bottom );
			// Example: left 0 and right 800 give M11 = 1/400 and M41 = -1, so x 0 maps to -1 and x
			// 800 to 1; with near 0 and far 1, z -1 maps to 1.
			m.M33 = 1 / ( zNearPlane - zFarPlane );
			m.M41 = ( left + right ) / ( left - right );
			m.M42 = ( top + bottom ) / ( bottom - top );
			m.M43 = zNearPlane / ( zNearPlane - zFarPlane );
			return m;
		}

		/// <summary>
		/// Row and column are not checked: any index that is not 0 to 14 reads or writes M44.
		/// </summary>
		float this[ int row, int column ]
		{
			get
			{
				switch( row * 4 + column )
				{
				case 0: return M11; case 1: return M12; case 2: return M13; case 3: return M14;
				case 4: return M21; case 5: return M22; case 6: return M23; case 7: return M24;
				case 8: return M31; case 9: return M32; case 10: return M33; case 11: return M34;
				case 12: return M41; case 13: return M42; case 14: return M43; default: return M44;
				}
			}
			set
			{
				switch( row * 4 + column )
				{
				case 0: M11 = value; break; case 1: M12 = value; break; case 2: M13 = value; break; case 3: M14 = value; break;
				case 4: M21 = value; break; case 5: M22 = value; break; case 6: M23 = value; break; case 7: M24 = value; break;
				case 8: M31 = value; break; case 9: M32 = value; break; case 10: M33 = value; break; case 11: M34 = value; break;
				case 12: M41 = value; break; case 13: M42 = value; break; case 14: M43 = value; break; default: M44 = value; break;
				}
			}
		}

		/// <summary>The inverse by Gauss-Jordan elimination with partial pivoting; a singular matrix gives NaNs.</summary>
		public static Matrix Invert( Matrix matrix )
		{
			// Both are copies; the same row operations turn a into the identity and inverse into
			// the answer.
			Matrix a = matrix, inverse = Identity;
			for( int c = 0; c < 4; c++ )
			{
				// Takes the largest magnitude in the column as pivot to keep rounding error small.
				int pivot = c;
				for( int r = c + 1; r < 4; r++ )
					if( Math.Abs( a[ r, c ] ) > Math.Abs( a[ pivot, c ] ) )
						pivot = r;
				for( int k = 0; k < 4; k++ )
				{
					float t = a[ c, k ]; a[ c, k ] = a[ pivot, k ]; a[ pivot, k ] = t;
					t = inverse[ c, k ]; inverse[ c, k ] = inverse[ pivot, k ]; inverse[ pivot, k ] = t;
				}
				float d = a[ c, c ];
				for( int k = 0; k < 4; k++ )
				{
					a[ c, k ] /= d;
					inverse[ c, k ] /= d;
				}
				for( int r = 0; r < 4; r++ )
				{
					if( r == c )
						continue;
					float f = a[ r, c ];
					for( int k = 0; k < 4; k++ )
					{
						a[ r, k ] -= f * a[ c, k ];
						inverse[ r, k ] -= f * inverse[ c, k ];
					}
				}
			}
			return inverse;
		}

		/// <summary>
		/// Splits this matrix into scale, then rotation, then translation. False when a scale is zero.
		/// </summary>
		public bool Decompose( out Vector3 scale, out Quaternion rotation, out Vector3 translation )
		{
			translation = Translation;
			var x = new Vector3( M11, M12, M13 );
			var y = new Vector3( M21, M22, M23 );
			var z = new Vector3( M31, M32, M33 );
			scale = new Vector3( x.Length(), y.Length(), z.Length() );
			// A negative determinant means a mirror; folding it into scale.X leaves a proper
			// rotation.
			if( Vector3.Dot( Vector3.Cross( x, y ), z ) < 0 )
				scale.X = -scale.X;
			if( scale.X == 0 || scale.Y == 0 || scale.Z == 0 )
			{
				rotation = Quaternion.Identity;
				return false;
			}
			// Dividing each row by its scale leaves the pure rotation that
			// CreateFromRotationMatrix needs.
			x /= scale.X; y /= scale.Y; z /= scale.Z;
			rotation = Quaternion.CreateFromRotationMatrix( new Matrix( x.X, x.Y, x.Z, 0, y.X, y.Y, y.Z, 0, z.X, z.Y, z.Z, 0, 0, 0, 0, 1 ) );
			return true;
		}

		/// <summary>
		/// With row vectors, a * b applies a first and then b.
		/// </summary>
		public static Matrix operator *( Matrix a, Matrix b )
		{
			// Starts all zero; the loop overwrites every element.
			Matrix m = new Matrix();
			for( int r = 0; r < 4; r++ )
				for( int c = 0; c < 4; c++ )
					m[ r, c ] = a[ r, 0 ] * b[ 0, c ] + a[ r, 1 ] * b[ 1, c ] + a[ r, 2 ] * b[ 2, c ] + a[ r, 3 ] * b[ 3, c ];
			return m;
		}

		/// <summary>
		/// Exact float comparison; a matrix holding NaN is never equal to itself.
		/// </summary>
		public static bool operator ==( Matrix a, Matrix b )
		{
			for( int i = 0; i < 16; i++ )
				if( a[ i / 4, i % 4 ] != b[ i / 4, i % 4 ] )
					return false;
			return true;
		}
		public static bool operator !=( Matrix a, Matrix b ) { return !( a == b ); }

		public bool Equals( Matrix other ) { return this == other; }
		public override bool Equals( object obj ) { return obj is Matrix && this == (Matrix)obj; }
		/// <summary>
		/// Uses four elements only; equal matrices still give equal hashes.
		/// </summary>
		public override int GetHashCode() { return M11.GetHashCode() ^ M22.GetHashCode() ^ M41.GetHashCode() ^ M42.GetHashCode(); }
	}
}
