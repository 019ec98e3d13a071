namespace ExternalTools.Common.Tools
{
    /// <summary>
    /// The random source behind Rnd.
    /// </summary>
    public static class RndHandler
    {
        private static readonly System.Random s_random = new System.Random();

        /// <summary>
        /// A number from 0 (included) to 1 (excluded).
        /// </summary>
        public static double Rnd()
        {
            return s_random.NextDouble();
        }
    }
}
