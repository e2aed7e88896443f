namespace Game
{
	using System;

	/// <summary>
	/// Marker only; it may be placed on properties and fields. It stands in namespace Game, so
	/// the game's files find it without importing System.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class SerializedAttribute : Attribute
	{
	}
}
