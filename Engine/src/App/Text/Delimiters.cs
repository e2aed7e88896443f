namespace App.Text
{
    internal static class Delimiters
    {
        /// <summary>
        /// Set by the static constructor to an array holding one space.
        /// </summary>
        public static char[] Separators;

        static Delimiters()
        {
            Separators = new char[1] {' '};
        }
    }
}
