/*
 * Wraps a destination table name in an object that converts to and from plain strings and can be
 * copied.
 */
namespace Calsafen.ETL.Lib.Definition.Target;

public class TableTarget : ICloneable<TableTarget>
{
    private string _tableName;

    public TableTarget(string tableName)
    {
        TableName = tableName;
    }

    public TableTarget()
    {
    }

    public string TableName
    {
        get => _tableName;
        set => _tableName = value;
    }
    
    /// <summary>
    /// Returns "-" when no name is set; otherwise returns the name with an arrow in front, e.g.
    /// "-&gt;Orders".
    /// </summary>
    public override string ToString()
    {
        if (string.IsNullOrEmpty(TableName))
        {
            return "-";
        }

        return "->" + TableName;
    }

    public static explicit operator string(TableTarget tableTarget)
    {
        return tableTarget?.TableName;
    }
    
    /// <summary>
    /// A null or empty string becomes a null target, not a target without a name.
    /// </summary>
    public static implicit operator TableTarget(string tableTargetName)
    {
        if (string.IsNullOrEmpty(tableTargetName))
        {
            return null;
        }
        
        return new TableTarget(tableTargetName);
    }

    public TableTarget Clone()
    {
        return new TableTarget(TableName);
    }
}
