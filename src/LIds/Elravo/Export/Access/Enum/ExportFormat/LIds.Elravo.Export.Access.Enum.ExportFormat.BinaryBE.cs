/*
 * Holds the caption key string for the BinaryBE export format option.
 */
namespace LIds.Elravo.Export.Access.Enum.ExportFormat
{
    public static class BinaryBE
    {
        public const string Caption = "Elravo.Export.Access.Enum.ExportFormat.BinaryBE.Caption";
    }
}
