// Stand-in for the engine's VirtualFileSystem (Engine.FileSystem): the engine is the host program and
// is not rebuilt. Plain files under the program's folder, which Init makes the working directory;
// backslash paths are taken as the system's.
using System;
using System.IO;

namespace Engine.FileSystem
{
	public static class VirtualFileSystem
	{
		public static bool Init()
		{
			Directory.SetCurrentDirectory( AppDomain.CurrentDomain.BaseDirectory );
			return true;
		}

		public static void Shutdown()
		{
		}

		public static string GetRealPathByVirtual( string path )
		{
			return Path.GetFullPath( path.Replace( '\\', Path.DirectorySeparatorChar ) );
		}

		/// <summary>Null when the file is missing.</summary>
		public static VirtualFileStream Open( string path )
		{
			string realPath = GetRealPathByVirtual( path );
			return File.Exists( realPath ) ? new VirtualFileStream( File.ReadAllBytes( realPath ) ) : null;
		}
	}

	public class VirtualFileStream : MemoryStream
	{
		public VirtualFileStream( byte[] data ) : base( data, false ) { }
	}
}
