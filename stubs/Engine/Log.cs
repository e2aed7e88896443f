// Stand-in for the engine's Log (Engine): the engine is the host program and is not rebuilt.
// Warnings and errors go to the error output; a fatal error ends the caller's work by throwing.
using System;

namespace Engine
{
	public static class Log
	{
		public static void Warning( string format, params object[] args )
		{
			Console.Error.WriteLine( "Warning: " + string.Format( format, args ) );
		}

		public static void Error( string format, params object[] args )
		{
			Console.Error.WriteLine( "Error: " + string.Format( format, args ) );
		}

		public static void Fatal( string format, params object[] args )
		{
			throw new InvalidOperationException( string.Format( format, args ) );
		}
	}
}
