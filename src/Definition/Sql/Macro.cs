namespace Calsafen.ETL.Lib.Definition.Sql
{
    /// <summary>
    /// Represents a SQL macro definition
    /// </summary>
    public class Macro
    {
        private string name;
        private string[] paramNames;
        private string expression;

        /// <summary>
        /// Initializes a new instance of the Macro class
        /// </summary>
        /// <param name="name">The name of the macro</param>
        /// <param name="expression">The SQL expression</param>
        /// <param name="paramNames">The parameter names</param>
        public Macro(string name, string expression, params string[] paramNames)
        {
            this.Name = name;
            this.ParamNames = paramNames;
            this.Expression = expression;
        }

        /// <summary>
        /// Initializes a new instance of the Macro class with just the name
        /// </summary>
        /// <param name="name">The name of the macro</param>
        public Macro(string name)
        {
            this.Name = name;
            this.ParamNames = [];
        }

        /// <summary>
        /// Gets or sets the name of the macro
        /// </summary>
        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        /// <summary>
        /// Gets or sets the parameter names
        /// </summary>
        public string[] ParamNames
        {
            get { return this.paramNames; }
            set { this.paramNames = value; }
        }

        /// <summary>
        /// Gets or sets the SQL expression
        /// </summary>
        public string Expression
        {
            get { return this.expression; }
            set { this.expression = value; }
        }
    }
}
