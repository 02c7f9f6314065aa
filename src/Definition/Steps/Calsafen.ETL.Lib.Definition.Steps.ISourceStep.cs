/*
 * Step that exposes one Source in addition to the IStep members.
 */
using Calsafen.ETL.Lib.Definition.Source;

namespace Calsafen.ETL.Lib.Definition.Steps
{
    public interface ISourceStep : IStep, ICloneable<IStep>
    {
        public Source.Source Source { get; }
    }
}
