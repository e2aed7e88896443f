namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
    /// Defines a vertex format as used by VertexPositionColor.
    /// </summary>
    public struct VertexElementColor
    {
        /// <summary>
        /// Lets a Color be assigned directly, but the result is always a default value and the
        /// colour is dropped.
        /// </summary>
        public static implicit operator VertexElementColor(Color color)
        {
            return new VertexElementColor();
        }
    }
}
