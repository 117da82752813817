// Stand-in for the Elravo host's API: the project's model types, model templates and traits, and
// the object query API.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Elravo.ModelFramework;
using Elravo.Models.General.ModelCustomization;
using Elravo.Utils.Data;
using Elravo.Wpf.Framework.Graph;

namespace Elravo.Models
{
    public class ShapeModel : DiagramItem
    {
        /// <summary>
        /// Relative to the item's position.
        /// </summary>
        public List<WorldPoint> Vertices { get; set; } = new List<WorldPoint>();
    }
}

namespace Elravo.Models.General
{
    public class Project : HierarchicalModel { }
    public class RootFolder : SystemFolder { }
}

namespace Elravo.Models.Story
{
    public class StoryFolder : SystemFolder { }
    public class FlowFragment : ConnectableModel { }
    public class Dialog : ConnectableModel { }
    public class Hub : ConnectableModel { }

    public class DialogFragment : ConnectableModel
    {
        /// <summary>
        /// The speaking entity.
        /// </summary>
        public ModelDependency Entity { get; set; } = new ModelDependency();
        public string StageDirections { get; set; } = "";
        public string PreviewText { get; set; } = "";
    }

    public class Jump : ConnectableModel
    {
        public ModelReference<Pin> TargetPinReference { get; set; } = new ModelReference<Pin>();
    }
}

namespace Elravo.Models.Entities
{
    public class ActorsFolder : SystemFolder { }
    public class ActorsUserFolder : HierarchicalModel { }
    public class Entity : DiagramItem { }
}

namespace Elravo.Models.Worlds
{
    public class WorldsFolder : SystemFolder { }
    public class WorldsUserFolder : HierarchicalModel { }
    public class Spot : DiagramItem { }

    public enum ShapeType
    {
        Rectangle,
        Ellipse,
        Polygon
    }

    public class Location : DiagramItem
    {
        public ModelDependency BackgroundImageAsset { get; set; } = new ModelDependency();
        public int BackgroundWidth { get; set; }
        public int BackgroundHeight { get; set; }
    }

    public class Zone : ShapeModel
    {
        public ShapeType ShapeType { get; set; }
    }

    public class Path : ShapeModel { }

    public class Link : DiagramItem
    {
        public ModelDependency Target { get; set; } = new ModelDependency();
    }
}

namespace Elravo.Models.Assets
{
    public class AssetsFolder : SystemFolder { }
    public class AssetsUserFolder : HierarchicalModel { }

    public class Asset : DiagramItem
    {
        /// <summary>
        /// Relative to the project file's folder.
        /// </summary>
        public string Filename { get; set; } = "";
    }
}

namespace Elravo.Models.Assets.Tools
{
    public static class AssetManager
    {
        private static readonly Dictionary<string, (string MimeType, FileCategory.Names? Category)> sFileTypes = new Dictionary<string, (string, FileCategory.Names?)>
        {
            { ".png", ("image/png", FileCategory.Names.Image) },
            { ".jpg", ("image/jpeg", FileCategory.Names.Image) },
            { ".jpeg", ("image/jpeg", FileCategory.Names.Image) },
            { ".mp4", ("video/mp4", FileCategory.Names.Video) },
            { ".wav", ("audio/wav", FileCategory.Names.Audio) },
            { ".ogg", ("audio/ogg", FileCategory.Names.Audio) },
            { ".txt", ("text/plain", FileCategory.Names.Document) },
            { ".pdf", ("application/pdf", FileCategory.Names.Document) },
        };

        public static string GetFullFilePath(Assets.Asset aAsset)
        {
            return System.IO.Path.Combine(ModelRepository.Instance.ProjectFolder, aAsset.Filename);
        }

        private static (string MimeType, FileCategory.Names? Category) GetFileType(Assets.Asset aAsset)
        {
            (string, FileCategory.Names?) fileType;
            return sFileTypes.TryGetValue(System.IO.Path.GetExtension(aAsset.Filename).ToLowerInvariant(), out fileType)
                ? fileType : ("application/octet-stream", null);
        }

