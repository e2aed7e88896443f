// Stand-in for the engine's Mat4 (Engine.MathEx): the engine is the host program and is not rebuilt.
// The affine transforms its callers build (a Mat3 and a translation), computed for real:
// Mat4 * v = Mat3 * v + Translation, and a * b applies b first.
namespace Engine.MathEx
{
	public struct Mat4
	{
		public Mat3 Mat3;
		public Vec3 Translation;

		public static readonly Mat4 Identity = new Mat4( Mat3.Identity, Vec3.Zero );

		public Mat4( Mat3 mat3, Vec3 translation ) { Mat3 = mat3; Translation = translation; }

		public static Mat4 FromTranslate( Vec3 translation ) { return new Mat4( Mat3.Identity, translation ); }

		public static Vec3 operator *( Mat4 m, Vec3 v ) { return m.Mat3 * v + m.Translation; }

		public static Mat4 operator *( Mat4 a, Mat4 b ) { return new Mat4( a.Mat3 * b.Mat3, a.Mat3 * b.Translation + a.Translation ); }

		public static void Multiply( ref Mat4 a, ref Mat4 b, out Mat4 result ) { result = a * b; }
		public static void Multiply( ref Mat4 m, ref Vec3 v, out Vec3 result ) { result = m * v; }
	}
}
