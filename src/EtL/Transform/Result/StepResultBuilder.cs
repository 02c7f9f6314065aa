/*
 * Collects source and target table records while a step runs, then turns them into a StepResult
 * whose processing time runs from construction, or from the latest Start call, to Build. Tables
 * stay in insertion order in private lists that Build copies into new arrays, so the builder can
 * keep collecting after Build.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calsafen.ETL.Lib.Etl.Transform.Result
{
    public class StepResultBuilder
    {
        private readonly IList<StepResultTable> sources;
        private readonly IList<TargetResultTable> targets;

        /// <summary>
        /// UTC is used so that the subtraction in Build is not shifted by local clock changes such
        /// as daylight saving.
        /// </summary>
        private DateTime startTime;

        public StepResultBuilder()
        {
            sources = new List<StepResultTable>();
            targets = new List<TargetResultTable>();
            startTime = DateTime.UtcNow;
        }

        public void AddExistingSource(string name, long rows)
        {
            sources.Add(new StepResultSource(name, rows));
        }

        public void AddMissingSource(string name)
        {
            sources.Add(new StepResultSource(name));
        }

        public void AddPersistentTable(string name)
        {
            targets.Add(new TargetResultTable(name, false));
        }

        public void AddTemporaryTable(string name)
        {
            targets.Add(new TargetResultTable(name, true)); 
        }
        public void AddTemporaryTable(string name, long rows)
        {
            targets.Add(new TargetResultTable(name, rows, true));
        }

        public void AddPersistentTable(string name, long rows)
        {
            targets.Add(new TargetResultTable(name, rows, false));
        }

        /// <summary>
        /// Resets the timer so that any time before this call is excluded.
        /// </summary>
        public void Start()
        {
            startTime = DateTime.UtcNow;
        }

        public StepResult Build()
        {
            return new StepResult
            {
                ProcessingTime = DateTime.UtcNow.Subtract(startTime),
                Sources = sources.ToArray(),
                Target = targets.ToArray()
            };
        }
    }
}
