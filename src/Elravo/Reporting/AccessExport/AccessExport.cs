/*
 * Declares the value types shared by the access export: a settings struct, enums for encoding,
 * format, asset, shape, data, script and reference kinds, fixed-layout structs for objects,
 * reference lists and type and member records, and a flag set choosing what is exported. Structs
 * marked Pack = 1 have no padding between fields, so their bytes sit back to back in declaration
 * order. Enums without explicit values number from zero.
 */
using System;
using System.Runtime.InteropServices;

namespace Elravo.Reporting.AccessExport
{
    /// <summary>
    /// A default instance has BinEncoding LittleEndian and ExportFormat XML, because both of those
    /// enums start at zero.
    /// </summary>
    struct AccessExportConfig
    {
        public uint BlockSizeByte;
        public uint Flags;
        public uint NumRegions;
        public IntPtr pRegions;

        public AccessBinaryEncoding BinEncoding;
        public AccessExportFormat ExportFormat;   ///< XML or binary
        public UInt16 BundleId;
    };
    enum AccessBinaryEncoding
    {
		LittleEndian,
		BigEndian,
		/// <summary>
		/// Current is an alias with the same value 0 as LittleEndian, not a third encoding, so a
		/// switch on it takes the LittleEndian case.
		/// </summary>
		Current = LittleEndian
	}
	enum AccessExportFormat
    {
        XML,
        Binary,
    };
    enum AccessAssetType
    {
        Image,
        Video,
        Audio,
        Document,
        Misc,
    }

    enum AccessShapeType
    {
        Polygon,
        Circle,
        Rectangle,
    }



    enum AccessDataType
    {
        Byte,
        UnsignedByte,
        Word,
        UnsignedWord,
        DWord,
        UnsignedDWord,
        QWord,
        UnsignedQWord,
        Float,
        Double,
        TextId,
        BlobId,
        PrototypeId,
        InstanceId,
        ListPrototypeId,
        ListInstanceId,
        Reference,
        ListReference,
        ScriptReference

    }

	enum AccessScriptType
	{
		/// <summary>
		/// NotSet comes first, so it is the zero value and the default of an unset field; the two
		/// reference enums below follow the same rule.
		/// </summary>
		NotSet,
		ElravoExpresso,
		CustomScript
	}

    enum AccessReferenceType
    {
        NotSet,
        Prototype,
        Instance,
        ListPrototype,
        ListInstance,
        Blob,
    }
    enum AccessListReferenceType
    {
        NotSet,
        Prototype,
        Instance,
    };


    #pragma warning disable 649
	/// <summary>
	/// With Pack = 1 this is 4 + 2 + 2 bytes followed by two pointers: 16 bytes in a 32-bit process
	/// and 24 in a 64-bit one.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    struct AccessObject
    {
        public uint PrototypeId;
        public UInt16 ClassId;
        public UInt16 TemplateId;
        public IntPtr pClassData;
        public IntPtr pTemplateData;
    };

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
	struct AccessReferenceList
    {
        public UInt32 PrototypeId;
        public UInt32 Count;
        public IntPtr pReferences;
    }

	/// <summary>
	/// Six UInt32 fields with no padding make this record exactly 24 bytes on every platform.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
	struct AccessTypeInfo
    {
        public UInt32 NameCRC;
        public UInt32 FirstMemberOffset;
        public UInt32 FirstFeatureOffset;
        public UInt32 MemberCount;
        public UInt32 FeatureCount;
        public UInt32 SizeByte;
    }

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
	struct AccessMemberInfo
    {
        public UInt32 NameCRC;
        public UInt32 TypeAndSize;
    }


    [Flags]
    enum AccessExportFlags : uint
    {
        None = 0,
        ClassTypes = 0x1,
        TemplateTypes = 0x2,
        Prototypes = 0x4,
        Instances = 0x8,
        Strings = 0x10,
        Blobs = 0x20,
        RuntimeVariables = 0x40,
        ObjectVariables = 0x80,

        /// <summary>
        /// Everything sets the eight content bits 0x1 through 0x80 but not NonBlocking, which sits
        /// in the top bit 0x80000000 and has to be added separately.
        /// </summary>
        Everything = 0xFF,
        NonBlocking = 0x80000000,

        /// <summary>
        /// AllObjects is 0x4 | 0x8 | 0x10 = 0x1C, AllTypes is 0x1 | 0x2 = 0x3 and AllVariables is
        /// 0x40 | 0x80 = 0xC0.
        /// </summary>
        AllObjects = Prototypes | Instances | Strings,
        AllTypes = ClassTypes | TemplateTypes,
        AllVariables = RuntimeVariables | ObjectVariables
    }
}
#pragma warning restore 649
