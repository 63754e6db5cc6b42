// Stand-in for Revit's RevitAPIUI.dll, not Revit: only the types and members the add-in and the start call, under
// Revit's own names and signatures. Plain bodies: the ribbon keeps what it is given, an external
// event runs its handler at once, an opened document is the sample model made active, and a shown
// dockable pane is its element in a WPF window.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded = 0, Failed = -1, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public class UIDocument(Document document)
    {
        public Document Document { get; } = document;
        public View ActiveView { get; set; }
    }

    public class UIApplication(Autodesk.Revit.ApplicationServices.Application application)
    {
        /// <summary>The session's application, which external events and commands run with.</summary>
        public static UIApplication Session { get; internal set; }
        internal readonly Dictionary<Guid, DockablePane> Panes = new Dictionary<Guid, DockablePane>();
        public Autodesk.Revit.ApplicationServices.Application Application { get; } = application;
        public UIDocument ActiveUIDocument { get; set; }
        public DockablePane GetDockablePane(DockablePaneId id) => Panes[id.Guid];

        /// <summary>Opens the sample model and makes it active, with its first 3D view active.</summary>
        public UIDocument OpenAndActivateDocument(string fileName)
        {
            var document = Application.OpenDocumentFile(fileName);
            ActiveUIDocument = new UIDocument(document) { ActiveView = new FilteredElementCollector(document).OfClass(typeof(View3D)).Cast<View>().First() };
            return ActiveUIDocument;
        }
    }

    public class UIControlledApplication
    {
        private readonly List<string> tabs = new List<string>();

        public UIControlledApplication(ControlledApplication controlledApplication)
        {
            ControlledApplication = controlledApplication;
            UIApplication.Session = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
        }

        public ControlledApplication ControlledApplication { get; }
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
        /// <summary>
        /// Neither event is ever raised in this stub; Revit raises ViewActivated when a view is
        /// activated and DockableFrameVisibilityChanged when a pane is shown or hidden.
        /// </summary>
        public event EventHandler<Events.ViewActivatedEventArgs> ViewActivated;
        public event EventHandler<Events.DockableFrameVisibilityChangedEventArgs> DockableFrameVisibilityChanged;

        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            UIApplication.Session.Panes[id.Guid] = new DockablePane(title, provider);
        }

        public void CreateRibbonTab(string tabName)
        {
            if (tabs.Contains(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The tab already exists.");
            tabs.Add(tabName);
        }

        /// <summary>
        /// tabName is ignored and a repeated panel name is accepted; Revit throws when the tab does
        /// not exist or already has a panel with that name.
        /// </summary>
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            var panel = new RibbonPanel { Name = panelName };
            Panels.Add(panel);
            return panel;
        }
    }

    public enum ExternalEventRequest { Accepted = 0, Pending = 1, Denied = 2, TimedOut = 3 }

    public class ExternalEvent
    {
        private readonly IExternalEventHandler handler;
        private ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public ExternalEventRequest Raise()
        {
            // Revit only queues the request and calls Execute later, when it is idle; here Execute
            // runs inside Raise, so the caller already sees the handler's effects when Raise
            // returns.
            handler.Execute(UIApplication.Session);
            return ExternalEventRequest.Accepted;
        }
    }

    public class DockablePaneId(Guid guid)
    {
        public Guid Guid { get; } = guid;
        public override bool Equals(object obj) => obj is DockablePaneId other && other.Guid == Guid;
        public override int GetHashCode() => Guid.GetHashCode();
        public static bool operator ==(DockablePaneId first, DockablePaneId second) => first?.Guid == second?.Guid;
        public static bool operator !=(DockablePaneId first, DockablePaneId second) => !(first == second);
    }

    public class DockablePane(string title, IDockablePaneProvider provider)
    {
        private Window window;

        /// <summary>Puts the provider's element in a WPF window, made on the first call.</summary>
        public void Show()
        {
            if (window == null)
            {
                var data = new DockablePaneProviderData();
                provider.SetupDockablePane(data);
                // The pane is always a floating 380 × 760 window, because InitialState and
                // VisibleByDefault are ignored; Revit docks and shows the pane as those settings
                // say.
                window = new Window { Title = title, Content = data.FrameworkElement, Width = 380, Height = 760 };
            }
            window.Show();
            window.Activate();
        }
    }

    public enum DockPosition { Floating = 59423, Left = 59420, Right = 59421, Top = 59419, Bottom = 59422, Tabbed = 59424 }

    public class DockablePaneState
    {
        public DockPosition DockPosition { get; set; }
        public int MinimumWidth { get; set; }
        public int MinimumHeight { get; set; }
        public Rectangle FloatingRectangle { get; private set; }
        public void SetFloatingRectangle(Rectangle rect) { FloatingRectangle = rect; }
    }

    public class DockablePaneProviderData
    {
        public FrameworkElement FrameworkElement { get; set; }
        public bool VisibleByDefault { get; set; }
        public DockablePaneState InitialState { get; set; }
    }

    public enum ContextualHelpType { None = 0, Url = 2, ChmFile = 3, ContextId = 1 }

    public class ContextualHelp(ContextualHelpType helpType, string helpPath)
    {
        public ContextualHelpType HelpType { get; } = helpType;
        public string HelpPath { get; } = helpPath;
    }

    public abstract class RibbonItemData
    {
        public string Name { get; protected set; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public ContextualHelp ContextualHelp { get; private set; }
        public void SetContextualHelp(ContextualHelp contextualHelp) { ContextualHelp = contextualHelp; }
    }

    public abstract class ButtonData : RibbonItemData
    {
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name;
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public class RibbonItem(RibbonItemData data)
    {
        public RibbonItemData Data { get; } = data;
    }

    public class RibbonPanel
    {
        public string Name { get; set; }
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            var item = new RibbonItem(itemData);
            Items.Add(item);
            return item;
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class ViewActivatedEventArgs(Document document) : EventArgs
    {
        public Document Document { get; } = document;
    }

    public class DockableFrameVisibilityChangedEventArgs(DockablePaneId paneId, bool dockableFrameShown) : EventArgs
    {
        public DockablePaneId PaneId { get; } = paneId;
        public bool DockableFrameShown { get; } = dockableFrameShown;
    }
}
