namespace Microsoft.Xna.Framework.Content
{
	public class ContentManager
	{
		/// <summary>The folder that content names are relative to.</summary>
		public string RootDirectory { get; set; }

		public ContentManager()
		{
			RootDirectory = "";
		}
	}
}
