// Stand-in for Revit's RevitAPI.dll, not Revit: only the types and members the add-in and the start call, under
// Revit's own names and signatures, so the add-in built against it binds to the real assemblies.
// Bodies are plain: properties keep what is set, a Document keeps a list of elements, opening a
// file makes a sample model instead of reading it, an image export writes a blank placeholder JPEG,
// and nothing is rendered or intersected.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual = 1, ReadOnly = 2 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute(TransactionMode mode) : Attribute
    {
        public TransactionMode Mode { get; } = mode;
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ArgumentException(string message) : System.ArgumentException(message);
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Events;

    public enum LanguageType { English_USA = 0, Spanish = 2, Brazilian_Portuguese = 14 }

    public class ControlledApplication(string versionNumber, LanguageType language)
    {
        public string VersionNumber { get; } = versionNumber;
        public LanguageType Language { get; } = language;
        /// <summary>
        /// Nothing in this stub ever raises DocumentChanged or DocumentClosing, so handlers
        /// attached to them never run; Revit raises them as documents change and close.
        /// </summary>
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
    }

    public class Application
    {
        public DocumentSet Documents { get; } = new DocumentSet();

        /// <summary>Reads no file: makes a sample model saved at that path, with two 3D views and a drafting view type.</summary>
        public Document OpenDocumentFile(string fileName)
        {
            var document = new Document { PathName = fileName, Title = Path.GetFileNameWithoutExtension(fileName) };
            document.Add(new View3D { Name = "3D Living", IsPerspective = true });
            document.Add(new View3D { Name = "3D Facade" });
            document.Add(new ViewFamilyType { Name = "Drafting View", ViewFamily = ViewFamily.Drafting });
            Documents.Items.Add(document);
            return document;
        }
    }
}

namespace Autodesk.Revit.DB
{
    public class ElementId(long value)
    {
        public long Value { get; } = value;
        public override bool Equals(object obj) => obj is ElementId other && other.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(ElementId a, ElementId b) => a?.Value == b?.Value;
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class Element
    {
        public ElementId Id { get; internal set; }
        public string UniqueId { get; internal set; }
        public virtual string Name { get; set; } = "";
    }

    public class ElementSet { }

    public class Document
    {
        internal readonly List<Element> Elements = new List<Element>();
        public string PathName { get; set; } = "";
        public string Title { get; set; } = "";
        public bool IsLinked { get; set; }
        public bool IsFamilyDocument { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsModifiable { get; internal set; }

        /// <summary>Gives the element an id and keeps it.</summary>
        internal T Add<T>(T element) where T : Element
        {
            element.Id = new ElementId(Elements.Count + 1);
            element.UniqueId = Guid.NewGuid().ToString();
            Elements.Add(element);
            return element;
        }

        public Element GetElement(ElementId id) => Elements.FirstOrDefault(e => e.Id == id);
        public Element GetElement(string uniqueId) => Elements.FirstOrDefault(e => e.UniqueId == uniqueId);
        /// <summary>
        /// Always null in this stub, for any point; Revit returns the room that contains the point.
        /// </summary>
        public Architecture.Room GetRoomAtPoint(XYZ point) => null;

        /// <summary>Renders nothing: writes one flat-coloured JPEG, PixelSize wide, for each view.</summary>
        public void ExportImage(ImageExportOptions options)
        {
            // The image is always a Gray8 JPEG with a fixed 4:3 shape (PixelSize 800 gives 800 ×
            // 600), and the file-type, resolution, zoom and fit options are ignored; Revit honours
            // those options.
            int width = options.PixelSize, height = width * 3 / 4;
            var blank = BitmapSource.Create(width, height, 96, 96, PixelFormats.Gray8, null, Enumerable.Repeat((byte)220, width * height).ToArray(), width);
            foreach (var id in options.Views)
            {
                var encoder = new JpegBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(blank));
                using var file = File.Create(options.FilePath + " - " + GetElement(id).Name + ".jpg");
                encoder.Save(file);
            }
        }
    }

    public class DocumentSet : IEnumerable
    {
        internal List<Document> Items { get; } = new List<Document>();
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public class FilteredElementCollector(Document document) : IEnumerable<Element>
    {
        private IEnumerable<Element> elements = document.Elements;

        public FilteredElementCollector OfClass(Type type)
        {
            elements = elements.Where(type.IsInstanceOfType);
            return this;
        }

        /// <summary>
        /// Iterating works here even when no filter has been applied; Revit throws when a collector
        /// is iterated without a filter.
        /// </summary>
        public IEnumerator<Element> GetEnumerator() => elements.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class XYZ(double x, double y, double z)
    {
        public static XYZ BasisZ { get; } = new XYZ(0, 0, 1);
        public double X { get; } = x;
        public double Y { get; } = y;
        public double Z { get; } = z;
    }

    public class ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
    {
        public XYZ EyePosition { get; } = eyePosition;
        public XYZ UpDirection { get; } = upDirection;
        public XYZ ForwardDirection { get; } = forwardDirection;
    }

    public class View : Element
    {
        public bool IsTemplate { get; set; }
        public bool CanBePrinted { get; set; } = true;
    }

    public class View3D : View
    {
        public bool IsPerspective { get; set; }
        public ViewOrientation3D Orientation { get; set; } = new ViewOrientation3D(new XYZ(0, 0, 0), XYZ.BasisZ, new XYZ(0, 1, 0));
        public ViewOrientation3D GetOrientation() => Orientation;
    }

    public class ViewDrafting : View
    {
        /// <summary>
        /// The view family type id is ignored and no open transaction is needed; Revit makes a view
        /// of that type and throws outside a transaction.
        /// </summary>
        public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId) => document.Add(new ViewDrafting());
    }

