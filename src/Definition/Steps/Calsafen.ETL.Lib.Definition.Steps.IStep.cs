/*
 * Declares a step's identity as a nullable Guid beside an integer Id, with its StepType and the
 * sources it depends on. A step can be cloned as is or under a new integer Id.
 */
using System;
using System.Collections.Generic;
using Calsafen.ETL.Lib.Definition.Source;

namespace Calsafen.ETL.Lib.Definition.Steps
{
    public interface IStep : ICloneable<IStep>
    {
        public Guid? Uuid { get; }

        public int Id { get; }

        public string Name { get; }

        public string Description { get; }

        public StepType Type { get; }

        public IEnumerable<Source.Source> EnumerateDependencies();

        public IStep Clone(int newId);
    }
}
