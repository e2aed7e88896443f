using System;
using Engine.SoundSystem;

namespace Microsoft.Xna.Framework.Audio
{
	/// <summary>One playing of a sound effect on an engine channel; the channel is made by Play.</summary>
	public sealed class SoundEffectInstance : IDisposable
	{
		readonly SoundEffect effect;
		VirtualChannel channel;
		/// <summary>
		/// Kept here so a value set before Play reaches the channel that Play makes.
		/// </summary>
		float volume = 1;

		internal SoundEffectInstance( SoundEffect effect )
		{
			this.effect = effect;
		}

		/// <summary>
		/// IsLooped, Pitch and Pan are read only when Play starts a new channel; later changes do
		/// not reach a playing sound.
		/// </summary>
		public bool IsLooped { get; set; }
		public float Pitch { get; set; }
		public float Pan { get; set; }

		public float Volume
		{
			get { return volume; }
			set
			{
				volume = value;
				if( channel != null )
					channel.Volume = value;
			}
		}

		public SoundState State
		{
			get
			{
				if( channel == null || channel.IsStopped() )
					return SoundState.Stopped;
				return channel.Pause ? SoundState.Paused : SoundState.Playing;
			}
		}

		/// <summary>Starts from the beginning when stopped, goes on when paused.</summary>
		public void Play()
		{
			if( State == SoundState.Stopped )
			{
				channel = SoundWorld.Instance.SoundPlay( effect.sound, true );
				channel.Volume = volume;
				// Pitch is in octaves: 0 keeps the rate, 1 doubles it, -1 halves it.
				channel.Pitch = (float)Math.Pow( 2, Pitch );
				channel.Pan = Pan;
				channel.Loop = IsLooped;
			}
			channel.Pause = false;
		}

		public void Pause()
		{
			if( State == SoundState.Playing )
				channel.Pause = true;
		}

		public void Resume()
		{
			if( State == SoundState.Paused )
				channel.Pause = false;
		}

		public void Stop()
		{
			if( channel != null )
				channel.Stop();
		}

		/// <summary>
		/// Only stops the channel; the instance can be played again afterwards.
		/// </summary>
		public void Dispose()
		{
			Stop();
		}
	}
}
