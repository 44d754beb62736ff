// Stand-in for Revit (UIFramework): gives the ribbon control that RevitAPIUI's CreateRibbonTab fills.
namespace UIFramework
{
    public class RevitRibbonControl : Autodesk.Windows.RibbonControl
    {
        public static Autodesk.Windows.RibbonControl RibbonControl => Autodesk.Windows.ComponentManager.Ribbon;
    }
}
