// Stand-in for the engine's renderer world and materials (Engine.Renderer): the engine is the host
// program and is not rebuilt. Plain holders: the viewport's background colour, the fonts folder, and
// the GUI materials whose pass blend factors the XNA layer adjusts (nothing renders with them here).
using System.Collections.Generic;
using Engine.MathEx;

namespace Engine.Renderer
{
	public class RendererWorld
	{
		public static RendererWorld Instance { get; private set; }

		public readonly Viewport DefaultViewport = new Viewport();

		internal static void Init()
		{
			if( Instance == null )
				Instance = new RendererWorld();
		}
	}

	public class Viewport
	{
		public ColorValue BackgroundColor { get; set; }
		public bool ShadowsEnabled { get; set; }
	}

	public static class FontManager
	{
		public static string FontsDirectory;
	}

	public enum SceneBlendFactor
	{
		One,
		Zero,
		DestColour,
		SourceColour,
		SourceAlpha,
	}

	public class Pass
	{
		public SceneBlendFactor SourceBlendFactor { get; set; }
		public SceneBlendFactor DestBlendFactor { get; set; }
	}

	public class Technique
	{
		public readonly List<Pass> Passes = new List<Pass>();
	}

	public class Material
	{
		public readonly List<Technique> Techniques = new List<Technique>();
	}

	public class HighLevelMaterial
	{
		public readonly Material BaseMaterial = new Material();
	}

	/// <summary>The material of GUI drawing with a custom shader file.</summary>
	public class _GuiRendererMaterial : HighLevelMaterial
	{
		public string SourceFileName { get; set; }
	}

	public class HighLevelMaterialManager
	{
		public static readonly HighLevelMaterialManager Instance = new HighLevelMaterialManager();

		public readonly List<HighLevelMaterial> Materials = new List<HighLevelMaterial>();
	}
}
