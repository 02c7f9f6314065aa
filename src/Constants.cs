namespace Calsafen.ETL.Lib
{
    /// <summary>
    /// Names, texts and numbers shared by the library.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Column added by a recognize group action for the group's key.
        /// </summary>
        public const string GroupKeyColumn = "GroupKey";

        /// <summary>
        /// Column added by a recognize group action for the number of rows in the group.
        /// </summary>
        public const string GroupCountColumn = "GroupCount";

        /// <summary>
        /// SQLite's implicit row id.
        /// </summary>
        public const string RowIdName = "rowid";

        /// <summary>
        /// Prefix of identity columns, which readers leave out.
        /// </summary>
        public const string IDENTITY_COLUMN_NAME = "__identity";

        /// <summary>
        /// Name of the debug column, which joins leave out.
        /// </summary>
        public const string DebugTableName = "__debug";

        public static class Names
        {
            public const string SchemaVersionsTableName = "__SchemaVersions";
            public const string RuleIntegrityCheckCacheTableName = "__RuleIntegrityCheckCache";
        }

        public static class Numeric
        {
            /// <summary>
            /// Command timeout in seconds for long bulk operations.
            /// </summary>
            public const int LongTimout = 3600;
        }

        public static class Exceptions
        {
            public static class Invalid
            {
                public const string JsonPropertyType = "Invalid JSON property type";
                public const string JArrayString = "Expected an array of strings";
                public const string ColumnValue = "Invalid column value";
            }
        }
    }
}
