using Autodesk.Revit.DB;

namespace Arch.Revit;

public sealed partial class RevitHost
{
    /// <summary>
    /// Casts a ray straight up from the eye against roofs, floors and ceilings. True when it hits
    /// one, false when not, null when it can't tell.
    /// </summary>
    static bool? CoveredAbove(Document doc, XYZ eye)
    {
        try
        {
            // ReferenceIntersector needs a 3D view that is not a template.
            var view = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().FirstOrDefault(v => !v.IsTemplate);
            if (view is null)
                return null;
            var filter = new ElementMulticategoryFilter(new List<BuiltInCategory> { BuiltInCategory.OST_Roofs, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Ceilings });
            return new ReferenceIntersector(filter, FindReferenceTarget.Element, view).FindNearest(eye, XYZ.BasisZ) is not null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
