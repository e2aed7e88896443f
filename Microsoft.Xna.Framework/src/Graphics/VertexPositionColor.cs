namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
    /// Declares an XYZ position and Color vertex format, containing 
    /// position and color data.
    /// </summary>
    public struct VertexPositionColor
    {
        public VertexElementColor Color;
        /// <summary>
        /// The arguments are not stored, so the fields keep their defaults.
        /// </summary>
        public VertexPositionColor(Vector3 position, Color color) : this()
        {
        }
    }
}
