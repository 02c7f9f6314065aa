/*
 * Step that exposes an enumerable of Source objects rather than the single Source of ISourceStep.
 */
using System.Collections.Generic;
using Calsafen.ETL.Lib.Definition.Source;

namespace Calsafen.ETL.Lib.Definition.Steps
{
    public interface ISourcesStep : IStep, ICloneable<IStep>
    {
        public IEnumerable<Source.Source> Sources { get; }
    }
}
