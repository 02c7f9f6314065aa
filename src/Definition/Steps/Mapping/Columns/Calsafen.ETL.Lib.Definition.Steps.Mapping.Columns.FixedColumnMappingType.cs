/*
 * Only five distinct values exist, Auto 0 through Blob 4. Each alias equals an earlier member, so
 * for example Text equals String, Float equals Real, and Variant equals Blob.
 */
namespace Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns
{
    public enum FixedColumnMappingType
    {
        Auto,
        String,
        Text = String,
        Number,
        Int32 = Number,
        Integer = Number,
        Numeric = Number,
        Real,
        Double = Real,
        Float = Real,
        Blob,
        Byte = Blob,
        Variant = Blob
    }
}