        public static string GetMimeType(Assets.Asset aAsset)
        {
            return GetFileType(aAsset).MimeType;
        }

        /// <summary>
        /// Null for a file of no known category.
        /// </summary>
        public static FileCategory GetCategory(Assets.Asset aAsset)
        {
            FileCategory.Names? category = GetFileType(aAsset).Category;
            return category.HasValue ? new FileCategory(category.Value) : null;
        }
    }
}

namespace Elravo.Models.General.ModelCustomization
{
    public class ModelTemplatesFolder : SystemFolder { }
    public class ModelTemplatesTypedFolder : HierarchicalModel { }

    public interface ICustomizableModel
    {
        FeatureStorage FeatureStorage { get; }
    }

    /// <summary>
    /// An object's template and its own copies of the template's features.
    /// </summary>
    public class FeatureStorage
    {
        public ModelReference<ModelTemplate> OriginTemplate { get; } = new ModelReference<ModelTemplate>();
        public List<FeatureOverride> Features { get; } = new List<FeatureOverride>();
    }

    public class ModelTemplate : HierarchicalModel
    {
        public List<FeatureOverride> Features { get; } = new List<FeatureOverride>();
    }

    /// <summary>
    /// A feature's definition; its traits carry the kind of value and the default values.
    /// </summary>
    public class FeatureBlueprint : HierarchicalModel
    {
        public List<TraitOverride> Traits { get; } = new List<TraitOverride>();
    }

    /// <summary>
    /// A feature as a template or an object holds it, with a trait for each of the blueprint's.
    /// </summary>
    public class FeatureOverride
    {
        public FeatureOverride(FeatureBlueprint aBlueprint, IEnumerable<TraitOverride> aOrigins)
        {
            Blueprint = aBlueprint;
            Traits = aOrigins.Select(t => new TraitOverride { TechnicalName = t.TechnicalName, Origin = t }).ToList();
        }

        public FeatureBlueprint Blueprint { get; private set; }
        public List<TraitOverride> Traits { get; private set; }
    }

    /// <summary>
    /// A trait's own values (its meta data); what it doesn't set comes from its Origin, the
    /// template's trait or, at the root, the blueprint's, which also holds the kind of value.
    /// </summary>
    public class TraitOverride
    {
        public string TechnicalName { get; set; }
        public TraitOverride Origin { get; set; }
        public TraitValue Value { get; set; }
        public Dictionary<string, object> MetaData { get; } = new Dictionary<string, object>();

        public bool IsEnumeration()
        {
            return Tools.TraitManager.Instance.GetOriginTraitValue(this) is EnumTraitValue;
        }
    }

    public static class TraitOverrideMetaData
    {
        public enum MetaDataTypes
        {
            User
        }
    }

    public abstract class TraitValue
    {
        public string Type
        {
            get { return GetType().Name; }
        }
    }

    public class NumberTraitValue : TraitValue { }
    public class TextTraitValue : TraitValue { }
    public class BooleanTraitValue : TraitValue { }
    public class ReferenceSlotTraitValue : TraitValue { }
    public class ReferenceStripTraitValue : TraitValue { }

    public class EnumTraitValue : TraitValue
    {
        public List<EnumTraitValueEntry> Entries { get; } = new List<EnumTraitValueEntry>();
    }

    public class EnumTraitValueEntry
    {
        public string Name { get; set; }
        public int Value { get; set; }
    }

    public class ReferenceStripTraitValueModelDependencyCollection
    {
        public ulong Id { get; set; }
        public CustodianObservableModelDependencyList ModelDependencies { get; set; }
    }
}

namespace Elravo.Models.General.ModelCustomization.Tools
{
    public class TraitManager
    {
        public static TraitManager Instance { get; } = new TraitManager();

        public FeatureBlueprint GetHomeFeature(FeatureOverride aFeature)
        {
            return aFeature.Blueprint;
        }

