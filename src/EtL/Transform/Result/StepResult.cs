/*
 * Holds the outcome of one transform step (elapsed time, the source tables it read and the target
 * tables it produced) and renders it as a multi-line text summary, one line per table, using each
 * table's own ToString.
 */
using System;
using System.Linq;
using System.Text;

namespace Calsafen.ETL.Lib.Etl.Transform.Result
{
    public class StepResult
    {
        public TimeSpan ProcessingTime { get; set; }
        public StepResultTable[] Sources { get; set; }
        public TargetResultTable[] Target { get; set; }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("Processing time: ");
            builder.Append(ProcessingTime);
            // Null and empty are treated alike; in that case the suffix completes the
            // processing-time line.
            if (Sources == null || !Sources.Any()) builder.AppendLine(", no sources on load step");
            else
            {
                builder.AppendLine("Sources: ");
                foreach (StepResultTable source in Sources) builder.AppendLine("- " + source);
            }
            if (Target == null || !Target.Any()) builder.AppendLine("No target tables were created by the load step");
            else
            {
                builder.AppendLine("Targets created by the load step: ");
                foreach (TargetResultTable target in Target) builder.AppendLine("- " + target);
            }
            return builder.ToString();
        }
    }
}
