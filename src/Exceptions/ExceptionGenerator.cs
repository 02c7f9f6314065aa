using Calsafen.ETL.Lib.Definition.Steps;

namespace Calsafen.ETL.Lib.Exceptions
{
    /// <summary>
    /// A static class for generating exceptions.
    /// </summary>
    public static class ExceptionGenerator
    {
        /// <summary>
        /// Generates the validation exception.
        /// </summary>
        /// <param name="step">The step.</param>
        /// <param name="message">The message.</param>
        /// <param name="parameters">The parameters.</param>
        public static System.Exception GenerateValidationException(IStep step, string message, params object[] parameters)
        {
            // The exception is returned, not thrown, so the caller must throw it. Because the
            // return type is System.Exception, a caller needs a cast to read Step or Problem.
            return new EtlStepException(step, message, parameters);
        }
    }
}
