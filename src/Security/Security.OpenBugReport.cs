using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Security.Windows;

namespace Security
{
    [Transaction(TransactionMode.Manual)]
    public class OpenBugReport: IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var licenseWindow = new BugReportWindow();
            licenseWindow.ShowDialog();

            return Result.Succeeded;
        }
    }
}
