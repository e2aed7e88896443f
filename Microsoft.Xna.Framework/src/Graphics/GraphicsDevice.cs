/*
 * Exposes the device state that the sprite code reads, namely Viewport, ScissorRectangle and
 * RasterizerState. Clear and SetRenderTarget pass their settings straight to the engine's
 * renderers.
 */
using System;
using Engine.MathEx;
using Engine.Renderer;

namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
    /// Manages the graphics device.
    /// </summary>
    public class GraphicsDevice : IDisposable
    {

        /// <summary>
        /// Gets the display mode's width and height and format.
        /// </summary>
        public static DisplayMode DisplayMode { get { return _displayMode; } }
        /// <summary>
        /// Created once when the type is initialized, so every device and
        /// GraphicsAdapter.CurrentDisplayMode share the same size snapshot.
        /// </summary>
        private static readonly DisplayMode _displayMode = new DisplayMode();

        public RasterizerState RasterizerState { get; set; }

        public Rectangle ScissorRectangle { get; set; }

        public Viewport Viewport { get { return _viewport; } }
        private readonly Viewport _viewport;



        internal GraphicsDevice()
        {
            RasterizerState = new RasterizerState();
            _viewport = new Viewport();
        }

        public void Clear(Color color)
        {
            // Clear only sets the background color of the engine's default viewport, scaling each
            // 0–255 byte to 0–1 (128 becomes about 0.502). It does nothing when no renderer world
            // exists.
            if (Engine.Renderer.RendererWorld.Instance != null)
                Engine.Renderer.RendererWorld.Instance.DefaultViewport.BackgroundColor =
                    new ColorValue(color.R / (float)255, color.G / (float)255, color.B / (float)255, color.A / (float)255);
        }


        public void Dispose()
        {

        }

        public void DrawUserIndexedPrimitives<T>(PrimitiveType primitiveType, 
            T[] vertexData, int vertexOffset, int numVertices, short[] indexData, int indexOffset, int primitiveCount) where T : struct
        {
        }

        /// <summary>
        /// Sprites are drawn into the target's texture until this is called with null.
        /// </summary>
        public void SetRenderTarget(RenderTarget2D renderTarget)
        {
            // Passing null clears the GUI renderer's target, so sprites go back to the screen;
            // otherwise they go into the target's engine texture.
            Engine.EngineApp.Instance.ScreenGuiRenderer.RenderTarget = renderTarget != null ? renderTarget.boxed : null;
        }
    }
}