    public enum ViewFamily { Drafting = 108, ThreeDimensional = 102 }

    public class ViewFamilyType : Element
    {
        public ViewFamily ViewFamily { get; set; }
    }

    public class FolderItemInfo
    {
        public string Name { get; set; } = "";
    }

    public class BrowserOrganization
    {
        public static BrowserOrganization GetCurrentBrowserOrganizationForViews(Document document) => new BrowserOrganization();
        /// <summary>
        /// Always an empty list here; Revit returns the browser folders the view is sorted under.
        /// </summary>
        public IList<FolderItemInfo> GetFolderItems(ElementId elementId) => new List<FolderItemInfo>();
    }

    public enum ExportRange { VisibleRegionOfCurrentView = 1, CurrentView = 0, SetOfViews = 2 }
    public enum ImageFileType { BMP = 0, JPEGLossless = 1, PNG = 4 }
    public enum ImageResolution { DPI_72 = 0, DPI_150 = 1, DPI_300 = 2, DPI_600 = 3 }
    public enum ZoomFitType { FitToPage = 0, Zoom = 1 }
    public enum FitDirectionType { Horizontal = 0, Vertical = 1 }

    public class ImageExportOptions
    {
        internal IList<ElementId> Views { get; private set; } = new List<ElementId>();
        public ExportRange ExportRange { get; set; }
        public string FilePath { get; set; } = "";
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public FitDirectionType FitDirection { get; set; }
        public int PixelSize { get; set; }
        public void SetViewsAndSheets(IList<ElementId> viewsAndSheets) { Views = viewsAndSheets; }
    }

    public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3 }

    public class Transaction(Document document, string name) : IDisposable
    {
        public string Name { get; } = name;

        public TransactionStatus Start()
        {
            document.IsModifiable = true;
            return TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            document.IsModifiable = false;
            return TransactionStatus.Committed;
        }

        /// <summary>
        /// Dispose only clears IsModifiable, and Start and Commit check nothing. Revit rolls back a
        /// transaction that is disposed while still started, and it throws on a Commit without a
        /// Start.
        /// </summary>
        public void Dispose() { document.IsModifiable = false; }
    }

    public enum ImageTypeSource { Import = 1, Link = 0 }

    public class ImageTypeOptions(string path, bool useRelativePath, ImageTypeSource sourceType)
    {
        public string Path { get; } = path;
        public bool UseRelativePath { get; } = useRelativePath;
        public ImageTypeSource SourceType { get; } = sourceType;
    }

    public class ImageType : Element
    {
        public string Path { get; private set; }
        public ImageTypeSource Source { get; private set; }
        /// <summary>
        /// The image file is neither read nor checked, and no transaction is needed; Revit loads
        /// the image when it creates the type.
        /// </summary>
        public static ImageType Create(Document document, ImageTypeOptions options) => document.Add(new ImageType { Path = options.Path, Source = options.SourceType });
    }

    public class ImagePlacementOptions { }

    public class ImageInstance : Element
    {
        public ElementId OwnerViewId { get; private set; }
        public ElementId TypeId { get; private set; }

        public static ImageInstance Create(Document document, View view, ElementId imageTypeId, ImagePlacementOptions options) =>
            document.Add(new ImageInstance { OwnerViewId = view.Id, TypeId = imageTypeId });
    }

    public class Rectangle(int left, int top, int right, int bottom)
    {
        public int Left { get; } = left;
        public int Top { get; } = top;
        public int Right { get; } = right;
        public int Bottom { get; } = bottom;
    }

    public enum BuiltInCategory { OST_Roofs = -2000035, OST_Floors = -2000032, OST_Ceilings = -2000038 }

    public abstract class ElementFilter { }

    public class ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : ElementFilter
    {
        public ICollection<BuiltInCategory> Categories { get; } = categories;
    }

    public enum FindReferenceTarget { Element = 1, Face = 16, Edge = 4, Curve = 8, Mesh = 2, All = 31 }

    public class ReferenceWithContext { }

    public class ReferenceIntersector(ElementFilter filter, FindReferenceTarget targetType, View3D view3d)
    {
        /// <summary>The stand-in has no geometry, so no ray hits anything.</summary>
        public ReferenceWithContext FindNearest(XYZ origin, XYZ direction) => null;
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : Element { }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentChangedEventArgs(Document document, ICollection<ElementId> added, ICollection<ElementId> deleted, ICollection<ElementId> modified) : EventArgs
    {
        public Document GetDocument() => document;
        public ICollection<ElementId> GetAddedElementIds() => added;
        public ICollection<ElementId> GetDeletedElementIds() => deleted;
        public ICollection<ElementId> GetModifiedElementIds() => modified;
    }

    public class DocumentClosingEventArgs(Document document) : EventArgs
    {
        public Document Document { get; } = document;
    }
}
