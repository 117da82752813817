/*
 * Holds one member's property name, export name, Access data type and array length.
 */
namespace Elravo.Reporting.AccessExport.Bundles
{
	class AccessMember
	{
		public AccessDataType AccessType { get; set; }
		public int ArrayLength { get; set; }
		public string ExportName { get; set; }
		public string PropertyName { get; set; }
	}
}
