/*
 * Collects the string keys for export error messages. Each value is the namespace path followed by
 * the constant's own name, so key and identifier match. The fields are const, so their values are
 * copied into the code that uses them, and any change to a value means rebuilding every assembly
 * that references it.
 */
namespace LIds.Elravo.Export.Access
{
    public static class Exception
    {
        /// <summary>
        /// A new key should keep the same pattern, namespace path plus constant name, so that it
        /// can be found from the identifier alone.
        /// </summary>
        public const string WrongVersion = "Elravo.Export.Access.Exception.WrongVersion";
        public const string MissingPackage = "Elravo.Export.Access.Exception.MissingPackage";
        public const string MissingAttribute = "Elravo.Export.Access.Exception.MissingAttribute";
        public const string TooManyClasses = "Elravo.Export.Access.Exception.TooManyClasses";
        public const string TooManyTemplates = "Elravo.Export.Access.Exception.TooManyTemplates";
        public const string BaseNotFound = "Elravo.Export.Access.Exception.BaseNotFound";
        /// <summary>
        /// Class and template errors come in matching pairs, such as the already-registered,
        /// not-found and double-mapping keys. Each member of a pair is its own string, so it needs
        /// its own message entry.
        /// </summary>
        public const string ClassIdAlreadyRegistered = "Elravo.Export.Access.Exception.ClassIdAlreadyRegistered";
        public const string TemplateIdAlreadyRegistered = "Elravo.Export.Access.Exception.TemplateIdAlreadyRegistered";
        public const string ClassNameAlreadyRegistered = "Elravo.Export.Access.Exception.ClassNameAlreadyRegistered";
        public const string TemplateNameAlreadyRegistered = "Elravo.Export.Access.Exception.TemplateNameAlreadyRegistered";
        public const string InvalidPadding = "Elravo.Export.Access.Exception.InvalidPadding";
        public const string TemplateNotFound = "Elravo.Export.Access.Exception.TemplateNotFound";
        public const string UnknownInternalType = "Elravo.Export.Access.Exception.UnknownInternalType";
        public const string DoubleClassMapping = "Elravo.Export.Access.Exception.DoubleClassMapping";
        public const string DoubleTemplateMapping = "Elravo.Export.Access.Exception.DoubleTemplateMapping";
        public const string NoExportConvention = "Elravo.Export.Access.Exception.NoExportConvention";
        public const string UnsupportedType = "Elravo.Export.Access.Exception.UnsupportedType";
        public const string UnknownPropertyType = "Elravo.Export.Access.Exception.UnknownPropertyType";
        public const string TraitNotQualified = "Elravo.Export.Access.Exception.TraitNotQualified";
        public const string UnknownFeature = "Elravo.Export.Access.Exception.UnknownFeature";
        public const string TemplateFeatureMissing = "Elravo.Export.Access.Exception.TemplateFeatureMissing";
        public const string TemplateTraitMissing = "Elravo.Export.Access.Exception.TemplateTraitMissing";
        public const string UnknownTraitType = "Elravo.Export.Access.Exception.UnknownTraitType";
        public const string InvalidTypeDeduction = "Elravo.Export.Access.Exception.InvalidTypeDeduction";
        /// <summary>
        /// The three Hash keys differ only in their last word. Each is a separate string, so each
        /// one must be matched exactly and not by prefix.
        /// </summary>
        public const string HashCollision = "Elravo.Export.Access.Exception.HashCollision";
        public const string HashResolve = "Elravo.Export.Access.Exception.HashResolve";
        public const string HashCollisionLogged = "Elravo.Export.Access.Exception.HashCollisionLogged";
    }
}
