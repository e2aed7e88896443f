using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Xna.Framework;

namespace Game
{
	/// <summary>
	/// A decoration of a level (a line of its .dcr file, or a control's host): an emitter of the
	/// named content path, listed in DecorativeTiles while it lives.
	/// </summary>
	public class DecorativeTile : Particle.Emitter
	{
		static readonly List<DecorativeTile> decorativeTiles = new List<DecorativeTile>();
		public static readonly ReadOnlyCollection<DecorativeTile> DecorativeTiles = decorativeTiles.AsReadOnly();
		/// <summary>
		/// Names whose tiles are no longer drawn: a help button's particle codes (name, tile) go
		/// here when it is pushed.
		/// </summary>
		static readonly List<string> skip = new List<string>();
		/// <summary>
		/// The tiles that have checked the skip list since it was last cleared; a cleared tile
		/// checks it again when it is next drawn.
		/// </summary>
		public static new readonly List<DecorativeTile> Particles = new List<DecorativeTile>();
		bool skipped;

		public DecorativeTile( string contentPath )
			: base( contentPath )
		{
			decorativeTiles.Add( this );
		}

		/// <summary>
		/// A code whose two names agree: the tiles of that name are skipped.
		/// </summary>
		public static void AddToSkip( string[] particle )
		{
			skip.Add( particle[ 0 ] );
		}

		/// <summary>
		/// A code naming a particle and the tile showing it: that tile is skipped.
		/// </summary>
		public static void AddTileToSkip( string[] particle )
		{
			skip.Add( particle[ 1 ] );
		}

		public override void Draw( GameTime gameTime )
		{
			if ( !Particles.Contains( this ) )
			{
				skipped = skip.Contains( Name ) || skip.Contains( ContentFolder + Name );
				Particles.Add( this );
			}
			if ( !skipped )
				base.Draw( gameTime );
		}

		protected override void Dispose( bool disposing )
		{
			decorativeTiles.Remove( this );
			Particles.Remove( this );
			base.Dispose( disposing );
		}
	}
}
