/*
 * Converts strings into MathType by looking up its public Parse method through reflection and
 * invoking it. Any other source type is passed to the base converter. If the lookup or the parse
 * throws, the original string is returned unchanged. Sub-property expansion is turned off.
 */
#region Using Directives

using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

#endregion Using Directives

namespace Engine.MathEx
{
	/// <summary>
	/// This class provides reflection type conversion for math types.
	/// </summary>
	/// <typeparam name="MathType">The math type to convert.</typeparam>
	[EditorBrowsable( EditorBrowsableState.Never )]
	public class GeneralTypeConverter<MathType> : TypeConverter
	{
		public override bool CanConvertFrom( ITypeDescriptorContext context, Type sourceType )
		{
			if( sourceType == typeof( string ) )
				return true;
			else
			{
				return false;
			}
		}

		public override object ConvertFrom( ITypeDescriptorContext context, CultureInfo culture, object value )
		{
			// Only a value whose runtime type is exactly string takes the Parse path.
			if( value.GetType() == typeof( string ) )
			{
				try
				{
					Type type = typeof( MathType );
					MethodInfo methodInfo = type.GetMethod( "Parse" );
					// The target is null, so Parse must be static. Exceptions thrown inside it
					// arrive wrapped and are caught below.
					return methodInfo.Invoke( null, new object[] { value as string } );
				}
				catch( Exception )
				{
					return value;
				}
			}
			else
				return base.ConvertFrom( context, culture, value );
		}

		/// <summary>
		/// Returning false stops property grids from expanding the value into sub-properties.
		/// </summary>
		public override bool GetPropertiesSupported( ITypeDescriptorContext context )
		{
			return false;
		}
	}
}
