/*
 * Carries a raw SQL expression as text. It exposes that text as the object value that
 * IConditionValue requires, and wraps it in spaces when rendered.
 */
using System;

namespace Calsafen.ETL.Lib.Definition.Steps.Filtering.Conditions
{
    public class SqlCondition : IConditionValue
    {
        private readonly string _key = "sql" ;
        private string _value;

        public SqlCondition()
        {
        }

        public SqlCondition(string sqlExpression)
        {
            this.Value = sqlExpression; 
        }
        
        public string Key => _key;
        public string Value { get => _value; set => _value = value; }
        /// <summary>
        /// The explicit interface member hands the string out as object, so the typed string
        /// property can stay public.
        /// </summary>
        object IConditionValue.Value => Value;

        public override string ToString()
        {
            // One space is added on each side, so an AND of "a=1" and this "x > 3" gives "a=1 AND
            // x > 3 ".
            return " " + Value + " ";
        }

        ICondition ICloneable<ICondition>.Clone()
        {
            return Clone();
        }

        public SqlCondition Clone()
        {
            return new SqlCondition()
            {
                Value = Value,
            };
        }
    }
}
