/*
 * Component collection that passes the affected component to an optional listener after each
 * insertion and each removal. Game uses these listeners to queue its list updates.
 */
using System;

namespace Microsoft.Xna.Framework
{
	public sealed class GameComponentCollection : System.Collections.ObjectModel.Collection<IGameComponent>
	{
		internal GameComponentCollection()
		{
		}

		public Action<IGameComponent> ItemInserted;
		public Action<IGameComponent> ItemRemoved;

		protected override void InsertItem( int index, IGameComponent item )
		{
			base.InsertItem( index, item );

			if( ItemInserted != null )
				ItemInserted( item );
		}

		protected override void RemoveItem( int index )
		{
			// The item must be read before removal, since its index no longer refers to it
			// afterwards.
			IGameComponent item = null;
			if( ItemRemoved != null )
				item = this[ index ];

			base.RemoveItem( index );

			if( item != null )
				ItemRemoved( item );
		}
	}
}
