namespace System
{
	/// <summary>
	/// Marker only; it may be placed on properties and fields.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class SerializedAttribute : Attribute
	{
	}
}
