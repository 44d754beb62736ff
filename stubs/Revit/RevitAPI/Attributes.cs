// Stand-in for Revit (RevitAPI): the attributes external commands carry.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("RevitAPIUI")]

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual = 1 }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

// Namespaces the add-in imports without using a member of them.
namespace Autodesk.Revit.DB.ExtensibleStorage { internal static class NamespaceMarker { } }
namespace Autodesk.Revit.DB.Electrical { internal static class NamespaceMarker { } }
