/*
 * Holds presentation parameters; only code in this assembly can create one.
 */
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework
{
	public class GraphicsDeviceInformation
	{
		public PresentationParameters PresentationParameters { get; set; }

		internal GraphicsDeviceInformation()
		{

		}
	}
}
