using Calsafen.ETL.Lib.Definition.Target;

namespace Calsafen.ETL.Lib.Definition.Steps
{
    public interface ITargetStep : IStep, ICloneable<IStep>
    {
        /// <summary>
        /// The table this step writes to.
        /// </summary>
        public TableTarget Target { get; }

        /// <summary>
        /// Optional enforcement of virtual dry run output.
        /// </summary>
        public bool PreferVirtualOutput { get; set; }
    }
}
