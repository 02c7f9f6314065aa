/*
 * Enumerates two group actions, Recognize and Deduplicate; Recognize is 0 and so the default.
 */
namespace Calsafen.ETL.Lib.Definition.Steps.Group.Actions
{
    public enum GroupActionType
    {
        Recognize,
        Deduplicate
    }
}
