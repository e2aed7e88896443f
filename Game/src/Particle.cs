using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Xna.Framework;

namespace Game
{
	/// <summary>
	/// The game's particle effects. The particle definition format is not in the repo, so an
	/// emitter shows its named sprite animation (the sorted sprite batch of that name) and is
	/// itself its one particle: it has a particle while that animation plays.
	/// </summary>
	public abstract class Particle : AudibleSortedSpriteBatch, IMouseCursor
	{
		static readonly List<Emitter> emitters = new List<Emitter>();
		public static readonly ReadOnlyCollection<Emitter> Emitters = emitters.AsReadOnly();
		/// <summary>
		/// Particles whose emitter is gone. An emitter's particle is the emitter itself, so none
		/// outlives it and the list stays empty.
		/// </summary>
		public static readonly ReadOnlyCollection<Particle> Orphans = new List<Particle>().AsReadOnly();

		protected Particle( string name, string contentFolder )
			: base( name, contentFolder )
		{
		}

		public abstract bool UsesGameTime { get; }

		public event EventHandler<EventArgs> VisibleChanged;

		protected override void OnVisibleChanged( object sender, EventArgs args )
		{
			base.OnVisibleChanged( sender, args );
			if ( VisibleChanged != null )
				VisibleChanged( this, args );
		}

		/// <summary>
		/// Disposes every emitter but the mouse cursor, which stays across levels.
		/// </summary>
		public static void DisposeAll()
		{
			foreach ( var emitter in new List<Emitter>( emitters ) )
				if ( emitter != global::Game.Game.Instance.MouseCursor )
					emitter.Dispose();
		}

		public static void DisposeAllInLayer( int layer )
		{
			foreach ( var emitter in new List<Emitter>( emitters ) )
				if ( emitter.Layer == layer )
					emitter.Dispose();
		}

		/// <summary>
		/// Forgets the loaded animations, so edited files are read again.
		/// </summary>
		public static void ClearParsedParticleSystemDefinitions()
		{
			SortedSpriteBatch.ClearCache();
			Sprite.ClearCache();
		}

		public class Emitter : Particle
		{
			/// <summary>
			/// How an emitter follows the game and the sprite it is attached to.
			/// </summary>
			public class ParticleSystemDefinition
			{
				public bool UsesGameTime;
				public bool UsesParentColor = true;
				public bool UsesParentScale = true;
				public bool UsesParentClipRectangle = true;
				public bool ParticlesAttachedToEmitter = true;
			}

			public readonly ParticleSystemDefinition ParticleSystem = new ParticleSystemDefinition();
			public readonly InterningSortedSpriteBatch AttachedTo;
			/// <summary>
			/// Disposes the emitter once its particle is gone (not while it waits to emit).
			/// </summary>
			public bool AutoDispose;
			public event Action<Particle> ParticleCreated;
			readonly ReadOnlyCollection<Particle> self, none = new List<Particle>().AsReadOnly();
			bool disposed;

			/// <summary>
			/// An emitter for a content path such as "Decoration\GUI\Icon": the folder with its
			/// backslash, then the animation's name.
			/// </summary>
			public Emitter( string contentPath )
				: this( ( contentPath ?? "" ).Substring( ( contentPath ?? "" ).LastIndexOf( '\\' ) + 1 ), ( contentPath ?? "" ).Substring( 0, ( contentPath ?? "" ).LastIndexOf( '\\' ) + 1 ) )
			{
			}

			public Emitter( string name, string contentFolder )
				: this( name, contentFolder, null )
			{
			}

			public Emitter( string name, string contentFolder, InterningSortedSpriteBatch attachedTo )
				: base( name, contentFolder )
			{
				AttachedTo = attachedTo;
				self = new List<Particle> { this }.AsReadOnly();
				emitters.Add( this );
			}

			public override bool UsesGameTime { get { return ParticleSystem.UsesGameTime; } }

			/// <summary>
			/// The particle lives while the animation plays: a finished animation with no idle one
			/// leaves none. A "_Create" animation plays before the particle is emitted (a delay).
			/// </summary>
			public ReadOnlyCollection<Particle> Particles { get { return !disposed && !string.IsNullOrEmpty( Animation ) && Animation != Name + "_Create" ? self : none; } }

			public int ParticlesCount { get { return Particles.Count; } }

			/// <summary>
			/// Plays the effect again from its start.
			/// </summary>
			public void Reset()
			{
				SetAnimation( Name, 1, 0, 1, false );
				if ( ParticleCreated != null && ParticlesCount > 0 )
					ParticleCreated( this );
			}

			public override void Draw( GameTime gameTime )
			{
				base.Draw( gameTime );
				if ( AutoDispose && Animation == "" )
					Dispose();
			}

			protected override void Dispose( bool disposing )
			{
				if ( !disposed )
				{
					disposed = true;
					emitters.Remove( this );
				}
				base.Dispose( disposing );
			}

			/// <summary>
			/// Null for an empty path.
			/// </summary>
			public static Emitter ParseEmitterContentPath( string contentPath )
			{
				return string.IsNullOrEmpty( contentPath ) ? null : new Emitter( contentPath );
			}

			/// <summary>
			/// The emitters of a whitespace-separated list of content paths.
			/// </summary>
			public static ReadOnlyCollection<Emitter> ParseAll( string contentPaths )
			{
				var ret = new List<Emitter>();
				foreach ( var contentPath in ( contentPaths ?? "" ).Split( (char[])null, StringSplitOptions.RemoveEmptyEntries ) )
					ret.Add( new Emitter( contentPath ) );
				return ret.AsReadOnly();
			}
		}
	}
}
