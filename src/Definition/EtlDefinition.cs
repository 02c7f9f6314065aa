/*
 * Holds an ordered list of ETL steps plus an optional custom macro path and macro content. Clone
 * builds an independent copy by copying both macro strings and cloning each step in order, and
 * Merge rejects an empty argument list before handing the definitions to EtlMerger.
 */
using Calsafen.ETL.Lib.Etl.Merge;
using Calsafen.ETL.Lib.Definition.Steps;

namespace Calsafen.ETL.Lib.Definition;

public class EtlDefinition : ICloneable<EtlDefinition>
{
    private readonly IList<IStep> _steps;
    private string? _customMacroPath;
    private string? _customMacroContent;
    public EtlDefinition()
    {
        _steps = new List<IStep>();
    }

    public IList<IStep> Steps => _steps;

    public string? CustomMacroPath
    {
        get { return _customMacroPath; }
        set { _customMacroPath = value; }
    }

    public string? CustomMacroContent
    {
        get { return _customMacroContent; }
        set { _customMacroContent = value; }
    }

    public EtlDefinition Clone()
    {
        EtlDefinition clone = new EtlDefinition { CustomMacroPath = CustomMacroPath, CustomMacroContent = CustomMacroContent};

         if(Steps == null)
         {
             return clone;
         }

        // Every step must implement ICloneable<IStep>; a step that does not makes this cast throw
        // InvalidCastException, and steps keep their original order in the clone.
        foreach (var step in Steps.Select(s => ((ICloneable<IStep>)s).Clone()))
        {
            clone.Steps.Add(step);
        }

        return clone;
    }

    public static EtlDefinition Merge(params EtlDefinition[] definitions)
    {
        // Calling Merge() with no arguments yields an empty params array, which is rejected here.
        if (definitions.Length == 0)
        {
            throw new ArgumentException("You have to specify at least one ETL definition");
        }

        var merger = new EtlMerger();
        var mergedDefinition = merger.Merge(definitions);
        return mergedDefinition;
    }
}
