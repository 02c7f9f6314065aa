namespace Calsafen.ETL.Lib.Definition
{
    /// <summary>
    /// Texts used when steps describe their inputs and outputs.
    /// </summary>
    public static class IOHelper
    {
        /// <summary>
        /// Closes the description of a step's output.
        /// </summary>
        public const string VirtualOutputMark = "";
    }
}
