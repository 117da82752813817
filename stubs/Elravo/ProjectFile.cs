// Stand-in for the Elravo host's API: opens a project from the stand-in's own plain XML project
// file (its format is described in the README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Elravo.Models.General.ModelCustomization;
using Elravo.Wpf.Framework.Graph;

namespace Elravo.ModelFramework
{
    public partial class ModelRepository
    {
        private static readonly Type[] sModelTypes = typeof(BaseModel).Assembly.GetTypes().Where(t => typeof(BaseModel).IsAssignableFrom(t)).ToArray();
        private ulong mNextId;

        /// <summary>
        /// Opens a project file: each element is a model named by its class, its attributes set the
        /// model's properties, and the elements inside it are its children.
        /// </summary>
        public void Open(string aProjectFile)
        {
            mModels.Clear();
            mModelsById.Clear();
            ProjectFolder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(aProjectFile));
            XElement root = XDocument.Load(aProjectFile).Root;
            // Models without an Id count on past the highest given one.
            mNextId = root.DescendantsAndSelf().Select(e => e.Attribute("Id")).Where(a => a != null).Select(a => ParseId(a.Value)).DefaultIfEmpty(0UL).Max() + 1;

            var customized = new List<Tuple<BaseModel, XElement>>();
            ReadModel(root, null, customized);
            // Templates take their features first, since objects copy them.
            foreach (var item in customized.OrderBy(c => c.Item1 is ModelTemplate ? 0 : 1))
            {
                ReadFeatures(item.Item1, item.Item2);
            }
        }

        private void ReadModel(XElement aElement, HierarchicalModel aParent, List<Tuple<BaseModel, XElement>> aCustomized)
        {
            Type type = sModelTypes.FirstOrDefault(t => t.Name == aElement.Name.LocalName);
            if (type == null)
                throw new FormatException("Unknown model type " + aElement.Name.LocalName);
            var model = (HierarchicalModel)Activator.CreateInstance(type);
            model.Id = aElement.Attribute("Id") != null ? ParseId(aElement.Attribute("Id").Value) : mNextId++;
            model.Parent = aParent;
            if (aParent != null)
                aParent.Children.Add(model);
            mModels.Add(model);
            mModelsById[model.Id] = model;

            foreach (XAttribute attribute in aElement.Attributes().Where(a => a.Name != "Id" && a.Name != "Template"))
            {
                var property = type.GetProperty(attribute.Name.LocalName);
                if (property == null)
                    throw new FormatException(type.Name + " has no property " + attribute.Name);
                property.SetValue(model, ParseValue(property.PropertyType, attribute.Value));
            }

            foreach (XElement child in aElement.Elements())
            {
                if (child.Name == "Trait" && model is FeatureBlueprint)
                    ((FeatureBlueprint)model).Traits.Add(ReadBlueprintTrait(child));
                else if (child.Name != "Trait" && child.Name != "Feature")
                    ReadModel(child, model, aCustomized);
            }
            if (model is ModelTemplate || aElement.Attribute("Template") != null)
                aCustomized.Add(Tuple.Create((BaseModel)model, aElement));
        }

        /// <summary>
        /// A blueprint's trait: &lt;Trait Name="Health" Kind="Number" Value="10" MinValue="0" .../&gt;;
        /// an Enum trait lists its &lt;Entry Name="Calm" Value="0"/&gt;.
        /// </summary>
        private TraitOverride ReadBlueprintTrait(XElement aElement)
        {
            var value = (TraitValue)Activator.CreateInstance(typeof(TraitValue).Assembly.GetType(typeof(TraitValue).Namespace + "." + aElement.Attribute("Kind").Value + "TraitValue", true));
            var trait = new TraitOverride { TechnicalName = aElement.Attribute("Name").Value, Value = value };
            foreach (XElement entry in aElement.Elements("Entry"))
            {
                ((EnumTraitValue)value).Entries.Add(new EnumTraitValueEntry { Name = entry.Attribute("Name").Value, Value = int.Parse(entry.Attribute("Value").Value) });
            }
            ReadTraitValues(trait, aElement);
            return trait;
        }

