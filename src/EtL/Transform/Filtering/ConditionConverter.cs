/*
 * Translates a tree of filter conditions into a tree of SQL tokens. The list overload joins
 * conditions with AND, and the single-condition overload maps each condition type to a token: an
 * equality, a comparison or LIKE, AND/OR/NOT groups, raw SQL, or a nested key. The two overloads
 * call each other recursively to walk And, Or and Not children. Flatten works separately,
 * expanding condition arrays into their leaf conditions.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Definition.Steps.Filtering.Conditions;

namespace Calsafen.ETL.Lib.Etl.Transform.Filtering;

/// <summary>
/// Provides methods for converting conditions to SQL tokens.
/// </summary>
public class ConditionConverter
{
    /// <summary>
    /// Converts a list of conditions to SQL tokens.
    /// </summary>
    /// <param name="stepConditions">The list of conditions to convert.</param>
    /// <returns>An <see cref="ISqlToken" /> instance.</returns>
    public static ISqlToken ConvertConditionToSql(IList<ICondition> stepConditions)
    {
        // An empty list becomes the constant 1, so a filter with no conditions keeps every row; an
        // empty And condition reaches the same result through this overload.
        if (!stepConditions.Any())
        {
            // Always true condition if no conditions are specified.
            return new SqlValue(1);
        }

        // Two or more conditions are joined with AND, and each is converted by the
        // single-condition overload.
        if (stepConditions.Count >= 2)
        {
            return SqlOperands.And(stepConditions.Select(ConvertConditionToSql));
        }

        // A single condition is returned as its own token, without an AND wrapper around it.
        return ConvertConditionToSql(stepConditions[0]);
    }

    /// <summary>
    /// Converts a condition to an SQL token.
    /// </summary>
    /// <param name="condition">The condition to convert.</param>
    /// <exception cref="NotImplementedException" />
    /// <returns>An <see cref="ISqlToken" /> instance.</returns>
    [SuppressMessage("ReSharper", "CheckNamespace")]
    public static ISqlToken ConvertConditionToSql(ICondition condition)
    {
        switch (condition)
        {
            case ValueCondition valueCondition:
                return SqlOperands.Equals(new SqlName(valueCondition.Key), new SqlValue(valueCondition.Value));

            case ComparisonCondition comparisonCondition:
                // Unknown operator values throw here, before any token is built.
                var operand = comparisonCondition.Operator switch
                {
                    ComparisonOperator.GreaterThan        => ">",
                    ComparisonOperator.GreaterThanOrEqual => ">=",
                    ComparisonOperator.LessThan           => "<",
                    ComparisonOperator.LessThanOrEqual    => "<=",
                    ComparisonOperator.Equal              => "=",
                    ComparisonOperator.NotEqual           => "!=",
                    ComparisonOperator.Contains
                    or ComparisonOperator.EndsWith
                    or ComparisonOperator.StartsWith      => "LIKE",
                    _                                     => throw new ArgumentOutOfRangeException()
                };

                // The three LIKE operators differ only in where the wildcard goes. For example,
                // Contains with the value 5% becomes %5[%]%: the percent sign in the value is
                // wrapped in brackets before the wildcards are added.
                if (operand == "LIKE")
                {
                    // A non-string value is turned into text with ToString; if that returns null,
                    // the empty string is used instead.
                    var likeValue = comparisonCondition.Value as string??comparisonCondition.Value.ToString()??string.Empty;
                    switch (comparisonCondition.Operator)
                    {
                        case ComparisonOperator.Contains:
                            likeValue = $"%{likeValue.Replace("%", "[%]")}%";
                            break;

                        case ComparisonOperator.EndsWith:
                            likeValue = $"%{likeValue.Replace("%", "[%]")}";
                            break;

                        case ComparisonOperator.StartsWith:
                            likeValue = likeValue.Replace("%", "[%]") + '%';
                            break;

                        default:
                            throw new ArgumentOutOfRangeException();
                    }

                    return SqlOperands.Like(new SqlName(condition.Key), likeValue);
                }

                // Every non-LIKE operator becomes a binary operand of the form key, operator,
                // value.
                return new SqlOperand(new SqlName(condition.Key), operand, new SqlValue(comparisonCondition.Value));

            case AndCondition andCondition:
                // Goes through the list overload, so an And with one child gives that child alone,
                // and an empty And gives 1.
                return ConvertConditionToSql(andCondition.Objects);

            case OrCondition orCondition:
                // Null child tokens are dropped before the remaining ones are joined with OR.
                return SqlOperands.Or(orCondition.Objects.Select(ConvertConditionToSql).Where(c => c != null));

            case NotCondition notCondition:
                return new SqlMethod("NOT", ConvertConditionToSql(notCondition.Object));

            case SqlCondition sqlCondition:
                // The condition text is passed into the SQL as it is.
                return new SqlRaw(sqlCondition.Value);

            case NestedCondition nestedCondition:
                if (nestedCondition.Object is ComparisonCondition innerCondition)
                {
                    // The nested key is the comparison's left side: a column or a "case when"
                    // expression.
                    {
                        var innerToken = ConvertConditionToSql(nestedCondition.Object);

                        // Keeps the inner comparison's operator and right side, but sets the left
                        // side to the outer condition's key, read as a column.
                        if (innerToken is SqlOperand operandToken)
                        {
                            return new SqlOperand(new SqlColumn((SqlName) condition.Key), operandToken.Operand, operandToken.Right);
                        }
                        if (innerToken is SqlMethod methodToken && string.Equals(methodToken.Name, "CASE", StringComparison.OrdinalIgnoreCase))
                        {
                            var newMethodToken = new SqlMethod("CASE");
                            var newFirst = newMethodToken.Parameters.Parameters.FirstOrDefault();
                            if (newFirst is SqlOperand firstOperand)
                            {
                                newMethodToken.Parameters.Add(new SqlOperand((SqlName)condition.Key, firstOperand.Operand, firstOperand.Right));
                            }
                            else
                            {
                                newMethodToken.Parameters.AddRange(newMethodToken.Parameters.Parameters);
                            }

                            return newMethodToken;
                        }
                    }
                }

                // Every other nested condition (and, or, not, sql) is converted exactly as its
                // inner condition would be.
                return ConvertConditionToSql(nestedCondition.Object);
        }

        // Any condition type not matched above reaches this line.
        throw new NotImplementedException();
    }

    /// <summary>
    /// Flattens the specified conditions and returns an enumerable of <see cref="ICondition" />.
    /// </summary>
    /// <param name="conditions">The conditions to flatten.</param>
    public static IEnumerable<ICondition> Flatten(IEnumerable<ICondition> conditions)
    {
        // Walks the conditions depth-first and keeps their order. Array conditions are expanded
        // into their children, so they are never yielded themselves; only leaf conditions are.
        foreach (var condition in conditions)
        {
            if (condition is IConditionArray conditionArray)
            {
                foreach (var nested in Flatten(conditionArray.Objects))
                {
                    yield return nested;
                }
            }
            else
            {
                yield return condition;
            }
        }
    }
}
