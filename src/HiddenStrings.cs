namespace Calsafen.ETL.Lib
{
    /// <summary>
    /// Placeholder for the helper that the first commit calls to read its hidden strings. It
    /// decodes nothing: every call throws.
    /// </summary>
    internal static class Dump
    {
        public static string CxDB(string text, int key)
            => throw new NotSupportedException("Hidden strings are not readable in this build.");
    }

    /// <summary>
    /// Placeholder for the hidden-string reader used by SqliteManager.RowCountAndStaging. It decodes
    /// nothing: every call throws.
    /// </summary>
    internal static class XxRf94X35tpXhxhKUpJ
    {
        internal static class DQRs5dXeFNl9RDb0wHw
        {
            public static string oCKXmdpZZJ(int id)
                => throw new NotSupportedException("Hidden strings are not readable in this build.");
        }
    }
}
