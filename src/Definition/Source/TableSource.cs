using System;

namespace Calsafen.ETL.Lib.Definition.Source
{
    /// <summary>
    /// Data source that reads one table
    /// </summary>
    public class TableSource : SingleSource, ICloneable<TableSource>
    {
        /// <summary>
        /// A table name that stands for every table.
        /// </summary>
        public const string AnyTableName = "*";

        private string tableName;
        /// <summary>
        /// This field is never assigned here, so Type always returns the enum's default value.
        /// </summary>
        private readonly SourceType type;

        public TableSource(string tableName)
        {
            this.TableName = tableName;
        }

        public TableSource()
        {
        }

        /// <summary>
        /// Gets or sets the table name. Can contain wildcard wit '%'.
        /// </summary>
        public string TableName
        {
            get { return this.tableName; }
            set { this.tableName = value; }
        }

        /// <summary>
        /// Gets the type of the source
        /// </summary>
        public override SourceType Type
        {
            get { return type; }
        }

        public override string ToString()
        {
            return "Table " + this.TableName;
        }

        public override Source Clone()
        {
            return ((ICloneable<TableSource>)this).Clone();
        }

        /// <summary>
        /// Converting a null TableSource to string throws, since TableName is read from it.
        /// </summary>
        public static implicit operator string(TableSource tableSource)
        {
            return tableSource.TableName;
        }

        /// <summary>
        /// Lets a table name string be used wherever a TableSource is expected.
        /// </summary>
        public static implicit operator TableSource(string tableSource)
        {
            return new TableSource(tableSource);
        }

        TableSource ICloneable<TableSource>.Clone()
        {
            // The copy shares the same table name string and IsRequired flag.
            return new TableSource()
            {
                TableName = TableName,
                IsRequired = IsRequired
            };
        }
    }
}
