/*
 * Holds state for one Revit document: a settable working view id, the id of a solid fill pattern
 * found at construction, and four element id sets that start empty.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;

namespace SOLRONIX
{
	public class DocumentInformation
	{
		public Document Document { get; private set; } = null;

		public ElementId WorkingViewId { get; set; } = ElementId.InvalidElementId;

		public ElementId SurfaceForegroundPatternId { get; set; } = ElementId.InvalidElementId;

		public HashSet<ElementId> VisibleElements { get; } = new();

		public HashSet<ElementId> HighlightedElements { get; } = new();

		public HashSet<ElementId> HiddenElements { get; } = new();

		public HashSet<ElementId> DeviatingElements { get; } = new();

		public DocumentInformation(Document doc)
		{
			// A null document leaves every property at its default: no document, invalid ids and
			// empty sets.
			if (doc is null) return;
			Document = doc;

			// The first fill pattern whose pattern is a solid fill supplies the foreground pattern
			// id.
			var solidFillPattern = new FilteredElementCollector(doc)
				.OfClass(typeof(FillPatternElement))
				.Cast<FillPatternElement>()
				.FirstOrDefault(x => x.GetFillPattern().IsSolidFill);
			SurfaceForegroundPatternId = solidFillPattern.Id;
		}
	}
}
