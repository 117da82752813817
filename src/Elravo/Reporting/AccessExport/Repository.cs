/*
 * Wraps the native Access library's C entry points as static methods and supplies the UTF-8 string
 * marshaler that some of them use. Callers fill a native repository with class and template types,
 * prototypes, list prototypes, texts and blobs, grouped into regions, then write it out through
 * Export and poll GetExportProgress and GetExportDone. Entry points that return native pointers
 * are private; their public wrappers copy the pointed-to struct into a managed value with
 * Marshal.PtrToStructure. AccessExportMain calls Initialize first, Clear before each package, and
 * Shutdown last in a finally block.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using Elravo.Utils.Macros;

namespace Elravo.Reporting.AccessExport
{
    class Repository
    {
        /// <summary>
        /// Each invalid id is the largest value of its unsigned type, 0xFFFFFFFF being
        /// UInt32.MaxValue and 0xFFFF below being UInt16.MaxValue.
        /// </summary>
        public const uint   InvalidObjectId     = 0xFFFFFFFF;
        public const uint   InvalidBlobId       = 0xFFFFFFFF;
        public const uint   InvalidListId       = 0xFFFFFFFF;
        public const uint   InvalidTextId       = 0xFFFFFFFF;

        public const ushort InvalidTypeId       = 0xFFFF;

        /// <summary>
        /// Distinct single bits, so they can be OR-ed together into the one-byte a_Flags argument
        /// of Initialize.
        /// </summary>
        public const byte   FlagDebugStrings    = 0x01;
        public const byte   FlagStatistics      = 0x02;

        /// <summary>
        /// All of these ids share the high byte 0xFF, and none equals InvalidTypeId 0xFFFF.
        /// </summary>
        public const ushort ConnectionPartClassId   = 0xFFC0; //65472
        public const ushort FlowFragmentClassId     = 0xFFF1; //65521
        public const ushort DialogClassId           = 0xFFD1; //65489
        public const ushort DialogFragmentClassId   = 0xFFDF; //65503
        public const ushort EntityClassId           = 0xFFEE; //65518
        public const ushort HubClassId              = 0xFF0F; //65295
        public const ushort JumpClassId             = 0xFff0; //65520   
        public const ushort AssetClassId            = 0xFFA5; //65445
        public const ushort LocationClassId         = 0xFF10; //65296
        public const ushort ZoneClassId             = 0xff70; //65392
        public const ushort PathClassId             = 0xff9a; //65434
        public const ushort SpotClassId             = 0xff59; //65369
        public const ushort LinkClassId             = 0xff11; //65297

        /// <summary>
        /// Every DllImport below names this library; the platform loader resolves it on the first
        /// call into any of its entry points.
        /// </summary>
        public const string DLLName                 = "AccessCAPI.dll";

        #region Definitions and Structures


        /// <summary>
        /// Private so that callers go through the parameterless Initialize, which fixes the version
        /// and flags; the I1 return reads the native bool as a single byte.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtInitialize")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool Initialize(short a_Version, byte a_Flags);


        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtShutdown")]
        public static extern void Shutdown();


        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtRegisterDefaultClasses")]
        public static extern void RegisterDefaultClasses();


        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtClearRepository")]
        public static extern void Clear();


        /// <summary>
        /// A class type is declared across three calls: this one takes the id of the class it
        /// derives from, AddClassMember adds members, and EndClassType supplies the name and id.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtBeginClassType")]
        public static extern void BeginClassType(ushort deriveFromClassId);


        /// <summary>
        /// The member name is marshaled as an ANSI string, unlike CreateText, which goes through
        /// UTF8Marshaler.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtAddClassMember", CharSet = CharSet.Ansi)]
        public static extern void AddClassMember(string name, AccessDataType dataType, int arraySize);


        /// <summary>
        /// No CharSet is given, so the name uses the DllImport default, which is ANSI.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtEndClassType")]
        public static extern void EndClassType(string name, ushort classId);


        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtIsClassRegistered")]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool IsClassRegistered(ushort classId);


        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtGetClassSizeByte")]
        public static extern UInt32 GetClassSizeByte(ushort classId);


        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtGetClassType")]
        private static extern IntPtr GetClassTypePtr(ushort classId);


        /// <summary>
        /// Private; GetClassMemberByIndex passes its second argument through unchanged as
        /// byteOffset and copies the returned struct.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtGetClassMemberByIndex")]
        private static extern IntPtr GetClassMemberByIndexPtr(ushort classId, UInt32 byteOffset);





        /// <summary>
        /// Template types follow the same begin, add, end order as class types, with
        /// AddTemplateFeature as an extra step.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtBeginTemplateType")]
        public static extern void BeginTemplateType(ushort deriveFromTemplateId);


        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtAddTemplateFeature", CharSet = CharSet.Ansi)]
        public static extern void AddTemplateFeature(string name);
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtAddTemplateMember", CharSet = CharSet.Ansi)]
        public static extern void AddTemplateMember(string name, AccessDataType dataType, int arraySize);


        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtEndTemplateType")]
        public static extern void EndTemplateType(string name, ushort templateId);


        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtIsTemplateRegistered")]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool IsTemplateRegistered(ushort templateId);


        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtGetTemplateSizeByte")]
        public static extern UInt32 GetTemplateSizeByte(ushort templateId);


        /// <summary>
        /// Private; read through GetTemplateType.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtGetTemplateType")]
        private static extern IntPtr GetTemplateTypePtr(ushort templateId);


        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtGetTemplateMemberByIndex")]
        private static extern IntPtr GetTemplateMemberByIndexPtr(ushort templateId, UInt32 byteOffset);





        /// <summary>
        /// Private; CreatePrototype turns the returned pointer into a managed AccessObject copy.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtCreatePrototype")]
        private static extern IntPtr CreatePrototypePtr(UInt32 newPrototypeId, ushort classId, ushort templateId);


        /// <summary>
        /// The byte array is passed as a pointer to its first element, so dataSize must not exceed
        /// its length; the overload below takes it from data.Length.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtStorePrototypeClassData")]
        public static extern void StorePrototypeClassData(UInt32 objectId, byte[] data, int dataSize);


        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtStorePrototypeTemplateData")]
        public static extern void StorePrototypeTemplateData(UInt32 objectId, byte[] data, int dataSize);


        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtIsPrototypeRegistered")]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool IsPrototypeRegistered(UInt32 prototypeId);


        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtGetPrototype")]
        private static extern IntPtr GetPrototypePtr(UInt32 objectId);





        /// <summary>
        /// numReferences is passed alongside the raw data buffer; the wrapper copies the returned
        /// AccessReferenceList.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtCreateListPrototype")]
        private static extern IntPtr CreateListPrototypePtr(UInt32 listId, byte[] data, UInt32 numReferences);


        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtIsListPrototypeRegistered")]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool IsListPrototypeRegistered(UInt32 listPrototypeId);





        /// <summary>
        /// The text goes through UTF8Marshaler, so the library receives NUL-terminated UTF-8 bytes,
        /// and that buffer is freed after the call.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtCreateText")]
        public static extern void CreateText(UInt32 textId, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(UTF8Marshaler))] string text);


        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtIsTextRegistered")]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool IsTextRegistered(UInt32 textId);


        /// <summary>
        /// The returned string is decoded as UTF-8; because the marshaler is in native-to-managed
        /// mode, the native buffer is left for the library to own.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtGetText")]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(UTF8Marshaler))]
        public static extern string GetText(UInt32 textId);


        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtDebug_TryGetString")]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(UTF8Marshaler))]
        public static extern string Debug_TryGetString(UInt32 textId);





        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtCreateBlob")]
        public static extern void CreateBlob(UInt32 blobId, byte[] data, UInt32 sizeByte);


        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtIsBlobRegistered")]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool IsBlobRegistered(UInt32 blobId);






        /// <summary>
        /// Pairs with EndRegion; calls made between the two belong to the region with this id.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtBeginRegionWithId")]
        public static extern void BeginRegionWithId(ushort aRegionId);


        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtEndRegion")]
        public static extern void EndRegion();



        /// <summary>
        /// Returns the struct by value; GetExportConfig in AccessExportMain starts from it and
        /// overrides encoding, block size, regions and flags.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtGetDefaultExportConfig")]
        public static extern AccessExportConfig GetDefaultExportConfig(AccessExportFormat aExportType);


        /// <summary>
        /// Private because the config has to be copied into unmanaged memory first; Export does
        /// that.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtExport", CharSet = CharSet.Ansi)]
        private static extern void ExportPtr(string aFileName, IntPtr aConfig);


        /// <summary>
        /// AccessExportMain treats the value as a fraction and scales it by 50 into its per-package
        /// progress.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtGetExportProgress")]
        public static extern float GetExportProgress();


        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ArtGetExportDone")]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool GetExportDone();

        #endregion

        /// <summary>
        /// Passes 17 as a_Version and only FlagDebugStrings; FlagStatistics is not set. A false
        /// result makes AccessExportMain throw its WrongVersion exception.
        /// </summary>
        public static bool Initialize()
        {
            return Initialize(17, FlagDebugStrings);
        }


        /// <summary>
        /// PtrToStructure copies the native struct, so changes the library makes later are not seen
        /// in the returned value.
        /// </summary>
        public static AccessTypeInfo GetClassType(ushort classId)
        {
            IntPtr typeDescAddress = GetClassTypePtr(classId);
            return (AccessTypeInfo)Marshal.PtrToStructure(typeDescAddress, typeof(AccessTypeInfo));
        }

        public static AccessMemberInfo GetClassMemberByIndex(ushort classId, UInt32 byteOffset)
        {
            IntPtr memberAddress = GetClassMemberByIndexPtr(classId, byteOffset);
            return (AccessMemberInfo)Marshal.PtrToStructure(memberAddress, typeof(AccessMemberInfo));
        }


        public static AccessTypeInfo GetTemplateType(ushort templateId)
        {
            IntPtr typeDescAddress = GetTemplateTypePtr(templateId);
            return (AccessTypeInfo)Marshal.PtrToStructure(typeDescAddress, typeof(AccessTypeInfo));
        }

        public static AccessMemberInfo GetTemplateMemberByIndex(ushort templateId, UInt32 byteOffset)
        {
            IntPtr memberAddress = GetTemplateMemberByIndexPtr(templateId, byteOffset);
            return (AccessMemberInfo)Marshal.PtrToStructure(memberAddress, typeof(AccessMemberInfo));
        }


        public static AccessObject CreatePrototype(UInt32 newPrototypeId, ushort classId, ushort templateId)
        {
            IntPtr prototypeAddress = CreatePrototypePtr(newPrototypeId, classId, templateId);
            return (AccessObject)Marshal.PtrToStructure(prototypeAddress, typeof(AccessObject));
        }

        /// <summary>
        /// dataSize comes from data.Length, so a null array throws before the native call is made.
        /// </summary>
        public static void StorePrototypeClassData(UInt32 objectId, byte[] data)
        {
            StorePrototypeClassData(objectId, data, data.Length);
        }

        public static void StorePrototypeTemplateData(UInt32 objectId, byte[] data)
        {
            StorePrototypeTemplateData(objectId, data, data.Length);
        }

        public static AccessObject GetPrototype(UInt32 objectId)
        {
            IntPtr prototypeAddress = GetPrototypePtr(objectId);
            return (AccessObject)Marshal.PtrToStructure(prototypeAddress, typeof(AccessObject));
        }

        public static AccessReferenceList CreateListPrototype(UInt32 listId, byte[] data, UInt32 numReferences)
        {
            IntPtr listPrototypeAddress = CreateListPrototypePtr(listId, data, numReferences);
            return (AccessReferenceList)Marshal.PtrToStructure(listPrototypeAddress, typeof(AccessReferenceList));
        }



        /// <summary>
        /// The length is cast to UInt32 to match the native sizeByte parameter; a null array throws
        /// here too.
        /// </summary>
        public static void CreateBlob(UInt32 blobId, byte[] data)
        {
            CreateBlob(blobId, data, (UInt32)data.Length);
        }


        /// <summary>
        /// Marshals the config into a freshly allocated block of Marshal.SizeOf bytes and frees
        /// that block as soon as ExportPtr returns.
        /// </summary>
        public static void Export(string aFileName, AccessExportConfig aConfig)
        {
            IntPtr p_config = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(AccessExportConfig)));
            // fDeleteOld is false because the block is newly allocated and holds no earlier
            // structure to release.
            Marshal.StructureToPtr(aConfig, p_config, false);
            ExportPtr(aFileName, p_config);
            Marshal.FreeHGlobal(p_config);
        }

    }


    /// <summary>
    /// Converts between managed strings and NUL-terminated UTF-8 buffers for the text entry points,
    /// in place of the default ANSI conversion.
    /// </summary>
    public class UTF8Marshaler : ICustomMarshaler
    {
        /// <summary>
        /// A single instance is created lazily by GetInstance and shared by every call that uses
        /// this marshaler.
        /// </summary>
        static UTF8Marshaler mInstance;

        /// <summary>
        /// Records the direction of the most recent conversion: true after native-to-managed,
        /// meaning the buffer came from the library and must not be freed here.
        /// </summary>
        bool mNoCleaning;

        /// <summary>
        /// Null maps to IntPtr.Zero. Example: "é" encodes to 2 bytes, so a 3-byte buffer is
        /// allocated and its last byte is set to 0.
        /// </summary>
        public IntPtr MarshalManagedToNative(object aString)
        {
            mNoCleaning = false;
            if (aString == null)
                return IntPtr.Zero;

            string str = aString as string;
            byte[] utf8Bytes = Encoding.UTF8.GetBytes(str);
            // One extra byte holds the NUL terminator that the native side expects.
            IntPtr pNativeData = Marshal.AllocHGlobal(utf8Bytes.Length + 1);
            Marshal.Copy(utf8Bytes, 0, pNativeData, utf8Bytes.Length);
            Marshal.WriteByte(pNativeData + utf8Bytes.Length, 0);
            return pNativeData;
        }


        public object MarshalNativeToManaged(IntPtr aCString)
        {
            mNoCleaning = true;
            // The native bytes up to the terminating NUL are copied as they are and decoded as
            // UTF-8, whatever the platform's ANSI code page is.
            int length = 0;
            // Counts bytes up to the first NUL; an empty native string gives length 0 and returns
            // "".
            while (Marshal.ReadByte(aCString, length) != 0)
                length++;
            byte[] encodedBytes = new byte[length];
            Marshal.Copy(aCString, encodedBytes, 0, length);
            return Encoding.UTF8.GetString(encodedBytes);
        }


        /// <summary>
        /// Frees only buffers produced by MarshalManagedToNative with AllocHGlobal; buffers
        /// returned by the library are skipped.
        /// </summary>
        public void CleanUpNativeData(IntPtr aNativeData)
        {
            if (!mNoCleaning)
            {
                Marshal.FreeHGlobal(aNativeData);
            }
        }


        public void CleanUpManagedData(object managedObj)
        {

        }


        /// <summary>
        /// Returning -1 is the value required when marshaling a reference type such as string.
        /// </summary>
        public int GetNativeDataSize()
        {
            return -1;
        }


        /// <summary>
        /// The cookie is ignored; the runtime calls this to get the marshaler, and it always
        /// receives the same shared instance.
        /// </summary>
        public static ICustomMarshaler GetInstance(string cookie)
        {
            if (mInstance == null)
            {
                mInstance = new UTF8Marshaler();
            }
            return mInstance;
        }
    }
}
