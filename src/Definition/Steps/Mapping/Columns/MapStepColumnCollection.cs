/*
 * Keeps an ordered list of column mappings that can be reached by position or by target column
 * name. Names are matched through a comparer, which is ordinal and case-insensitive unless another
 * one is given. Both Add overloads go through the name indexer's setter, so adding under a name
 * that already exists replaces that entry instead of duplicating it, and the new entry lands at
 * the end of the list. Insert, IndexOf, RemoveAt, Contains and Remove by item pass straight to the
 * inner list and do not look at names.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;

namespace Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns
{
    public class MapStepColumnCollection : IList<IColumnMapping>, IReadOnlyList<IColumnMapping>, ICloneable<MapStepColumnCollection>
    {
        /// <summary>
        /// Inner list in insertion order; enumeration, CopyTo and the position indexer all read it
        /// directly.
        /// </summary>
        private readonly IList<IColumnMapping> _columns;
        /// <summary>
        /// Used for every name lookup; Clone hands the same comparer to the copy so name lookups
        /// there behave the same.
        /// </summary>
        private readonly StringComparer _columnNameComparer;

        public MapStepColumnCollection() : this(StringComparer.OrdinalIgnoreCase)
        {
        }

        public MapStepColumnCollection(StringComparer columnNameComparer)
        {
            _columns = new List<IColumnMapping>();
            _columnNameComparer = columnNameComparer;
        }

        /// <summary>
        /// Keys the mapping by its own TargetName, so a mapping whose TargetName is null is
        /// rejected with ArgumentNullException by the overload below.
        /// </summary>
        public void Add(IColumnMapping columnDefinition)
        {
            if (columnDefinition == null)
            {
                throw new ArgumentNullException(nameof(columnDefinition));
            }

            Add(columnDefinition.TargetName, columnDefinition);
        }

        public void Add(
            [DisallowNull]
            string targetColumnName,
            [DisallowNull]
            IColumnMapping columnDefinition)
        {
            if (targetColumnName == null)
            {
                throw new ArgumentNullException(nameof(targetColumnName));
            }
            if (columnDefinition == null)
            {
                throw new ArgumentNullException(nameof(columnDefinition));
            }

            // Going through the indexer removes any entry with an equal name first; with the
            // default comparer, adding "ID" after "Id" leaves a single entry named "ID".
            this[targetColumnName] = columnDefinition;
        }

        public IColumnMapping? this[
            [DisallowNull]
            string targetColumnName]
        {
            get
            {
                if (targetColumnName == null)
                {
                    throw new ArgumentNullException(nameof(targetColumnName));
                }

                // Returns the first match in list order, or null when no entry's TargetName equals
                // the key under the comparer.
                return
                    _columns
                        .FirstOrDefault(c => _columnNameComparer.Equals(c.TargetName, targetColumnName));
            }
            set
            {
                if (targetColumnName == null)
                {
                    throw new ArgumentNullException(nameof(targetColumnName));
                }

                // Removing the old entry and appending the new one moves a replaced name to the
                // end of the list instead of keeping its old position.
                var current = this[targetColumnName];

                if (current != null)
                {
                    _columns.Remove(current);
                }

                if (value != null)
                {
                    // When the names match under the comparer, the given object itself is stored.
                    // Otherwise a clone is renamed, so the caller's object keeps its own
                    // TargetName. Assigning null only removes.
                    if (_columnNameComparer.Equals(targetColumnName, value.TargetName))
                    {
                        _columns.Add(value);
                    }
                    else
                    {
                        var valueClone = value.Clone();
                        valueClone.TargetName = targetColumnName;
                        _columns.Add(valueClone);
                    }
                }
            }
        }

        public IColumnMapping? this[int columnIndex]
        {
            get
            {
                if (columnIndex < 0 || columnIndex >= _columns.Count)
                {
                    throw new ArgumentOutOfRangeException(nameof(columnIndex));
                }

                return _columns[columnIndex];
            }
            set
            {
                if (columnIndex < 0 || columnIndex >= _columns.Count)
                {
                    throw new ArgumentOutOfRangeException(nameof(columnIndex));
                }

                // Assigning null removes the entry on any index.
                if (columnIndex + 1 == _columns.Count)
                {
                    // On the last index, removing and then appending puts the value back at the
                    // same position, so the result matches an in-place assignment.
                    _columns.RemoveAt(columnIndex);
                    if (value != null)
                    {
                        _columns.Add(value);
                    }
                }
                else if (value == null)
                {
                    _columns.RemoveAt(columnIndex);
                }
                else
                {
                    // Replaces in place, so the entry keeps its index.
                    _columns[columnIndex] = value;
                }
            }
        }

        public MapStepColumnCollection Clone()
        {
            // Each entry is stored as its own Clone() result and re-added through Add under its
            // TargetName; an entry whose TargetName is null makes Add throw ArgumentNullException.
            var clone = new MapStepColumnCollection(_columnNameComparer);

            foreach (var col in _columns)
            {
                clone.Add(col.TargetName, col.Clone());
            }

            return clone;
        }

        #region Implementation of IEnumerable

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _columns.GetEnumerator();
        }

        IEnumerator<IColumnMapping> IEnumerable<IColumnMapping>.GetEnumerator()
        {
            return _columns.GetEnumerator();
        }

        #endregion Implementation of IEnumerable

        #region Implementation of ICollection

        public void Clear()
        {
            _columns.Clear();
        }

        public bool Contains(IColumnMapping item)
        {
            return _columns.Contains(item);
        }

        void ICollection<IColumnMapping>.CopyTo(IColumnMapping[] array, int arrayIndex)
        {
            _columns.CopyTo(array, arrayIndex);
        }

        public bool Remove(IColumnMapping item)
        {
            return _columns.Remove(item);
        }

        public bool Remove(
            [DisallowNull]
            string columnName)
        {
            // The lookup uses the comparer, so under the default comparer "name" removes an entry
            // stored as "Name"; a null name throws from the indexer.
            var col = this[columnName];
            if (col == null)
            {
                return false;
            }
            return _columns.Remove(col);
        }

        /// <summary>
        /// Gets count of the collection items.
        /// </summary>
        public int Count => _columns.Count;

        bool ICollection<IColumnMapping>.IsReadOnly => false;

        #endregion Implementation of ICollection

        #region Implementation of IList

        public int IndexOf(IColumnMapping item)
        {
            return _columns.IndexOf(item);
        }

        public void Insert(int index, IColumnMapping item)
        {
            _columns.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            _columns.RemoveAt(index);
        }

        #endregion Implementation of IList
    }
}
