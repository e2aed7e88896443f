/*
 * Entry point that runs the game and, outside a debugger, appends any escaping exception to a
 * crash log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Game
{
    static class Program
    {
        [STAThread]
        static void Main( string[] args )
        {
            // Exceptions are not caught here, so an attached debugger stops where they are thrown.
            if ( Debugger.IsAttached )
            {
                using ( GameApp game = new GameApp( args ) )
                {
                    game.Run();
                }
            }
            else
            {
                try
                {
                    using ( GameApp game = new GameApp( args ) )
                    {
                        game.Run();
                    }
                }
                catch ( ThreadAbortException )
                {
                }
                catch ( Exception ex )
                {
                    // Appends a timestamp, a blank line, the exception text and two line breaks,
                    // so entries stay separated.
                    using ( StreamWriter writer = new StreamWriter( Game.OpenStorageStream( "Crash.log", FileMode.Append ) ) )
                    {
                        writer.WriteLine( DateTime.Now.ToString() );
                        writer.WriteLine( );
                        writer.Write( ex.ToString() );
                        writer.WriteLine();
                        writer.WriteLine( );
                    }
                    // Ends the thread after logging instead of rethrowing the exception.
                    Thread.CurrentThread.Abort();
                }
            }
        }
    }
}
