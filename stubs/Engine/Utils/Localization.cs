// Stand-in for the engine's localized property attributes and ToolsLocalization (Engine.Utils): the
// engine is the host program and is not rebuilt. Without a language file every text stands as given.
using System;
using System.ComponentModel;

namespace Engine.Utils
{
	public static class ToolsLocalization
	{
		public static string Translate( string group, string text ) { return text; }
	}

	[AttributeUsage( AttributeTargets.All )]
	public class LocalizedDisplayNameAttribute : DisplayNameAttribute
	{
		public LocalizedDisplayNameAttribute( string displayName, string group )
			: base( ToolsLocalization.Translate( group, displayName ) ) { }
	}

	[AttributeUsage( AttributeTargets.All )]
	public class LocalizedDescriptionAttribute : DescriptionAttribute
	{
		public LocalizedDescriptionAttribute( string description, string group )
			: base( ToolsLocalization.Translate( group, description ) ) { }
	}

	[AttributeUsage( AttributeTargets.All )]
	public class LocalizedCategoryAttribute : CategoryAttribute
	{
		public LocalizedCategoryAttribute( string category, string group )
			: base( ToolsLocalization.Translate( group, category ) ) { }
	}

	public class LocalizedBooleanConverter : BooleanConverter { }

	public class LocalizedEnumConverter : EnumConverter
	{
		public LocalizedEnumConverter( Type type ) : base( type ) { }
	}
}
