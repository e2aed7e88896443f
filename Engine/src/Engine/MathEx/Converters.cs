/*
 * Lets a property grid show and edit engine math values as text or through a drop-down. Colours
 * and colour ranges appear as 0–255 byte components and are parsed back to 0–1 floats, with alpha
 * left out of the text when it rounds to 255. Quaternions appear and are typed as angles. The
 * editor hands its drop-down to the bridge singleton and paints a small swatch. When parsing
 * fails, each converter returns the input string instead of throwing.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Drawing2D;

namespace Engine.MathEx
{
	[EditorBrowsable( EditorBrowsableState.Never )]
	public class ColorValueAsByteConverter : TypeConverter
	{
		public override bool CanConvertFrom( ITypeDescriptorContext context, Type sourceType )
		{
			return sourceType == typeof( string );
		}

		public override object ConvertFrom( ITypeDescriptorContext context, CultureInfo culture, object value )
		{
			if( value.GetType() == typeof( string ) )
			{
				try
				{
					// With only three tokens, alpha is multiplied by 255 so that the division
					// below leaves it at the value Parse gave it. The colour components are still
					// scaled down to 0–1.
					ColorValue parsed = ColorValue.Parse( (string)value );

					//correct for explicit alpha format
					if( ( (string)value ).Split( new char[] { ' ' },
						StringSplitOptions.RemoveEmptyEntries ).Length == 3 )
						parsed.Alpha *= 255;

					// All four components are divided by 255. For example, "255 128 0 64" becomes
					// about (1, 0.502, 0, 0.251).
					return parsed / 255.0f;
				}
				catch( Exception )
				{
					return value;
				}
			}
			else
				return base.ConvertFrom( context, culture, value );
		}

		public override object ConvertTo( ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType )
		{
			if( destinationType == typeof( string ) && value.GetType() == typeof( ColorValue ) )
			{
				ColorValue val = ( ColorValue )value;

				// Adding 0.5 before the int cast rounds non-negative values to the nearest
				// integer. For example, 0.502 * 255 = 128.01, which gives 128.
				int red = ( int )( val[ 0 ] * 255 + 0.5f );
				int green = ( int )( val[ 1 ] * 255 + 0.5f );
				int blue = ( int )( val[ 2 ] * 255 + 0.5f );
				int alpha = ( int )( val[ 3 ] * 255 + 0.5f );

				// Alpha is written only when it is not 255, so opaque colours come back through
				// the three-token path in ConvertFrom.
				if( alpha != (int)255 )
					return string.Format( "{0} {1} {2} {3}", red, green, blue, alpha );
				else
					return string.Format( "{0} {1} {2}", red, green, blue );
			}
			else
				return base.ConvertTo( context, culture, value, destinationType );
		}
	}

	[EditorBrowsable( EditorBrowsableState.Never )]
	public class ColorValueEditor : UITypeEditor
	{
		public override UITypeEditorEditStyle GetEditStyle( ITypeDescriptorContext context )
		{
			return UITypeEditorEditStyle.DropDown;
		}

		public override object EditValue( ITypeDescriptorContext context, IServiceProvider provider, object value )
		{
			if( provider != null )
			{
				object instance = null;
				System.Reflection.PropertyInfo propertyInfo = null;

				//try to get the wrapped owner and its property
				try
				{
					// A wrapped descriptor supplies the real owner and property. Otherwise the
					// grid instance and a reflection lookup by name are used. Any exception is
					// swallowed, which leaves propertyInfo null and selects the value-only
					// overload.
					IWrappedPropertyDescriptor descriptor = context.PropertyDescriptor as IWrappedPropertyDescriptor;
					if( descriptor != null )
					{
						instance = descriptor.GetWrappedOwner();
						propertyInfo = descriptor.GetWrappedProperty();
					}
					else
					{
						instance = context.Instance;
						propertyInfo = context.PropertyDescriptor.ComponentType.GetProperty(
							context.PropertyDescriptor.Name );
					}
				}
				catch( Exception ) { }

				if( propertyInfo != null )
					return _MathExEditorBridge.Instance.ColorValueEditorControlShow( provider, instance, propertyInfo );
				else
					return _MathExEditorBridge.Instance.ColorValueEditorControlShow( provider, (ColorValue)value );
			}

			// This is reached only when there is no service provider to host a drop-down.
			return base.EditValue( context, provider, value );
		}

		public override bool GetPaintValueSupported( ITypeDescriptorContext context )
		{
			return true;
		}

		public override void PaintValue( PaintValueEventArgs e )
		{
			ColorValue val = ( ColorValue )e.Value;

			int[] rgba = new int[ 4 ];
			for( int n = 0; n < 4; n++ )
			{
				// Components are truncated, not rounded, and clamped to 0–255, because
				// Color.FromArgb would reject values outside that range.
				int v = ( int )( val[ n ] * 255 );
				if( v < 0 )
					v = 0;
				if( v > 255 )
					v = 255;
				rgba[ n ] = v;
			}

			// A checkerboard is drawn underneath translucent colours so the alpha shows through
			// the gradient.
			if( val.Alpha != 1 )
			{
				using( HatchBrush brush = new HatchBrush( HatchStyle.LargeCheckerBoard,
					Color.FromArgb( 128, 128, 128 ), Color.FromArgb( 192, 192, 192 ) ) )
				{
					e.Graphics.FillRectangle( brush, e.Bounds );
				}
			}

			Color color1 = Color.FromArgb( 255, rgba[ 0 ], rgba[ 1 ], rgba[ 2 ] );
			Color color2 = Color.FromArgb( rgba[ 3 ], rgba[ 0 ], rgba[ 1 ], rgba[ 2 ] );

			// The gradient runs at 90 degrees, from the opaque colour at the top to the colour
			// with its own alpha at the bottom.
			using( LinearGradientBrush brush = new LinearGradientBrush(
				e.Bounds, color1, color2, 90, false ) )
			{
				e.Graphics.FillRectangle( brush, e.Bounds );
			}

			base.PaintValue( e );
		}
	}

	[EditorBrowsable( EditorBrowsableState.Never )]
	public class ColorValueRangeAsByteConverter : TypeConverter
	{
		public override bool CanConvertFrom( ITypeDescriptorContext context, Type sourceType )
		{
			return sourceType == typeof( string );
		}

		public override object ConvertFrom( ITypeDescriptorContext context, CultureInfo culture, object value )
		{
			if( value.GetType() == typeof( string ) )
			{
				try
				{
					// The text holds two colours separated by ';', and each side is checked for
					// explicit alpha on its own.
					ColorValueRange parsed = ColorValueRange.Parse( (string)value );

					//correct for explicit alpha format
					string[] colors = ( (string)value ).Split( new char[] { ';' } );
					// Multiplying by (1, 1, 1, 255) scales only alpha, so a three-token side keeps
					// its parsed alpha after the division by 255. Text without ';' makes colors[1]
					// throw, and the catch then returns the string.
					if( colors[ 0 ].Split( new char[] { ' ' },
						StringSplitOptions.RemoveEmptyEntries ).Length == 3 )
						parsed.Minimum *= new ColorValue( 1, 1, 1, 255 );
					if( colors[ 1 ].Split( new char[] { ' ' },
						StringSplitOptions.RemoveEmptyEntries ).Length == 3 )
						parsed.Maximum *= new ColorValue( 1, 1, 1, 255 );

					// Both ends are then brought to the 0–1 range.
					parsed.Minimum /= 255.0f;
					parsed.Maximum /= 255.0f;

					return parsed;
				}
				catch( Exception )
				{
					return value;
				}
			}
			else
				return base.ConvertFrom( context, culture, value );
		}

		public override object ConvertTo( ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType )
		{
			if( destinationType == typeof( string ) && value.GetType() == typeof( ColorValueRange ) )
			{
				ColorValueRange val = ( ColorValueRange )value;

				// The text is built as "min; max". This matches the ';' split in ConvertFrom, and
				// the empty-entry removal there discards the extra space.
				string result = "";

				int red = ( int )( val.Minimum[ 0 ] * 255 + 0.5f );
				int green = ( int )( val.Minimum[ 1 ] * 255 + 0.5f );
				int blue = ( int )( val.Minimum[ 2 ] * 255 + 0.5f );
				int alpha = ( int )( val.Minimum[ 3 ] * 255 + 0.5f );
				if( alpha != (int)255 )
					result += string.Format( "{0} {1} {2} {3}", red, green, blue, alpha );
				else
					result += string.Format( "{0} {1} {2}", red, green, blue );

				result += "; ";

				red = ( int )( val.Maximum[ 0 ] * 255 + 0.5f );
				green = ( int )( val.Maximum[ 1 ] * 255 + 0.5f );
				blue = ( int )( val.Maximum[ 2 ] * 255 + 0.5f );
				alpha = ( int )( val.Maximum[ 3 ] * 255 + 0.5f );
				if( alpha != (int)255 )
					result += string.Format( "{0} {1} {2} {3}", red, green, blue, alpha );
				else
					result += string.Format( "{0} {1} {2}", red, green, blue );

				return result;
			}
			else
				return base.ConvertTo( context, culture, value, destinationType );
		}
	}

	[EditorBrowsable( EditorBrowsableState.Never )]
	public class QuatAsAnglesConverter : TypeConverter
	{
		public override bool CanConvertFrom( ITypeDescriptorContext context, Type sourceType )
		{
			return sourceType == typeof( string );
		}

		public override object ConvertFrom( ITypeDescriptorContext context, CultureInfo culture, object value )
		{
			if( value.GetType() == typeof( string ) )
			{
				try
				{
					// The typed angles are passed through Normalize360 before being turned into a
					// quaternion.
					Angles parsed = Angles.Parse( (string)value );
					parsed.Normalize360();
					return parsed.ToQuat();
				}
				catch( Exception )
				{
					return value;
				}
			}
			else
				return base.ConvertFrom( context, culture, value );
		}

		public override object ConvertTo( ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType )
		{
			if( destinationType == typeof( string ) && value.GetType() == typeof( Quat ) )
			{
				Angles angles = ( (Quat)value ).ToAngles();
				for( int n = 0; n < 3; n++ )
				{
					// Each angle within 0.0001 of a whole number is snapped to it, so float noise
					// from ToAngles such as 89.99997 shows as 90.
					float la = (float)System.Math.Round( angles[ n ] );
					if( la != angles[ n ] && System.Math.Abs( la - angles[ n ] ) < 0.0001f )
						angles[ n ] = la;
				}

				angles.Normalize360();

				// When the second and third angles are both 180 or more, the triple becomes (180 −
				// a0, a1 − 180, a2 − 180). For example, (10, 200, 190) becomes (170, 20, 10).
				if( angles[ 1 ] >= 180 && angles[ 2 ] >= 180 )
				{
					angles[ 0 ] = 180 - angles[ 0 ];
					angles[ 1 ] -= 180;
					angles[ 2 ] -= 180;
				}

				// Normalizing again is needed because 180 − a0 can go negative. For example, a0 =
				// 270 gives −90.
				angles.Normalize360();

				return angles.ToString();
			}
			else
				return base.ConvertTo( context, culture, value, destinationType );
		}
	}

}
