/*
 * Holds the single caption key string for the access export title.
 */
namespace LIds.Elravo.Export.Access
{
    public static class Title
    {
        public const string Caption = "Elravo.Export.Access.Title.Caption";
    }
}
