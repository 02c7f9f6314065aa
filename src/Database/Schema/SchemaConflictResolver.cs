#nullable enable

using Calsafen.ETL.Lib.Definition.DataTable;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calsafen.ETL.Lib.Database.Schema
{
    /// <summary>
    /// Methods for resolving data type conflicts
    /// </summary>
    public class SchemaConflictResolver
    {
        readonly ISchemaTracker _schemaTracker;

        public SchemaConflictResolver(ISchemaTracker schemaTracker)
        {
            _schemaTracker = schemaTracker;
        }

        /// <summary>
        /// Ordered from widest to narrowest: a lower index wins during resolution. A type not
        /// listed gets index -1, so it counts as widest and is never replaced.
        /// </summary>
        private readonly static Type[] types =
        [
            typeof(string),
            typeof(DateTime),
            typeof(Guid),
            typeof(decimal),
            typeof(double),
            typeof(float),
            typeof(long),
            typeof(ulong),
            typeof(int),
            typeof(uint),
            typeof(short),
            typeof(ushort),
            typeof(byte),
            typeof(char),
            typeof(bool)
        ];

        /// <summary>
        /// Returns data type for column name from multiple tables.
        /// - Prefer string (max length), if possible
        /// - Otherwise "wider" data type
        /// </summary>
        /// <param name="tableNames">Tables to check</param>
        /// <return>All-include column or null if column not found</return>
        public virtual EtlDataColumn? GetSchema(IEnumerable<string> tableNames, string columnName)
        {
            // Returns null when no table has the column or when the table list is empty.
            EtlDataColumn? column = null;

            foreach (var table in tableNames)
            {
                var col = _schemaTracker.GetSchema(table, columnName);
                if (col == null)
                {
                    continue;
                }

                if (column == null)
                {
                    // First data type

                    column = col;
                }
                else if (col.DataType.Type == typeof(string))
                {
                    // Any string beats a non-string, whatever its length.
                    if (column.DataType.Type != typeof(string))
                    {
                        column = col;
                    }
                    else if (col.DataType.DbLength?.Any() != true)
                    {
                        // A string without a length is unlimited and beats a string with a length.
                        column = col;
                    }
                    else if (column.DataType.DbLength?.Any() == true && col.DataType.DbLength?.Any() == true)
                    {
                        // Between two strings with lengths, the longer first length wins.
                        if (col.DataType.DbLength[0] > column.DataType.DbLength[0])
                        {
                            column = col;
                        }
                    }
                }
                else
                {
                    // Loose any type in favor of "wider" type

                    var newTypeIndex = Array.IndexOf(types, col.DataType.Type);
                    var existingTypeIndex = Array.IndexOf(types, column.DataType.Type);

                    // Only DataType is replaced here, so the column keeps the name and other
                    // properties of the first column found; it is changed in place on the object
                    // that the tracker returned.
                    if (existingTypeIndex > newTypeIndex)
                    {
                        // Existing, current index for is greater than new => existing type is less "wide"
                        column.DataType = col.DataType;
                    }
                }

                // A string with no length counts as unlimited, so no later table can widen it and
                // the loop ends early.
                if (column.DataType.Type == typeof(string) && (column.DataType.DbLength == null || column.DataType.DbLength?.Any() == false))
                {
                    // Most wide type, stop resolving
                    break;
                }
            }

            return column;
        }
    }
}
