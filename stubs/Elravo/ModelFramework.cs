// Stand-in for the Elravo host's API: the model framework (models, references, pins and
// connections, the repository of the open project and its type registry).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Elravo.Models.General.ModelCustomization;
using Elravo.Wpf.Framework.Graph;

namespace Elravo.ModelFramework
{
    public interface IModelBase
    {
        ulong Id { get; }
    }

    public class BaseModel : IModelBase
    {
        public ulong Id { get; set; }
        public string DisplayName { get; set; } = "";
        public string TechnicalName { get; set; } = "";

        public string GetTechnicalName()
        {
            return TechnicalName;
        }
    }

    public class BusinessModel : BaseModel
    {
    }

    public class HierarchicalModel : BusinessModel
    {
        public HierarchicalModel Parent { get; set; }
        public List<HierarchicalModel> Children { get; } = new List<HierarchicalModel>();
    }

    public class SystemFolder : HierarchicalModel
    {
    }

    public interface IDiagramItem
    {
    }

    public interface IPreviewImageContainer
    {
        ModelDependency PreviewImageAsset { get; }
    }

    public class DiagramItem : HierarchicalModel, IDiagramItem, IPreviewImageContainer, ICustomizableModel
    {
        public const string TextProperty = "Text";

        /// <summary>
        /// The low 32 bits of the Id.
        /// </summary>
        public uint ShortId
        {
            get { return (uint)Id; }
        }

        public string Text { get; set; } = "";
        public WorldPoint Position { get; set; }
        public ModelDependency PreviewImageAsset { get; set; } = new ModelDependency();
        public CustodianObservableModelDependencyList Attachments { get; set; } = new CustodianObservableModelDependencyList();
        public FeatureStorage FeatureStorage { get; } = new FeatureStorage();
    }

    public class ConnectableModel : DiagramItem
    {
    }

    public enum PinType
    {
        Input,
        Output,
        Dual
    }

    public class Pin : HierarchicalModel
    {
        public PinType Type { get; set; }

        /// <summary>
        /// Position among the owner's pins of the same type.
        /// </summary>
        public int Index
        {
            get { return Parent.Children.OfType<Pin>().Where(p => p.Type == Type).ToList().IndexOf(this); }
        }
    }

    public class Connection : HierarchicalModel
    {
        public ModelReference<Pin> SourcePin { get; set; } = new ModelReference<Pin>();
        public ModelReference<Pin> TargetPin { get; set; } = new ModelReference<Pin>();
        public string Label { get; set; } = "";
    }

    public class ModelReference<T> where T : BaseModel
    {
        public ulong Guid { get; set; }

        public T Model
        {
            get { return ModelRepository.Instance.GetModel(Guid) as T; }
        }
    }

    public class ModelDependency
    {
        public ModelReference<BaseModel> CurrentModel { get; } = new ModelReference<BaseModel>();

        public bool IsCurrentModelValid
        {
            get { return CurrentModel.Model != null; }
        }
    }

    public class ObservableList<T> : ObservableCollection<T>
    {
    }

    public class CustodianObservableModelDependencyList : ObservableList<ModelDependency>
    {
    }

    /// <summary>
    /// The models of the open project, in project order.
    /// </summary>
    public partial class ModelRepository
    {
        public static ModelRepository Instance { get; } = new ModelRepository();

        private readonly List<BaseModel> mModels = new List<BaseModel>();
        private readonly Dictionary<ulong, BaseModel> mModelsById = new Dictionary<ulong, BaseModel>();

        /// <summary>
        /// The folder of the open project file, which asset paths are relative to.
        /// </summary>
        public string ProjectFolder { get; private set; }

        public IEnumerable<T> GetModels<T>()
        {
            return mModels.OfType<T>();
        }

        public BaseModel GetModel(ulong aId)
        {
            BaseModel model;
            return mModelsById.TryGetValue(aId, out model) ? model : null;
        }
    }

    public enum PropertyDataType
    {
        Text,
        Int,
        Float,
        Bool,
        Reference,
        RefList,
        Unsupported
    }

    public class PropertyDescriptor
    {
        public PropertyDataType DataType { get; set; }
    }

    public class TypeDescriptor
    {
        public Dictionary<string, PropertyDescriptor> Properties { get; } = new Dictionary<string, PropertyDescriptor>();
    }

    public static class ModelTypeRegistry
    {
        /// <summary>
        /// The model class of an object type, by its ObjectType name; null for any other name.
        /// </summary>
        public static Type GetInternalType(string aObjectTypeName)
        {
            Api.ObjectType objectType;
            return Enum.TryParse(aObjectTypeName, out objectType)
                ? typeof(BaseModel).Assembly.GetTypes().First(t => t.Name == aObjectTypeName && typeof(BaseModel).IsAssignableFrom(t))
                : null;
        }

        public static TypeDescriptor GetDescriptor(Type aType)
        {
            TypeDescriptor descriptor = new TypeDescriptor();
            foreach (var property in aType.GetProperties())
            {
                descriptor.Properties[property.Name] = new PropertyDescriptor { DataType = GetDataType(property.PropertyType) };
            }
            return descriptor;
        }

        private static PropertyDataType GetDataType(Type aType)
        {
            if (aType == typeof(string))
                return PropertyDataType.Text;
            if (aType == typeof(int))
                return PropertyDataType.Int;
            if (aType == typeof(float))
                return PropertyDataType.Float;
            if (aType == typeof(bool))
                return PropertyDataType.Bool;
            if (aType == typeof(ModelDependency) || typeof(BaseModel).IsAssignableFrom(aType))
                return PropertyDataType.Reference;
            if (aType == typeof(CustodianObservableModelDependencyList) || typeof(IList<HierarchicalModel>).IsAssignableFrom(aType))
                return PropertyDataType.RefList;
            return PropertyDataType.Unsupported;
        }
    }
}

namespace Elravo.ModelFramework.Utils
{
    public enum ConnectionType
    {
        OutputToInput,
        DualToInput,
        DualToOutput
    }

    public static class ConnectionHelper
    {
        public enum Directions
        {
            Input,
            Output
        }

        /// <summary>
        /// The connections that leave (Output) or reach (Input) a pin, or any pin of a model.
        /// </summary>
        public static List<Connection> GetConnections(BaseModel aModel, Directions aDirection)
        {
            return ModelRepository.Instance.GetModels<Connection>().Where(c =>
            {
                Pin pin = (aDirection == Directions.Output ? c.SourcePin : c.TargetPin).Model;
                return pin != null && (pin == aModel || pin.Parent == aModel);
            }).ToList();
        }

        public static List<Connection> GetCopySortedByPinIndex(List<Connection> aConnections, PinType aPinType)
        {
            return aConnections.OrderBy(c => (aPinType == PinType.Input ? c.TargetPin : c.SourcePin).Model.Index).ToList();
        }

        /// <summary>
        /// A connection that leaves a dual pin is DualToInput, one that reaches a dual pin DualToOutput.
        /// </summary>
        public static ConnectionType GetConnectionType(Connection aConnection)
        {
            if (aConnection.SourcePin.Model.Type == PinType.Dual)
                return ConnectionType.DualToInput;
            if (aConnection.TargetPin.Model.Type == PinType.Dual)
                return ConnectionType.DualToOutput;
            return ConnectionType.OutputToInput;
        }
    }

    public static class DiagramItemHelper
    {
        public static Point GetPosition(DiagramItem aItem)
        {
            return new Point(aItem.Position.X, aItem.Position.Y);
        }
    }
}
