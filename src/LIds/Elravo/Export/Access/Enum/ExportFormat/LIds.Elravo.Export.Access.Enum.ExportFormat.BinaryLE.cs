/*
 * Holds the caption key string for the BinaryLE export format option.
 */
namespace LIds.Elravo.Export.Access.Enum.ExportFormat
{
    public static class BinaryLE
    {
        public const string Caption = "Elravo.Export.Access.Enum.ExportFormat.BinaryLE.Caption";
    }
}
