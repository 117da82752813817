/*
 * Holds the caption key string for the Binary export format option.
 */
namespace LIds.Elravo.Export.Access.Enum.ExportFormat
{
    public static class Binary
    {
        public const string Caption = "Elravo.Export.Access.Enum.ExportFormat.Binary.Caption";
    }
}
