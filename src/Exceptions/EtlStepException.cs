/*
 * Builds an exception for a failed ETL step that carries two texts: a full message prefixed with
 * the step's name, type and ID, and a shorter user-facing Problem string without that prefix. Each
 * constructor computes the full message inside its base call, then stores the step and derives
 * Problem separately. Both texts use the same rules: an empty message falls back to fixed text,
 * and the message is passed through string.Format only when arguments are supplied. The
 * fixed-arity overloads follow the same pattern but pass their arguments straight to
 * string.Format.
 */
using System;
using Calsafen.ETL.Lib.Definition.Steps;

namespace Calsafen.ETL.Lib.Exceptions
{
    /// <summary>
    /// Defines exceptions relating to Step execution.
    /// </summary>
    public class EtlStepException : InvalidOperationException
    {
        /// <summary>
        /// Gets the step.
        /// </summary>
        /// <value>The step, or null if this
        /// exception isn't linked to a step.</value>
        public IStep Step { get; }

        /// <summary>
        /// Gets the problem.
        /// </summary>
        /// <value>The problem.</value>
        public string Problem { get; }

        /// <summary>
        /// Both constructors read the step's Name, Type and Id while building the base message, so
        /// they need a non-null step. For example, step Name "Load", Type X, Id 7, message "Column
        /// {0} missing" and parameter "Id" give the Message "Exception in Step 'Load' of type X
        /// with ID 7. Column Id missing" and the Problem "Column Id missing".
        /// </summary>
        public EtlStepException(IStep step, string message, params object[] parameters)
            : base(GenerateExceptionMessage(step, message, parameters))
        {
            Step = step;
            // Problem is rebuilt from the same inputs rather than cut out of Message, so it never
            // contains the step prefix.
            Problem = GenerateUserFacingProblemString(step, message, parameters);
        }

        /// <summary>
        /// The two-argument call binds to the params overload with an empty array, so the inner
        /// message is appended unformatted and any braces in it stay literal; innerException must
        /// be non-null.
        /// </summary>
        public EtlStepException(IStep step, Exception innerException)
            : base(GenerateExceptionMessage(step, innerException.Message), innerException)
        {
            Step = step;
            // Unlike the other constructor, an empty inner message gives an empty Problem rather
            // than the fallback text.
            Problem = innerException.Message;
        }

        /// <summary>
        /// Generates the user-facing problem string.
        /// </summary>
        /// <param name="step">The step.</param>
        /// <param name="message">The message.</param>
        /// <param name="parameters">The parameters.</param>
        private static string GenerateUserFacingProblemString(IStep step, string message, params object[] parameters)
        {
            // A null or empty message gives the fallback text whatever the parameters are, so
            // string.Format is never reached with a null format.
            if (string.IsNullOrEmpty(message))
            {
                return "A custom exception was thrown without a user-facing message.";
            }
            // With no arguments the message is returned as is, so literal braces such as "{x}" do
            // not raise a FormatException.
            if (parameters == null || parameters.Length == 0)
            {
                return message;
            }
            // A placeholder index beyond the parameter count, such as "{1}" with one parameter,
            // makes string.Format throw a FormatException inside the constructor.
            return string.Format(message, parameters);
        }

        /// <summary>
        /// Generates the exception message.
        /// </summary>
        /// <param name="step">The step.</param>
        /// <param name="message">The message.</param>
        /// <param name="parameters">The parameters.</param>
        private static string GenerateExceptionMessage(IStep step, string message, params object[] parameters)
        {
            // With no message, only the step prefix is returned, ending in a period.
            if (string.IsNullOrEmpty(message))
            {
                // An empty or null Name drops the quoted name, giving "Exception in Step of type X
                // with ID 7."
                if (string.IsNullOrEmpty(step.Name))
                {
                    return $"Exception in Step of type {step.Type} with ID {step.Id}.";
                }
                return $"Exception in Step '{step.Name}' of type {step.Type} with ID {step.Id}.";
            }
            // For both the empty and the non-empty argument cases, the text after the prefix comes
            // from GenerateUserFacingProblemString, so Message always ends with the same text as
            // Problem.
            if (parameters == null || parameters.Length == 0)
            {
                if (string.IsNullOrEmpty(step.Name))
                {
                    return $"Exception in Step of type {step.Type} with ID {step.Id}. " + GenerateUserFacingProblemString(step, message, parameters);
                }
                return $"Exception in Step '{step.Name}' of type {step.Type} with ID {step.Id}. " + GenerateUserFacingProblemString(step, message, parameters);
            }


            if (string.IsNullOrEmpty(step.Name))
            {
                return $"Exception in Step of type {step.Type} with ID {step.Id}. " + GenerateUserFacingProblemString(step, message, parameters);
            }
            return $"Exception in Step '{step.Name}' of type {step.Type} with ID {step.Id}. " + GenerateUserFacingProblemString(step, message, parameters);
        }

