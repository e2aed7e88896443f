/*
 * Holds rasterizer settings as plain properties. SpriteBatch.Draw reads only ScissorTestEnable, to
 * decide whether the scissor rectangle clips sprites.
 */
namespace Microsoft.Xna.Framework.Graphics
{
    public class RasterizerState : GraphicsResource
    {
        public CullMode CullMode { get; set; }
        public float DepthBias { get; set; }
        public FillMode FillMode { get; set; }
        public bool MultiSampleAntiAlias { get; set; }
        public bool ScissorTestEnable { get; set; }
        public float SlopeScaleDepthBias { get; set; }
    }
}
