/*
 * Lets callers reach the owner object and reflected PropertyInfo behind a wrapped property.
 */
using System.ComponentModel;
using System.Reflection;

namespace Engine
{
	[EditorBrowsable( EditorBrowsableState.Never )]
	public interface IWrappedPropertyDescriptor
	{
		object GetWrappedOwner();
		PropertyInfo GetWrappedProperty();
	}
}
