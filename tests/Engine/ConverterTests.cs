using System;
using Engine.MathEx;
using Xunit;

namespace Tests.Engine
{
	public class ConverterTests
	{
		[Fact]
		public void ColorValueAsByteConverter_ParsesBytesAndFormatsThemBack()
		{
			var converter = new ColorValueAsByteConverter();
			// Bytes map to 0..1 by dividing by 255, so 128 gives about 0.502. Three numbers leave
			// alpha at 1.
			var color = (ColorValue)converter.ConvertFrom( null, null, "255 128 0" );
			Assert.Equal( 1, color.Red, 3 );
			Assert.Equal( 128 / 255f, color.Green, 3 );
			Assert.Equal( 0, color.Blue, 3 );
			Assert.Equal( 1, color.Alpha, 3 );
			// An alpha of 1 is expected to be left out of the text, so the same three numbers come
			// back.
			Assert.Equal( "255 128 0", converter.ConvertTo( null, null, color, typeof( string ) ) );

			var translucent = (ColorValue)converter.ConvertFrom( null, null, "10 20 30 64" );
			Assert.Equal( 64 / 255f, translucent.Alpha, 3 );
			Assert.Equal( "10 20 30 64", converter.ConvertTo( null, null, translucent, typeof( string ) ) );

			// Text that does not parse comes back as it is.
			Assert.Equal( "red", converter.ConvertFrom( null, null, "red" ) );
		}

		[Fact]
		public void ColorValueRangeAsByteConverter_ParsesBothHalves()
		{
			var converter = new ColorValueRangeAsByteConverter();
			var range = (ColorValueRange)converter.ConvertFrom( null, null, "255 0 0; 0 0 255 51" );
			Assert.Equal( new ColorValue( 1, 0, 0, 1 ), range.Minimum );
			Assert.Equal( 51 / 255f, range.Maximum.Alpha, 3 );
			Assert.Equal( "255 0 0; 0 0 255 51", converter.ConvertTo( null, null, range, typeof( string ) ) );
			// A single colour has no second half: the text comes back as it is.
			Assert.Equal( "255 0 0", converter.ConvertFrom( null, null, "255 0 0" ) );
		}

		[Fact]
		public void QuatAsAnglesConverter_RoundTripsThroughAQuaternion()
		{
			var converter = new QuatAsAnglesConverter();
			// The first angle is expected back shifted by 360 (-90 gives 270). A unit quaternion
			// keeps the rotated unit vector at length 1, so the length check fails if the result
			// is not normalized.
			var quat = (Quat)converter.ConvertFrom( null, null, "-90 30 45" );
			Vec3 rotated = quat * new Vec3( 1, 0, 0 );
			Assert.Equal( 1, rotated.Length(), 3 );
			Assert.Equal( "270 30 45", converter.ConvertTo( null, null, quat, typeof( string ) ) );
			// Angles whose second and third are both 180 or more switch to (180 - a0, a1 - 180, a2 - 180).
			Assert.Equal( "170 160 170", converter.ConvertTo( null, null, new Angles( 10, -20, -10 ).ToQuat(), typeof( string ) ) );
			// Two numbers are not a full set of angles, so the text is expected back unconverted.
			Assert.Equal( "1 2", converter.ConvertFrom( null, null, "1 2" ) );
		}

		[Fact]
		public void GeneralTypeConverter_ParsesThroughParse()
		{
			var converter = new GeneralTypeConverter<Vec3>();
			Assert.Equal( new Vec3( 1, 2.5f, -3 ), converter.ConvertFrom( null, null, "1 2.5 -3" ) );
			Assert.Equal( "x y", converter.ConvertFrom( null, null, "x y" ) );
			// This converter is expected to offer no expandable sub-properties.
			Assert.False( converter.GetPropertiesSupported( null ) );
		}
	}
}
