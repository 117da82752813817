namespace Elravo.Export.Access
{
    /// <summary>
    /// The output format a package's Type attribute names. XML comes first, so an unknown Type
    /// falls back to it.
    /// </summary>
    public enum ExportFormat
    {
        XML,
        /// <summary>Binary, little-endian.</summary>
        BinaryLE,
        /// <summary>Binary, big-endian.</summary>
        BinaryBE,
        /// <summary>Binary in the library's current byte order.</summary>
        Binary
    }
}
