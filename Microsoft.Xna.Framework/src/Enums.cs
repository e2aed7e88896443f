/*
 * Defines the shared enumerations for screen orientation, bounds containment and graphics state.
 * DisplayOrientation and ColorWriteChannels are bit flags that combine with bitwise OR; the others
 * hold one value at a time.
 */
using System;

namespace Microsoft.Xna.Framework
{
	#region DisplayOrientation
	/// <summary>
	/// Orientations combine as bits: for example, LandscapeLeft | LandscapeRight is 3. Default is 0
	/// and sets no bit.
	/// </summary>
	[Flags]
	public enum DisplayOrientation
	{
		Default = 0,
		LandscapeLeft = 1,
		LandscapeRight = 2,
		Portrait = 4,
	}
	#endregion

	#region ContainmentType

    public enum ContainmentType
    {
        Disjoint,
        Contains,
        Intersects
    }

    #endregion
}

namespace Microsoft.Xna.Framework.Graphics
{
	#region Blend

	/// <summary>
	/// SpriteBatch.Draw reads only BlendFactor, DestinationColor, SourceColor, SourceAlpha and Zero
	/// to choose special renderer modes; any other value draws with the default blending.
	/// </summary>
	public enum Blend
	{
		One,
		Zero,
		SourceColor,
		InverseSourceColor,
		SourceAlpha,
		InverseSourceAlpha,
		DestinationColor,
		InverseDestinationColor,
		DestinationAlpha,
		InverseDestinationAlpha,
		BlendFactor,
		InverseBlendFactor,
		SourceAlphaSaturation,
	}

    #endregion
    
    #region BlendFunction
    
    public enum BlendFunction
	{
		Add,
		Subtract,
		ReverseSubtract,
		Min,
		Max,
	}

    #endregion

    #region ColorWriteChannels
    
    /// <summary>
    /// Each channel is one bit, so All is 1 | 2 | 4 | 8 = 15, and None writes no channel.
    /// </summary>
    [Flags]
    public enum ColorWriteChannels
    {
        None = 0,
        Red = 1,
        Green = 2,
        Blue = 4,
        Alpha = 8,
        All = 15,
    }

	#endregion

	#region CullMode
	
    public enum CullMode
	{
		None,
		CullClockwiseFace,
		CullCounterClockwiseFace,
	}

	#endregion

	#region FillMode
	
    public enum FillMode
	{
		Solid,
		WireFrame,
	}

	#endregion

	#region PrimitiveType
	
    public enum PrimitiveType
	{
		TriangleList,
		TriangleStrip,
		LineList,
		LineStrip,
	}

	#endregion

	#region SpriteEffects
	/// <summary>
	/// SpriteBatch.Draw accepts a SpriteEffects argument but never reads it.
	/// </summary>
	[Flags]
	public enum SpriteEffects
	{
		None = 0
	}
	#endregion

	#region SpriteSortMode
	
    public enum SpriteSortMode
	{
		Deferred,
		Immediate,
		Texture,
		BackToFront,
		FrontToBack,
	}

	#endregion
}
