/*
 * Builds an ordered list of members that describes one exported record type. It registers that
 * list with Repository as a class or template type, then writes each object's record field by
 * field in the same order. Layouts are filled by AddClassMember, AddTemplateMember and AddPadding,
 * which take each member's AccessDataType from a table of predefined properties, from the model
 * type descriptor or from the kind of trait value. The static Default factories build the standard
 * class layouts. The written bytes line up with the registered members because registration and
 * writing both walk the same list. Predefined properties are written by private static functions
 * that compute their values from hierarchy, geometry or asset files instead of reading a stored
 * property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elravo.Api;
using System.IO;
using System.Windows;
using System.Windows.Media;
using Elravo.Models.Story;
using Elravo.ModelFramework;
using Elravo.ModelFramework.Utils;
using Elravo.Models.Worlds;
using Elravo.Models.Assets;
using Elravo.Wpf.Framework.Graph;
using Elravo.Models.General.ModelCustomization;
using Elravo.Models.General.ModelCustomization.Tools;
using Elravo.Models.Assets.Tools;
using Elravo.Models;
using Elravo.Utils.Data;
using Path = Elravo.Models.Worlds.Path;

namespace Elravo.Reporting.AccessExport.Bundles
{
    /// <summary>
    /// One instance describes a single record type and is used twice: first to register the type,
    /// then to write each object's record. Both steps iterate mLayout in order, so the list must be
    /// complete before registration.
    /// </summary>
    class AccessTypeLayout
    {
        /// <summary>
        /// Name passed to EndClassType or EndTemplateType. It is also the prefix of the reference
        /// list names built in WriteModel, such as Dialog_Attachments.
        /// </summary>
        readonly string mExportTypeName;

        /// <summary>
        /// Key for ModelTypeRegistry lookups in class layouts. In template layouts it is instead
        /// matched against the TechnicalName of a ModelTemplate.
        /// </summary>
        public string InternalTypeName { get; private set; }
        /// <summary>
        /// Numeric id passed to EndClassType or EndTemplateType. The default factories pass
        /// Repository class ids such as DialogClassId.
        /// </summary>
        public ushort AccessTypeId { get; private set; }

        /// <summary>
        /// Members in record order. Each Add method appends exactly one entry, and
        /// OverwriteTypeOfLastMember edits only the final entry, so a type override must directly
        /// follow the Add call it belongs to.
        /// </summary>
        private List<AccessMember> mLayout = new List<AccessMember>();


        /// <summary>
        /// Nothing is validated here. AddClassMember checks the internal type and AddTemplateMember
        /// checks the template, each time a member is added.
        /// </summary>
        public AccessTypeLayout(string aInternalTypeName, string aExportTypeName, ushort aTypeId)
        {
            mExportTypeName = aExportTypeName;
            InternalTypeName = aInternalTypeName;
            AccessTypeId = aTypeId;
        }

        /// <summary>
        /// Writes one record for aObject by walking mLayout and emitting each member at its fixed
        /// width, so the byte stream matches the member list given to RegisterAsClass. A member
        /// without a value still writes a placeholder of the same width. Member names here are
        /// plain class properties; template layouts are written by WriteModelTemplate instead.
        /// </summary>
        public void WriteModel(ObjectProxy aObject, BinaryWriter aWriter)
        {
            // The type is looked up again on every call, and here it serves only the
            // predefined-property constraint check.
            var type = ModelTypeRegistry.GetInternalType(InternalTypeName);
            foreach (var member in mLayout)
            {
                PredefinedProperty predefProp;
                // Predefined properties are checked by name before the declared type is
                // considered. AddClassMember gave such members the AccessType of their predefined
                // entry, so the custom export function writes the matching width. Only a member
                // whose name is a key of sPredefinedProperties and whose type meets its
                // TypeConstraint, as in AddClassMember, takes this path here.
                if (sPredefinedProperties.TryGetValue(member.PropertyName, out predefProp)
                    && (type == predefProp.TypeConstraint || type.IsSubclassOf(predefProp.TypeConstraint)))
                {
                    // The export function writes the whole field itself, including any presence
                    // byte. It reads the model from aObject directly rather than through
                    // member.PropertyName.
                    predefProp.ExportFunc(aObject, aWriter);
                }
                else
                {
                    // Only ordinary members reach this switch. Their AccessType came from the
                    // descriptor mapping, the trait mapping or OverwriteTypeOfLastMember.
                    switch (member.AccessType)
                    {
                        case AccessDataType.UnsignedByte:
                            // An absent property still writes a zero of the same width, so every
                            // record of this type keeps the same size and the following fields
                            // stay aligned. A Bool property, which AddClassMember types as
                            // UnsignedByte, is written as 1 or 0.
                            if (aObject.HasProperty(member.PropertyName))
                                aWriter.Write(aObject[member.PropertyName] is bool ? Convert.ToByte(aObject[member.PropertyName]) : (byte)(aObject[member.PropertyName]));
                            else
                                aWriter.Write((byte)0);
                            break;
                        // Byte serves both ordinary signed members and padding. A present property
                        // writes a single signed byte, whatever its ArrayLength.
                        case AccessDataType.Byte:
                            if (aObject.HasProperty(member.PropertyName))
                                aWriter.Write((sbyte)(aObject[member.PropertyName]));
                            else
                                // A padding member, which names no property, writes all its
                                // ArrayLength zero bytes.
                                aWriter.Write(new byte[member.ArrayLength]);
                            break;
                        // The numeric cases from here to Double follow one pattern: the value is
                        // cast to the field's CLR type, and an absent property writes a zero of
                        // that width, for example 2 bytes for a word, 4 for DWord and 8 for QWord.
                        case AccessDataType.UnsignedWord:
                            if (aObject.HasProperty(member.PropertyName))
                                aWriter.Write((ushort)(aObject[member.PropertyName]));
                            else
                                aWriter.Write((ushort)0);
                            break;
                        case AccessDataType.Word:
                            if (aObject.HasProperty(member.PropertyName))
                                aWriter.Write((short)(aObject[member.PropertyName]));
                            else
                                aWriter.Write((short)0);
                            break;
                        case AccessDataType.UnsignedDWord:
                            if (aObject.HasProperty(member.PropertyName))
                                aWriter.Write((uint)(aObject[member.PropertyName]));
                            else
                                aWriter.Write(0U);
                            break;
                        case AccessDataType.DWord:
                            if (aObject.HasProperty(member.PropertyName))
                                aWriter.Write((int)(aObject[member.PropertyName]));
                            else
                                aWriter.Write(0);
                            break;
                        case AccessDataType.UnsignedQWord:
                            if (aObject.HasProperty(member.PropertyName))
                                aWriter.Write((ulong)(aObject[member.PropertyName]));
                            else
                                aWriter.Write((ulong)0);
                            break;
                        case AccessDataType.QWord:
                            if (aObject.HasProperty(member.PropertyName))
                                aWriter.Write((long)(aObject[member.PropertyName]));
                            else
                                aWriter.Write((long)0);
                            break;
                        case AccessDataType.Float:
                            if (aObject.HasProperty(member.PropertyName))
                                aWriter.Write((float)(aObject[member.PropertyName]));
                            else
                                aWriter.Write(0.0f);
                            break;
                        case AccessDataType.Double:
                            if (aObject.HasProperty(member.PropertyName))
                                aWriter.Write((double)(aObject[member.PropertyName]));
                            else
                                aWriter.Write(0.0);
                            break;

                        // Text is stored by string-table id. An absent property writes
                        // uint.MaxValue. A present property is passed to RegisterString whatever
                        // its content.
                        case AccessDataType.TextId:
                            {
                                uint textId = (aObject.HasProperty(member.PropertyName))
                                            ? ExportDataHelper.RegisterString((string)(aObject[member.PropertyName]))
                                            : uint.MaxValue;
                                aWriter.Write(textId);
                            }
                            break;
                        // References take 5 bytes: a 4-byte model id followed by a presence byte.
                        // A valid reference whose model gets id 7 writes 7 and then 1. An absent
                        // property, a dependency with no valid current model, or a value of any
                        // other type writes uint.MaxValue and then 0.
                        case AccessDataType.Reference:
                            {
                                uint modelId = uint.MaxValue;
                                if (aObject.HasProperty(member.PropertyName))
                                {
                                    var value = aObject[member.PropertyName];
                                    // Values that arrive as ObjectProxy are unwrapped to their
                                    // model, so proxy and raw model values are checked the same
                                    // way below.
                                    object model = value is ObjectProxy ? ApiHelper.UnwrapModel(value as ObjectProxy) : value;
                                    if (model is ModelDependency)
                                    {
                                        var dep = (ModelDependency)model;
                                        modelId = dep.IsCurrentModelValid ? ExportDataHelper.GetModelId(dep.CurrentModel.Model) : uint.MaxValue;
                                    }
                                    else if (model is BaseModel)
                                    {
                                        modelId = ExportDataHelper.GetModelId((BaseModel)model);
                                    }
                                }
                                aWriter.Write(modelId);
                                aWriter.Write((byte)(modelId == uint.MaxValue ? 0 : 1));
                            }
                            break;
                        // A reference list is exported as a separate array. The record holds the
                        // array id plus a presence byte, again 5 bytes in all.
                        case AccessDataType.ListReference:
                            {
                                uint refArrayId = uint.MaxValue;
                                if (aObject.HasProperty(member.PropertyName))
                                {
                                    var value = aObject[member.PropertyName];
                                    object list = value is ObjectProxy ? ApiHelper.UnwrapModel(value as ObjectProxy) : value;
                                    if (list is CustodianObservableModelDependencyList)
                                    {
                                        // The array name joins the export type name and the
                                        // property name, so a Dialog layout's Attachments member
                                        // produces Dialog_Attachments.
                                        refArrayId = ExportDataHelper.ExportReferenceList((CustodianObservableModelDependencyList)list, mExportTypeName + "_" + member.PropertyName);
                                    }
                                    else if (list is IList<HierarchicalModel>)
                                    {
                                        refArrayId = ExportDataHelper.ExportReferenceList((IList<HierarchicalModel>)list, mExportTypeName + "_" + member.PropertyName);
                                    }
                                }
                       

                                // When no list was exported here, uint.MaxValue and flag 0 are
                                // written. That covers an absent property and a value that is
                                // neither of the two list types.
                                aWriter.Write(refArrayId);
                                aWriter.Write((byte)(refArrayId == uint.MaxValue ? 0 : 1));
                            }
                            break;
                        default:
                            // AccessTypes such as BlobId, which only the predefined export
                            // functions handle, end up here if an ordinary member carries them,
                            // for example after OverwriteTypeOfLastMember.
                            throw new BundleException("Elravo.Export.Access.Exception.NoExportConvention", member.AccessType);

                    }
                }
            }
        }

        /// <summary>
        /// Writes one template record. Each member name has the form Feature.Trait; the matching
        /// trait override stored on the model is located and handed to ExportDataHelper.WriteData
        /// with the member's AccessType. For members added through AddTemplateMember, which rejects
        /// names without a dot, the split below yields two parts.
        /// </summary>
        public void WriteModelTemplate(ObjectProxy aObject, BinaryWriter aWriter)
        {
            // aObject must wrap a model that implements ICustomizableModel; otherwise this cast
            // throws InvalidCastException.
            ICustomizableModel model = (ICustomizableModel)ApiHelper.UnwrapModel(aObject);
            foreach (var member in mLayout)
            {
                // Splitting into at most two parts keeps any further dots in the trait name:
                // Stats.Max.Value gives the feature Stats and the trait Max.Value.
                string[] traitParts = member.PropertyName.Split(".".ToCharArray(), 2);
                string featureName = traitParts[0];
                string traitName = traitParts[1];

                // The override is matched by comparing the TechnicalName of the home feature that
                // TraitManager returns for it with the first name part. List.Find returns the
                // first match, or null when none matches.
                FeatureOverride feature = model.FeatureStorage.Features.Find(f => featureName.Equals(TraitManager.Instance.GetHomeFeature(f).TechnicalName));
                TraitOverride trait = feature.Traits.Find(t => traitName.Equals(t.TechnicalName));
                ExportDataHelper.WriteData(trait, member.AccessType, aWriter);
            }

        }



        /// <summary>
        /// True while no member, padding included, has been added.
        /// </summary>
        public bool IsEmpty()
        {
            return mLayout.Count == 0;
        }

        /// <summary>
        /// Appends aBytes bytes of filler as a Byte member whose ArrayLength is aBytes. The
        /// register methods pass that length on, and WriteModel writes that many zero bytes, so
        /// both sides agree on the size of the gap. The empty PropertyName marks the entry as
        /// padding.
        /// </summary>
        public void AddPadding(int aBytes)
        {
            mLayout.Add(new AccessMember
            {
                AccessType = AccessDataType.Byte,
                ArrayLength = aBytes,
                ExportName = "padding",
                PropertyName = ""
            });
        }

        /// <summary>
        /// Exports the property under its own name.
        /// </summary>
        public void AddClassMember(string aPropertyName)
        {
            AddClassMember(aPropertyName, aPropertyName);
        }

        /// <summary>
        /// Picks a member's AccessType in three steps. First, a predefined property whose
        /// TypeConstraint the internal type meets takes the table's type. Otherwise the
        /// descriptor's DataType is mapped. An unknown property or an unmapped data type throws a
        /// BundleException. The DWord set in the initializer is replaced on every successful path.
        /// </summary>
        public void AddClassMember(string aPropertyName, string aExportAsName)
        {
            // An unknown internal type throws right after this lookup. Every throw in this method
            // comes before mLayout.Add, so a failed call leaves the layout unchanged.
            var type = ModelTypeRegistry.GetInternalType(InternalTypeName);
            if (type == null)
                throw new BundleException("Elravo.Export.Access.Exception.UnknownInternalType", InternalTypeName);

            var member = new AccessMember
            {
                AccessType = AccessDataType.DWord,
                ArrayLength = 1,
                ExportName = aExportAsName,
                PropertyName = aPropertyName
            };

            // The name and constraint checks match those in WriteModel, so a member typed from
            // this table is later written by the same table entry. For example, Description on a
            // DiagramItem subtype becomes TextId. On a type outside DiagramItem it falls through
            // to the descriptor lookup.
            foreach (var predefProperty in sPredefinedProperties)
            {
                if (predefProperty.Key == aPropertyName 
                    && (type == predefProperty.Value.TypeConstraint || type.IsSubclassOf(predefProperty.Value.TypeConstraint)))
                {
                    member.AccessType = predefProperty.Value.AccessType;
                    mLayout.Add(member);
                    return;
                }
            }

            // Descriptor mapping accepts only Reference, RefList, Text, Int, Float and Bool. Int
            // becomes a 4-byte DWord and Bool a single UnsignedByte.
            var typeDesc = ModelTypeRegistry.GetDescriptor(type);

            if (typeDesc.Properties.ContainsKey(aPropertyName))
            {
                var propDesc = typeDesc.Properties[aPropertyName];
                switch (propDesc.DataType)
                {
                    case PropertyDataType.Reference:
                        member.AccessType = AccessDataType.Reference;
                        mLayout.Add(member);
                        break;
                    case PropertyDataType.RefList:
                        member.AccessType = AccessDataType.ListReference;
                        mLayout.Add(member);
                        break;
                    case PropertyDataType.Text:
                        member.AccessType = AccessDataType.TextId;
                        mLayout.Add(member);
                        break;
                    case PropertyDataType.Int:
                        member.AccessType = AccessDataType.DWord;
                        mLayout.Add(member);
                        break;
                    case PropertyDataType.Float:
                        member.AccessType = AccessDataType.Float;
                        mLayout.Add(member);
                        break;
                    case PropertyDataType.Bool:
                        member.AccessType = AccessDataType.UnsignedByte;
                        mLayout.Add(member);
                        break;
                    default:
                        throw new BundleException("Elravo.Export.Access.Exception.UnsupportedType", propDesc.DataType, aPropertyName);

                }

                return;
            }

            // Reached when the name is neither a predefined property valid for this type nor a
            // property in the type descriptor.
            throw new BundleException("Elravo.Export.Access.Exception.UnknownPropertyType", aPropertyName);
        }

        /// <summary>
        /// Exports the trait under its qualified Feature.Trait name.
        /// </summary>
        public void AddTemplateMember(string aTraitName)
        {
            AddTemplateMember(aTraitName, aTraitName);
        }

        /// <summary>
        /// Checks a Feature.Trait name in this order: template by InternalTypeName, a qualified
        /// name, the feature blueprint, the feature on the template, the trait on the feature. Each
        /// failed check throws a BundleException naming the missing part. The member is added only
        /// after all checks pass, with an AccessType taken from the kind of the trait's origin
        /// value.
        /// </summary>
        public void AddTemplateMember(string aTraitName, string aExportAsName)
        {
            
            // Templates are matched by TechnicalName. If several share the name, FirstOrDefault
            // takes the first in repository order.
            var templates = ModelRepository.Instance.GetModels<ModelTemplate>();
            var template = templates.FirstOrDefault(tmpl => tmpl.TechnicalName == InternalTypeName);
            if (template == null)
                throw new BundleException("Elravo.Export.Access.Exception.TemplateNotFound", InternalTypeName);

            // With a count of 2, Split yields two entries whenever a dot is present, so only a
            // name without any dot fails the check. For example, A.B.C yields A and B.C.
            string[] traitParts = aTraitName.Split(".".ToCharArray(), 2);
            if(traitParts.Count() != 2)
                throw new BundleException("Elravo.Export.Access.Exception.TraitNotQualified", aTraitName);
            string featureName = traitParts[0];
            string traitName = traitParts[1];

            var features = ModelRepository.Instance.GetModels<FeatureBlueprint>();
            var feature = features.FirstOrDefault(feat => feat.TechnicalName == featureName);
            if (feature == null)
                throw new BundleException("Elravo.Export.Access.Exception.UnknownFeature", featureName);

            // TraitManager decides whether the blueprint belongs to the template. A feature that
            // exists but is not part of this template throws here.
            if (!TraitManager.Instance.ContainsFeature(feature, template))
                throw new BundleException("Elravo.Export.Access.Exception.TemplateFeatureMissing", InternalTypeName, featureName);

            var trait = feature.Traits.FirstOrDefault(trt => trt.TechnicalName == traitName);
            if (trait == null)
                throw new BundleException("Elravo.Export.Access.Exception.TemplateTraitMissing", InternalTypeName, traitName);

            // The origin value decides the field type. Numbers get a width from
            // ExportLayoutHelper, text becomes a string id, a boolean is one unsigned byte and an
            // enum one signed byte. A reference slot becomes a Reference and a reference strip a
            // ListReference; any other kind throws.
            TraitValue traitValue = TraitManager.Instance.GetOriginTraitValue(trait);
            AccessMember member = new AccessMember
            {
                AccessType = AccessDataType.DWord,
                ArrayLength = 1,
                ExportName = aExportAsName,
                PropertyName = aTraitName
            };

            if (traitValue is NumberTraitValue)
                member.AccessType = ExportLayoutHelper.GetExportNumberType(trait);
            else if (traitValue is TextTraitValue)
                member.AccessType = AccessDataType.TextId;
            else if(traitValue is BooleanTraitValue)
                member.AccessType = AccessDataType.UnsignedByte;
            else if(traitValue is EnumTraitValue)
                member.AccessType = AccessDataType.Byte;
            else if(traitValue is ReferenceSlotTraitValue)
                member.AccessType = AccessDataType.Reference;
            else if(traitValue is ReferenceStripTraitValue)
                member.AccessType = AccessDataType.ListReference;
            else
                throw new BundleException("Elravo.Export.Access.Exception.UnknownTraitType", traitValue.Type, traitName);

            mLayout.Add(member);
        }

        /// <summary>
        /// Replaces the AccessType of the member added last. The current type must be Double or an
        /// enum value below it; types ordered after Double are rejected. With no members,
        /// mLayout.Last throws InvalidOperationException.
        /// </summary>
        public void OverwriteTypeOfLastMember(AccessDataType aType)
        {
            var member = mLayout.Last();
            if (member.AccessType > AccessDataType.Double)
                throw new BundleException("Elravo.Export.Access.Exception.InvalidTypeDeduction");

            member.AccessType = aType;
        }

        /// <summary>
        /// InvalidTypeId as aDeriveFrom is the default used when no base type is given. Members are
        /// registered in layout order with their array lengths.
        /// </summary>
        public void RegisterAsClass(ushort aDeriveFrom = Repository.InvalidTypeId)
        {
            // Begin, the members and End must come in this order. Members are announced in mLayout
            // order with their ArrayLength, the same order in which WriteModel writes them.
            Repository.BeginClassType(aDeriveFrom);
            foreach (var member in mLayout)
                Repository.AddClassMember(member.ExportName, member.AccessType, member.ArrayLength);
            Repository.EndClassType(mExportTypeName, AccessTypeId);
        }

        /// <summary>
        /// Registers the layout as a template type. The feature part of each member name is
        /// announced once, just before the first member of that feature. For Stats.Health,
        /// Stats.Armor and Loot.Gold the calls are: feature Stats, two members, feature Loot, one
        /// member.
        /// </summary>
        public void RegisterAsTemplate(ushort aDeriveFrom = Repository.InvalidTypeId)
        {
            Repository.BeginTemplateType(aDeriveFrom);
            // Holds the feature names already announced, so repeated features are skipped.
            var features = new List<string>();
            foreach (var member in mLayout)
            {
                string[] traitParts = member.PropertyName.Split(".".ToCharArray(), 2);
                if (!features.Contains(traitParts[0]))
                {
                    Repository.AddTemplateFeature(traitParts[0]);
                    features.Add(traitParts[0]);
                }

                Repository.AddTemplateMember(member.ExportName, member.AccessType, member.ArrayLength);
            }
               
            Repository.EndTemplateType(mExportTypeName, AccessTypeId);
        }

        /// <summary>
        /// Writes the parent's model id and a presence byte. A model that is not hierarchical, or
        /// whose parent is a SystemFolder, is written as having no parent: uint.MaxValue and 0.
        /// </summary>
        private static void ExportParentProperty(ObjectProxy aObject, BinaryWriter aWriter)
        {
            var refObj = ApiHelper.UnwrapModel(aObject) as HierarchicalModel;
            uint modelId = (refObj != null && !(refObj.Parent is SystemFolder)) ? ExportDataHelper.GetModelId(refObj.Parent) : uint.MaxValue;
            aWriter.Write(modelId);
            aWriter.Write((byte)(modelId == uint.MaxValue ? 0 : 1));
        }

        /// <summary>
        /// Writes the id of an exported reference list plus a presence byte. For a Zone, the list
        /// holds the DiagramItem siblings in its parent Location that lie inside the zone's shape,
        /// not the zone's own children. Any other hierarchical model exports its own Children. No
        /// list gives uint.MaxValue and 0.
        /// </summary>
        private static void ExportChildrenProperty(ObjectProxy aObject, BinaryWriter aWriter)
        {
            var refObj = ApiHelper.UnwrapModel(aObject) as HierarchicalModel;
            
            uint  childrenArray = uint.MaxValue;

            if (refObj is Zone)
            {
                Zone zone = (Zone)ApiHelper.UnwrapModel(aObject);
                Point zoneWorldPosition = DiagramItemHelper.GetPosition(zone);
                List<HierarchicalModel> zoneChildren = new List<HierarchicalModel>();
          
                // The zone's parent must be a Location; any other parent makes this cast throw
                // InvalidCastException.
                Location parentLocation = (Location)zone.Parent;

     
                // For an ellipse, the first vertex offset by the zone position is the center, and
                // r is the squared distance between the first two vertices. Comparing squared
                // distances avoids a square root. With vertices (0,0) and (3,4), r is 25, so a
                // sibling 5 units from the center is included.
                if (zone.ShapeType == ShapeType.Ellipse)
                {
                    WorldPoint pointLeftUp = zone.Vertices[0];
                    WorldPoint pointRightDown = zone.Vertices[1];
                    double r = Math.Pow((pointRightDown.X - pointLeftUp.X), 2) + (Math.Pow((pointRightDown.Y - pointLeftUp.Y), 2));
                    Point center = new Point(pointLeftUp.X + zoneWorldPosition.X, pointLeftUp.Y + zoneWorldPosition.Y);

                    foreach (HierarchicalModel child in parentLocation.Children)
                    {
                        if (child is DiagramItem)
                        {
                            Point childWorldPosition = DiagramItemHelper.GetPosition((DiagramItem)child);
                            double relativeDistance = Math.Pow((childWorldPosition.X - center.X), 2) + (Math.Pow((childWorldPosition.Y - center.Y), 2));

                            if (relativeDistance <= r)
                            {
                                zoneChildren.Add(child);
                            }
                        }
                    }
                }
                else if (zone.Vertices.Count > 0)
                {
                    // The polygon starts at the first offset vertex and is built from line
                    // segments through each offset vertex. FillContains then tests each sibling's
                    // world position against it.
                    PathGeometry pathGeo = new PathGeometry();
                    pathGeo.Figures.Add(new PathFigure());
                    foreach (WorldPoint vertex in zone.Vertices)
                    {
                        LineSegment lineSegment = new LineSegment();
                        lineSegment.Point = new System.Windows.Point(vertex.X + zoneWorldPosition.X, vertex.Y + zoneWorldPosition.Y);
                        // The first vertex becomes the figure's StartPoint as well as its first
                        // segment, so the outline begins there.
                        if (pathGeo.Figures[0].Segments.Count == 0)
                            pathGeo.Figures[0].StartPoint = lineSegment.Point;
                        pathGeo.Figures[0].Segments.Add(lineSegment);
                    }

                    foreach (HierarchicalModel child in parentLocation.Children)
                    {
                        if (child is DiagramItem)
                        {
                            Point childWorldPosition = DiagramItemHelper.GetPosition((DiagramItem)child);
                            if (pathGeo.FillContains(childWorldPosition))
                            {
                                zoneChildren.Add(child);
                            }
                        }
                    }
                }

                // The list name is the zone's Id followed by _Children. When no sibling lies
                // inside the zone, no list is exported and uint.MaxValue is written.
                if(zoneChildren.Count > 0)
                    childrenArray = ExportDataHelper.ExportReferenceList(zoneChildren, zone.Id + "_Children");
            }
            else if (refObj != null && refObj.Children.Count > 0)
            { 

                // Models other than zones export their own Children, named by their Id followed by
                // _Children.
                childrenArray = ExportDataHelper.ExportReferenceList(refObj.Children, refObj.Id + "_Children");
            }

            aWriter.Write(childrenArray);
            aWriter.Write((byte)(childrenArray == uint.MaxValue ? 0 : 1));
        }

        /// <summary>
        /// Connections are written entirely by ExportConnectableClassData. refObj is null for a
        /// model that is not a ConnectableModel, and that null is passed on as is.
        /// </summary>
        private static void ExportConnectionsProperty(ObjectProxy aObject, BinaryWriter aWriter)
        {
            var refObj = ApiHelper.UnwrapModel(aObject) as ConnectableModel;
            ExportDataHelper.ExportConnectableClassData(refObj, aWriter);
        }

        /// <summary>
        /// Registers the model's DisplayName, together with the model and the _Name suffix, and
        /// writes the returned 4-byte string id without a presence byte.
        /// </summary>
        private static void ExportNameProperty(ObjectProxy aObject, BinaryWriter aWriter)
        {
            var refObj = ApiHelper.UnwrapModel(aObject);
            uint stringId = ExportDataHelper.RegisterString(refObj, "_Name", refObj.DisplayName);
            aWriter.Write(stringId);
        }

        /// <summary>
        /// Works like the name export, but uses GetTechnicalName and the _TechnicalName suffix.
        /// </summary>
        private static void ExportTechnicalNameProperty(ObjectProxy aObject, BinaryWriter aWriter)
        {
            var refObj = ApiHelper.UnwrapModel(aObject);
            uint stringId = ExportDataHelper.RegisterString(refObj, "_TechnicalName", refObj.GetTechnicalName());
            aWriter.Write(stringId);
        }

        /// <summary>
        /// Only DiagramItem models supply a description, their Text registered with the _Text
        /// suffix. Any other model writes uint.MaxValue.
        /// </summary>
        private static void ExportDescriptionProperty(ObjectProxy aObject, BinaryWriter aWriter)
        {
            var refObj = ApiHelper.UnwrapModel(aObject) as DiagramItem;
            uint stringId = (refObj == null) ? uint.MaxValue : ExportDataHelper.RegisterString(refObj, "_Text", refObj.Text);
            aWriter.Write(stringId);
        }

        /// <summary>
        /// Writes the preview image's model id and a presence byte. A model that is not an
        /// IPreviewImageContainer, or whose image dependency has no valid current model, writes
        /// uint.MaxValue and 0.
        /// </summary>
        private static void ExportImageProperty(ObjectProxy aObject, BinaryWriter aWriter)
        {
            var refObj = ApiHelper.UnwrapModel(aObject) as IPreviewImageContainer;
            uint imageId = (refObj == null || !refObj.PreviewImageAsset.IsCurrentModelValid) ? uint.MaxValue : ExportDataHelper.GetModelId(refObj.PreviewImageAsset.CurrentModel.Model);
            aWriter.Write(imageId);
            aWriter.Write((byte)(imageId == uint.MaxValue ? 0 : 1));
        }

        /// <summary>
        /// Writes the id of the DialogFragment's Entity and a presence byte. It falls back to
        /// uint.MaxValue and 0 when the model is not a DialogFragment or the entity dependency is
        /// not valid.
        /// </summary>
        private static void ExportActorProperty(ObjectProxy aObject, BinaryWriter aWriter)
        {
            var refObj = ApiHelper.UnwrapModel(aObject) as DialogFragment;
            uint entityId = (refObj == null || !refObj.Entity.IsCurrentModelValid) ? uint.MaxValue : ExportDataHelper.GetModelId(refObj.Entity.CurrentModel.Model);
            aWriter.Write(entityId);
            aWriter.Write((byte)(entityId == uint.MaxValue ? 0 : 1));
        }

        /// <summary>
        /// For a Jump whose target pin resolves, builds a connection prototype and writes its id
        /// with a presence byte. An unresolved pin writes uint.MaxValue and 0. The prototype id is
        /// derived from the proxy Id followed by _Connection.
        /// </summary>
        private static void ExportConnectionProperty(ObjectProxy aObject, BinaryWriter aWriter)
        {
            var refObj = ApiHelper.UnwrapModel(aObject) as Jump;
            if (refObj != null)
            {
                var targetPin = ModelRepository.Instance.GetModel(refObj.TargetPinReference.Guid) as Pin;
                uint prototypeId = uint.MaxValue;
                if (targetPin != null)
                {
                    prototypeId = ExportDataHelper.GenerateUniquePrototypeId(aObject.Id.ToString() + "_Connection");
                    // The prototype is created with ConnectionPartClassId and InvalidTypeId. Its
                    // class data is stored afterwards from the buffer built below.
                    Repository.CreatePrototype(prototypeId, Repository.ConnectionPartClassId, Repository.InvalidTypeId);

                    using (var stream = new MemoryStream())
                    using (var writer = new BinaryWriter(stream))
                    {
                        uint stringId = string.IsNullOrEmpty(targetPin.DisplayName)
                        ? uint.MaxValue : ExportDataHelper.RegisterString(targetPin.Id + "_Label", targetPin.DisplayName);

                        // The class data is a fixed sequence: two uint.MaxValue words and a zero
                        // byte, then the pin label's string id and its presence byte, then the id
                        // of the pin's parent with presence byte 1. An empty label writes
                        // uint.MaxValue and 0 in its place.
                        writer.Write(uint.MaxValue);
                        writer.Write(uint.MaxValue);
                        writer.Write((byte)0);
                        writer.Write(stringId);
                        writer.Write((byte)((stringId == uint.MaxValue) ? 0 : 1));
                        writer.Write(ExportDataHelper.GetModelId(targetPin.Parent));
                        writer.Write((byte)1);
                        Repository.StorePrototypeClassData(prototypeId, stream.ToArray());
                    }


                }

                aWriter.Write(prototypeId);
                aWriter.Write((byte)((prototypeId == uint.MaxValue) ? 0 : 1));

            }

        }

        /// <summary>
        /// Writes BackgroundWidth as a float when the Location has a valid background image, and
        /// 1.0f otherwise; a model that is not a Location also gets 1.0f.
        /// </summary>
        private static void ExportScaleXProperty(ObjectProxy aObject, BinaryWriter aWriter)
        {
            var refObj = ApiHelper.UnwrapModel(aObject) as Location;
            aWriter.Write((refObj == null || !refObj.BackgroundImageAsset.IsCurrentModelValid) ? 1.0f : (float)(refObj.BackgroundWidth));
        }

        /// <summary>
        /// Mirrors the X variant, using BackgroundHeight.
        /// </summary>
        private static void ExportScaleYProperty(ObjectProxy aObject, BinaryWriter aWriter)
        {
            var refObj = ApiHelper.UnwrapModel(aObject) as Location;
            aWriter.Write((refObj == null || !refObj.BackgroundImageAsset.IsCurrentModelValid) ? 1.0f : (float)(refObj.BackgroundHeight));
        }

        /// <summary>
        /// Encodes the shape as one byte: Ellipse is 1 and Polygon is 2. Rectangle, any other shape
        /// and a model that is not a Zone all give 0.
        /// </summary>
        private static void ExportShapeTypeProperty(ObjectProxy aObject, BinaryWriter aWriter)
        {
            var refObj = ApiHelper.UnwrapModel(aObject) as Zone;
            if (refObj == null)
            {
                aWriter.Write((byte)0);
                return;
            }

            switch (refObj.ShapeType)
            {
                case ShapeType.Ellipse:
                    aWriter.Write((byte)1);
                    break;
                case ShapeType.Polygon:
                    aWriter.Write((byte)2);
                    break;
                case ShapeType.Rectangle:
                default:
                    aWriter.Write((byte)0);
                    break;
            }
        }

        /// <summary>
        /// Writes the id of the zone that contains the path's first point, plus a presence byte. No
        /// containing zone, or a model that is not a Path, gives uint.MaxValue and 0.
        /// </summary>
        private static void ExportStartZoneProperty(ObjectProxy aObject, BinaryWriter aWriter)
        {
            var refObj = ApiHelper.UnwrapModel(aObject) as Path;
            uint startZone = uint.MaxValue;

            if (refObj != null)
            {
                // The path's parent must be a Location; otherwise the cast throws.
                Location parentLocation = (Location)refObj.Parent;

                // The path must have at least one vertex. The first zone in the Location's child
                // order whose polygon contains the start point is chosen. Vertices are relative,
                // so both are offset by their item's position.
                WorldPoint startPoint = refObj.Vertices[0];
                Point pathPosition = DiagramItemHelper.GetPosition(refObj);
                Point connectPointInWorldSpace = new Point(startPoint.X + pathPosition.X, startPoint.Y + pathPosition.Y);

                foreach (HierarchicalModel hModel in parentLocation.Children)
                {
                    if (hModel is Zone)
                    {
                        Zone zone = hModel as Zone;
                        // Each zone outline is built as a polygon from its vertices whatever its
                        // ShapeType, so an ellipse zone is tested against the polygon its vertices
                        // form.
                        PathFigure pathFigure = new PathFigure();
                        Point zonePosition = DiagramItemHelper.GetPosition(zone);
                        foreach (WorldPoint wPoint in zone.Vertices)
                        {
                            LineSegment line = new LineSegment();
                            line.Point = new Point(wPoint.X + zonePosition.X, wPoint.Y + zonePosition.Y);
                            if (pathFigure.Segments.Count == 0)
                                pathFigure.StartPoint = line.Point;
                            pathFigure.Segments.Add(line);
                        }
                        PathGeometry pathGeometry = new PathGeometry();
                        pathGeometry.Figures.Add(pathFigure);
                        if (pathGeometry.FillContains(connectPointInWorldSpace))
                        {
                            startZone = ExportDataHelper.GetModelId(zone);
                            break;
                        }
                    }
                
                }
            }
            
            aWriter.Write(startZone);
            aWriter.Write((byte)(startZone == uint.MaxValue ? 0 : 1));
        }

        /// <summary>
        /// Runs the same search as the start-zone export but uses the path's last vertex, so the
        /// path needs at least one vertex. For a one-point path, both exports test the same point
        /// and pick the same zone.
        /// </summary>
        private static void ExportTargetZoneProperty(ObjectProxy aObject, BinaryWriter aWriter)
        {
            var refObj = ApiHelper.UnwrapModel(aObject) as Path;
            uint targetZone = uint.MaxValue;

            if (refObj != null)
            {
                Location parentLocation = (Location)refObj.Parent;

                WorldPoint endPoint = refObj.Vertices[refObj.Vertices.Count-1];
                Point pathPosition = DiagramItemHelper.GetPosition(refObj);
                Point connectPointInWorldSpace = new Point(endPoint.X + pathPosition.X, endPoint.Y + pathPosition.Y);
                
                foreach (HierarchicalModel hModel in parentLocation.Children)
                {
                    if (hModel is Zone)
                    {
                        Zone zone = hModel as Zone;
                        PathFigure pathFigure = new PathFigure();
                        Point zonePosition = DiagramItemHelper.GetPosition(zone);
                        foreach (WorldPoint wPoint in zone.Vertices)
                        {
                            LineSegment line = new LineSegment();
                            line.Point = new Point(wPoint.X + zonePosition.X, wPoint.Y + zonePosition.Y);
                            if (pathFigure.Segments.Count == 0)
                                pathFigure.StartPoint = line.Point;
                            pathFigure.Segments.Add(line);
                        }
                        PathGeometry pathGeometry = new PathGeometry();
                        pathGeometry.Figures.Add(pathFigure);
                        if (pathGeometry.FillContains(connectPointInWorldSpace))
                        {
                            targetZone = ExportDataHelper.GetModelId(zone);
                            break;
                        }
                    }

                }

            }

            aWriter.Write(targetZone);
            aWriter.Write((byte)(targetZone == uint.MaxValue ? 0 : 1));
        }

        /// <summary>
        /// Stores the shape's world-space geometry as a blob named by the model Id followed by
        /// _Vertices and writes the blob id. Zones and paths are told apart by ObjectType. Any
        /// other object type, and a non-ellipse zone without vertices, writes uint.MaxValue.
        /// </summary>
        private static void ExportPointsProperty(ObjectProxy aObject, BinaryWriter aWriter)
        {
            uint blobId = uint.MaxValue;

            if (aObject.ObjectType == ObjectType.Zone)
            {
                var refObj = ApiHelper.UnwrapModel(aObject) as Zone;
                Point zonePosition = DiagramItemHelper.GetPosition(refObj);
                if (refObj.ShapeType == ShapeType.Ellipse)          
                {
                    WorldPoint pointLeftUp = refObj.Vertices[0];               
                    WorldPoint pointRightDown = refObj.Vertices[1];            
                    double r = Math.Pow((pointRightDown.X - pointLeftUp.X),2) + (Math.Pow((pointRightDown.Y - pointLeftUp.Y), 2)) ;
                    // An ellipse blob holds three floats: the first vertex in world space and the
                    // square root of r. With position (10,10) and vertices (0,0) and (3,4), it
                    // holds 10, 10 and 5.
                    using (var stream = new MemoryStream(3 * sizeof(float)))
                    using (var writer = new BinaryWriter(stream))
                    {
                        writer.Write((float)(zonePosition.X + pointLeftUp.X));
                        writer.Write((float)(zonePosition.Y + pointLeftUp.Y));
                        writer.Write((float)(Math.Sqrt(r)));
                        blobId = ExportDataHelper.GenerateBlobId(refObj.Id + "_Vertices");
                        Repository.CreateBlob(blobId, stream.GetBuffer());
                    }
                }            
                else if (refObj.Vertices.Count > 0 )
                {
                    // A polygon blob holds one x,y float pair per vertex in world space, so 4
                    // vertices take 32 bytes.
                    using (var stream = new MemoryStream(refObj.Vertices.Count * (2 * sizeof(float))))
                    using (var writer = new BinaryWriter(stream))
                    {
                        foreach (WorldPoint wPoint in refObj.Vertices)
                        {
                            Point position = new Point(wPoint.X + zonePosition.X, wPoint.Y + zonePosition.Y);
                            writer.Write((float)(position.X));
                            writer.Write((float)(position.Y));

                        }
                        blobId = ExportDataHelper.GenerateBlobId(refObj.Id + "_Vertices");
                        Repository.CreateBlob(blobId, stream.GetBuffer());
                    }
                }
   
            }
            else if (aObject.ObjectType == ObjectType.Path)
            {
                // A path uses the same per-vertex float pairs as a polygon zone. A path without
                // vertices still gets a blob, with an empty buffer.
                var refObj = ApiHelper.UnwrapModel(aObject) as Path;
                Point pathPosition = DiagramItemHelper.GetPosition(refObj);
                using (var stream = new MemoryStream(refObj.Vertices.Count * (2 * sizeof(float))))
                using (var writer = new BinaryWriter(stream))
                {
                    foreach (WorldPoint wPoint in refObj.Vertices)
                    {
                        Point position = new Point(wPoint.X + pathPosition.X, wPoint.Y + pathPosition.Y);
                        writer.Write((float)(position.X));
                        writer.Write((float)(position.Y));

                    }
                    blobId = ExportDataHelper.GenerateBlobId(refObj.Id + "_Vertices");
                    Repository.CreateBlob(blobId, stream.GetBuffer());
                }
            }
            aWriter.Write(blobId);
        }




        /// <summary>
        /// Writes the string id of the MIME type that AssetManager reports, or uint.MaxValue for a
        /// model that is not an Asset.
        /// </summary>
        private static void ExportMimeTypeProperty(ObjectProxy aObject, BinaryWriter aWriter)
        {
            var refObj = ApiHelper.UnwrapModel(aObject) as Asset;
            uint stringId = (refObj == null) ? uint.MaxValue : ExportDataHelper.RegisterString(AssetManager.GetMimeType(refObj));
            aWriter.Write(stringId);
        }

        /// <summary>
        /// The asset type defaults to Misc. Only the image, video, audio and document categories
        /// change it.
        /// </summary>
        private static void ExportAssetTypeProperty(ObjectProxy aObject, BinaryWriter aWriter)
        {
            var refObj = ApiHelper.UnwrapModel(aObject) as Asset;
            byte assetType = (byte)AccessAssetType.Misc;
            if (refObj != null)
            {
                // A null category, or one not listed in the switch, keeps Misc.
                var category = AssetManager.GetCategory(refObj);

                if (category != null)
                {
                    switch (category.Category)
                    {
                        case FileCategory.Names.Image:
                            assetType = (byte)AccessAssetType.Image;
                            break;
                        case FileCategory.Names.Video:
                            assetType = (byte)AccessAssetType.Video;
                            break;
                        case FileCategory.Names.Audio:
                            assetType = (byte)AccessAssetType.Audio;
                            break;
                        case FileCategory.Names.Document:
                            assetType = (byte)AccessAssetType.Document;
                            break;
                    }
                }
            }

            aWriter.Write(assetType);
        }

        /// <summary>
        /// Reads the asset's whole file into memory and stores it as a blob named by the asset Id
        /// followed by _Data, then writes the blob id. A model that is not an Asset writes
        /// uint.MaxValue. File.Open throws if the file cannot be opened.
        /// </summary>
        private static void ExportDataProperty(ObjectProxy aObject, BinaryWriter aWriter)
        {
            //File content
            var refObj = ApiHelper.UnwrapModel(aObject) as Asset;

            uint blobId  = uint.MaxValue;


            if (refObj != null)
            {
                string fname = AssetManager.GetFullFilePath(refObj);
                using (var stream = File.Open(fname, FileMode.Open, FileAccess.Read))
                {
                    var buffer = new byte[stream.Length];
                    stream.Read(buffer, 0, (int)stream.Length);
                    blobId = ExportDataHelper.GenerateBlobId(refObj.Id + "_Data");
                    Repository.CreateBlob(blobId, buffer);
                }
            }

            aWriter.Write(blobId);
        }


        #region default export layouts

        /// <summary>
        /// Each default factory uses the ObjectType name as both internal and export name, together
        /// with a fixed Repository class id. The order of the AddClassMember calls is the record's
        /// field order, which RegisterAsClass and WriteModel both follow.
        /// </summary>
        public static AccessTypeLayout DefaultFlowFragment()
        {
            string typeName = ObjectType.FlowFragment.ToString();
            var layout = new AccessTypeLayout(typeName, typeName, Repository.FlowFragmentClassId);
            layout.AddClassMember("Connections");
            layout.AddClassMember("Parent");
            layout.AddClassMember("Children");
            layout.AddClassMember("Attachments");
            layout.AddClassMember("Image");
            layout.AddClassMember("Name");
            layout.AddClassMember("TechnicalName");
            layout.AddClassMember("Description");
            return layout;
        }

        /// <summary>
        /// Same members as the flow fragment, except the image comes from PreviewImageAsset. That
        /// name is not a predefined key, so its AccessType comes from the type descriptor, while
        /// the field is still exported as Image.
        /// </summary>
        public static AccessTypeLayout DefaultDialog()
        {
            string typeName = ObjectType.Dialog.ToString();
            var layout = new AccessTypeLayout(typeName, typeName, Repository.DialogClassId);
            layout.AddClassMember("Connections");
            layout.AddClassMember("Parent");
            layout.AddClassMember("Children");
            layout.AddClassMember("Attachments");
            layout.AddClassMember("PreviewImageAsset", "Image");
            layout.AddClassMember("Name");
            layout.AddClassMember("TechnicalName");
            layout.AddClassMember("Description");
            return layout;
        }

        public static AccessTypeLayout DefaultDialogFragment()
        {
            string typeName = ObjectType.DialogFragment.ToString();
            var layout = new AccessTypeLayout(typeName, typeName, Repository.DialogFragmentClassId);
            layout.AddClassMember("Connections");
            layout.AddClassMember("Parent");
            layout.AddClassMember("Actor");
            layout.AddClassMember("TechnicalName");
            layout.AddClassMember("StageDirections", "StageDirections");
            // The text property is named through DiagramItem.TextProperty and exported as Text.
            layout.AddClassMember(DiagramItem.TextProperty, "Text");
            layout.AddClassMember("PreviewText", "PreviewText");
            return layout;
        }

        public static AccessTypeLayout DefaultEntity()
        {
            string typeName = ObjectType.Entity.ToString();
            var layout = new AccessTypeLayout(typeName, typeName, Repository.EntityClassId);
            layout.AddClassMember("Attachments");
            layout.AddClassMember("Image");
            layout.AddClassMember("Name");
            layout.AddClassMember("TechnicalName");
            layout.AddClassMember("Description");
            return layout;
        }

        public static AccessTypeLayout DefaultHub()
        {
            string typeName = ObjectType.Hub.ToString();
            var layout = new AccessTypeLayout(typeName, typeName, Repository.HubClassId);
            layout.AddClassMember("Connections");
            layout.AddClassMember("Parent");
            layout.AddClassMember("Name");
            layout.AddClassMember("TechnicalName");
            layout.AddClassMember("Description");
            return layout;
        }

        public static AccessTypeLayout DefaultJump()
        {
            string typeName = ObjectType.Jump.ToString();
            var layout = new AccessTypeLayout(typeName, typeName, Repository.JumpClassId);
            layout.AddClassMember("Parent");
            layout.AddClassMember("Connection");
            layout.AddClassMember("Name");
            layout.AddClassMember("TechnicalName");
            layout.AddClassMember("Description");
            return layout;
        }

        public static AccessTypeLayout DefaultAsset()
        {
            string typeName = ObjectType.Asset.ToString();
            var layout = new AccessTypeLayout(typeName, typeName, Repository.AssetClassId);
            layout.AddClassMember("Name");
            layout.AddClassMember("TechnicalName");
            layout.AddClassMember("Description");
            layout.AddClassMember("MimeType");
            layout.AddClassMember("AssetType");
            layout.AddClassMember("Data");
            return layout;
        }

        /// <summary>
        /// Children is predefined for hierarchical models, so a Location exports its own Children
        /// list.
        /// </summary>
        public static AccessTypeLayout DefaultLocation()
        {
            string typeName = ObjectType.Location.ToString();
            var layout = new AccessTypeLayout(typeName, typeName, Repository.LocationClassId);
            layout.AddClassMember("ScaleX");
            layout.AddClassMember("ScaleY");
            layout.AddClassMember("Image");
            layout.AddClassMember("Name");
            layout.AddClassMember("TechnicalName");
            layout.AddClassMember("Description");
            layout.AddClassMember("Children");
            return layout;
        }

        /// <summary>
        /// For a zone, Points writes the vertex blob, and Children writes the siblings that lie
        /// inside the shape.
        /// </summary>
        public static AccessTypeLayout DefaultZone()
        {
            string typeName = ObjectType.Zone.ToString();
            var layout = new AccessTypeLayout(typeName, typeName, Repository.ZoneClassId);
            layout.AddClassMember("Image");
            layout.AddClassMember("Name");
            layout.AddClassMember("TechnicalName");
            layout.AddClassMember("Description");
            layout.AddClassMember("Points");
            layout.AddClassMember("Children");
            layout.AddClassMember("ShapeType");
            return layout;
        }

        /// <summary>
        /// StartZone and TargetZone find the zones under the path's end points at write time.
        /// </summary>
        public static AccessTypeLayout DefaultPath()
        {
            string typeName = ObjectType.Path.ToString();
            var layout = new AccessTypeLayout(typeName, typeName, Repository.PathClassId);
            layout.AddClassMember("StartZone");
            layout.AddClassMember("TargetZone");
            layout.AddClassMember("Image");
            layout.AddClassMember("Name");
            layout.AddClassMember("TechnicalName");
            layout.AddClassMember("Description");
            layout.AddClassMember("Points");
            return layout;
        }

        public static AccessTypeLayout DefaultSpot()
        {
            string typeName = ObjectType.Spot.ToString();
            var layout = new AccessTypeLayout(typeName, typeName, Repository.SpotClassId);
            layout.AddClassMember("Image");
            layout.AddClassMember("Name");
            layout.AddClassMember("TechnicalName");
            layout.AddClassMember("Description");
            return layout;
        }

        public static AccessTypeLayout DefaultLink()
        {
            string typeName = ObjectType.Link.ToString();
            var layout = new AccessTypeLayout(typeName, typeName, Repository.LinkClassId);
            // Target is not a predefined key, so it must exist in the Link type descriptor;
            // otherwise AddClassMember throws.
            layout.AddClassMember("Target", "Target");
            layout.AddClassMember("Name");
            layout.AddClassMember("TechnicalName");
            layout.AddClassMember("Description");
            return layout;
        }

        #endregion

        /// <summary>
        /// Maps property names to a custom export function, the AccessType registered for it and
        /// the model type the object must be or derive from. AddClassMember and WriteModel both
        /// require the name and the constraint to match before using an entry. Each AccessType must
        /// match the bytes its function writes: ExportParentProperty writes the 5 bytes of a
        /// Reference, for example, and ExportPointsProperty the 4 bytes of a BlobId.
        /// </summary>
        private static readonly Dictionary<string, PredefinedProperty> sPredefinedProperties = new Dictionary<string, PredefinedProperty>
        {
            { "Parent", new PredefinedProperty{ ExportFunc = ExportParentProperty, AccessType = AccessDataType.Reference, TypeConstraint = typeof(HierarchicalModel) }},
            { "Children", new PredefinedProperty{ ExportFunc = ExportChildrenProperty, AccessType = AccessDataType.ListReference, TypeConstraint = typeof(HierarchicalModel) }},
            { "Connections", new PredefinedProperty{ ExportFunc = ExportConnectionsProperty, AccessType = AccessDataType.ListReference, TypeConstraint = typeof(HierarchicalModel) }},
            { "Name", new PredefinedProperty{ ExportFunc = ExportNameProperty, AccessType = AccessDataType.TextId, TypeConstraint = typeof(BaseModel) }},
            { "TechnicalName", new PredefinedProperty{ ExportFunc = ExportTechnicalNameProperty, AccessType = AccessDataType.TextId, TypeConstraint = typeof(BaseModel) }},
            { "Description", new PredefinedProperty{ ExportFunc = ExportDescriptionProperty, AccessType = AccessDataType.TextId, TypeConstraint = typeof(DiagramItem) }},
            { "Image", new PredefinedProperty{ ExportFunc = ExportImageProperty, AccessType = AccessDataType.Reference, TypeConstraint = typeof(DiagramItem) }},
            { "Actor", new PredefinedProperty{ ExportFunc = ExportActorProperty, AccessType = AccessDataType.Reference, TypeConstraint = typeof(DialogFragment) }},
            { "Connection", new PredefinedProperty{ ExportFunc = ExportConnectionProperty, AccessType = AccessDataType.Reference, TypeConstraint = typeof(Jump) }},
            { "ScaleX", new PredefinedProperty{ ExportFunc = ExportScaleXProperty, AccessType = AccessDataType.Float, TypeConstraint = typeof(Location) }},
            { "ScaleY", new PredefinedProperty{ ExportFunc = ExportScaleYProperty, AccessType = AccessDataType.Float, TypeConstraint = typeof(Location) }},
            { "ShapeType", new PredefinedProperty{ ExportFunc = ExportShapeTypeProperty, AccessType = AccessDataType.UnsignedByte, TypeConstraint = typeof(Zone) }},
            { "StartZone", new PredefinedProperty{ ExportFunc = ExportStartZoneProperty, AccessType = AccessDataType.Reference, TypeConstraint = typeof(Path) }},
            { "TargetZone", new PredefinedProperty{ ExportFunc = ExportTargetZoneProperty, AccessType = AccessDataType.Reference, TypeConstraint = typeof(Path) }},
            { "Points", new PredefinedProperty{ ExportFunc = ExportPointsProperty, AccessType = AccessDataType.BlobId, TypeConstraint = typeof(ShapeModel) }},
            { "MimeType", new PredefinedProperty{ ExportFunc = ExportMimeTypeProperty, AccessType = AccessDataType.TextId, TypeConstraint = typeof(Asset) }},
            { "AssetType", new PredefinedProperty{ ExportFunc = ExportAssetTypeProperty, AccessType = AccessDataType.UnsignedByte, TypeConstraint = typeof(Asset) }},
            { "Data", new PredefinedProperty{ ExportFunc = ExportDataProperty, AccessType = AccessDataType.BlobId, TypeConstraint = typeof(Asset) }},
        };
    }
}
