/*
 * Provides string keys for three selection labels: bundle, packages and folder. Each key follows
 * the namespace-plus-name pattern.
 */
namespace LIds.Elravo.Export.Access
{
    public static class Label
    {
        public const string SelectBundle = "Elravo.Export.Access.Label.SelectBundle";
        public const string SelectPackages = "Elravo.Export.Access.Label.SelectPackages";
        public const string SelectFolder = "Elravo.Export.Access.Label.SelectFolder";
    }
}