        /// <summary>
        /// A template takes &lt;Feature Blueprint="Stats"&gt; with its own &lt;Trait Name= Value=/&gt; values;
        /// an object with Template="name" copies the template's features and sets
        /// &lt;Trait Feature="Stats" Name= Value=/&gt; values of its own.
        /// </summary>
        private void ReadFeatures(BaseModel aModel, XElement aElement)
        {
            if (aModel is ModelTemplate)
            {
                foreach (XElement featureElement in aElement.Elements("Feature"))
                {
                    var blueprint = GetModels<FeatureBlueprint>().First(b => b.TechnicalName == featureElement.Attribute("Blueprint").Value);
                    var feature = new FeatureOverride(blueprint, blueprint.Traits);
                    ((ModelTemplate)aModel).Features.Add(feature);
                    foreach (XElement traitElement in featureElement.Elements("Trait"))
                    {
                        ReadTraitValues(feature.Traits.First(t => t.TechnicalName == traitElement.Attribute("Name").Value), traitElement);
                    }
                }
                return;
            }

            var template = GetModels<ModelTemplate>().First(t => t.TechnicalName == aElement.Attribute("Template").Value);
            FeatureStorage storage = ((ICustomizableModel)aModel).FeatureStorage;
            storage.OriginTemplate.Guid = template.Id;
            storage.Features.AddRange(template.Features.Select(f => new FeatureOverride(f.Blueprint, f.Traits)));
            foreach (XElement traitElement in aElement.Elements("Trait"))
            {
                var feature = storage.Features.First(f => f.Blueprint.TechnicalName == traitElement.Attribute("Feature").Value);
                ReadTraitValues(feature.Traits.First(t => t.TechnicalName == traitElement.Attribute("Name").Value), traitElement);
            }
        }

        /// <summary>
        /// Every attribute but Name, Kind and Feature is a value of the trait's own, read as its kind
        /// of value needs.
        /// </summary>
        private void ReadTraitValues(TraitOverride aTrait, XElement aElement)
        {
            TraitValue kind = Models.General.ModelCustomization.Tools.TraitManager.Instance.GetOriginTraitValue(aTrait);
            foreach (XAttribute attribute in aElement.Attributes().Where(a => a.Name != "Name" && a.Name != "Kind" && a.Name != "Feature"))
            {
                string text = attribute.Value;
                object value;
                if (attribute.Name.LocalName.EndsWith("Precision"))
                    value = int.Parse(text);
                else if (kind is NumberTraitValue)
                    value = double.Parse(text, CultureInfo.InvariantCulture);
                else if (kind is TextTraitValue)
                    value = new Localization.MultiLanguageTextModel { Id = mNextId++, Text = text };
                else if (kind is BooleanTraitValue)
                    value = bool.Parse(text);
                else if (kind is ReferenceSlotTraitValue)
                    value = ParseValue(typeof(ModelDependency), text);
                else if (kind is ReferenceStripTraitValue)
                    value = new ReferenceStripTraitValueModelDependencyCollection { Id = mNextId++, ModelDependencies = (CustodianObservableModelDependencyList)ParseValue(typeof(CustodianObservableModelDependencyList), text) };
                else
                    value = text;
                aTrait.MetaData[attribute.Name.LocalName] = value;
            }
        }

        /// <summary>
        /// Ids are hex with 0x, else decimal; a list of ids or points is separated by spaces, and
        /// a point is "x,y".
        /// </summary>
        private static object ParseValue(Type aType, string aText)
        {
            string[] items = aText.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (aType == typeof(ModelDependency))
            {
                var dependency = new ModelDependency();
                dependency.CurrentModel.Guid = ParseId(aText);
                return dependency;
            }
            if (aType == typeof(ModelReference<Pin>))
                return new ModelReference<Pin> { Guid = ParseId(aText) };
            if (aType == typeof(CustodianObservableModelDependencyList))
            {
                var list = new CustodianObservableModelDependencyList();
                foreach (string item in items)
                    list.Add((ModelDependency)ParseValue(typeof(ModelDependency), item));
                return list;
            }
            if (aType == typeof(WorldPoint))
            {
                double[] xy = aText.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                return new WorldPoint(xy[0], xy[1]);
            }
            if (aType == typeof(List<WorldPoint>))
                return items.Select(i => (WorldPoint)ParseValue(typeof(WorldPoint), i)).ToList();
            if (aType.IsEnum)
                return Enum.Parse(aType, aText);
            return Convert.ChangeType(aText, aType, CultureInfo.InvariantCulture);
        }

        private static ulong ParseId(string aText)
        {
            return aText.StartsWith("0x") ? ulong.Parse(aText.Substring(2), NumberStyles.HexNumber) : ulong.Parse(aText);
        }
    }
}
