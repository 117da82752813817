/*
 * Declares a callback that is told when a package entry's checked state changes.
 */
namespace Elravo.Reporting.AccessExport.ViewModels
{
    internal interface ICheckedPackageHandler
    {
        void CheckedChange(bool aChecked, AccessPackageEntryViewModel aViewModel);
    }
}
