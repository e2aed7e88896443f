namespace Microsoft.Xna.Framework.Graphics
{
    #region Using Statements
    #endregion // Using Statements

    /// <summary>
    /// Settings holder. The four presets are shared static instances with settable properties, so
    /// changing a property on a preset changes it for every caller using that preset.
    /// </summary>
    public class BlendState
    {
        /// <summary>
        /// This blend state is additive, which means that the source color, 
        /// weighted by its alpha, is added to the destination color. This is the blend 
        /// state you should choose for additive blending (ex. lighting
        /// and particle effects). 
        /// </summary>    
        public static readonly BlendState Additive = new BlendState
        {
            AlphaBlendFunction = BlendFunction.Add,
            AlphaDestinationBlend = Blend.One,
            AlphaSourceBlend = Blend.SourceAlpha,
            BlendFactor = Color.White,            
            ColorBlendFunction = BlendFunction.Add,
            ColorDestinationBlend = Blend.One,
            ColorSourceBlend = Blend.SourceAlpha,
            ColorWriteChannels = ColorWriteChannels.All,
            ColorWriteChannels1 = ColorWriteChannels.All,
            ColorWriteChannels2 = ColorWriteChannels.All,
            ColorWriteChannels3 = ColorWriteChannels.All,
            MultiSampleMask = -1,
        };

        /// <summary>
        /// This blend state is alpha blending, which means that the destination 
        /// color is weighted by the inverse of the source alpha. 
        /// This blend state expects the source colors to be pre-multiplied by alpha. 
        /// This is the blend state that you should choose for alpha blending (ex. 
        /// transparent textures, fading in and out textures). 
        /// </summary>
        public static readonly BlendState AlphaBlend = new BlendState
        {
            AlphaBlendFunction = BlendFunction.Add,
            AlphaDestinationBlend = Blend.InverseSourceAlpha,
            AlphaSourceBlend = Blend.One,
            BlendFactor = Color.White,            
            ColorBlendFunction = BlendFunction.Add,
            ColorDestinationBlend = Blend.InverseSourceAlpha,
            ColorSourceBlend = Blend.One,
            ColorWriteChannels = ColorWriteChannels.All,
            ColorWriteChannels1 = ColorWriteChannels.All,
            ColorWriteChannels2 = ColorWriteChannels.All,
            ColorWriteChannels3 = ColorWriteChannels.All,
            MultiSampleMask = -1,
        };

        /// <summary>
        /// This blend state is non pre-multiplied alpha, which means that the destination 
        /// and source colors use the alpha channel of the respective color to 
        /// determine how much color should be included in the pixel rendering, 
        /// and the source color is multiplied to by the alpha channel as well. This blend 
        /// state assumes that the pixel shader colors are not pre-multiplied, and it does the 
        /// blending pre-multiplication steps automatically. 
        /// </summary>
        public static readonly BlendState NonPremultiplied = new BlendState
        {
            AlphaBlendFunction = BlendFunction.Add,
            AlphaDestinationBlend = Blend.InverseSourceAlpha,
            AlphaSourceBlend = Blend.SourceAlpha,
            BlendFactor = Color.White,            
            ColorBlendFunction = BlendFunction.Add,
            ColorDestinationBlend = Blend.InverseSourceAlpha,
            ColorSourceBlend = Blend.SourceAlpha,
            ColorWriteChannels = ColorWriteChannels.All,
            ColorWriteChannels1 = ColorWriteChannels.All,
            ColorWriteChannels2 = ColorWriteChannels.All,
            ColorWriteChannels3 = ColorWriteChannels.All,
            MultiSampleMask = -1,
        };


        /// <summary>
        /// This blend state is opaque, which means that the destination and source colors are overwritten
        /// (ignoring alpha). This is the blend state to choose when you are rendering color and want colors 
        /// to overwrite, even with colors that have alpha. 
        /// </summary>
        public static readonly BlendState Opaque = new BlendState
        {
            AlphaBlendFunction = BlendFunction.Add,
            AlphaDestinationBlend = Blend.Zero,
            AlphaSourceBlend = Blend.One,
            BlendFactor = Color.White,            
            ColorBlendFunction = BlendFunction.Add,
            ColorDestinationBlend = Blend.Zero,
            ColorSourceBlend = Blend.One,
            ColorWriteChannels = ColorWriteChannels.All,
            ColorWriteChannels1 = ColorWriteChannels.All,
            ColorWriteChannels2 = ColorWriteChannels.All,
            ColorWriteChannels3 = ColorWriteChannels.All,
            MultiSampleMask = -1,
        };

        /// <summary>
        /// Gets or sets the framework.math.color value for the red, green, blue and alpha 
        /// blend factors, which are used with the Blend.BlendFactor and
        /// Blend.InverseBlendFactor
        /// </summary>
        public Color BlendFactor { get; set; }
        
        /// <summary>
        /// Gets or sets the alpha blend function for the blend-state
        /// object. The default value is BlendFunction.Add. 
        /// </summary>
        public BlendFunction AlphaBlendFunction { get; set; }
        
        /// <summary>
        /// Gets or sets the destination alpha blend factor for the blend-state 
        /// object. The default value is Blend.One. 
        /// </summary>
        public Blend AlphaDestinationBlend { get; set; }
        
        /// <summary>
        /// Gets or sets the source alpha blend factor for the blend-state 
        /// object. The default value is Blend.One. 
        /// </summary>
        public Blend AlphaSourceBlend { get; set; }
        
        /// <summary>
        /// Gets or sets the color blend function for the blend-state
        /// object. The default value is BlendFunction.Add. 
        /// </summary>
        public BlendFunction ColorBlendFunction { get; set; }
        
        /// <summary>
        /// Gets or sets the destination color blend factor for the blend-state 
        /// object. The default value is Blend.One. 
        /// </summary>
        public Blend ColorDestinationBlend { get; set; }
        
        /// <summary>
        /// Gets or sets the source color blend factor for the blend-state 
        /// object. The default value is Blend.One. 
        /// </summary>
        public Blend ColorSourceBlend { get; set; }
        
        /// <summary>
        /// Identifies a valid bit within ColorMask that controls writes made to
        /// render target 0. 
        /// </summary>
        public ColorWriteChannels ColorWriteChannels { get; set; }

        /// <summary>
        /// Identifies a valid bit within ColorMask that controls writes made to
        /// render target 1. 
        /// </summary>
        public ColorWriteChannels ColorWriteChannels1 { get; set; }

        /// <summary>
        /// Identifies a valid bit within ColorMask that controls writes made to
        /// render target 2. 
        /// </summary>
        public ColorWriteChannels ColorWriteChannels2 { get; set; }
        
        /// <summary>
        /// Identifies a valid bit within ColorMask that controls writes made to
        /// render target 3. 
        /// </summary>
        public ColorWriteChannels ColorWriteChannels3 { get; set; }

        
        /// <summary>
        /// Gets or sets the multisample mask.
        /// </summary>
        public int MultiSampleMask { get; set; }
    }
}
