/*
 * Generic clone contract; the out variance lets an ICloneable of a derived type be used as one of
 * its base type.
 */
namespace Calsafen.ETL.Lib.Definition
{
    public interface ICloneable<out T>
    {
        T Clone();
    }
}
