using System;
using System.CodeDom;
using System.ComponentModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Game;
using System.Xml.Serialization;
using System.ComponentModel;

namespace System
{
	/// <summary>
	/// Marker with no data, allowed only on properties, declared in the System namespace.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class EditorBrowsableAttribute : Attribute
	{
		public EditorBrowsableAttribute() :
			base()
		{
		}
	}
}
