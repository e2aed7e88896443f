using System;

namespace Microsoft.Xna.Framework
{
	/// <summary>
	/// Defines the core methods of a game component.
	/// </summary>
	public interface IGameComponent : IDisposable
	{
		/// <summary>
		/// Occurs when the IGameComponent is disposed.
		/// </summary>
		event EventHandler<EventArgs> Disposed;
		/// <summary>
		/// Gets the Game to which this IGameComponent belongs.
		/// </summary>
		Game Game { get; }

		/// <summary>
		/// Initializes this IGameComponent and when overridden in a derrived
		/// class, queries for services it requires and performs other 
		/// initialization such as loading content.
		/// </summary>
		void Initialize();
	}
}
