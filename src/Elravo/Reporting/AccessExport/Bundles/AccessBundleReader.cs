/*
 * Reads a parsed bundle tree and, for one package at a time, turns its type and object
 * descriptions into prototypes in the Repository. ProcessPackage is the entry point and runs its
 * steps in a fixed order. It first applies the export filters. It then registers class and
 * template layouts: those from used packages come first, then the built-in defaults, then the
 * package's own. Finally it runs each object group's query and writes every row's class and
 * template bytes, then records the target format and file name. The layout dictionaries, the
 * used-id sets and the auto-id counters build up across calls until Reset clears them, and object
 * mappings only find layouts that were registered earlier.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Elravo.Api;
using Elravo.Export.Access;
using Elravo.ModelFramework;
using Elravo.ModelFramework.Utils;
using Elravo.Models.General.ModelCustomization;
using Elravo.Models.General.ModelCustomization.Tools;
using Elravo.Utils;
using Elravo.Utils.Qml;

namespace Elravo.Reporting.AccessExport.Bundles
{
    /// <summary>
    /// Internal class to read bundle files...
    /// </summary>
    internal class AccessBundleReader
    {
        /// <summary>
        /// Creates a reader for the given bundle.
        /// </summary>
        /// <param name="aBundleNode">The root node of the bundle-file.</param>
        public AccessBundleReader(QmlElementNode aBundleNode)
        {
            mRoot = aBundleNode;
            mAutoClassId = 1;
            mAutoTemplateId = 1;
            mFileFormat = ExportFormat.XML;
            mFileName = string.Empty;
            mFilterFlags = (uint)AccessExportFlags.Everything;
        }

        /// <summary>
        /// Returns the reader to its constructed state so another package can be processed without
        /// ids or names from the previous one colliding; the root node is kept.
        /// </summary>
        public void Reset()
        {
            mAutoClassId = 1;
            mAutoTemplateId = 1;
            mUsedClassIds.Clear();
            mUsedTemplateIds.Clear();
            mClassTypes.Clear();
            mTemplateTypes.Clear();
            mFileFormat = ExportFormat.XML;
            mFileName = string.Empty;
            mFilterFlags = (uint)AccessExportFlags.Everything;
        }
        
        #region Package

        /// <summary>
        /// Empty until ProcessPackage has completed, and empty again after Reset.
        /// </summary>
        public string CurrentFileName
        {
            get
            {
                return mFileName;
            }
        }

        public ExportFormat CurrentFileFormat
        {
            get
            {
                return mFileFormat;
            }
        }

        /// <summary>
        /// Bit mask of AccessExportFlags; Everything unless the last processed package declared
        /// filters.
        /// </summary>
        public uint ExportFilterFlags
        {
            get
            {
                return mFilterFlags;
            }
        }

        public QmlNodeList ListPackages()
        {
            return mRoot.SelectNodes("Package");
        }

        /// <summary>
        /// A package counts as exportable when it merely has a Filename attribute, even an empty
        /// one; the Name attribute is not checked here.
        /// </summary>
        public QmlNodeList ListExportablePackages()
        {
            QmlNodeList lResult = new QmlNodeList();
            QmlNodeList lPackages = ListPackages();
            lResult.AddRange(from node in lPackages where node.Attributes.ContainsKey("Filename") select node);
            return lResult;
        }

        /// <summary>
        /// Scans packages in document order and returns the first whose Name matches exactly
        /// (case-sensitive). A package without a Name that appears before the match throws
        /// MissingAttribute, because every visited node is checked.
        /// </summary>
        public QmlElementNode GetPackageByName(string aPackageName)
        {
            QmlNodeList lPackages = mRoot.SelectNodes("Package");
            foreach (QmlElementNode node in lPackages)
            {
                if (GetRequiredAttribute(node, "Name") == aPackageName)
                    return node;
            }
            throw new BundleException("Elravo.Export.Access.Exception.MissingPackage", aPackageName);
        }

        /// <summary>
        /// Order matters: used packages must register their layouts first, so the package's own
        /// classes can derive from them. Defaults must be present before StoreObjects, because
        /// FillUpDefaultTypes indexes them directly. Format and file name are only set once all
        /// objects have been stored, so a throw leaves them at their previous values.
        /// </summary>
        public void ProcessPackage(QmlElementNode aPackageNode, ProgressSegment aProgress, string aLogFileName)
        {
            ProcessFilters(aPackageNode);
            ProcessTypeUsings(aPackageNode);
            RegisterDefaultClassTypes();
            RegisterClassTypes(aPackageNode);
            RegisterTemplateTypes(aPackageNode);
            StoreObjects(aPackageNode, aProgress, aLogFileName);
            // An unknown Type value makes TryParse set the format to the enum's default, which is XML.
            Enum.TryParse(aPackageNode.GetOptionalAttribute("Type", ExportFormat.XML.ToString()), out mFileFormat);
            mFileName = aPackageNode.GetOptionalAttribute("Filename", string.Empty);
        }

        /// <summary>
        /// Shared guard for mandatory attributes; it throws a BundleException naming the tag and
        /// attribute instead of letting the dictionary indexer throw KeyNotFoundException.
        /// </summary>
        private static string GetRequiredAttribute(QmlElementNode aNode, string aName)
        {
            if (!aNode.Attributes.ContainsKey(aName))
            {
                throw new BundleException("Elravo.Export.Access.Exception.MissingAttribute", aNode.TagName, aName);
            }

            return aNode.Attributes[aName];
        }

        /// <summary>
        /// Root of the bundle; never reassigned, so every package lookup searches the same tree.
        /// </summary>
        private QmlElementNode mRoot;
        private uint mFilterFlags;
        /// <summary>
        /// Next counter value for unnamed "auto" class ids; it starts at 1 and only moves forward
        /// past values actually assigned.
        /// </summary>
        private ushort mAutoClassId;
        /// <summary>
        /// Same counter for unnamed "auto" template ids, kept separately because class and template
        /// ids live in different id spaces.
        /// </summary>
        private ushort mAutoTemplateId;
        private ExportFormat mFileFormat;
        private string mFileName;

        #endregion
        
        #region Filtering

        /// <summary>
        /// Having no Filters/Export nodes leaves the mask as it is. One or more nodes reset it to
        /// None and OR in each parsed value. For example, two recognized entries yield the union of
        /// their bits.
        /// </summary>
        private void ProcessFilters(QmlElementNode aPackageNode)
        {
            QmlNodeList lFilters = aPackageNode.SelectNodes("Filters/Export");
            if (lFilters.Count > 0)
            {
                mFilterFlags = (uint)AccessExportFlags.None;
            }

            AccessExportFlags lFilter;
            foreach (QmlElementNode node in lFilters)
            {
                // Parsing ignores case. Texts that do not name a flag are skipped silently, so a
                // package whose filter entries are all unrecognized exports with a mask of None.
                if (Enum.TryParse(node.InnerText, true, out lFilter))
                {
                    mFilterFlags |= (uint)lFilter;
                }
            }
        }

        #endregion 

        #region Types
        
        /// <summary>
        /// Type name → (layout name → layout). Layout names are unique within one type name only,
        /// so two types may reuse the same layout name.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, AccessTypeLayout>> mClassTypes = new Dictionary<string, Dictionary<string, AccessTypeLayout>>();
        private readonly Dictionary<string, Dictionary<string, AccessTypeLayout>> mTemplateTypes = new Dictionary<string, Dictionary<string, AccessTypeLayout>>();
        /// <summary>
        /// Every class id handed out so far, including ids from used packages; it guards against
        /// duplicate explicit ids and drives the probing for auto ids.
        /// </summary>
        private readonly SortedSet<UInt16> mUsedClassIds = new SortedSet<ushort>();
        private readonly SortedSet<UInt16> mUsedTemplateIds = new SortedSet<ushort>();
        
        /// <summary>
        /// Handles Types/Using entries. DefaultTypes asks the Repository for its built-in classes.
        /// Any other name pulls that package's Class and Template definitions into this reader's
        /// dictionaries and id sets, and only its type definitions, not its objects.
        /// </summary>
        private void ProcessTypeUsings(QmlElementNode aPackageNode)
        {
            QmlNodeList lUsings = aPackageNode.SelectNodes("Types/Using");
            foreach (QmlElementNode node in lUsings)
            {
                string lRequiredPackageName = GetRequiredAttribute(node, "Package");

                if (node.Attributes.ContainsKey("Export") && node.Attributes["Export"] != "true")
                {
                    Repository.BeginRegionWithId(1);
                }

                // The reserved name DefaultTypes is handled before any package lookup, so it does
                // not need a matching Package node.
                if (lRequiredPackageName == "DefaultTypes")
                {
                    Repository.RegisterDefaultClasses();
                }
                else
                {
                    QmlElementNode lRequiredPackage = GetPackageByName(lRequiredPackageName);

                    RegisterClassTypes(lRequiredPackage);
                    RegisterTemplateTypes(lRequiredPackage);
                }

                Repository.EndRegion();
            }
        }

        /// <summary>
        /// Appends the Objects/Group nodes of each package named in Objects/Using to the caller's
        /// list, after the package's own groups. A missing package throws MissingPackage through
        /// GetPackageByName.
        /// </summary>
        private void ProcessObjectUsings(QmlElementNode aPackageNode, ref QmlNodeList aGroups)
        {
            QmlNodeList lUsings = aPackageNode.SelectNodes("Objects/Using");
            foreach (QmlElementNode node in lUsings)
            {
                string lRequiredPackageName = GetRequiredAttribute(node, "Package");
                QmlElementNode lRequiredPackage = GetPackageByName(lRequiredPackageName);
                aGroups.AddRange(lRequiredPackage.SelectNodes("Objects/Group"));
            }
        }
        
        /// <summary>
        /// Registers each Types/Class node in document order. A class can only derive by name from
        /// a class registered earlier, whether in this call, in a used package or among the
        /// defaults.
        /// </summary>
        private void RegisterClassTypes(QmlElementNode aPackageNode)
        {
            QmlNodeList lClasses = aPackageNode.SelectNodes("Types/Class");
            foreach (QmlElementNode lClass in lClasses)
            {
                string lTypeName = GetRequiredAttribute(lClass, "Type");
                string lClassId = GetRequiredAttribute(lClass, "Id");
                string lDerivedFromId = lClass.GetOptionalAttribute("DerivedFromId", string.Empty);
                string lClassName = lClass.GetOptionalAttribute("Name", string.Empty);

                // A ushort has 65536 values. Stopping at 65535 used ids keeps at least one value
                // free, so the probing loop below always ends.
                if (mUsedClassIds.Count == ushort.MaxValue)
                {
                    throw new BundleException("Elravo.Export.Access.Exception.TooManyClasses");
                }

                // ushort.MaxValue serves as the "no base class" marker passed to RegisterAsClass.
                ushort lBaseClassId = ushort.MaxValue;
                if (lDerivedFromId != string.Empty)
                {
                    // The base is looked up first by layout name within the same type name, and
                    // only after that read as a hex id with an optional 0x prefix.
                    if (mClassTypes.ContainsKey(lTypeName) && mClassTypes[lTypeName].ContainsKey(lDerivedFromId))
                    {
                        lBaseClassId = mClassTypes[lTypeName][lDerivedFromId].AccessTypeId;
                    }
                    else
                    {
                        string lValueToParse = lDerivedFromId.StartsWith("0x") ? lDerivedFromId.Substring(2) : lDerivedFromId;
                        UInt16.TryParse(lValueToParse, NumberStyles.HexNumber, NumberFormatInfo.CurrentInfo, out lBaseClassId);
                    }
                    if (lBaseClassId == ushort.MaxValue)
                    {
                        throw new BundleException("Elravo.Export.Access.Exception.BaseNotFound", lDerivedFromId);
                    }

                }
                
                ushort lClassIdValue;
                if (lClassId == "auto")
                {
                    // For auto ids, a named class starts probing at a 16-bit hash of its name, so
                    // its id does not depend on its position in the bundle. An unnamed class
                    // starts at the running counter.
                    lClassIdValue = String.IsNullOrEmpty(lClassName) ? mAutoClassId : ExportDataHelper.GetHash16(lClassName);
                    // Linear probing upward. For example, with used ids {1, 2} and the counter at
                    // 1, the values 1 and 2 are taken and 3 is assigned. A ushort increment wraps
                    // from 65535 to 0 in the default unchecked context.
                    while (mUsedClassIds.Contains(lClassIdValue))
                    {
                        ++lClassIdValue;
                    }
                    // Only unnamed classes advance the counter (to 4 in the example above); hashed
                    // ids leave it untouched.
                    if (String.IsNullOrEmpty(lClassName))
                    {
                        mAutoClassId = (ushort)(lClassIdValue + 1);
                    }
                }
                else
                {
                    // Explicit ids are always hexadecimal, with or without 0x, so "10" and "0x10"
                    // both mean 16. Text that is not hex, or that exceeds FFFF, makes UInt16.Parse
                    // throw.
                    lClassIdValue = lClassId.StartsWith("0x") ? UInt16.Parse(lClassId.Substring(2), NumberStyles.HexNumber) : UInt16.Parse(lClassId, NumberStyles.HexNumber);
                    if (mUsedClassIds.Contains(lClassIdValue))
                    {
                        throw new BundleException("Elravo.Export.Access.Exception.ClassIdAlreadyRegistered", lClassIdValue);
                    }
                }

                mUsedClassIds.Add(lClassIdValue);

                // An unnamed class is stored under its type name. This is the key that
                // RegisterDefaultClassTypes and FillUpDefaultTypes use, so a second unnamed class
                // of the same type is rejected as a duplicate name.
                if (String.IsNullOrEmpty(lClassName))
                {
                    lClassName = lTypeName;
                }
                
                if (!mClassTypes.ContainsKey(lTypeName))
                {
                    mClassTypes.Add(lTypeName, new Dictionary<string, AccessTypeLayout>());
                }

                if (mClassTypes[lTypeName].ContainsKey(lClassName))
                {
                    throw new BundleException("Elravo.Export.Access.Exception.ClassNameAlreadyRegistered", lClassName);
                }

                AccessTypeLayout lLayout = new AccessTypeLayout(lTypeName, lClassName, lClassIdValue);
                mClassTypes[lTypeName].Add(lClassName, lLayout);
                RegisterClassMembers(lLayout, lClass);
                // Members are added before RegisterAsClass, so the layout has its full member list
                // by the time it is registered with its base id.
                lLayout.RegisterAsClass(lBaseClassId);
            }
        }

        /// <summary>
        /// Walks the direct child element nodes in order. Padding nodes reserve a number of bytes,
        /// and Member nodes map a property Id to an output tag, which is the As attribute or else
        /// the Id itself. Other tags are ignored.
        /// </summary>
        private static void RegisterClassMembers(AccessTypeLayout aLayout, QmlElementNode aClassNode)
        {
            // The exact type comparison keeps only plain QmlElementNode children and skips text,
            // comments and any subclass of the element node.
            IEnumerable<QmlElementNode> lMembers = from memberDesc in aClassNode.Nodes where memberDesc.GetType() == typeof(QmlElementNode) select (QmlElementNode)memberDesc;
            foreach (QmlElementNode node in lMembers)
            {
                if (node.TagName == "Padding")
                {
                    int lPaddingSize;
                    // Bytes is required and must parse as an int; parsing uses the current
                    // culture's integer rules.
                    if (!Int32.TryParse(GetRequiredAttribute(node, "Bytes"), out lPaddingSize))
                    {
                        throw new BundleException("Elravo.Export.Access.Exception.InvalidPadding");
                    }
                    aLayout.AddPadding(lPaddingSize);
                }
                else if (node.TagName == "Member")
                {
                    string lMemberProperty = GetRequiredAttribute(node, "Id");
                    string lMemberTag = node.Attributes.ContainsKey("As") ? node.Attributes["As"] : lMemberProperty;
                    aLayout.AddClassMember(lMemberProperty, lMemberTag);
                    if (node.Attributes.ContainsKey("TypeDeduction"))
                    {
                        AccessDataType lChangedType;
                        // A TypeDeduction value that does not name an AccessDataType leaves the
                        // enum's default value, and that default is still applied as the member's
                        // type.
                        Enum.TryParse(node.Attributes["TypeDeduction"], true, out lChangedType);
                        aLayout.OverwriteTypeOfLastMember(lChangedType);
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors RegisterClassTypes for Types/Template nodes, with the same id, base and name
        /// rules applied to the separate template dictionaries, counter and id set. AllFields adds
        /// a second way to build the member list.
        /// </summary>
        private void RegisterTemplateTypes(QmlElementNode aPackageNode)
        {
            QmlNodeList lTemplates = aPackageNode.SelectNodes("Types/Template");
            foreach (QmlElementNode lTemplate in lTemplates)
            {
                string lTypeName = GetRequiredAttribute(lTemplate, "Type");
                string lTemplateId = GetRequiredAttribute(lTemplate, "Id");
                string lDerivedFromId = lTemplate.GetOptionalAttribute("DerivedFromId", string.Empty);
                string lTemplateName = lTemplate.GetOptionalAttribute("Name", string.Empty);
                // Only the exact, case-sensitive string "true" enables AllFields; any other value
                // uses the explicit member list.
                string lAllFields = lTemplate.GetOptionalAttribute("AllFields", "false");

                if (mUsedTemplateIds.Count == ushort.MaxValue)
                {
                    throw new BundleException("Elravo.Export.Access.Exception.TooManyTemplates");
                }

                ushort lBaseTemplateId = ushort.MaxValue;
                if (lDerivedFromId != string.Empty)
                {
                    if (mTemplateTypes.ContainsKey(lTypeName) && mTemplateTypes[lTypeName].ContainsKey(lDerivedFromId))
                    {
                        lBaseTemplateId = mTemplateTypes[lTypeName][lDerivedFromId].AccessTypeId;
                    }
                    else
                    {
                        string lValueToParse = lDerivedFromId.StartsWith("0x") ? lDerivedFromId.Substring(2) : lDerivedFromId;
                        UInt16.TryParse(lValueToParse, NumberStyles.HexNumber, NumberFormatInfo.CurrentInfo, out lBaseTemplateId);
                    }
                    if (lBaseTemplateId == ushort.MaxValue)
                    {
                        throw new BundleException("Elravo.Export.Access.Exception.BaseNotFound", lDerivedFromId);
                    }
                }
                
                ushort lTemplateIdValue;
                if (lTemplateId == "auto")
                {
                    lTemplateIdValue = String.IsNullOrEmpty(lTemplateName) ? mAutoTemplateId : ExportDataHelper.GetHash16(lTemplateName);
                    while (mUsedTemplateIds.Contains(lTemplateIdValue))
                    {
                        ++lTemplateIdValue;
                    }
                    if (String.IsNullOrEmpty(lTemplateName))
                    {
                        mAutoTemplateId = (ushort)(lTemplateIdValue + 1);
                    }
                }
                else
                {
                    lTemplateIdValue = lTemplateId.StartsWith("0x") ? UInt16.Parse(lTemplateId.Substring(2), NumberStyles.HexNumber) : UInt16.Parse(lTemplateId, NumberStyles.HexNumber);
                    if (mUsedTemplateIds.Contains(lTemplateIdValue))
                    {
                        throw new BundleException("Elravo.Export.Access.Exception.TemplateIdAlreadyRegistered", lTemplateIdValue);
                    }
                }

                mUsedTemplateIds.Add(lTemplateIdValue);

                if (String.IsNullOrEmpty(lTemplateName))
                {
                    lTemplateName = lTypeName;
                }
                
                if (!mTemplateTypes.ContainsKey(lTypeName))
                {
                    mTemplateTypes.Add(lTypeName, new Dictionary<string, AccessTypeLayout>());
                }

                if (mTemplateTypes[lTypeName].ContainsKey(lTemplateName))
                {
                    throw new BundleException("Elravo.Export.Access.Exception.TemplateNameAlreadyRegistered", lTemplateName);
                }

                AccessTypeLayout lLayout = new AccessTypeLayout(lTypeName, lTemplateName, lTemplateIdValue);
                mTemplateTypes[lTypeName].Add(lTemplateName, lLayout);
                // With AllFields, members come from the model template itself and the layout is
                // registered with no base, even when DerivedFromId was given and resolved.
                if (lAllFields == "true")
                {
                    RegisterAllTemplateMembers(lLayout, lTemplate);
                    lLayout.RegisterAsTemplate(ushort.MaxValue);
                }
                else
                {
                    RegisterTemplateMembers(lLayout, lTemplate);
                    lLayout.RegisterAsTemplate(lBaseTemplateId);
                }
            }
        }

        /// <summary>
        /// Adds one template member with its output tag, which is As or else the property name.
        /// Here a TypeDeduction of "auto" keeps the deduced type; any other value overrides it, and
        /// unknown text falls back to the enum's default value.
        /// </summary>
        private static void RegisterTrait(AccessTypeLayout aLayout, string aProperty, QmlElementNode aMemberNode)
        {
            string lMemberTag = aMemberNode.GetOptionalAttribute("As", aProperty);
            aLayout.AddTemplateMember(aProperty, lMemberTag);
            if (aMemberNode.Attributes.ContainsKey("TypeDeduction") && aMemberNode.Attributes["TypeDeduction"] != "auto")
            {
                AccessDataType lChangedType;
                Enum.TryParse(aMemberNode.Attributes["TypeDeduction"], true, out lChangedType);
                aLayout.OverwriteTypeOfLastMember(lChangedType);
            }
        }

        private static void RegisterTemplateMembers(AccessTypeLayout aLayout, QmlElementNode aTemplateNode)
        {
            IEnumerable<QmlElementNode> lMembers = from memberDesc in aTemplateNode.Nodes where memberDesc.GetType() == typeof(QmlElementNode) select (QmlElementNode)memberDesc;
            foreach (QmlElementNode node in lMembers)
            {
                if (node.TagName == "Padding")
                {
                    int lPaddingSize;
                    if (!Int32.TryParse(GetRequiredAttribute(node, "Bytes"), out lPaddingSize))
                    {
                        throw new BundleException("Elravo.Export.Access.Exception.InvalidPadding");
                    }
                    aLayout.AddPadding(lPaddingSize);
                }
                else if (node.TagName == "Member")
                {
                    string lMemberProperty = GetRequiredAttribute(node, "Id");
                    RegisterTrait(aLayout, lMemberProperty, node);
                }
            }
        }

        /// <summary>
        /// Builds a template layout from the model rather than from the bundle. Every trait of
        /// every feature of the template whose TechnicalName equals the layout's InternalTypeName
        /// becomes a member, in the model's own feature and trait order.
        /// </summary>
        private static void RegisterAllTemplateMembers(AccessTypeLayout aLayout, QmlElementNode aTemplateNode)
        {
            IEnumerable<ModelTemplate> lModelTemplates = ModelRepository.Instance.GetModels<ModelTemplate>();
            ModelTemplate lRequestedTemplate = lModelTemplates.FirstOrDefault(tmpl => tmpl.TechnicalName == aLayout.InternalTypeName);

            if (lRequestedTemplate == null)
            {
                // AllFields requires a matching model template to exist in the ModelRepository at
                // export time; otherwise the layout cannot be filled.
                throw new BundleException("Elravo.Export.Access.Exception.TemplateNotFound", aLayout.InternalTypeName);
            }
            
            foreach (FeatureOverride lFeature in lRequestedTemplate.Features)
            {
                foreach (TraitOverride lTrait in lFeature.Traits)
                {
                    // The property key is the trait's home feature name, a dot and the trait name,
                    // for example "Stats.Health". Bundle Member nodes must use the same form to
                    // override a trait.
                    string lProperty = TraitManager.Instance.GetHomeFeature(lFeature).TechnicalName + "." + lTrait.TechnicalName;
                    // A Member node with this Id only customizes the tag or type of a trait.
                    // Padding nodes and Members that match no trait are never visited in this
                    // mode. A Member without an Id throws while the predicate runs.
                    QmlElementNode lMemberNode = aTemplateNode.Nodes.OfType<QmlElementNode>().FirstOrDefault(memberDesc => memberDesc.TagName == "Member" && GetRequiredAttribute(memberDesc, "Id") == lProperty);
                    if (lMemberNode != null)
                    {
                        RegisterTrait(aLayout, lProperty, lMemberNode);
                    }
                    else
                    {
                        aLayout.AddTemplateMember(lProperty, lProperty);
                    }
                }
            }
        }

        #endregion 

        #region Export

        /// <summary>
        /// Resolves a group's Class nodes into one layout per ObjectType. Type must name an
        /// ObjectType exactly, since parsing is case-sensitive. A type with no registered classes
        /// is skipped without error, and FillUpDefaultTypes then supplies its default.
        /// </summary>
        private void GetClassMappings(IEnumerable<QmlElementNode> aMappings, ref Dictionary<ObjectType, AccessTypeLayout> aResolvedMap)
        {
            foreach (QmlElementNode mappingNode in aMappings)
            {
                string lTypedName = GetRequiredAttribute(mappingNode, "Type");
                string lTypeId = GetRequiredAttribute(mappingNode, "Uses");

                ObjectType lObjectType;
                if (!Enum.TryParse(lTypedName, out lObjectType))
                {
                    throw new BundleException("Elravo.Export.Access.Exception.UnknownInternalType", lTypedName);
                }

                Dictionary<string, AccessTypeLayout> lDictionary;
                if (mClassTypes.TryGetValue(lTypedName, out lDictionary))
                {
                    // Each ObjectType may be mapped only once per group; repeating it throws
                    // DoubleClassMapping.
                    if (aResolvedMap.ContainsKey(lObjectType))
                    {
                        throw new BundleException("Elravo.Export.Access.Exception.DoubleClassMapping", lTypedName);
                    }

                    // Uses is matched first as a layout name and then as a hex id.
                    if (lDictionary.ContainsKey(lTypeId))
                    {
                        aResolvedMap.Add(lObjectType, lDictionary[lTypeId]);
                    } 
                    else
                    {
                        // Matching by id scans this type's layouts for the parsed value. If no id
                        // matches, nothing is added and the default fills the slot later. Uses
                        // text that is not valid hex throws from UInt16.Parse.
                        ushort lHexValue = lTypeId.StartsWith("0x") ? UInt16.Parse(lTypeId.Substring(2), NumberStyles.HexNumber) : UInt16.Parse(lTypeId, NumberStyles.HexNumber);
                        foreach (KeyValuePair<string, AccessTypeLayout> keyValuePair in mClassTypes[lObjectType.ToString()])
                        {
                            if (keyValuePair.Value.AccessTypeId == lHexValue)
                            {
                                aResolvedMap.Add(lObjectType, keyValuePair.Value);
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same resolution for a group's Template nodes, keyed by the template type name instead of
        /// an ObjectType. Types with no registered templates are skipped silently.
        /// </summary>
        private void GetTemplateMappings(IEnumerable<QmlElementNode> aMappings, ref Dictionary<string, AccessTypeLayout> aResolvedMap)
        {
            foreach (QmlElementNode mappingNode in aMappings)
            {
                string lTypedName = GetRequiredAttribute(mappingNode, "Type");
                string lTypeId = mappingNode.GetOptionalAttribute("Uses", string.Empty);

                Dictionary<string, AccessTypeLayout> lDictionary;
                if (mTemplateTypes.TryGetValue(lTypedName, out lDictionary))
                {
                    if (aResolvedMap.ContainsKey(lTypedName))
                    {
                        throw new BundleException("Elravo.Export.Access.Exception.DoubleTemplateMapping", lTypedName);
                    }

                    // An omitted Uses picks whichever layout the type's dictionary enumerates
                    // first. The entry always exists, because inner dictionaries are created only
                    // when a layout is added to them.
                    if (lTypeId == string.Empty)
                    {
                        KeyValuePair<string, AccessTypeLayout> lFirstEntry = mTemplateTypes[lTypedName].ElementAt(0);
                        aResolvedMap.Add(lTypedName, lFirstEntry.Value);
                    }
                    else if (lDictionary.ContainsKey(lTypeId))
                    {
                        aResolvedMap.Add(lTypedName, lDictionary[lTypeId]);
                    }
                    else
                    {
                        ushort lHexValue = lTypeId.StartsWith("0x") ? UInt16.Parse(lTypeId.Substring(2), NumberStyles.HexNumber) : UInt16.Parse(lTypeId, NumberStyles.HexNumber);
                        foreach (KeyValuePair<string, AccessTypeLayout> keyValuePair in mTemplateTypes[lTypedName])
                        {
                            if (keyValuePair.Value.AccessTypeId == lHexValue)
                            {
                                aResolvedMap.Add(lTypedName, keyValuePair.Value);
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes one object as a Repository prototype: the header with its class id and optional
        /// template id, then the class bytes, then the template bytes if a template applies. The
        /// caller guarantees that the proxy's ObjectType is in the class map.
        /// </summary>
        private static void StoreObjectProxy(ObjectProxy aProxy, BaseModel aResolvedModel, uint aObjectId, Dictionary<ObjectType, AccessTypeLayout> aClassMap, Dictionary<string, AccessTypeLayout> aTemplateMap)
        {
            AccessTypeLayout lClassLayout = aClassMap[aProxy.ObjectType];
            AccessTypeLayout lTemplateLayout = null;
            // Only customizable models can carry template data. The layout is chosen by the
            // technical name of the model's origin template, so models whose template the group
            // did not map are written without one.
            if (aResolvedModel is ICustomizableModel)
            {
                ICustomizableModel lCustomizableModel = (ICustomizableModel)aResolvedModel;
                ModelTemplate lTemplateModel = lCustomizableModel.FeatureStorage.OriginTemplate.Model;
                if (lTemplateModel != null && aTemplateMap.ContainsKey(lTemplateModel.TechnicalName))
                {
                    lTemplateLayout = aTemplateMap[lTemplateModel.TechnicalName];
                }
            }

            // A mapped but empty template layout is treated as no template, so the prototype
            // records ushort.MaxValue and no template bytes are written.
            bool lUsesTemplate = lTemplateLayout != null && !lTemplateLayout.IsEmpty();
            Repository.CreatePrototype(aObjectId, lClassLayout.AccessTypeId, lUsesTemplate ? lTemplateLayout.AccessTypeId : ushort.MaxValue);
           
            // The buffer is presized to the class size the Repository reports; it still grows if
            // the layout writes more.
            using (MemoryStream lClassWriter = new MemoryStream((int)Repository.GetClassSizeByte(lClassLayout.AccessTypeId)))
            {
                using (BinaryWriter lBinaryClassWriter = new BinaryWriter(lClassWriter))
                {
                    lClassLayout.WriteModel(aProxy, lBinaryClassWriter);
                    // ToArray is called inside the using blocks, while the stream is still open.
                    Repository.StorePrototypeClassData(aObjectId, lClassWriter.ToArray());
                }
            }

            if (lUsesTemplate)
            {
                using (MemoryStream lTemplateWriter = new MemoryStream((int)Repository.GetTemplateSizeByte(lTemplateLayout.AccessTypeId)))
                {
                    using (BinaryWriter lBinaryTemplateWriter = new BinaryWriter(lTemplateWriter))
                    {
                        lTemplateLayout.WriteModelTemplate(aProxy, lBinaryTemplateWriter);
                        Repository.StorePrototypeTemplateData(aObjectId, lTemplateWriter.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// Runs every group query twice. The first pass only counts rows to size each progress
        /// step; the second resolves mappings per group and stores each row. A collision log file
        /// is opened only when the first duplicate model id is met.
        /// </summary>
        private void StoreObjects(QmlElementNode aPackageNode, ProgressSegment aProgress, string aLogFileName)
        {
            StreamWriter lLogger = null;

            QmlNodeList lGroups = aPackageNode.SelectNodes("Objects/Group");
            ProcessObjectUsings(aPackageNode, ref lGroups);

            long lTotalNumber = 0;
            foreach (QmlElementNode lGroup in lGroups)
            {
                Query lSubQuery = new Query(GetRequiredAttribute(lGroup, "Query"));
                ResultSet lSubResult = lSubQuery.ExecuteReader();
                lTotalNumber += lSubResult.Rows.Count;
            }
            // This phase is given 50 progress units; with 200 rows in total, each row adds 0.25.
            // With no rows, the step is never used.
            double lIncrement = 50.0 / lTotalNumber;

            foreach (QmlElementNode lGroup in lGroups)
            {
                Query lSubQuery = new Query(GetRequiredAttribute(lGroup, "Query"));
                // Class and template maps are rebuilt for each group, so the same ObjectType can
                // use different layouts in different groups.
                Dictionary<ObjectType, AccessTypeLayout> lClassMap = new Dictionary<ObjectType, AccessTypeLayout>();
                Dictionary<string, AccessTypeLayout> lTemplateMap = new Dictionary<string, AccessTypeLayout>();
                QmlNodeList lClassMappings = lGroup.SelectNodes("Class");
                GetClassMappings(lClassMappings, ref lClassMap);
                QmlNodeList lTemplateMappings = lGroup.SelectNodes("Template");
                GetTemplateMappings(lTemplateMappings, ref lTemplateMap);
                FillUpDefaultTypes(ref lClassMap);

                ResultSet lSubResult = lSubQuery.ExecuteReader();
                foreach (ObjectProxy lProxy in lSubResult.Rows)
                {
                    BaseModel lResolvedModel = lProxy.UnwrapModel();
                    // Rows whose ObjectType has neither a mapping nor a default are skipped, yet
                    // they still advance progress.
                    if (lClassMap.ContainsKey(lProxy.ObjectType))
                    {
                        // The prototype key is derived from the model itself. Two distinct models
                        // with the same key cannot both be stored: the later one is logged and
                        // skipped.
                        uint lCurrentHash = ExportDataHelper.GetModelId(lResolvedModel);
                        if (!Repository.IsPrototypeRegistered(lCurrentHash))
                        {
                            StoreObjectProxy(lProxy, lResolvedModel, lCurrentHash, lClassMap, lTemplateMap);
                        }
                        else
                        {
                            if (lLogger == null)
                            {
                                // File.CreateText overwrites an existing log at this path. The
                                // heading and separator are written once, before the first entry.
                                lLogger = File.CreateText(aLogFileName);
                                lLogger.WriteLine(RootModel.Instance.TextRepository.LocalizeStringNoFormat("Elravo.Export.Access.Exception.HashResolve"));
                                lLogger.WriteLine("---------------------------------------------------------------------------");
                            }

                            string lMessage = RootModel.Instance.TextRepository.LocalizeString("Elravo.Export.Access.Exception.HashCollision", lResolvedModel.Id, lResolvedModel.DisplayName);
                            // Each log entry is the model's Id in braces followed by its display
                            // name; the progress sink receives a localized warning with the same
                            // data.
                            lLogger.WriteLine(string.Concat("{", lResolvedModel.Id, "} ", lResolvedModel.DisplayName));
                            aProgress.ReportProgress(lMessage, true, LogEntryType.Warning);
                        }
                    }
                    aProgress.SetProgress(aProgress.CurrentValue + lIncrement);
                }
            }
            
            // A user-facing note pointing to the log is reported only when at least one collision
            // occurred.
            if (lLogger != null)
            {
                string lMessage = RootModel.Instance.TextRepository.LocalizeString("Elravo.Export.Access.Exception.HashCollisionLogged", aLogFileName);
                aProgress.ReportProgress(lMessage, true, LogEntryType.Key);
                lLogger.Close();
            }
        }

        /// <summary>
        /// The ObjectTypes that get a built-in layout when a bundle does not map them. Factories
        /// are used so that each call creates new layout instances.
        /// </summary>
        private static readonly Dictionary<ObjectType, Func<AccessTypeLayout>> sDefaultClassTypeMappings = new Dictionary<ObjectType, Func<AccessTypeLayout>>
        {
            { ObjectType.FlowFragment, AccessTypeLayout.DefaultFlowFragment },
            { ObjectType.Dialog, AccessTypeLayout.DefaultDialog },
            { ObjectType.DialogFragment, AccessTypeLayout.DefaultDialogFragment },
            { ObjectType.Entity, AccessTypeLayout.DefaultEntity },
            { ObjectType.Hub, AccessTypeLayout.DefaultHub },
            { ObjectType.Jump, AccessTypeLayout.DefaultJump },
            { ObjectType.Asset, AccessTypeLayout.DefaultAsset },
            { ObjectType.Location, AccessTypeLayout.DefaultLocation },
            { ObjectType.Zone, AccessTypeLayout.DefaultZone },
            { ObjectType.Path, AccessTypeLayout.DefaultPath },
            { ObjectType.Spot, AccessTypeLayout.DefaultSpot },
            { ObjectType.Link, AccessTypeLayout.DefaultLink }     
        };

        /// <summary>
        /// Adds each default layout under its type name, both as the type key and as the layout
        /// name. An entry that a used package already registered under that name is kept. Because
        /// this runs before the package's own classes are registered, a package class of one of
        /// these types needs a Name other than the type name.
        /// </summary>
        private void RegisterDefaultClassTypes()
        {
            foreach (KeyValuePair<ObjectType, Func<AccessTypeLayout>> lClassMap in sDefaultClassTypeMappings)
            {
                string lClassType = lClassMap.Key.ToString();
                if (!mClassTypes.ContainsKey(lClassType))
                {
                    mClassTypes.Add(lClassType, new Dictionary<string, AccessTypeLayout>());
                }
                if (!mClassTypes[lClassType].ContainsKey(lClassType))
                {
                    AccessTypeLayout lLayout = lClassMap.Value.Invoke();
                    mClassTypes[lClassType].Add(lClassType, lLayout);
                }
            }

            // Runs on every ProcessPackage call, in addition to any DefaultTypes using, inside its
            // own region with id 1.
            Repository.BeginRegionWithId(1);
            Repository.RegisterDefaultClasses();
            Repository.EndRegion();
        }

        /// <summary>
        /// Completes a group's class map with the layout registered under each default type's own
        /// name. After this call every ObjectType in the default table resolves, so the ContainsKey
        /// check in StoreObjects only filters out other types.
        /// </summary>
        private void FillUpDefaultTypes(ref Dictionary<ObjectType, AccessTypeLayout> aMap)
        {
            foreach (KeyValuePair<ObjectType, Func<AccessTypeLayout>> lClassMap in sDefaultClassTypeMappings)
            {
                if (!aMap.ContainsKey(lClassMap.Key))
                {
                    string lClassType = lClassMap.Key.ToString();
                    aMap.Add(lClassMap.Key, mClassTypes[lClassType][lClassType]);
                }
            }
        }

        #endregion
    }
}
