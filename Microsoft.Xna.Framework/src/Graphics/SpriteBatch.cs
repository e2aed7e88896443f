/*
 * Maps sprite drawing onto the engine's screen GUI renderer. Begin records the rasterizer state,
 * transform matrix and blend state. Each Draw fills a shared six-vertex buffer, converts the
 * corners to fractions of the viewport, pushes clip, blending and shader modes as needed, and then
 * adds the two triangles. The clip rectangle and blending type are cached in static fields, so
 * they are pushed only when they change and End pops them. Begin must run before Draw, because
 * Draw dereferences BlendState and applies TransformMatrix.
 */
using System;
using Engine;
using Engine.MathEx;
using Engine.Renderer;
using Vec2 = Engine.MathEx.Vec2;

namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
    /// Encapsulates an optimized series of draw commands for two-dimentional sprites.
    /// </summary>
    public class SpriteBatch : GraphicsResource
    {
        #region Public Properties/Fields

        /// <summary>
        /// Overwritten by every Begin. Draw treats null as scissor test off.
        /// </summary>
        public RasterizerState RasterizerState;

        public GraphicsDevice GraphicsDevice { get { return _graphicsDevice; } }
        #endregion

        #region Private Fields

        private readonly GraphicsDevice _graphicsDevice;
        /// <summary>
        /// Set by Begin. Draw uses only M11, M12, M21, M22, M41 and M42, which is the 2D linear
        /// part plus translation.
        /// </summary>
        private Matrix TransformMatrix;
        /// <summary>
        /// This is static, so the last Begin on any SpriteBatch sets the blend state for every
        /// batch. Begin stores AlphaBlend when given null, since Draw dereferences it.
        /// </summary>
        private static BlendState BlendState;

        /// <summary>
        /// Shared by all draws. X and Y stay 0, and Draw sets Width and Height to the current
        /// texture size before using it as the whole-texture source.
        /// </summary>
        private static Rectangle defaultRectangle = new Rectangle();
        /// <summary>
        /// Corners 0 to 3 are top-left, top-right, bottom-left and bottom-right. Vertices 4 and 5
        /// copy 2 and 1, so the triangles are 0-1-2 and 3-2-1.
        /// </summary>
        private static readonly GuiRenderer.TriangleVertex[] triangle = new GuiRenderer.TriangleVertex[6];
        /// <summary>
        /// The scissor rectangle last pushed onto the GUI renderer, shared across instances; null
        /// when none is pushed.
        /// </summary>
        private static Rectangle? lastClipRectangle = null;
        /// <summary>
        /// The special blending type currently pushed; null means none is on the renderer's stack.
        /// </summary>
        private static Engine.Renderer.GuiRenderer.BlendingTypes? lastBlendingType = null;

        #endregion

        #region Constructors
        
        public SpriteBatch(GraphicsDevice graphicsDevice) 
        {
            _graphicsDevice = graphicsDevice;
        }
        

        #endregion

        #region Public Methods

        /// <summary>
        /// Only the rasterizer state, blend state and transform are kept; sort mode, sampler,
        /// depth-stencil and effect are ignored. Nothing is pushed here, because Draw does that
        /// lazily.
        /// </summary>
        public void Begin(SpriteSortMode sortMode, BlendState blendState,
            SamplerState samplerState, DepthStencilState depthStencilState,
            RasterizerState rasterizerState, Effect effect, Matrix transformMatrix)
        {
            this.RasterizerState = rasterizerState;

            TransformMatrix = transformMatrix;
            BlendState = blendState ?? BlendState.AlphaBlend;
        }
        
        /// <summary>
        /// Each call sends its triangles to the renderer at once, in call order; effects and
        /// layerDepth are not read.
        /// </summary>
        public void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle,
            Color color, float rotation, Vector2 origin, Vector2 scale, SpriteEffects effects, float layerDepth)
        {
            // default source rectangle
            defaultRectangle.Width = texture.Width;
            defaultRectangle.Height = texture.Height;
            // A null source rectangle means the whole texture.
            var sourceRectangle2 = sourceRectangle ?? defaultRectangle;

            //triangle texcoord
            float x1 = (float)sourceRectangle2.X / (float)texture.Width;
            // Texture coordinates are normalized by the texture size. For a 256x128 texture and
            // source (64,32,32,32): x1=0.25, y1=0.25, x2=0.375, y2=0.5. A texture with zero width
            // or height yields infinite or NaN coordinates rather than an exception.
            float y1 = (float)sourceRectangle2.Y / (float)texture.Height;
            float x2 = x1 + (float)sourceRectangle2.Width / (float)texture.Width;
            float y2 = y1 + (float)sourceRectangle2.Height / (float)texture.Height; ;
            triangle[0].TexCoord = x1 * Vec2.XAxis + y1 * Vec2.YAxis;
            triangle[1].TexCoord = x2 * Vec2.XAxis + y1 * Vec2.YAxis;
            triangle[2].TexCoord = x1 * Vec2.XAxis + y2 * Vec2.YAxis;
            triangle[3].TexCoord = x2 * Vec2.XAxis + y2 * Vec2.YAxis;
            // Vertices 4 and 5 reuse the bottom-left and top-right coordinates, matching the
            // position copies made after the transform.
            triangle[4].TexCoord = triangle[2].TexCoord;
            triangle[5].TexCoord = triangle[1].TexCoord;

            //triangle position
            origin.X = origin.X * scale.X;
            // The origin is given in source pixels, so it is scaled to line up with the scaled
            // sprite size.
            origin.Y = origin.Y * scale.Y;
            // Corner 3 briefly holds the scaled size (a 32x32 source at scale 2 gives 64,64) until
            // it is replaced by the bottom-right corner below.
            triangle[3].Position = 
                scale.X * sourceRectangle2.Width * Vec2.XAxis + 
                scale.Y * sourceRectangle2.Height * Vec2.YAxis;
            // Top-left is position minus the scaled origin. With position (100,100), origin
            // (16,16) and scale 2, it is (68,68).
            triangle[0].Position = (position.X - origin.X) * Vec2.XAxis +
                (position.Y - origin.Y) * Vec2.YAxis;
            // Top-right shares the top-left Y and adds the width, giving (132,68) in the example.
            triangle[1].Position = (triangle[0].Position.X + triangle[3].Position.X) * Vec2.XAxis +
                triangle[0].Position.Y * Vec2.YAxis;
            // Bottom-left shares the top-left X and adds the height, giving (68,132).
            triangle[2].Position = triangle[0].Position.X * Vec2.XAxis +
               (triangle[0].Position.Y + triangle[3].Position.Y) * Vec2.YAxis;
            // Bottom-right adds both size components to the top-left, giving (132,132).
            triangle[3].Position = (triangle[0].Position.X + triangle[3].Position.X) * Vec2.XAxis +
                (triangle[0].Position.Y + triangle[3].Position.Y) * Vec2.YAxis;
            
            //triangle rotation
            if (rotation != 0)
            {
                // The rotation is in radians and pivots on position. Each corner is moved so that
                // position sits at zero, rotated with the standard 2D formula, and moved back.
                // Only corners 0 to 3 are rotated, because 4 and 5 are copied later.
                double angleSin = Math.Sin((double)rotation);
                double angleCos = Math.Cos((double)rotation);
                for (int i = 0; i <= 3; i++)
                {
                    triangle[i].Position -= position.X * Vec2.XAxis + position.Y * Vec2.YAxis;
                    triangle[i].Position =
                        (float)(angleCos * triangle[i].Position.X - angleSin * triangle[i].Position.Y) * Vec2.XAxis +
                        (float)(angleSin * triangle[i].Position.X + angleCos * triangle[i].Position.Y) * Vec2.YAxis;
                    triangle[i].Position += position.X * Vec2.XAxis + position.Y * Vec2.YAxis;
                }
            }
            
            //triangle transform
            var viewPortSize = new Vec2(GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height);
            // Each corner is treated as a row vector times the matrix, with Z ignored, and then
            // divided by the viewport size. The result is a 0–1 fraction: x=400 on an 800-wide
            // viewport becomes 0.5.
            for (int i = 0; i <= 3; i++)
            {
                triangle[i].Position = ((triangle[i].Position.X * TransformMatrix.M11 +
                    triangle[i].Position.Y * TransformMatrix.M21 + TransformMatrix.M41) * Vec2.XAxis +
                    (triangle[i].Position.X * TransformMatrix.M12 +
                    triangle[i].Position.Y * TransformMatrix.M22 + TransformMatrix.M42) * Vec2.YAxis) / viewPortSize;
            }
            
            //triangle position 2
            triangle[4].Position = triangle[2].Position;
            // The copies are taken after the transform, so they match the final corners 2 and 1
            // exactly.
            triangle[5].Position = triangle[1].Position;

            //triangle color
            triangle[0].Color = new ColorValue(
                color.R / (float)255, color.G / (float)255, color.B / (float)255, color.A / (float)255);
            // All six vertices share one color, made from the 0–255 bytes scaled to 0–1.
            for (int i = 1; i <= 5; i++)
                triangle[i].Color = triangle[0].Color;

            //clip rectangle
            if (RasterizerState != null && RasterizerState.ScissorTestEnable &&
                (GraphicsDevice.ScissorRectangle.X != 0 ||
                GraphicsDevice.ScissorRectangle.Y != 0 ||
                GraphicsDevice.ScissorRectangle.Width != GraphicsDevice.Viewport.Width ||
                GraphicsDevice.ScissorRectangle.Height != GraphicsDevice.Viewport.Height))
            {
                // Clipping needs the rasterizer's scissor test; a scissor rectangle equal to the
                // full viewport means no clipping. A rectangle is
                // pushed only when it differs from the one last pushed.
                if (!lastClipRectangle.HasValue ||
                    GraphicsDevice.ScissorRectangle.X != lastClipRectangle.Value.X ||
                    GraphicsDevice.ScissorRectangle.Y != lastClipRectangle.Value.Y ||
                    GraphicsDevice.ScissorRectangle.Width != lastClipRectangle.Value.Width ||
                    GraphicsDevice.ScissorRectangle.Height != lastClipRectangle.Value.Height)
                {
                    // The previous rectangle is popped before the new one is pushed, so this class
                    // keeps at most one clip rectangle on the renderer's stack.
                    if (lastClipRectangle.HasValue)
                        EngineApp.Instance.ScreenGuiRenderer.PopClipRectangle();
                    lastClipRectangle = new Rectangle(
                        GraphicsDevice.ScissorRectangle.X,
                        GraphicsDevice.ScissorRectangle.Y,
                        GraphicsDevice.ScissorRectangle.Width,
                        GraphicsDevice.ScissorRectangle.Height);

                    // The engine Rect is built from the left, top, right and bottom edges and
                    // divided by the viewport size. Scissor (100,50,200,100) on 800x600 gives
                    // (0.125, 0.083, 0.375, 0.25).
                    EngineApp.Instance.ScreenGuiRenderer.PushClipRectangle(
                        new Rect((float)GraphicsDevice.ScissorRectangle.X, (float)GraphicsDevice.ScissorRectangle.Y,
                            (float)(GraphicsDevice.ScissorRectangle.X + GraphicsDevice.ScissorRectangle.Width),
                            (float)(GraphicsDevice.ScissorRectangle.Y + GraphicsDevice.ScissorRectangle.Height)) /
                                new Vec2((float)GraphicsDevice.Viewport.Width, (float)GraphicsDevice.Viewport.Height));
                }
            }
            else if (lastClipRectangle.HasValue)
            {
                // With the scissor test off, or a full-viewport rectangle, any rectangle pushed
                // earlier is popped.
                EngineApp.Instance.ScreenGuiRenderer.PopClipRectangle();
                lastClipRectangle = null;
            }

            //blending type
            GuiRenderer.BlendingTypes? specialBlendingType = null;
            // A BlendFactor destination selects Add2nd. The Multiplicative check below can replace
            // it when both cases match.
            if (BlendState.AlphaDestinationBlend == Blend.BlendFactor ||
                BlendState.ColorDestinationBlend == Blend.BlendFactor)
            {
                specialBlendingType = GuiRenderer.BlendingTypes.Add2nd;
            }

            // A DestinationColor destination with a SourceAlpha source pushes the DCSA shader mode
            // for this one draw; it is popped again after AddTriangles.
            if (BlendState.AlphaDestinationBlend == Blend.DestinationColor ||
                BlendState.ColorDestinationBlend == Blend.DestinationColor)
            {
                if (BlendState.AlphaSourceBlend == Blend.SourceAlpha ||
                    BlendState.ColorSourceBlend == Blend.SourceAlpha)
                {
                    // Game.blend stays at 3 if it is already 3. Otherwise it becomes 2 when
                    // positive, and -2 when zero or negative.
                    if (Game.blend != 3)
                        Game.blend = (Game.blend > 0) ? 2 : -2;

                    EngineApp.Instance.ScreenGuiRenderer.PushCustomShaderMode(
                        "Base\\Shaders\\GuiRendering_DCSA.cg_hlsl");
                }
            }

            // A SourceColor destination with a Zero source gives the standard multiply blend,
            // src*0 + dest*srcColor. It selects the SCZ shader mode and Multiplicative blending.
            if (BlendState.AlphaDestinationBlend == Blend.SourceColor ||
                BlendState.ColorDestinationBlend == Blend.SourceColor)
            {
                if (BlendState.AlphaSourceBlend == Blend.Zero ||
                    BlendState.ColorSourceBlend == Blend.Zero)
                {
                    // A positive Game.blend becomes 3; zero or negative becomes -2.
                    Game.blend = (Game.blend > 0) ? 3 : -2;

                    EngineApp.Instance.ScreenGuiRenderer.PushCustomShaderMode(
                        "Base\\Shaders\\GuiRendering_SCZ.cg_hlsl");

                    specialBlendingType = GuiRenderer.BlendingTypes.Multiplicative;
                }
            }

            // The blending type is pushed or popped only when it changes. Two Add2nd draws in a
            // row push once, and a following plain draw pops it.
            if (lastBlendingType != specialBlendingType)
            {
                if (lastBlendingType.HasValue)
                    EngineApp.Instance.ScreenGuiRenderer.PopSpecialBlendingType();
                if (specialBlendingType.HasValue)
                    EngineApp.Instance.ScreenGuiRenderer.PushSpecialBlendingType(specialBlendingType.Value);
                lastBlendingType = specialBlendingType;
            }

            //add triangles
            EngineApp.Instance.ScreenGuiRenderer.AddTriangles(triangle, texture.boxed, true);

            //undo shader mode
            if (((BlendState.AlphaDestinationBlend == Blend.SourceColor ||
                  BlendState.ColorDestinationBlend == Blend.SourceColor) &&
                 (BlendState.AlphaSourceBlend == Blend.Zero ||
                  BlendState.ColorSourceBlend == Blend.Zero)) ||
                ((BlendState.AlphaDestinationBlend == Blend.DestinationColor ||
                  BlendState.ColorDestinationBlend == Blend.DestinationColor) &&
                 (BlendState.AlphaSourceBlend == Blend.SourceAlpha ||
                  BlendState.ColorSourceBlend == Blend.SourceAlpha)))
            {
                // This condition is the OR of the two shader-push conditions, so the shader mode
                // pushed for these triangles is undone right after they are added.
                EngineApp.Instance.ScreenGuiRenderer.PopCustomShaderMode();
            }
        }
        
        /// <summary>
        /// Submits a text string for drawing in the current batch.
        /// </summary>
        /// <param name="spriteFont">
        /// The sprite font.
        /// </param>
        /// <param name="text">
        /// The text string.
        /// </param>
        /// <param name="position">
        /// The location, in screen coordinates, to use as the upper-left corner of the text area.
        /// </param>
        /// <param name="color">
        /// The tint color to apply to the sprite during rendering.
        /// </param>
        /// <param name="rotation">
        /// The angle of rotation, in radians.
        /// </param>
        /// <param name="origin">
        /// The location, in input texture coordinates, to use as the origin of the sprite.
        /// </param>
        /// <param name="scale">
        /// The scale, to use during rendering.
        /// </param>
        /// <param name="effects">
        /// The effects to apply to the text string.
        /// </param>
        /// <param name="layerDepth">
        /// The depth of a layer. By default, 1 indicates the frontmost layer and 0 indicates the backmost layer.
        /// </param>
        public void DrawString(SpriteFont spriteFont, string text, Vector2 position,
            Color color, float rotation, Vector2 origin, Vector2 scale, SpriteEffects effects, float layerDepth)
        {
            // A null font draws nothing and throws no exception.
            if (spriteFont != null)
                spriteFont.DrawString(this, text, position, color, rotation,
                    origin, scale, effects, layerDepth);
        }
        
        /// <summary>
        /// Restores the clip rectangle and blending state that were pushed while drawing.
        /// </summary>
        public void End()
        {
            // End pops the cached clip rectangle and blending type, so the next batch starts with
            // nothing pushed. Shader modes are already popped inside each Draw.
            if (lastClipRectangle.HasValue)
            {
                EngineApp.Instance.ScreenGuiRenderer.PopClipRectangle();
                lastClipRectangle = null;
            }

            if (lastBlendingType.HasValue)
            {
                EngineApp.Instance.ScreenGuiRenderer.PopSpecialBlendingType();
                lastBlendingType = null;
            }
        }

        #endregion
    }
}
