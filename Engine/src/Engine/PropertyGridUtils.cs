using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Design;
using Engine.MathEx;

namespace Engine
{
	/// <summary>
	/// A class to assist with property grid objects editing.
	/// </summary>
	public class PropertyGridUtils
	{
		/// <summary>
		/// Static, so one flag is shared by every property grid in the process.
		/// </summary>
		[EditorBrowsable( EditorBrowsableState.Never )]
		public static bool EditValueDropDownControlCreated { get { return editValueDropDownControlCreated; } set { editValueDropDownControlCreated = value; } }
		static bool editValueDropDownControlCreated;
	}
}
