using System.IO;
using Engine.FileSystem;

namespace Microsoft.Xna.Framework
{
	/// <summary>
	/// The title's files, read through the engine's virtual file system, which starts with the first
	/// use of this class (Game's static constructor touches Name for that).
	/// </summary>
	public static class TitleContainer
	{
		static TitleContainer()
		{
			VirtualFileSystem.Init();
		}

		/// <summary>The name of the file last opened; Texture2D.FromStream loads it for a virtual stream.</summary>
		public static string Name { get; private set; }

		public static Stream OpenStream( string name )
		{
			Name = name;
			return VirtualFileSystem.Open( name );
		}
	}
}
