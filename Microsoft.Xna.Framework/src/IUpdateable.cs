/*
 * Contract for updatable components: enabled flag, update order, their change events and Update.
 */
using System;

namespace Microsoft.Xna.Framework
{
	public interface IUpdateable
	{
	    bool Enabled { get; set; }
	    int UpdateOrder { get; set; }


	    event EventHandler<EventArgs> EnabledChanged;
		event EventHandler<EventArgs> UpdateOrderChanged;

		void Update(GameTime gameTime);
	}
}
