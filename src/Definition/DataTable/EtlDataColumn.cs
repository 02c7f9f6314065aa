/*
 * Describes one table column for the ETL library as a name, an EtlColumnDataType and flags for
 * nullability, uniqueness, primary key, auto-increment and indexing, and converts it to and from
 * System.Data.DataColumn. Columns built from a name start nullable with every other flag false,
 * while columns built from a DataColumn take their flags from it and from its table's primary key.
 * Clone copies the type and the nullable, unique, primary-key and auto-increment flags.
 */
using Calsafen.ETL.Lib.Types;
using System;
using System.Data;
using System.Linq;

namespace Calsafen.ETL.Lib.Definition.DataTable
{
    public class EtlDataColumn
    {
        #region properties

        private bool _isNullable;

        public bool IsNullable
        {
            get { return _isNullable; }
            set { _isNullable = value; }
        }

        private bool _indexed;

        public bool IsIndexed
        {
            get { return _indexed; }
            set { _indexed = value; }
        }

        private bool _isUnique;

        public bool IsUnique
        {
            get { return _isUnique; }
            set { _isUnique = value; }
        }

        private bool _isAutoIncrement;

        public bool IsAutoIncrement
        {
            get { return _isAutoIncrement; }
            set { _isAutoIncrement = value; }
        }

        /// <summary>
        /// Only the constructors set the name, so a renamed copy has to come from Clone(string).
        /// </summary>
        private string _columnName;

        public string ColumnName
        {
            get { return _columnName; }
            private set { _columnName = value; }
        }

        private EtlColumnDataType _dataType;

        public EtlColumnDataType DataType
        {
            get { return _dataType; }
            set { _dataType = value; }
        }


        
        private bool _isPrimaryKey;

        public bool IsPrimaryKey
        {
            get { return _isPrimaryKey; }
            set { _isPrimaryKey = value; }
        }



        #endregion

        #region constructors

        /// <summary>
        /// The column starts nullable; to make it NOT NULL, set IsNullable afterwards.
        /// </summary>
        public EtlDataColumn(string columnName, EtlColumnDataType dataType)
        {
            IsNullable = true;
            ColumnName = columnName;
            DataType = dataType;
        }

        public EtlDataColumn(string columnName, Type dataType)
            : this(columnName, new EtlColumnDataType(dataType))
        {
        }

        public EtlDataColumn(string columnName, string dataType)
        {
            IsNullable = true;
            ColumnName = columnName;
            DataType = EtlColumnDataType.FromString(dataType);
        }

        /// <summary>
        /// The column must already belong to a table, because its primary key is read from
        /// column.Table. The name match ignores case, so a key column "ID" marks a column named
        /// "id" as primary key.
        /// </summary>
        public EtlDataColumn(DataColumn column)
        {
            IsNullable = column.AllowDBNull;
            ColumnName = column.ColumnName;
            DataType = new EtlColumnDataType(column.DataType);
            IsUnique = column.Unique;
            IsPrimaryKey = column.Table.PrimaryKey.Any(pk => string.Equals(pk.ColumnName, column.ColumnName, StringComparison.OrdinalIgnoreCase));
            IsAutoIncrement = column.AutoIncrement;
        }
        #endregion

        #region methods

        /// <summary>
        /// Gives the name followed by the data type's own text in brackets.
        /// </summary>
        public override string ToString()
        {
            return $"{ColumnName} [{DataType}]";
        }

        public EtlDataColumn Clone(string newName)
        {
            return new EtlDataColumn(newName, DataType)
            {
                IsNullable = IsNullable,
                IsUnique = IsUnique,
                IsPrimaryKey = IsPrimaryKey,
                IsAutoIncrement = IsAutoIncrement
            };
        }

        public EtlDataColumn Clone()
        {
            return Clone(ColumnName);
        }

        /// <summary>
        /// IsPrimaryKey and IsIndexed have no DataColumn property, because a primary key is set on
        /// the DataTable, so that step is left to the table.
        /// </summary>
        public DataColumn ToDataColumn()
        {
            return new DataColumn(ColumnName, DataType.Type)
            {
                AllowDBNull = IsNullable,
                Unique = IsUnique,
                AutoIncrement = IsAutoIncrement
            };
        }

        /// <summary>
        /// Like the DataColumn constructor, this needs col.Table to be set. Both names are
        /// lowercased with the invariant culture before comparing, so a key column "Code" matches a
        /// column named "code".
        /// </summary>
        public static EtlDataColumn FromDataColumn(DataColumn col)
        {
            var etlCol = new EtlDataColumn(col.ColumnName, new EtlColumnDataType(col.DataType))
            {
                IsNullable = col.AllowDBNull,
                IsUnique = col.Unique
            };
            string comparedName = col.ColumnName.ToLowerInvariant();
            if(col.Table.PrimaryKey.Select(c => c.ColumnName.ToLowerInvariant()).Contains(comparedName))
            {
                etlCol.IsPrimaryKey = true;
            } 

            return etlCol;
        }
        #endregion
    }

   
}
