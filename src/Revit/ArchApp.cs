/*
 * Hosts the add-in inside Revit, building every shared service at startup and exposing them to the
 * ribbon command through a static instance. OnStartup creates the command queue, the API client
 * and token store, the host, the bridge and the WPF panel view, then wires host and bridge
 * notifications into posts to the panel. It then registers the dockable pane, the Revit and
 * network event handlers and the ribbon button. The Revit event handlers and a 400 ms focus timer
 * turn those events into named events posted to the panel. ShowPanelCommand runs from the ribbon
 * button and uses the instance to attach the queue, hand over the active document and show the
 * pane.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Arch.Core;
using Arch.UI;

namespace Arch.Revit {
    // One instance of Arch per application session: it owns the Revit queue, the bridge and
    // the dockable panel.  Revit loads and disposes add-ins, so the static below is how the
    // ExternalCommand finds the instance created for this session.
    public sealed class ArchApp : IExternalApplication {
        public static readonly Guid PaneGuid = new Guid("2c6f3b1e-8a4d-4f57-9c1e-5d7a0b9e3f21"); // DockablePane GUID; never change it
        public static DockablePaneId PaneId => new DockablePaneId(PaneGuid);
        /// <summary>
        /// Assigned before OnStartup's try block, so it is non-null once startup has begun, even if
        /// startup later failed.
        /// </summary>
        internal static ArchApp Instance { get; private set; }

        private RevitQueue queue;
        private RevitHost host;
        private Core.Bridge bridge;
        private ArchPanelView view;
        private string logPath;

        internal RevitQueue Queue => queue;
        internal RevitHost Host => host;
        internal ArchPanelView View => view;

        /// <summary>
        /// Machine-local data (log, work, media, browser profile) goes under the local folder,
        /// while DataFolder under the roaming folder holds the token store and bridge data.
        /// </summary>
        public static string Local => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Arch for Revit");
        public static string DataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Arch for Revit");
        public static string WorkFolder => Path.Combine(Local, "work");
        public static string MediaFolder => Path.Combine(Local, "media");
        public static string WebFolder => Path.Combine(Local, "WebView2");
        /// <summary>
        /// If the assembly location has no directory part, the result is the relative path "panel".
        /// </summary>
        public static string PanelFolder => Path.Combine(Path.GetDirectoryName(typeof(ArchApp).Assembly.Location) ?? "", "panel");

        private readonly FocusWatch focus = new FocusWatch(null);
        private DispatcherTimer focusTimer;

        public Result OnStartup(UIControlledApplication application) {
            Instance = this;
            try {
                // Creating WorkFolder also creates Local, so the log file's folder exists before
                // Log is first called.
                Directory.CreateDirectory(WorkFolder);
                logPath = Path.Combine(Local, "arch.log");
                string language = RevitRules.LanguageOf(application.ControlledApplication.Language.ToString());
                Strings text = new Strings(language);
                string revitVersion = application.ControlledApplication.VersionNumber;
                queue = new RevitQueue(Log);
                // A failed attach does not stop startup; ShowPanelCommand attaches again when
                // Queue.Attached is false.
                try { queue.Attach(); } catch (Exception caught) { Log("Arch: ExternalEvent not created at startup (" + caught.GetType().Name + ")"); }
                Core.BaseUrl baseUrl = new Core.BaseUrl(Environment.GetEnvironmentVariable("MELROLIO_ARCH_BASE"), Log);
                // With the default base address no file name is passed; any other address gets a
                // token file named after a hash of it, so its token is stored apart from the
                // default one.
                Core.TokenStore store = new Core.TokenStore(DataFolder, baseUrl.Value == Core.BaseUrl.Default ? null : "token-" + PanelRules.Hash(baseUrl.Value, 12) + ".dpapi");
                string userAgent = "melrolio-arch-revit/" + ArchVersion.Version + " (contract=" + ArchVersion.Contract + "; revit=" + revitVersion + "; os=win)";
                Core.ArchApi api = new Core.ArchApi(store, baseUrl, userAgent, language, Log, null);
                host = new RevitHost(queue, revitVersion, language, WorkFolder, text, Log);
                bridge = new Core.Bridge(api, store, host, DataFolder, WorkFolder, MediaFolder, Log);
                // Sweep gets the current UTC time; a failure is logged and startup goes on.
                try { bridge.Sweep(DateTime.UtcNow); } catch (Exception caught) { Log("Arch: sweep failed (" + caught.GetType().Name + ")"); }

                view = new ArchPanelView(bridge, PanelFolder, MediaFolder, WebFolder, language, text, Log, host.OpenBrowser);
                // A port used in development is accepted for a local API and never for production
                if (baseUrl.IsLocal && int.TryParse(Environment.GetEnvironmentVariable("MELROLIO_ARCH_DEBUG_PORT"), out int debugPort)) view.DebugPort = debugPort;
                // From here on, host notifications and bridge reload and online signals all reach
                // the panel through the view's methods.
                host.Ui = view.Dispatcher;
                host.Emit += view.Post;
                bridge.ReloadRequested += view.Reload;
                bridge.Online += () => view.Post(Core.Bridge.Event("online"));

                // Revit emits no event when another window takes focus, so it is read every 400 ms
                focusTimer = new DispatcherTimer(DispatcherPriority.Background, view.Dispatcher) { Interval = TimeSpan.FromMilliseconds(400) };
                // The timer runs on the view's dispatcher, so the tick runs on the panel's UI
                // thread; exceptions are swallowed so one bad tick cannot stop later ticks.
                focusTimer.Tick += (s, e) => { try { if (focus.Check()) view.Post(Core.Bridge.Event("focus")); } catch (Exception) { } };
                focusTimer.Start();

                // Registered only after the handlers above: Revit creates and populates the pane
                // as soon as this call returns.
                application.RegisterDockablePane(PaneId, text["paneTitle"], new PaneProvider(view));
                application.ViewActivated += OnViewActivated;
                application.DockableFrameVisibilityChanged += OnPaneVisibility;
                application.ControlledApplication.DocumentChanged += OnDocumentChanged;
                application.ControlledApplication.DocumentClosing += OnDocumentClosing;
                NetworkChange.NetworkAvailabilityChanged += OnNetwork;
                BuildRibbon(application, text, language);
                return Result.Succeeded;
            } catch (Exception caught) {
                // An exception does not cross into Revit
                Log("Arch: startup failed (" + caught.GetType().Name + ")");
                // Any failure up to this point returns Failed, leaving later steps such as the
                // ribbon and the event subscriptions undone.
                return Result.Failed;
            }
        }

        /// <summary>
        /// Stops the timer and removes the handlers added at startup; errors are ignored and
        /// Succeeded is always returned.
        /// </summary>
        public Result OnShutdown(UIControlledApplication application) {
            try {
                focusTimer?.Stop();
                application.ViewActivated -= OnViewActivated;
                application.DockableFrameVisibilityChanged -= OnPaneVisibility;
                application.ControlledApplication.DocumentChanged -= OnDocumentChanged;
                application.ControlledApplication.DocumentClosing -= OnDocumentClosing;
                NetworkChange.NetworkAvailabilityChanged -= OnNetwork;
            } catch (Exception) { }
            return Result.Succeeded;
        }

        private void OnViewActivated(object sender, ViewActivatedEventArgs e) {
            try {
                // When Remember returns true the whole panel reloads; otherwise the panel only
                // gets an activeViewChanged event.
                if (host.Remember(e.Document)) view.Reload();
                else view.Post(Core.Bridge.Event("activeViewChanged"));
            } catch (Exception caught) { Log("Arch: view activated (" + caught.GetType().Name + ")"); }
        }

        private void OnDocumentChanged(object sender, DocumentChangedEventArgs e) {
            try { host.OnDocumentChanged(e); } catch (Exception caught) { Log("Arch: document changed (" + caught.GetType().Name + ")"); }
        }

        private void OnDocumentClosing(object sender, DocumentClosingEventArgs e) {
            try {
                // The host forgets the closing document before the panel is told that its list of
                // views changed.
                host.Forget(e.Document);
                view.Post(Core.Bridge.Event("viewsChanged"));
            } catch (Exception) { }
        }

        private void OnPaneVisibility(object sender, DockableFrameVisibilityChangedEventArgs e) {
            // A pane can also be opened by the user through the Revit menu, without the command
            try {
                // Only the pane's own id, and only when it becomes shown, starts the view and
                // sends a focus event; hiding the pane does nothing here.
                if (e.PaneId == PaneId && e.DockableFrameShown) {
                    view.EnsureStarted();
                    view.Post(Core.Bridge.Event("focus"));
                }
            } catch (Exception) { }
        }

        private void OnNetwork(object sender, NetworkAvailabilityEventArgs e) {
            // Only a network becoming available is reported; losing it posts nothing.
            if (e.IsAvailable) view?.Post(Core.Bridge.Event("online"));
        }

        private void BuildRibbon(UIControlledApplication application, Strings text, string language) {
            // Revit throws ArgumentException when the tab exists, so a second call keeps the
            // existing tab instead of failing startup.
            try { application.CreateRibbonTab("Arch"); } catch (Autodesk.Revit.Exceptions.ArgumentException) { /* it already exists */ }
            RibbonPanel panel = application.CreateRibbonPanel("Arch", "Arch");
            // The button runs ShowPanelCommand from this same assembly, found by its full type
            // name.
            PushButtonData button = new PushButtonData("ArchAiRender", text["ribbonButton"],
                    Assembly.GetExecutingAssembly().Location, typeof(ShowPanelCommand).FullName) {
                ToolTip = text["ribbonTip"], LongDescription = text["ribbonLongTip"],
                Image = Icon("Arch.icon-16.png"), LargeImage = Icon("Arch.icon-32.png") };
            // The contextual help page is picked by language: "pt" and "es" have their own pages,
            // and any other language gets the English one.
            string website = language == "pt" ? "https://arch.melrolio.ai/render-ia-revit"
                : language == "es" ? "https://arch.melrolio.ai/es/render-ia-revit" : "https://arch.melrolio.ai/en/ai-rendering-revit";
            button.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, website));
            panel.AddItem(button);
        }

        private static BitmapImage Icon(string resource) {
            using (Stream stream = typeof(ArchApp).Assembly.GetManifestResourceStream(resource)) {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the image stays valid after the
                // using block disposes the stream; Freeze makes it immutable and usable from other
                // threads.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }

        // A support file: it only fails when the disk fails, and nobody can do anything about it
        private void Log(string line) {
            try {
                // The lock keeps writes from the timer, Revit events and other callers from
                // interleaving; once the file passes 200 KB (204,800 bytes) it is deleted and
                // logging starts over with the next line.
                lock (this) {
                    FileInfo info = new FileInfo(logPath);
                    if (info.Exists && info.Length > 200 * 1024) File.Delete(logPath);
                    // Each line starts with the local time in sortable form, such as
                    // 2000-01-31T14:05:09.
                    File.AppendAllText(logPath, DateTime.Now.ToString("s") + " " + line + Environment.NewLine);
                }
            } catch (Exception) { }
        }

        private sealed class PaneProvider : IDockablePaneProvider {
            private readonly FrameworkElement element;
            public PaneProvider(FrameworkElement element) { this.element = element; }

            /// <summary>
            /// Revit calls this to get the pane's element and its first layout; the pane stays
            /// hidden until the command or the Revit menu shows it.
            /// </summary>
            public void SetupDockablePane(DockablePaneProviderData data) {
                data.FrameworkElement = element;
                data.VisibleByDefault = false;
                Rect work = SystemParameters.WorkArea;
                // Width and height are clamped to the work area: on a 1920 x 1040 work area width
                // is min(380, max(340, 1880)) = 380 and height is min(760, max(480, 960)) = 760.
                int width = Math.Min(380, Math.Max(340, (int)work.Width - 40));
                int height = Math.Min(760, Math.Max(480, (int)work.Height - 80));
                // The variable right holds the floating rectangle's left edge, 20 px in from the
                // work area's right side: with the numbers above it is 1920 - 380 - 20 = 1520, top
                // is 40, and the rectangle spans 1520,40 to 1900,800.
                int right = (int)work.Right - width - 20, top = (int)work.Top + 40;
                data.InitialState = new DockablePaneState {
                    DockPosition = DockPosition.Left, MinimumWidth = ArchPanelView.MinimumWidth, MinimumHeight = 420
                };
                // The pane docks on the left at first; this rectangle applies only when it is
                // floated.
                data.InitialState.SetFloatingRectangle(new Rectangle(right, top, right + width, top + height));
            }
        }
    }

    /// <summary>
    /// Manual mode means Revit opens no transaction around Execute.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class ShowPanelCommand : IExternalCommand {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            try {
                ArchApp app = ArchApp.Instance;
                // Instance is null only if OnStartup never ran for this session.
                if (app == null) { message = "Arch did not start."; return Result.Failed; }
                if (!app.Queue.Attached) app.Queue.Attach();
                // A document already open when Revit starts raises no event, and a pane that is
                // already shown receives none either: this is the only chance to hand it over, or
                // its first click reaches the previous document and stays unconfirmed there.
                if (app.Host.Remember(commandData.Application.ActiveUIDocument?.Document)) app.View.Reload();
                // The pane is shown only after the host holds the active document, so the panel
                // starts against the right document.
                commandData.Application.GetDockablePane(ArchApp.PaneId).Show();
                // Show only adds the element to its host; it is loaded once the pane has a size.
                // Checking Ready before that has no following event, so the panel would stay blank.
                app.View.Dispatcher.BeginInvoke(new Action(app.View.EnsureStarted), System.Windows.Threading.DispatcherPriority.Loaded);
                // Any exception is reported to Revit through message as the exception type name,
                // and Failed is returned.
                return Result.Succeeded;
            } catch (Exception caught) { message = "Arch: " + caught.GetType().Name; return Result.Failed; }
        }
    }
}
