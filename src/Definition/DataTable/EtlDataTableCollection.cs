/*
 * Keeps a list of tables whose names are unique under the comparison chosen at construction,
 * ordinal ignore-case by default. Every insert, including Add and AddRange, goes through
 * InsertItem, which throws on a duplicate name. The name indexer, Contains and Remove use the same
 * comparison.
 */
using System.Collections.ObjectModel;

namespace Calsafen.ETL.Lib.Definition.DataTable;

public class EtlDataTableCollection : Collection<EtlDataTable> {
    private readonly StringComparison _tableNamesComparer;

    public EtlDataTableCollection() : this(StringComparison.OrdinalIgnoreCase) { }

    public EtlDataTableCollection(StringComparison tableNamesComparer) {
        this._tableNamesComparer = tableNamesComparer;
    }

    public EtlDataTable? this[string name] {
        get => this.FirstOrDefault((c) => String.Equals(c.TableName, name, this._tableNamesComparer));
    }

    protected override void InsertItem(int index, EtlDataTable item) {
        // A null item skips the duplicate check and is inserted.
        if (item != null && this.Any((c) => String.Equals(c.TableName, item.TableName, this._tableNamesComparer))) {
            throw new ArgumentException($"Table {item.TableName} already exists")!;
        }

        base.InsertItem(index, item);
    }

    public bool Contains(string name) {
        return this.Any((t) => string.Equals(name, t.TableName, this._tableNamesComparer));
    }

    public bool Remove(string name) {
        var t = this[name];
        // Returns false when no table matches the name.
        return null != t && base.Remove(t);
    }

    public EtlDataTableCollection Clone() {
        var collection = new EtlDataTableCollection(this._tableNamesComparer);
        // The clones keep their names and the collection keeps the comparison, so they pass the
        // duplicate check just as the originals did.
        collection.AddRange(this.Select((t) => t.Clone()));
        return collection;
    }

    public override string ToString() {
        return $"Tables: " + string.Join(", ", this.Select((t) => t.TableName));
    }

    /// <summary>
    /// Adds the tables one at a time. If a name collides, the tables before it stay added and the
    /// rest are not added.
    /// </summary>
    public void AddRange(IEnumerable<EtlDataTable> tables) {
        foreach (var table in tables) {
            this.Add(table);
        }
    }

}
