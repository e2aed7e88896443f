/*
 * Base class for graphics wrappers. It carries a settable Name and Tag, and ToString returns Name,
 * which may be null.
 */
using System;

namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
    /// Defines an abstract graphics resource.
    /// </summary>
    public abstract class GraphicsResource : IDisposable
    {
        public virtual string Name { get; set; }
        public void Dispose() { }
        public override string ToString() { return Name; }
        public object Tag { get; set; }
        protected GraphicsResource() { }
    }
}
