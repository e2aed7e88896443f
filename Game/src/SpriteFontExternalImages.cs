/*
 * Builds a bitmap font from text lines that either name a texture after "@" or give a character
 * code and its source rectangle as five whitespace-separated integers. The private constructor,
 * reached through FromStream, fills Glyphs, indexed by code minus MinGlyph, and TextureIndices, a
 * list of (first offset, texture) pairs that DrawString and MeasureString read. Textures are
 * loaded once per name through a static cache shared by all instances.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;
using System.IO;
using System;

namespace Game
{
	public class SpriteFontExternalImages : SpriteFontWrapper
	{
		public float Spacing { get; set; }
		
		private readonly Rectangle?[] Glyphs = new Rectangle?[0];
		private readonly KeyValuePair<int, Texture2D>[] TextureIndices;
		private readonly int MinGlyph = int.MaxValue;
		
		private SpriteFontExternalImages(Stream stream)
		{
			using (var reader = new StreamReader(stream))
			{
				Texture2D currentTexture = null;
				var textureStarts = new List<KeyValuePair<int, Texture2D>>();
				var glyphRectangles = new List<KeyValuePair<int, Rectangle>>();
				int maxGlyph = 0;
				
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					if (line.StartsWith("@"))
					{
						var textureName = line.Substring(1);
						if (!Textures.TryGetValue(textureName, out currentTexture))
							Textures.Add(textureName, currentTexture = Game.Instance.ContentLoad<Texture2D>(textureName));
					}
					else
					{
						var split = line.Split();
						var glyph = int.Parse(split[0]);
						if (MinGlyph > glyph)
							MinGlyph = glyph;
						if (maxGlyph < glyph)
							maxGlyph = glyph;
						glyphRectangles.Add(new KeyValuePair<int, Rectangle>(glyph, new Rectangle(int.Parse(split[1]), int.Parse(split[2]), int.Parse(split[3]), int.Parse(split[4]))));
						// A texture is tied to the first glyph line after its "@" line, so each
						// texture's glyph codes must lie between its first code and the next
						// texture's first code.
						if (currentTexture != null)
						{
							textureStarts.Add(new KeyValuePair<int, Texture2D>(glyph, currentTexture));
							currentTexture = null;
						}
					}
				}
				
				Glyphs = new Rectangle?[maxGlyph - MinGlyph + 1];
				foreach (var kvp in glyphRectangles)
					Glyphs[kvp.Key - MinGlyph] = kvp.Value;
				
				TextureIndices = new KeyValuePair<int, Texture2D>[textureStarts.Count];
				for (int k = 0; k < textureStarts.Count; k++)
					TextureIndices[k] = new KeyValuePair<int, Texture2D>(textureStarts[k].Key - MinGlyph, textureStarts[k].Value);
			}
		}
		
		private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();
		
		public void DrawString(SpriteBatch spriteBatch, string text, Vector2 position, Color color, float rotation, Vector2 origin, Vector2 scale, SpriteEffects effects, float layerDepth)
		{
			var i1 = int.MaxValue;
			var i0 = int.MinValue;
			Texture2D currentTextures = null;
			
			var next = Vector2.Zero;
			for (int j = 0; j < text.Length; j++)
				if (text[j] != '\r' || j + 1 >= text.Length || text[j + 1] != '\n')
					if (text[j] == '\r' || text[j] == '\n')
						next = new Vector2(0f, next.Y + MeasureString(" ").Y * scale.Y);
					else
					{
						var i = text[j] - MinGlyph;
						// Characters without a glyph are skipped here, while MeasureString throws
						// for them.
						if (i >= 0 && i < Glyphs.Length && Glyphs[i].HasValue && TextureIndices.Length > 0)
						{
							int k = 0;
							// Scans from the first texture until the range [i1, i0] holds i, and
							// keeps that range for the following characters. For example, with
							// MinGlyph 65 and textures starting at offsets 0 and 32, 'c' (99)
							// gives i = 34, which passes the range 0..31 and takes the open-ended
							// second range.
							while (i1 > i || i0 < i || currentTextures == null)
							{
								currentTextures = TextureIndices[k].Value;
								i1 = TextureIndices[k].Key;
								i0 = k + 1 < TextureIndices.Length ? TextureIndices[k + 1].Key - 1 : int.MaxValue;
								k++;
							}
							spriteBatch.Draw(currentTextures, position + Game.Rotate(next, rotation), Glyphs[i], color, rotation, origin, scale, effects, layerDepth);
							next.X += (Glyphs[i].Value.Width + Spacing) * scale.X;
						}
					}
		}
		
		/// <summary>
		/// Width is the widest line, where each glyph adds its width plus Spacing, less one
		/// trailing Spacing. Height is the line count times the tallest glyph in the whole text.
		/// For example, "AB\nC" with widths 10, 12 and 8 and Spacing 1 gives max(24, 9) - 1 = 23.
		/// An empty string gives (0, 0).
		/// </summary>
		public Vector2 MeasureString(string text)
		{
			float width = 0f;
			float width2 = 0f;
			float height = 0f;
			int count = 1;
			bool b = false;
			for (int i = 0; i < text.Length; i++)
				if (text[i] != '\r' || i + 1 >= text.Length || text[i + 1] != '\n')
					if (text[i] == '\r' || text[i] == '\n')
					{
						width = Math.Max(width, width2);
						width2 = 0f;
						count++;
					}
					else
					{
						var j = text[i] - MinGlyph;
						if (j >= 0 && j < Glyphs.Length && Glyphs[j].HasValue)
						{
							b = true;
							width2 += Glyphs[j].Value.Width + Spacing;
							if (height < Glyphs[j].Value.Height)
								height = Glyphs[j].Value.Height;
						}
						else
							throw new ArgumentException();
					}
			
			width = Math.Max(width, width2);
			
			if (b)
				width -= Spacing;
			
			return new Vector2(width, count * height);
		}
		
		internal static SpriteFontExternalImages FromStream(Stream stream)
		{
			return new SpriteFontExternalImages(stream);
		}
	}
}
