/*
 * Provides the modal property-grid editor for physics model path properties. It finds the
 * reflected property behind the edited value and checks whether that property carries
 * SupportRelativePathAttribute. It then passes the string to the shared resource-editing delegate
 * for the "PhysicsModel" resource type.
 */
using System;
using System.Windows.Forms.Design;
using System.Drawing.Design;
using System.ComponentModel;
using System.Reflection;
using Engine.Utils;

namespace Engine.PhysicsSystem
{
	/// <summary>
	/// Manager of editor for physical model type property value.
	/// </summary>
	public class EditorPhysicsModelUITypeEditor : UITypeEditor
	{
		public EditorPhysicsModelUITypeEditor()
			: base()
		{
		}

		/// <summary>
		/// Editor the property value.
		/// </summary>
		/// <param name="context">ITypeDescriptorContext.</param>
		/// <param name="provider">IServiceProvider.</param>
		/// <param name="value">Object.</param>
		/// <returns>Changed value.</returns>
		public override object EditValue( ITypeDescriptorContext context, IServiceProvider provider, object value )
		{
			//detect SupportRelativePathAttribute
			PropertyInfo prop = null;
			try
			{
				// Wrapped descriptors expose the real property directly; otherwise the property is
				// looked up by name on the instance type. Any failure leaves prop null, which
				// disables relative paths.
				var descriptor2 = context.PropertyDescriptor as IWrappedPropertyDescriptor;
				if( descriptor2 != null )
					prop = descriptor2.GetWrappedProperty();
				else
					prop = context.Instance.GetType().GetProperty( context.PropertyDescriptor.Name );
			}
			catch( Exception ) { }
			bool supportRelativePath = false;
			if( prop != null )
			{
				var attributes = prop.GetCustomAttributes( typeof( SupportRelativePathAttribute ), true );
				if( attributes.Length != 0 )
					supportRelativePath = true;
			}

			string result = (string)value;
			// A true result means a new value was accepted; otherwise the original value is
			// returned unchanged.
			if( ResourceUtils.DoUITypeEditorEditValueDelegate(
				"PhysicsModel", ref result, null, supportRelativePath ) )
			{
				return result;
			}

			return value;
		}

		public override UITypeEditorEditStyle GetEditStyle( ITypeDescriptorContext context )
		{
			return UITypeEditorEditStyle.Modal;
		}
	}
}
