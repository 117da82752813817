/*
 * Holds the caption key string for the XML export format option.
 */
namespace LIds.Elravo.Export.Access.Enum.ExportFormat
{
    public static class XML
    {
        public const string Caption = "Elravo.Export.Access.Enum.ExportFormat.XML.Caption";
    }
}
