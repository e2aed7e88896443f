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

namespace Game
{
	/// <summary>
	/// Marker allowed only on properties. It stands in namespace Game, so inside the game it is
	/// taken before System.ComponentModel's attribute of the same name.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class EditorBrowsableAttribute : Attribute
	{
		public EditorBrowsableAttribute() :
			base()
		{
		}

		public EditorBrowsableAttribute(EditorBrowsableState state)
		{
		}
	}
}
