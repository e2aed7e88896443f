// Stand-in for the engine's SoundWorld, sounds and channels (Engine.SoundSystem): the engine is the
// host program and is not rebuilt. There is no audio device: a channel keeps the volume, pitch, pan,
// pause, loop and stopped state that its callers set, and a sound that does not loop ends after the
// length its WAV header gives.
using System;
using System.Diagnostics;
using System.IO;
using Engine.FileSystem;

namespace Engine.SoundSystem
{
	public class Sound
	{
		public readonly string Name;
		/// <summary>Seconds; infinite when the file is no WAV file.</summary>
		public readonly double Length;

		internal Sound( string name, double length )
		{
			Name = name;
			Length = length;
		}
	}

	public class VirtualChannel
	{
		readonly Sound sound;
		public float Volume { get; set; }
		public float Pitch { get; set; }
		public float Pan { get; set; }
		public bool Loop { get; set; }

		readonly Stopwatch played = new Stopwatch();
		bool stopped;

		internal VirtualChannel( Sound sound, bool pause )
		{
			this.sound = sound;
			Volume = 1;
			Pitch = 1;
			Pause = pause;
		}

		public bool Pause
		{
			get { return !played.IsRunning; }
			set { if( value ) played.Stop(); else played.Start(); }
		}

		public void Stop()
		{
			stopped = true;
			played.Stop();
		}

		public bool IsStopped()
		{
			return stopped || !Loop && played.Elapsed.TotalSeconds >= sound.Length;
		}
	}

	public class SoundWorld
	{
		public static bool _SuspendWorkingWhenApplicationIsNotActive;

		public static readonly SoundWorld Instance = new SoundWorld();

		/// <summary>Null when the file is missing.</summary>
		public Sound SoundCreate( string fileName )
		{
			string path = VirtualFileSystem.GetRealPathByVirtual( fileName );
			if( !File.Exists( path ) )
				return null;
			return new Sound( fileName, WavLength( File.ReadAllBytes( path ) ) );
		}

		public VirtualChannel SoundPlay( Sound sound, bool pause )
		{
			return new VirtualChannel( sound, pause );
		}

		/// <summary>The data chunk's size over the format chunk's bytes per second.</summary>
		static double WavLength( byte[] data )
		{
			int bytesPerSecond = 0;
			for( int i = 12; data.Length >= 12 && i + 8 <= data.Length; )
			{
				string id = System.Text.Encoding.ASCII.GetString( data, i, 4 );
				int size = BitConverter.ToInt32( data, i + 4 );
				if( id == "fmt " && i + 16 <= data.Length )
					bytesPerSecond = BitConverter.ToInt32( data, i + 16 );
				if( id == "data" && bytesPerSecond > 0 )
					return (double)size / bytesPerSecond;
				if( size < 0 )
					break;
				i += 8 + size + ( size & 1 );
			}
			return double.PositiveInfinity;
		}
	}
}
