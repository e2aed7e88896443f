using System.Collections.Generic;

namespace Microsoft.Xna.Framework.Input.Touch
{
    /// <summary>
    /// Contains multiple Touch locations.
    /// </summary>
    public class TouchCollection : List<TouchLocation>
    {
        /// <summary>
        /// The constructor is internal, so outside code gets instances only through
        /// TouchPanel.GetState.
        /// </summary>
        internal TouchCollection() : base() { }
    }
}
