namespace Calsafen.ETL.Lib.Definition.Sql
{
    /// <summary>
    /// Pieces of the macro text that <see cref="MacroTextParser"/> reads: a header line
    /// "macro name(a, b)" followed by the expression on indented lines.
    /// </summary>
    public static class CustomMacroFileParser
    {
        public const string MacroPrefix = "macro ";
        public const string MacroParamSeparator = "(";
        public const string ParamDelimiter = ", ";
        public const string MacroClosing = ")";
        public const string MacroEqual = "";
    }
}
