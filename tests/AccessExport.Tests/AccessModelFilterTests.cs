/*
 * Asks AccessModelFilter its three questions for one model of each type, made with the type's
 * parameterless constructor: a Dialog passes all three, a Pin none, and a
 * ModelTemplatesTypedFolder can only be descended into.
 */
using Elravo.ModelFramework;
using Elravo.Models.General.ModelCustomization;
using Elravo.Models.Story;
using Elravo.Reporting.AccessExport;
using Xunit;

namespace AccessExport.Tests
{
    public class AccessModelFilterTests
    {
        [Theory]
        [InlineData(typeof(Dialog), true, true, true)]
        [InlineData(typeof(Pin), false, false, false)]
        [InlineData(typeof(ModelTemplatesTypedFolder), false, true, false)]
        public void TellsWhatTheExportTreeShows(System.Type aModelType, bool aExportable, bool aDescendable, bool aCheckable)
        {
            var filter = new AccessModelFilter();
            var model = (BaseModel)System.Activator.CreateInstance(aModelType);

            Assert.Equal(aExportable, filter.IsExportable(model));
            Assert.Equal(aDescendable, filter.IsDescendable(model));
            Assert.Equal(aCheckable, filter.IsCheckable(model));
        }
    }
}
