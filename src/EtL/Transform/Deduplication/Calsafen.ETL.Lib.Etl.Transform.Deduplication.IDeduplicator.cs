/*
 * Takes rows keyed by integer, each a read-only map from string to object, and yields a sequence
 * of such maps without the integer keys.
 */
using System.Collections.Generic;

namespace Calsafen.ETL.Lib.Etl.Transform.Deduplication
{
    public interface IDeduplicator
    {
        #region Methods

        public IEnumerable<IReadOnlyDictionary<string, object>> Deduplicate(
            IReadOnlyDictionary<int, IReadOnlyDictionary<string, object>> rows);

        #endregion
    }
}
