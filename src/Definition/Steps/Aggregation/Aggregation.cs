using System;

namespace Calsafen.ETL.Lib.Definition.Steps.Aggregation
{
    /// <summary>
    /// Represents an aggregation function with optional argument
    /// </summary>
    public class Aggregation : ICloneable<Aggregation>
    {
        private AggregationType type;
        private string argument;

        /// <summary>
        /// Initializes a new instance of the Aggregation class
        /// </summary>
        /// <param name="type">The type of aggregation</param>
        /// <param name="argument">The optional argument for the aggregation</param>
        public Aggregation(AggregationType type, string argument = null)
        {
            this.Type = type;
            // Only Concat keeps an argument, defaulting to "," as separator; any argument passed
            // with another type is dropped and stored as null.
            this.Argument = type == AggregationType.Concat ? (argument ?? ",") : null;
        }

        /// <summary>
        /// Initializes a new instance of the Aggregation class with default values
        /// </summary>
        public Aggregation()
        {
            // Unlike the other constructor, this sets "," whatever Type later becomes, so a
            // default instance of a non-Concat type still carries a separator.
            this.Argument = ",";
        }

        /// <summary>
        /// Gets or sets the type of aggregation
        /// </summary>
        public AggregationType Type
        {
            get { return this.type; }
            set { this.type = value; }
        }

        /// <summary>
        /// Gets or sets the argument for the aggregation
        /// </summary>
        public string Argument
        {
            get { return this.argument; }
            set { this.argument = value; }
        }

        /// <summary>
        /// Returns a string representation of the aggregation
        /// </summary>
        /// <returns>A string representation of the aggregation</returns>
        public override string ToString()
        {
            if (!string.IsNullOrEmpty(this.Argument))
            {
                // Output has an opening parenthesis but no closing one, e.g. Concat with "," gives
                // "Concat(,".
                return this.Type + "(" + this.Argument;
            }
            return this.Type.ToString();
        }

        /// <summary>
        /// Clones this instance
        /// </summary>
        /// <returns>A new cloned instance</returns>
        public Aggregation Clone()
        {
            // Going through the constructor means a clone of a non-Concat instance loses any
            // argument it had.
            return new Aggregation(this.Type, this.Argument);
        }
    }
}
