// Stand-in for the engine's _MathExEditorBridge (Engine.MathEx): the engine's editor installs the real
// colour picker; without an editor the value is handed back unchanged.
using System;
using System.Reflection;

namespace Engine.MathEx
{
	public class _MathExEditorBridge
	{
		static _MathExEditorBridge instance = new _MathExEditorBridge();
		public static _MathExEditorBridge Instance { get { return instance; } set { instance = value; } }

		public virtual object ColorValueEditorControlShow( IServiceProvider provider, object instance, PropertyInfo property )
		{
			return property.GetValue( instance, null );
		}

		public virtual object ColorValueEditorControlShow( IServiceProvider provider, ColorValue value )
		{
			return value;
		}
	}
}
