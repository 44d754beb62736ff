using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;

namespace Security
{
    [Transaction(TransactionMode.Manual)]
    public class OpenLicenseManager: IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            //A license update does not need to be sequential. Therefore, let's start biggest concern API first.
            Task<LicenseService.LicenseSnapshot> licenseUpdateTask = LicenseService.UpdateAsync();

            var licenseWindow = new Security.Windows.LicenseManagerWindow(licenseUpdateTask);
            licenseWindow.ShowDialog();

            return Result.Succeeded;
        }
    }
}
