/*
 * Holds the ordered lookups of an enrichment step and passes every list operation to an internal
 * List. The Add overloads build an EnrichLookup from a source, a key and a take column, wrapping a
 * string key in an EnrichKey. Each overload ends in the single-lookup Add. Clone returns a new
 * collection holding a clone of each lookup.
 */
using System;
using System.Collections.Generic;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns;

namespace Calsafen.ETL.Lib.Definition.Steps.Enrich;

public class EnrichLookupCollection : ICloneable<EnrichLookupCollection>, IList<EnrichLookup> {
    /// <summary>
    /// Set once in the constructor; every member below reads or writes this list.
    /// </summary>
    private readonly IList<EnrichLookup> _lookups;

    public EnrichLookupCollection() {
        _lookups = new List<EnrichLookup>();
    }

    /// <summary>
    /// Order is kept: index i of the clone holds the Clone of the lookup at index i, and the two
    /// collections share no list.
    /// </summary>
    public EnrichLookupCollection Clone() {
        EnrichLookupCollection clone = new EnrichLookupCollection();
        foreach (EnrichLookup l in _lookups) {
            clone.Add(l.Clone());
        }

        return clone;
    }

    public void Add(Source.Source source, EnrichKey enrichKey, string takeColumn) {
        Add(new EnrichLookup(source, enrichKey, takeColumn));
    }

    public void Add(Source.Source source, EnrichKey enrichKey, IColumnMapping takeColumn) {
        Add(new EnrichLookup(source, enrichKey, takeColumn));
    }

    public void Add(Source.Source source, string key, string takeColumn) {
        Add(new EnrichLookup(source, new EnrichKey(key), takeColumn));
    }

    public void Add(Source.Source source, string key, IColumnMapping takeColumn) {
        Add(new EnrichLookup(source, new EnrichKey(key), takeColumn));
    }

    /// <summary>
    /// Every Add overload ends here, so a null lookup throws ArgumentNullException before the list
    /// changes.
    /// </summary>
    public void Add(EnrichLookup lookup) {
        if (lookup == null) {
            throw new ArgumentNullException(nameof(lookup));
        }

        _lookups.Add(lookup);
    }

    #region IList implementation

    public int Count => _lookups.Count;

    /// <summary>
    /// Indices follow List rules: an index outside the range throws ArgumentOutOfRangeException.
    /// </summary>
    public EnrichLookup this[int index] {
        get => _lookups[index];
        set => _lookups[index] = value;
    }

    /// <summary>
    /// Both enumerators are explicit interface members, so foreach and LINQ reach the list through
    /// IEnumerable&lt;EnrichLookup&gt;.
    /// </summary>
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
        return _lookups.GetEnumerator();
    }

    IEnumerator<EnrichLookup> IEnumerable<EnrichLookup>.GetEnumerator() {
        return _lookups.GetEnumerator();
    }

    public void Insert(int i, EnrichLookup newLookup) {
        _lookups.Insert(i, newLookup);
    }

    public void Clear() {
        _lookups.Clear();
    }

    public bool Contains(EnrichLookup item) {
        return _lookups.Contains(item);
    }

    void ICollection<EnrichLookup>.CopyTo(EnrichLookup[] array, int arrayIndex) {
        _lookups.CopyTo(array, arrayIndex);
    }

    public bool Remove(EnrichLookup item) {
        return _lookups.Remove(item);
    }

    bool ICollection<EnrichLookup>.IsReadOnly => false;

    public int IndexOf(EnrichLookup item) {
        return _lookups.IndexOf(item);
    }

    public void RemoveAt(int index) {
        _lookups.RemoveAt(index);
    }

    #endregion
}
