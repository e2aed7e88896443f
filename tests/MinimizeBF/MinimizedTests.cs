using System;
using System.Windows.Forms;
using Engine;
using MinimizeBF;
using Xunit;

namespace Tests.MinimizeBF
{
	public class MinimizedTests
	{
		/// <summary>
		/// An empty subclass is enough: creating it gives the engine window that Set falls back to
		/// when no Form owns the handle.
		/// </summary>
		class App : EngineApp { }

		[Fact]
		public void SetMinimisesTheFormOrTheEngineWindow()
		{
			using( var form = new Form() )
			{
				Assert.False( Minimized.Get( form.Handle )[ 0 ] );
				Minimized.Set( form.Handle );
				Assert.Equal( FormWindowState.Minimized, form.WindowState );
				Assert.True( Minimized.Get( form.Handle )[ 0 ] );
			}

			// A handle that no Form owns goes through the engine's window.
			var app = new App();
			// Any value works so long as no live Form has this handle.
			IntPtr handle = new IntPtr( 0x7fff1234 );
			Assert.False( Minimized.Get( handle )[ 0 ] );
			Minimized.Set( handle );
			Assert.Equal( EngineApp.WindowStates.Minimized, app.WindowState );
			Assert.True( Minimized.Get( handle )[ 0 ] );
		}
	}
}
