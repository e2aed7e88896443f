/*
 * Groups sections, each a texture with an optional source rectangle and an offset, and computes
 * Width and Height of an origin-centred box covering them. Offsets take PixelScale when a section
 * is created, sizes when the set is built.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;

namespace Microsoft.Xna.Framework.Graphics
{
	/// <summary>
	/// Set of texture sections with offsets and the overall size they cover
	/// </summary>
	public class TextureSections : List<TextureSections.TextureSection>
	{
		public readonly int Width;
		public readonly int Height;

		#region Memory Allocation stats
		public static ulong TextureMapsMemory { get { return TextureMapsMemory_ImagesMemory_MemoryGeneration[0]; } }
		public static ulong ImagesMemory { get { return TextureMapsMemory_ImagesMemory_MemoryGeneration[1]; } }
		/// <summary>
		/// The properties read slots 0, 1 and 3, and LockGeneration also writes slot 3; the array
		/// is public so other code can update counts directly.
		/// </summary>
		public static ulong[] TextureMapsMemory_ImagesMemory_MemoryGeneration = new ulong[4];
		public static ulong LockGeneration { get { return TextureMapsMemory_ImagesMemory_MemoryGeneration[3]; } set { TextureMapsMemory_ImagesMemory_MemoryGeneration[3] = value; } }
		#endregion

		public TextureSections(Texture2D texture) : this(new TextureSection[] { new TextureSection(texture), })
		{
		}

		public string Name = "";
		public TextureSections(IList<TextureSection> textureSections) : base(textureSections)
		{
			Vector2 Right_Bottom = Vector2.Zero;
			// Per axis, a section reaches its absolute offset plus half its scaled size (whole
			// texture when Rectangle is null); the largest reach is doubled. A 64x32 texture at
			// offset (10,-4), PixelScale 1, reaches (42,20): Width 84, Height 40; the cast
			// truncates.
			foreach (var section in textureSections)
				Right_Bottom = Vector2.Max(Right_Bottom,
					Vector2.Max(section.Offset, -section.Offset) + .5f * PixelScale * new Vector2(section.Rectangle == null ? section.Texture.Width : section.Rectangle.Value.Width, section.Rectangle == null ? section.Texture.Height : section.Rectangle.Value.Height));
			Width = (int)(2 * Right_Bottom.X);
			Height = (int)(2 * Right_Bottom.Y);
		}

		/// <summary>
		/// Pixel scale factor applied to section offsets and to the computed size.
		/// </summary>
		public static float PixelScale = 1f;

#pragma warning disable 1591
		public class TextureSection
		{
			public readonly Texture2D Texture;
			public readonly Rectangle? Rectangle = null;
			public readonly Vector2 Offset = Vector2.Zero;
			public TextureSection(Texture2D texture) { Texture = texture; }
			public TextureSection(Texture2D texture, Vector2 offset) { Texture = texture; Offset = PixelScale * offset; }
			public TextureSection(Texture2D texture, Rectangle rectangle) { Texture = texture; Rectangle = rectangle; }
			public TextureSection(Texture2D texture, Rectangle rectangle, Vector2 offset) { Texture = texture; Rectangle = rectangle; Offset = PixelScale * offset; }
		}
#pragma warning restore 1591
	}
}
