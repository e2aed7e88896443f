// Stand-in for the engine's TextBlockUtils and the virtual file system it reads through
// (Engine.FileSystem): the engine is the host program and is not rebuilt. Virtual file names are
// plain files under the program's folder (or absolute paths); the engine's names are lowercased and
// use backslashes, so each part of the path is matched ignoring case.
using System;
using System.IO;

namespace Engine.FileSystem
{
	public static class TextBlockUtils
	{
		/// <summary>The file parsed into a root block; null (with an error logged) where it is missing or malformed.</summary>
		public static TextBlock LoadFromVirtualFile( string path )
		{
			string realPath = GetRealPath( path );
			if( realPath == null )
			{
				Log.Error( "TextBlockUtils: File not found \"{0}\".", path );
				return null;
			}
			string error;
			TextBlock block = TextBlock.Parse( File.ReadAllText( realPath ), out error );
			if( block == null )
				Log.Error( "TextBlockUtils: Parsing \"{0}\": {1}", path, error );
			return block;
		}

		static string GetRealPath( string path )
		{
			path = path.Replace( '\\', '/' );
			string result = path.StartsWith( "/" ) ? "/" : AppDomain.CurrentDomain.BaseDirectory;
			foreach( string part in path.Split( new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries ) )
			{
				string next = Path.Combine( result, part );
				if( !File.Exists( next ) && !Directory.Exists( next ) && Directory.Exists( result ) )
				{
					foreach( string entry in Directory.GetFileSystemEntries( result ) )
					{
						if( string.Equals( Path.GetFileName( entry ), part, StringComparison.OrdinalIgnoreCase ) )
							next = entry;
					}
				}
				result = next;
			}
			return File.Exists( result ) ? result : null;
		}
	}
}
