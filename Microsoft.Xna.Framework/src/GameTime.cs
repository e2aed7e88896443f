/*
 * Holds the total and elapsed game time; the parameterless constructor leaves both at
 * TimeSpan.Zero.
 */
using System;

namespace Microsoft.Xna.Framework
{
	public class GameTime
	{
		private readonly TimeSpan _elapsedGameTime;

		private readonly TimeSpan _totalGameTime;

		public TimeSpan ElapsedGameTime
		{
			get
			{
				return _elapsedGameTime;
			}
		}

		public TimeSpan TotalGameTime
		{
			get
			{
				return _totalGameTime;
			}
		}

		public GameTime()
		{
		}

		internal GameTime( TimeSpan totalGameTime, TimeSpan elapsedGameTime )
		{
			_totalGameTime = totalGameTime;
			_elapsedGameTime = elapsedGameTime;
		}
	}
}
