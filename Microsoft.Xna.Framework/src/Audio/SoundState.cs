/*
 * Lists the three playback states a sound can report.
 */
namespace Microsoft.Xna.Framework.Audio
{
	#region SoundState
	public enum SoundState
	{
		Playing,
		Paused,
		Stopped,
	}
	#endregion
}
