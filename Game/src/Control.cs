/*
 * Abstract sprite base for Button and Slider, adding only the texture they draw in place of the
 * normal one while disabled.
 */
using System.CodeDom;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Game;
using System.Xml.Serialization;

namespace Game
{
	public abstract class Control : Sprite
	{
		public TextureSections TextureDisabled;

		public Control(TextureSections texture, TextureSections textureDisabled) :
			base(texture)
		{
			TextureDisabled = textureDisabled;
		}
	}
}
