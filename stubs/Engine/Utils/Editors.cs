// Stand-in for the engine's property-grid editors and their attributes (Engine.Utils): the engine's
// editor is not rebuilt. The editors open nothing; the resource browser is a hook an editor may set.
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing.Design;
using System.Globalization;

namespace Engine.Utils
{
	[AttributeUsage( AttributeTargets.Property )]
	public class EditorLimitsRangeAttribute : Attribute
	{
		public EditorLimitsRangeAttribute( float min, float max ) { Min = min; Max = max; }

		public float Min { get; private set; }
		public float Max { get; private set; }
	}

	/// <summary>The slider editor of a single number: without the editor the value is typed in.</summary>
	public class SingleValueEditor : UITypeEditor
	{
		public override UITypeEditorEditStyle GetEditStyle( ITypeDescriptorContext context ) { return UITypeEditorEditStyle.None; }
	}

	/// <summary>The mesh file editor: picks a "Mesh" resource through ResourceUtils.</summary>
	public class EditorMeshUITypeEditor : UITypeEditor
	{
		public override UITypeEditorEditStyle GetEditStyle( ITypeDescriptorContext context ) { return UITypeEditorEditStyle.Modal; }

		public override object EditValue( ITypeDescriptorContext context, IServiceProvider provider, object value )
		{
			string result = (string)value;
			return ResourceUtils.DoUITypeEditorEditValueDelegate( "Mesh", ref result, null, false ) ? result : value;
		}
	}

	/// <summary>Shows a collection as its item count.</summary>
	public class CollectionTypeConverter : TypeConverter
	{
		public override object ConvertTo( ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType )
		{
			if( destinationType == typeof( string ) && value is ICollection )
				return string.Format( "Count: {0}", ( (ICollection)value ).Count );
			return base.ConvertTo( context, culture, value, destinationType );
		}
	}

	[AttributeUsage( AttributeTargets.Property )]
	public class SupportRelativePathAttribute : Attribute { }

	public static class ResourceUtils
	{
		public delegate bool EditValueDelegate( string resourceType, ref string resourceName, object owner, bool supportRelativePath );

		/// <summary>Set by an editor that can browse resources; null here, where there is none.</summary>
		public static EditValueDelegate UITypeEditorEditValue;

		/// <summary>Lets the user pick a resource; false when nothing was picked.</summary>
		public static bool DoUITypeEditorEditValueDelegate( string resourceType, ref string resourceName, object owner, bool supportRelativePath )
		{
			return UITypeEditorEditValue != null && UITypeEditorEditValue( resourceType, ref resourceName, owner, supportRelativePath );
		}
	}
}
