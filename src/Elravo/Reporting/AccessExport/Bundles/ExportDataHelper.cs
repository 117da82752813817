/*
 * Shared primitives for writing model data into the repository: id generation by string hash with
 * collision probing, trait value serialization, string registration and reference lists. The
 * Generate*Id methods hash an identifier and, while that hash is taken in the matching registry,
 * rehash the identifier with a counter appended. RegisterString probes the same way for texts, but
 * returns an existing hash whose text is equal. WriteData converts a trait's resolved value to the
 * requested AccessDataType, clamping integers to the target range, and hands texts and reference
 * lists to WriteString and ExportReferenceList. UInt32.MaxValue stands for "no id" and is often
 * followed by a 0 flag byte.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elravo.ModelFramework;
using Elravo.Localization;
using Elravo.ModelFramework.Localization;
using Elravo.ModelFramework.Utils;
using Elravo.Utils.StaticUtils;
using Elravo.Models.General.ModelCustomization;
using Elravo.Models.General.ModelCustomization.Tools;
using Elravo.Models.Story;
using System.IO;
using System.Reflection;
using Elravo.Models.Voice;

namespace Elravo.Reporting.AccessExport.Bundles
{
    class ExportDataHelper
    {
        #region WRITE HELPER

        /// <summary>
        /// The 32-bit string hash is folded to 16 bits, so qualifiers with different full hashes
        /// can share a result.
        /// </summary>
        public static UInt16 GetHash16(string aQualifier)
        {
            UInt32 full = HashUtils.GetStringHash(aQualifier);

            return HashUtils.FoldHash32(full);
        }

        /// <summary>
        /// Only DiagramItem models have a short id. Null and every other model give
        /// UInt32.MaxValue.
        /// </summary>
        public static UInt32 GetModelId(BaseModel aModel)
        {
            if(aModel == null || !(aModel is DiagramItem))
            {
                return UInt32.MaxValue;
            }

            DiagramItem item = aModel as DiagramItem;
            return item.ShortId;
        }

        /// <summary>
        /// Probing example: if hash("x") is taken, hash("x0") is tried, then hash("x1"), until one
        /// is free. The list and prototype generators below work the same way. The id is not
        /// reserved, so calling again before registering it returns the same value.
        /// </summary>
        public static UInt32 GenerateBlobId(string aIdentifier)
        {
            UInt32 hash = HashUtils.GetStringHash(aIdentifier);
            UInt32 ticker = 0;
            while (Repository.IsBlobRegistered(hash))
            {
                hash = HashUtils.GetStringHash(aIdentifier + ticker);
                ticker++;
            }

            return hash;
        }

        public static UInt32 GenerateListId(string aIdentifier)
        {
            UInt32 hash = HashUtils.GetStringHash(aIdentifier);
            UInt32 ticker = 0;
            while (Repository.IsListPrototypeRegistered(hash))
            {
                hash = HashUtils.GetStringHash(aIdentifier + ticker);
                ticker++;
            }

            return hash;
        }

        public static UInt32 GenerateUniquePrototypeId(string aIdentifier)
        {
            UInt32 hash = HashUtils.GetStringHash(aIdentifier);
            UInt32 ticker = 0;
            while (Repository.IsPrototypeRegistered(hash))
            {
                hash = HashUtils.GetStringHash(aIdentifier + ticker);
                ticker++;
            }

            return hash;
        }

        /// <summary>
        /// Unlike the other generators, a hash that is already registered by a connection prototype
        /// (class id ConnectionPartClassId) is kept. The same connection can then be reused when
        /// several chains share it.
        /// </summary>
        public static UInt32 GenerateUniqueConnectionId(string aIdentifier)
        {
            UInt32 hash = HashUtils.GetStringHash(aIdentifier);
            UInt32 ticker = 0;
            while ((Repository.IsPrototypeRegistered(hash) && Repository.GetPrototype(hash).ClassId != Repository.ConnectionPartClassId))
            {
                hash = HashUtils.GetStringHash(aIdentifier + ticker);
                ticker++;
            }

            return hash;
        }

        /// <summary>
        /// For numeric types a null trait is written as 0. For an enumeration trait, the selected
        /// entry's Value replaces the resolved value, or 0 when no entry is found.
        /// </summary>
        public static void WriteData(TraitOverride aTrait, AccessDataType aType, BinaryWriter aWriter)
        {
            object data = aTrait == null ? 0 : TraitManager.Instance.GetResolvedMetaData<object>(aTrait, "Value", TraitOverrideMetaData.MetaDataTypes.User);

            if (aTrait != null && aTrait.IsEnumeration())
            {
                EnumTraitValueEntry entry = TraitManager.Instance.GetEnumValueEntry(aTrait);
                data = (entry != null) ? entry.Value : 0;
            }

            switch (aType)
            {                    
                case AccessDataType.Byte:
                    // Out-of-range integers are clamped to the bounds of the target type. For
                    // example, 300 as Byte gives 127, and -5 as UnsignedByte gives 0.
                    if (Convert.ToInt64(data) > 127L)
                        aWriter.Write((sbyte)127);
                    else if (Convert.ToInt64(data) < -128L)
                        aWriter.Write((sbyte)-128);
                    else
                        aWriter.Write(Convert.ToSByte(data));
                    break;
                
                case AccessDataType.UnsignedByte:
                    if (Convert.ToInt64(data) > 255L)
                        aWriter.Write((byte)255);
                    else if (Convert.ToInt64(data) < 0L)
                        aWriter.Write((byte)0);
                    else
                        aWriter.Write(Convert.ToByte(data));
                    break;
                
                case AccessDataType.Word:
                    if (Convert.ToInt64(data) > 32767L)
                        aWriter.Write((Int16)32767);
                    else if (Convert.ToInt64(data) < -32768L)
                        aWriter.Write((Int16)(-32768));
                    else
                        aWriter.Write(Convert.ToInt16(data));
                    break;
                
                case AccessDataType.UnsignedWord:
                    if (Convert.ToInt64(data) > 65535L)
                        aWriter.Write((UInt16)65535);
                    else if (Convert.ToInt64(data) < 0L)
                        aWriter.Write((UInt16)0);
                    else
                        aWriter.Write(Convert.ToUInt16(data));
                    break;
                
                case AccessDataType.DWord:
                    if (Convert.ToInt64(data) > Int32.MaxValue)
                        aWriter.Write(Int32.MaxValue);
                    else if (Convert.ToInt64(data) < Int32.MinValue)
                        aWriter.Write(Int32.MinValue);
                    else
                        aWriter.Write(Convert.ToInt32(data));
                    break;
                
                case AccessDataType.UnsignedDWord:
                    if (Convert.ToInt64(data) > UInt32.MaxValue)
                        aWriter.Write(UInt32.MaxValue);
                    else if (Convert.ToInt64(data) < 0L)
                        aWriter.Write(0U);
                    else
                        aWriter.Write(Convert.ToUInt32(data));
                    break;
                
                // QWord writes the 64-bit value without clamping. UnsignedQWord clamps only
                // negative values, to 0.
                case AccessDataType.QWord:
                    aWriter.Write(Convert.ToInt64(data));
                    break;
                case AccessDataType.UnsignedQWord:
                    if (Convert.ToDouble(data) < 0.0)
                        aWriter.Write(0UL);
                    else
                        aWriter.Write(Convert.ToUInt64(data));
                    break;
                case AccessDataType.Float:
                    aWriter.Write(Convert.ToSingle(data));
                    break;                
                case AccessDataType.Double:
                    aWriter.Write(Convert.ToDouble(data));
                    break;
                case AccessDataType.TextId:
                    WriteString(aTrait, aWriter);
                    break;
                case AccessDataType.Reference:
                        // A Reference becomes the referenced model's short id and a flag byte.
                        // When the dependency has no valid current model, it becomes
                        // UInt32.MaxValue and 0.
                        ModelDependency mdep = (ModelDependency)data;
                        UInt32 id = mdep.IsCurrentModelValid ? GetModelId(mdep.CurrentModel.Model) : UInt32.MaxValue;
                        aWriter.Write(id);
                        aWriter.Write((Byte)(id == UInt32.MaxValue ? 0 : 1));
                    break;
                case AccessDataType.ListReference:
                    // The referenced models go into their own list prototype, named from the
                    // collection id, and only that list id and its flag are written here.
                    ReferenceStripTraitValueModelDependencyCollection col = (ReferenceStripTraitValueModelDependencyCollection)data;
                    UInt32 dataId = ExportReferenceList(col.ModelDependencies, col.Id.ToString());
                    aWriter.Write(dataId);
                    aWriter.Write( (Byte)(dataId == UInt32.MaxValue ? 0 : 1) );
                    break;
                // Id-typed values write no bytes at all, so the field does not appear in the
                // stream for these types.
                case AccessDataType.BlobId:
                case AccessDataType.PrototypeId:
                case AccessDataType.InstanceId:
                case AccessDataType.ListPrototypeId:
                case AccessDataType.ListInstanceId:
                default:
                    
                    break;
            }
        }

        /// <summary>
        /// The text is keyed by the text model's id, so the same text under the same key reuses its
        /// entry. An empty or null localized text writes UInt32.MaxValue with no flag byte.
        /// </summary>
        public static void WriteString(TraitOverride aTrait, BinaryWriter aWriter)
        {
            MultiLanguageTextModel textModel = TraitManager.Instance.GetResolvedMetaData<MultiLanguageTextModel>(aTrait, "Value", TraitOverrideMetaData.MetaDataTypes.User);
            String theText = LocalizationHelper.Instance.GetText(textModel);
            if (String.IsNullOrEmpty(theText) == false)
            {
                UInt32 nameId = RegisterString(textModel.Id.ToString(), theText);
                aWriter.Write(nameId);                
            }
            else
            {
                aWriter.Write(UInt32.MaxValue);
            }
        }

        /// <summary>
        /// Only dependencies with a valid current model are written, so the stored count can be
        /// lower than aList.Count. An empty input creates no list and returns UInt32.MaxValue. Each
        /// entry is 5 bytes, a 4-byte id and byte 1, which sets the stream's initial capacity.
        /// </summary>
        public static UInt32 ExportReferenceList(CustodianObservableModelDependencyList aList, string aListName)
        {
            UInt32 count = 0;

            if (aList.Count == 0)
            {
                return UInt32.MaxValue;
            }

            UInt32 listId = GenerateListId(aListName);
            DebugUtils.Verify(Repository.IsListPrototypeRegistered(listId) == false);
            using (MemoryStream theListArrayStream = new MemoryStream((Int32)aList.Count * 5))
            {
                using (BinaryWriter theListArrayBin = new BinaryWriter(theListArrayStream))
                {
                    foreach (ModelDependency dependency in aList)
                    {
                        if (dependency.IsCurrentModelValid)
                        {
                            theListArrayBin.Write(GetModelId(dependency.CurrentModel.Model));
                            theListArrayBin.Write((Byte)1);
                            count++;
                        }
                    }
                }
                Repository.CreateListPrototype(listId, theListArrayStream.ToArray(), count);
            }

            return listId;
        }

        /// <summary>
        /// Only items implementing IDiagramItem are kept, and other models are skipped without
        /// error. If none remain, no list is created and UInt32.MaxValue is returned.
        /// </summary>
        public static UInt32 ExportReferenceList(IList<HierarchicalModel> aList, string aListName)
        {
            var items = aList.OfType<IDiagramItem>();
            if (items.FirstOrDefault() == null)
            {
                return UInt32.MaxValue;
            }

            // items is a lazy OfType query, so Count and the later foreach each enumerate aList
            // again.
            Int32 count = items.Count();
            UInt32 listId = GenerateListId(aListName);
            DebugUtils.Verify(Repository.IsListPrototypeRegistered(listId) == false);
            using (MemoryStream theListArrayStream = new MemoryStream(count * 5))
            {
                using (BinaryWriter theListArrayBin = new BinaryWriter(theListArrayStream))
                {
                    foreach (IDiagramItem dependency in items)
                    {                        
                        theListArrayBin.Write(GetModelId((BaseModel)dependency));
                        theListArrayBin.Write((Byte)1);       
                    }
                }
                Repository.CreateListPrototype(listId, theListArrayStream.ToArray(), (UInt32)count);
            }

            return listId;
        }

        /// <summary>
        /// An empty string returns UInt32.MaxValue and registers nothing. Probing stops at the
        /// first slot that holds the same text. So identical text under one identifier returns the
        /// same id, while different text under that identifier moves on to hash(identifier + "0"),
        /// hash(identifier + "1") and so on.
        /// </summary>
        public static UInt32 RegisterString(string aIdentifier, String aString)
        {
            if (aString.Length == 0)
            {
                return UInt32.MaxValue;
            }
            UInt32 hash = HashUtils.GetStringHash(aIdentifier);
            UInt32 ticker = 0;
            while (Repository.IsTextRegistered(hash) == true)
            {
                String registeredText = Repository.GetText(hash);
                if (registeredText == aString)
                {
                    return hash;
                }
                hash = HashUtils.GetStringHash(aIdentifier + ticker);
                ticker++;
            }
            Repository.CreateText(hash, aString);
            return hash;
        }
                
        /// <summary>
        /// The text is keyed by the model id with aNameExt appended.
        /// </summary>
        public static UInt32 RegisterString(IModelBase aModel, String aNameExt, String aString)
        {
            return RegisterString(aModel.Id + aNameExt, aString);            
        }

        //there are several places we want to export a kind of 'invalid' representation of text
        //simply to be used as a dummy, things that you'd see that would point out what was wrong in a language
        //or if we wanted a 'Missing Name' etc etc. 
        //but that's not hashable by this. Any non-hashable strings you want to call this with.
        //as the hash only looks at the identifier.
        public static UInt32 RegisterString(String aString)
        {
            // Because the text is its own key, equal strings always resolve to one id.
            return RegisterString(aString, aString);
        }

        /// <summary>
        /// A null model writes UInt32.MaxValue. Otherwise it writes the model's connections list
        /// id, then byte 1 when an id is present or 0 when not.
        /// </summary>
        public static void ExportConnectableClassData(ConnectableModel aModel, BinaryWriter aWriter)
        {
            UInt32 connectionsList = aModel == null ? UInt32.MaxValue : ExportConnectionHelper.ExportConnectionsForModel(aModel);
            aWriter.Write(connectionsList);
            aWriter.Write((Byte)(connectionsList == UInt32.MaxValue ? 0 : 1));
        }

        #endregion

    }
}
