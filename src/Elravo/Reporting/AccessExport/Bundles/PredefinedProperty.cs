/*
 * Holds an Access data type, a type constraint and an export delegate that takes an ObjectProxy
 * and a BinaryWriter.
 */
using System;
using System.IO;
using Elravo.Api;

namespace Elravo.Reporting.AccessExport.Bundles
{
	class PredefinedProperty
	{
		public AccessDataType AccessType { get; set; }

		public Action<ObjectProxy, BinaryWriter> ExportFunc { get; set; }

		public Type TypeConstraint { get; set; }
	}
}
