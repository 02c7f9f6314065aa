/*
 * Declares two events whose argument types are the step-started and step-finished classes imported
 * from Etl.
 */
using System;
using static Calsafen.ETL.Lib.Etl.Etl;

namespace Calsafen.ETL.Lib.Ng
{
    public interface IEtlStepNotification
    {
        public event EventHandler<TransformationStepFinishedEventArgs> TransformationStepFinished;

        public event EventHandler<TransformationStepStartedEventArgs> TransformationStepStarted;
    }
}