        public bool ContainsFeature(FeatureBlueprint aFeature, ModelTemplate aTemplate)
        {
            return aTemplate.Features.Any(f => f.Blueprint == aFeature);
        }

        public TraitValue GetOriginTraitValue(TraitOverride aTrait)
        {
            return aTrait.Origin == null ? aTrait.Value : GetOriginTraitValue(aTrait.Origin);
        }

        /// <summary>
        /// The trait's own value for the key, or else its origin's.
        /// </summary>
        public bool TryToGetResolvedUserMetaData<T>(TraitOverride aTrait, string aKey, TraitOverrideMetaData.MetaDataTypes aType, ref T aValue)
        {
            for (TraitOverride trait = aTrait; trait != null; trait = trait.Origin)
            {
                object value;
                if (trait.MetaData.TryGetValue(aKey, out value))
                {
                    aValue = (T)value;
                    return true;
                }
            }
            return false;
        }

        public T GetResolvedMetaData<T>(TraitOverride aTrait, string aKey, TraitOverrideMetaData.MetaDataTypes aType)
        {
            T value = default(T);
            TryToGetResolvedUserMetaData(aTrait, aKey, aType, ref value);
            return value;
        }

        /// <summary>
        /// The entry named by the trait's value; null when none is.
        /// </summary>
        public EnumTraitValueEntry GetEnumValueEntry(TraitOverride aTrait)
        {
            string name = GetResolvedMetaData<object>(aTrait, "Value", TraitOverrideMetaData.MetaDataTypes.User) as string;
            return ((EnumTraitValue)GetOriginTraitValue(aTrait)).Entries.FirstOrDefault(e => e.Name == name);
        }
    }
}

namespace Elravo.Api
{
    /// <summary>
    /// The kinds of object that queries return, named as their model classes.
    /// </summary>
    public enum ObjectType
    {
        FlowFragment,
        Dialog,
        DialogFragment,
        Hub,
        Jump,
        Entity,
        Asset,
        Location,
        Zone,
        Path,
        Spot,
        Link,
        Connection,
        Pin,
        ModelTemplate,
        FeatureBlueprint
    }

    /// <summary>
    /// An object of the project as scripts and queries see it: its public properties by name.
    /// </summary>
    public class ObjectProxy
    {
        private readonly BaseModel mModel;

        public ObjectProxy(BaseModel aModel)
        {
            mModel = aModel;
        }

        public ObjectType ObjectType
        {
            get { return (ObjectType)Enum.Parse(typeof(ObjectType), mModel.GetType().Name); }
        }

        public ulong Id
        {
            get { return mModel.Id; }
        }

        public bool HasProperty(string aName)
        {
            return mModel.GetType().GetProperty(aName) != null;
        }

        public dynamic this[string aName]
        {
            get { return mModel.GetType().GetProperty(aName).GetValue(mModel); }
        }

        public BaseModel UnwrapModel()
        {
            return mModel;
        }
    }

    public static class ApiHelper
    {
        public static BaseModel UnwrapModel(ObjectProxy aProxy)
        {
            return aProxy.UnwrapModel();
        }
    }

    public class ResultSet
    {
        public List<ObjectProxy> Rows { get; } = new List<ObjectProxy>();
    }

    /// <summary>
    /// A query over the open project: a comma-separated list of ObjectType names, or * for every
    /// object; rows come in project order.
    /// </summary>
    public class Query
    {
        private readonly string mText;

        public Query(string aText)
        {
            mText = aText;
        }

        public ResultSet ExecuteReader()
        {
            var names = mText.Split(',').Select(n => n.Trim()).ToList();
            ResultSet result = new ResultSet();
            ObjectType type;
            result.Rows.AddRange(ModelRepository.Instance.GetModels<BaseModel>()
                .Where(m => Enum.TryParse(m.GetType().Name, out type) && (names.Contains("*") || names.Contains(type.ToString())))
                .Select(m => new ObjectProxy(m)));
            return result;
        }
    }
}
