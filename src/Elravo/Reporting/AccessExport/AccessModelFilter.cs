/*
 * Decides, for each model type, how the Access export treats a node of the model tree.
 * IsExportable picks the story, entity, world, template and asset types that yield export data.
 * IsDescendable picks the folders, the project and the few content types whose children are
 * walked. IsCheckable picks the types the user can check: the exportable set plus most folder
 * types and the project. Each test is a plain type check, so a subclass of a listed type gets the
 * same answer.
 */
using Elravo.ModelFramework;
using Elravo.Models.Assets;
using Elravo.Models.Entities;
using Elravo.Models.General;
using Elravo.Models.General.ModelCustomization;
using Elravo.Models.Story;
using Elravo.Models.Worlds;
using Elravo.Reporting.Shared;

namespace Elravo.Reporting.AccessExport
{
    public class AccessModelFilter : IModelFilter
    {
        /// <summary>
        /// Folder and project types are absent here, so checking them does not export them as such.
        /// </summary>
        public bool IsExportable(BaseModel aModel)
        {
            return
                   aModel is Dialog ||
                   aModel is DialogFragment ||
                   aModel is FlowFragment ||
                   aModel is Hub ||
                   aModel is Jump ||
                   aModel is Entity ||
                   aModel is Location ||
                   aModel is Zone ||
                   aModel is Path ||
                   aModel is Spot ||
                   aModel is Link ||
                   aModel is ModelTemplate ||
                   aModel is Asset;
        }

        /// <summary>
        /// FlowFragment, Dialog and Location appear in both this list and the exportable one, so
        /// they are exported and their children are walked as well.
        /// </summary>
        public bool IsDescendable(BaseModel aModel)
        {
            return
                   aModel is StoryFolder ||
                   aModel is ActorsFolder ||
                   aModel is ActorsUserFolder ||
                   aModel is WorldsFolder ||
                   aModel is WorldsUserFolder ||
                   aModel is AssetsFolder ||
                   aModel is AssetsUserFolder ||
                   aModel is RootFolder ||
                   aModel is ModelTemplatesTypedFolder ||
                   aModel is ModelTemplatesFolder ||
                   aModel is FlowFragment ||
                   aModel is Dialog ||  // To allow descending dialogs containg fragments 
                   aModel is Location || // To allow descending locations leading to sub-locations
                   aModel is Project;          
        }

        /// <summary>
        /// RootFolder and ModelTemplatesTypedFolder are descendable but not checkable. The other
        /// folder types in the descendable list are both.
        /// </summary>
        public bool IsCheckable(BaseModel aModel)
        {
            return
                   aModel is Dialog ||
                   aModel is DialogFragment ||
                   aModel is FlowFragment ||
                   aModel is Hub ||
                   aModel is Jump ||
                   aModel is Entity ||
                   aModel is Location ||
                   aModel is Zone ||
                   aModel is Path ||
                   aModel is Spot ||
                   aModel is Link ||
                   aModel is ModelTemplate ||
                   aModel is Asset ||
                   aModel is StoryFolder ||
                   aModel is ActorsFolder ||
                   aModel is ActorsUserFolder ||
                   aModel is WorldsFolder ||
                   aModel is WorldsUserFolder ||
                   aModel is AssetsFolder ||
                   aModel is AssetsUserFolder ||
                   aModel is ModelTemplatesFolder ||
                   aModel is Project;
        }
    }
}
