namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
    /// Describes draw surface presentation and display.
    /// </summary>
    public class PresentationParameters
    {
        public DisplayOrientation DisplayOrientation { get; set; }
        /// <summary>
        /// The constructor is private, so no code outside this class can create one.
        /// </summary>
        private PresentationParameters() { }
    }
}
