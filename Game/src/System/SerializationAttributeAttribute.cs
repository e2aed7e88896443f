/*
 * Class-level attribute that keeps a single Type, given to its constructor, in a read-only field.
 */
using System;
using System.CodeDom;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Game;
using System.Xml.Serialization;

namespace System
{
	[AttributeUsage(AttributeTargets.Class)]
	public class SerializationAttributeAttribute : Attribute
	{
		public readonly Type SerializationAttribute;

		public SerializationAttributeAttribute(Type serializationAttribute) :
			base()
		{
			SerializationAttribute = serializationAttribute;
		}
	}
}