        /// <summary>
        /// Generates the exception.
        /// </summary>
        /// <param name="step">The step.</param>
        /// <param name="message">The message.</param>
        private static string GenerateExceptionMessage(IStep step, string message, object comparisonType)
        {
            // Supplies the single value for both {0} and {1}, so a format can name it twice.
            if (string.IsNullOrEmpty(message))
            {
                if (string.IsNullOrEmpty(step.Name))
                {
                    return $"Exception in Step of type {step.Type} with ID {step.Id}.";
                }
                return $"Exception in Step '{step.Name}' of type {step.Type} with ID {step.Id}.";
            }
            if (string.IsNullOrEmpty(step.Name))
            {
                // For example, message "Cannot compare {0} with {1}" and value Ordinal give "...
                // Cannot compare Ordinal with Ordinal".
                return $"Exception in Step of type {step.Type} with ID {step.Id}. {string.Format(message, comparisonType, comparisonType)}";
            }
            return $"Exception in Step '{step.Name}' of type {step.Type} with ID {step.Id}. {string.Format(message, comparisonType, comparisonType)}";
        }

        /// <summary>
        /// Generates the exception.
        /// </summary>
        /// <param name="step">The step.</param>
        /// <param name="message">The message.</param>
        private static string GenerateExceptionMessage(IStep step, string message, object columnName, object column)
        {
            if (string.IsNullOrEmpty(message))
            {
                if (string.IsNullOrEmpty(step.Name))
                {
                    return $"Exception in Step of type {step.Type} with ID {step.Id}.";
                }
                return $"Exception in Step '{step.Name}' of type {step.Type} with ID {step.Id}.";
            }
            if (string.IsNullOrEmpty(step.Name))
            {
                // The values fill {0} and {1} in that order; any higher placeholder throws a
                // FormatException.
                return $"Exception in Step of type {step.Type} with ID {step.Id}. {string.Format(message, columnName, column)}";
            }
            return $"Exception in Step '{step.Name}' of type {step.Type} with ID {step.Id}. {string.Format(message, columnName, column)}";
        }

        /// <summary>
        /// Generates the exception.
        /// </summary>
        /// <param name="step">The step.</param>
        /// <param name="message">The message.</param>
        private static string GenerateExceptionMessage(IStep step, string message, object columnName, object columnName2, object column)
        {
            if (string.IsNullOrEmpty(message))
            {
                if (string.IsNullOrEmpty(step.Name))
                {
                    return $"Exception in Step of type {step.Type} with ID {step.Id}.";
                }
                return $"Exception in Step '{step.Name}' of type {step.Type} with ID {step.Id}.";
            }
            if (string.IsNullOrEmpty(step.Name))
            {
                // The three values fill {0}, {1} and {2} in argument order.
                return $"Exception in Step of type {step.Type} with ID {step.Id}. {string.Format(message, columnName, columnName2, column)}";
            }
            return $"Exception in Step '{step.Name}' of type {step.Type} with ID {step.Id}. {string.Format(message, columnName, columnName2, column)}";
        }

        /// <summary>
        /// Generates the user-facing problem string.
        /// </summary>
        /// <param name="step">The step.</param>
        /// <param name="message">The message.</param>
        private static string GenerateUserFacingProblemString(IStep step, string message)
        {
            // Without arguments the message is never formatted, so braces in it pass through as
            // written.
            if (string.IsNullOrEmpty(message))
            {
                return "A custom exception was thrown without a user-facing message.";
            }
            return message;
        }

        /// <summary>
        /// Generates the user-facing problem string.
        /// </summary>
        /// <param name="step">The step.</param>
        /// <param name="message">The message.</param>
        private static string GenerateUserFacingProblemString(IStep step, string message, object comparisonType)
        {
            if (string.IsNullOrEmpty(message))
            {
                return "A custom exception was thrown without a user-facing message.";
            }
            // Like the matching GenerateExceptionMessage overload, the one value fills both {0}
            // and {1}.
            return string.Format(message, comparisonType, comparisonType);
        }

        /// <summary>
        /// Generates the user-facing problem string.
        /// </summary>
        /// <param name="step">The step.</param>
        /// <param name="message">The message.</param>
        private static string GenerateUserFacingProblemString(IStep step, string message, object columnName, object column)
        {
            if (string.IsNullOrEmpty(message))
            {
                return "A custom exception was thrown without a user-facing message.";
            }
            // Formats {0} and {1} in argument order, and stays consistent with the two-value
            // GenerateExceptionMessage overload.
            return string.Format(message, columnName, column);
        }

        /// <summary>
        /// Generates the user-facing problem string.
        /// </summary>
        /// <param name="step">The step.</param>
        /// <param name="message">The message.</param>
        private static string GenerateUserFacingProblemString(IStep step, string message, object columnName, object columnName2, object column)
        {
            if (string.IsNullOrEmpty(message))
            {
                return "A custom exception was thrown without a user-facing message.";
            }
            // Formats {0}, {1} and {2} in argument order; a null value is rendered as an empty
            // string by string.Format.
            return string.Format(message, columnName, columnName2, column);
        }
    }
}
