using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Calsafen.ETL.Lib.Definition;
using Calsafen.ETL.Lib.Definition.Steps;

namespace Calsafen.ETL.Lib.Etl.TreeShaking;

/// <summary>
/// Entry points for building a TreeShaker, each a thin wrapper over one concrete shaker. Roots can
/// be chosen by step id, by a step predicate, or by an explicit array or sequence of steps. Targets
/// can be chosen by an exact table name, a regex, or a name predicate. The params overloads accept
/// zero arguments, so an empty root set is passed on as is. CreateFromTargetTableName compares
/// names case-insensitively unless ignoreCase is false. CreateStandard takes no selector and leaves
/// the choice of named targets to TreeShakerByNamedTarget. No overload validates its arguments;
/// null or empty input reaches the shaker constructor unchanged.
/// </summary>
public class TreeShakerFactory
{
    /// <summary>
    /// Initializes a new instance of the <see cref="TreeShakerByStepId"/> class.
    /// </summary>
    /// <param name="def">The definition.</param>
    /// <param name="stepId">Id of the steps.</param>
    public static TreeShaker CreateFromRootSteps(EtlDefinition def, params int[] stepId)
        => new TreeShakerByStepId(def, stepId);

    /// <summary>
    /// Initializes a new instance of the <see cref="TreeShakerByStepPredicate"/> class.
    /// </summary>
    /// <param name="def">The definition.</param>
    /// <param name="predicate">Predicate to match the step</param>
    public static TreeShaker CreateFromRootSteps(EtlDefinition def, Predicate<IStep> predicate)
        => new TreeShakerByStepPredicate(def, predicate);

    /// <summary>
    /// Initializes a new instance of the <see cref="TreeShakerBySteps"/> class.
    /// </summary>
    /// <param name="def">The definition.</param>
    /// <param name="steps">Steps.</param>
    public static TreeShaker CreateFromRootSteps(EtlDefinition def, params IStep[] steps)
        => new TreeShakerBySteps(def, steps);

    /// <summary>
    /// Initializes a new instance of the <see cref="TreeShakerBySteps"/> class.
    /// </summary>
    /// <param name="def">The definition.</param>
    /// <param name="steps">Steps.</param>
    public static TreeShaker CreateFromRootSteps(EtlDefinition def, IEnumerable<IStep> steps)
        => new TreeShakerBySteps(def, steps);

    /// <summary>
    /// Initializes a new instance of the <see cref="TreeShakerByTargetTableName"/> class.
    /// </summary>
    /// <param name="def">The definition.</param>
    /// <param name="targetTableName">Target table name</param>
    /// <param name="ignoreCase">if set to <c>true</c> [ignore case].</param>
    public static TreeShaker CreateFromTargetTableName(EtlDefinition def, string targetTableName, bool ignoreCase = true)
        => new TreeShakerByTargetTableName(def, targetTableName, ignoreCase);

    /// <summary>
    /// Initializes a new instance of the <see cref="TreeShakerByTargetTableName"/> class.
    /// </summary>
    /// <param name="def">The definition.</param>
    /// <param name="targetTableNameRegex">Target table name regex</param>
    public static TreeShaker CreateFromTargetTableName(EtlDefinition def, Regex targetTableNameRegex)
        => new TreeShakerByTargetTableName(def, targetTableNameRegex);

    /// <summary>
    /// Initializes a new instance of the <see cref="TreeShakerByTargetTableName"/> class.
    /// </summary>
    /// <param name="def">The definition.</param>
    /// <param name="targetTableName">Predicate to match the target table name</param>
    public static TreeShaker CreateFromTargetTableName(EtlDefinition def, Predicate<string> targetTableName)
        => new TreeShakerByTargetTableName(def, targetTableName);

    /// <summary>
    /// Initializes a new instance of the <see cref="TreeShakerByNamedTarget"/> class.
    /// </summary>
    /// <param name="def">The definition.</param>
    public static TreeShaker CreateStandard(EtlDefinition def)
        => new TreeShakerByNamedTarget(def);
}
