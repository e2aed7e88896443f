using System;
using System.IO;
using Engine.SoundSystem;

namespace Microsoft.Xna.Framework.Audio
{
	/// <summary>A sound loaded by the engine's sound world; each play gets a channel of its own.</summary>
	public sealed class SoundEffect : IDisposable
	{
		internal readonly Sound sound;

		public string Name { get; set; }

		SoundEffect( Sound sound )
		{
			this.sound = sound;
			Name = sound.Name;
		}

		/// <summary>
		/// Like Texture2D.FromStream: a FileStream gives the name of the file to load (relative to the
		/// working directory) and is closed; other streams, or a missing file, give null.
		/// </summary>
		public static SoundEffect FromStream( Stream stream )
		{
			var fileStream = stream as FileStream;
			if( fileStream == null )
				return null;
			string fileName = fileStream.Name;
			string directory = Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar;
			if( fileName.StartsWith( directory ) )
				fileName = fileName.Substring( directory.Length );
			stream.Close();

			Sound sound = SoundWorld.Instance.SoundCreate( fileName );
			return sound != null ? new SoundEffect( sound ) : null;
		}

		/// <summary>Plays once. Pitch is in octaves (-1..1), pan from left -1 to right 1.</summary>
		public bool Play( float volume, float pitch, float pan )
		{
			var instance = CreateInstance();
			instance.Volume = volume;
			instance.Pitch = pitch;
			instance.Pan = pan;
			instance.Play();
			return true;
		}

		public SoundEffectInstance CreateInstance()
		{
			return new SoundEffectInstance( this );
		}

		public void Dispose()
		{
		}
	}
}
