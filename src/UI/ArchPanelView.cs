/*
 * Hosts a WebView2 browser inside a WPF grid, serves a local web panel from a folder and relays
 * the panel's JSON messages to a Bridge. Start runs once, whether Loaded, becoming visible or
 * EnsureStarted triggers it. It creates the runtime environment from the user-data folder,
 * restricts browser settings, maps two virtual hosts to the panel and media folders, wires the
 * event handlers and navigates to the panel page. Messages from the panel origin go through
 * Bridge.Handle, and the reply returns through Post, which, like Reload, runs on the dispatcher.
 * Navigation away from the panel origin is cancelled, and a failed start replaces the browser with
 * a static fallback.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Arch.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Color = System.Drawing.Color;

namespace Arch.UI
{
  // The dockable panel. The WebView2 control is created once the pane content is shown and
  // starts the runtime from the given user-data folder.
  public sealed class ArchPanelView : Grid
  {
    /// <summary>
    /// PanelOrigin and PanelHost must name the same host, because the folder mapping uses PanelHost
    /// while navigation, the navigation filter and the message source check compare against
    /// PanelOrigin, including its trailing slash.
    /// </summary>
    public static readonly string PanelOrigin = "https://panel.arch-revit.example/";
    public static readonly string MediaOrigin = "https://media.arch-revit.example/";
    public const string PanelHost = "panel.arch-revit.example";
    public const string MediaHost = "media.arch-revit.example";
    public const int MinimumWidth = 320;

    private readonly Bridge bridge;
    private readonly string panelFolder;
    private readonly string mediaFolder;
    private readonly string userDataFolder;
    private readonly string language;
    private readonly Strings text;
    private readonly Action<string> log;
    private readonly Action<string> openBrowser;

    /// <summary>
    /// Created inside Start and null until then, which is why Post and Reload check it before use.
    /// </summary>
    private WebView2 web;
    /// <summary>
    /// started is set before Start's first await, so a second trigger arriving while Start is still
    /// awaiting does not create a second browser; ready turns true only once navigation has been
    /// requested.
    /// </summary>
    private bool started;
    private bool ready;

    // Optional remote debugging (DevTools protocol) port. Outside 1025..65535 it stays closed.
    public int DebugPort { get; set; }

    public ArchPanelView(Bridge bridge, string panelFolder, string mediaFolder, string userDataFolder, string language, Strings text, Action<string> log, Action<string> openBrowser)
    {
      this.bridge = bridge;
      this.panelFolder = panelFolder;
      this.mediaFolder = mediaFolder;
      this.userDataFolder = userDataFolder;
      this.language = language;
      this.text = text;
      this.log = log ?? delegate { };
      this.openBrowser = openBrowser;

      MinWidth = MinimumWidth;
      Background = System.Windows.Media.Brushes.White;

      // Start on whichever comes first: loading or becoming visible.
      Loaded += delegate { SafeStart(); };
      // IsVisibleChanged fires on hiding as well, so only a change to visible starts the panel.
      IsVisibleChanged += delegate { if (IsVisible) SafeStart(); };
    }

    public bool Ready { get { return ready; } }

    // Starts the panel once it is connected to a presentation source, even if Loaded or
    // IsVisibleChanged never fired.
    public void EnsureStarted()
    {
      // PresentationSource is null while the element is not part of a displayed visual tree, so
      // this does nothing until the pane has actually been shown.
      if (!started && PresentationSource.FromVisual(this) != null) SafeStart();
    }

    private void SafeStart()
    {
      try { Start(); }
      catch (Exception ex)
      {
        started = true; // never retry a throwing start
        log("Arch: panel did not start (" + ex.GetType().Name + ")");
        // The inner try keeps a failing fallback from escaping into the WPF event that called
        // SafeStart.
        try { ShowFallback(); } catch { }
      }
    }

    private async void Start()
    {
      // Loaded, IsVisibleChanged and EnsureStarted can all reach here, and the flag lets only the
      // first call do any work.
      if (started) return;
      log("Arch: panel starting");
      started = true;
      try
      {
        // Checked before any folder or runtime is created, so a missing panel page goes straight
        // to the fallback.
        if (!File.Exists(Path.Combine(panelFolder, "index.html"))) throw new FileNotFoundException("panel/index.html");
        Directory.CreateDirectory(userDataFolder);
        Directory.CreateDirectory(mediaFolder);

        // Example: DebugPort 9222 passes the range check and adds --remote-debugging-port=9222,
        // while the default 0, or 80, leaves the options null so CreateAsync uses its defaults.
        var environmentOptions = DebugPort > 1024 && DebugPort < 65536
          ? Options("--remote-debugging-port=" + DebugPort)
          : null;
        // A null browser folder lets WebView2 use the installed runtime; if CreateAsync throws,
        // the catch below shows the fallback.
        var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, environmentOptions);
        web = new WebView2 { DefaultBackgroundColor = Color.White };
        Children.Add(web);
        // The control is added to the grid before its core is initialised with this environment;
        // CoreWebView2 stays null until this await completes.
        await web.EnsureCoreWebView2Async(environment);

        var core = web.CoreWebView2;
        var s = core.Settings;
        // DevTools only when opted in through the environment.
        s.AreDevToolsEnabled = Environment.GetEnvironmentVariable("MELROLIO_ARCH_DEVTOOLS") == "1";
        s.IsStatusBarEnabled = false;
        s.IsZoomControlEnabled = false;
        s.AreBrowserAcceleratorKeysEnabled = false; // F7, Ctrl+F, F3 and friends
        s.IsGeneralAutofillEnabled = false;
        s.IsPasswordAutosaveEnabled = false;
        s.AreHostObjectsAllowed = false;            // the contract is web messages, not host objects
        s.IsWebMessageEnabled = true;

        // Both folders are served under fixed host names; the panel folder denies cross-origin
        // resource requests, while the media folder allows them.
        core.SetVirtualHostNameToFolderMapping(PanelHost, panelFolder, CoreWebView2HostResourceAccessKind.DenyCors);
        core.SetVirtualHostNameToFolderMapping(MediaHost, mediaFolder, CoreWebView2HostResourceAccessKind.Allow);

        // Handlers are attached before Navigate, so the very first load already goes through the
        // navigation filter and message handling.
        core.WebMessageReceived += OnMessage;
        core.NavigationStarting += OnNavigation;
        core.NewWindowRequested += OnNewWindow;
        core.ProcessFailed += delegate(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
          log("Arch: panel process failed (" + e.ProcessFailedKind + ")");
        };

        // The language is appended exactly as given, for example "de" gives
        // index.html?skin=revit&lang=de under PanelOrigin; Reload builds the same address.
        core.Navigate(PanelOrigin + "index.html?skin=revit&lang=" + language);
        ready = true;
        log("Arch: panel loaded");
      }
      catch (Exception ex)
      {
        log("Arch: panel did not start (" + ex.GetType().Name + ")");
        // A failure after the control was added leaves it in the grid only until ShowFallback
        // clears Children.
        ShowFallback();
      }
    }

    /// <summary>
    /// If no constructor qualifies, First throws, and Start's catch turns that into the fallback.
    /// </summary>
    private static CoreWebView2EnvironmentOptions Options(string arguments)
    {
      // Uses the shortest constructor whose parameters all have defaults, whatever this WebView2 version offers.
      var constructor = typeof(CoreWebView2EnvironmentOptions).GetConstructors()
        .Where(c => c.GetParameters().Length != 0 &&
                    c.GetParameters()[0].ParameterType == typeof(string) &&
                    c.GetParameters().All(x => x.HasDefaultValue))
        .OrderBy(c => c.GetParameters().Length)
        .First();
      // Invoking a constructor through reflection needs every argument passed explicitly, so the
      // declared default values are collected in parameter order.
      var values = constructor.GetParameters().Select(x => x.DefaultValue).ToArray();
      var options = (CoreWebView2EnvironmentOptions)constructor.Invoke(values);
      options.AdditionalBrowserArguments = arguments;
      return options;
    }

    private void OnNavigation(object sender, CoreWebView2NavigationStartingEventArgs e)
    {
      // Any address under PanelOrigin, compared without case, loads in the panel; everything else
      // is cancelled, including pages on the media host.
      if (e.Uri.StartsWith(PanelOrigin, StringComparison.OrdinalIgnoreCase)) return;
      e.Cancel = true;
      // Links to the vendor's site open in the operating system's browser, never in the panel.
      if (IsMelrolio(e.Uri)) openBrowser(e.Uri);
    }

    private void OnNewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
      // Every new window is refused; only addresses accepted by IsMelrolio reach the system
      // browser.
      e.Handled = true;
      if (IsMelrolio(e.Uri)) openBrowser(e.Uri);
    }

    /// <summary>
    /// Requires https, no user info, and a host equal to the domain or ending in it after a dot.
    /// "xmelrolio.example" fails because the dot is part of the suffix.
    /// </summary>
    private static bool IsMelrolio(string url)
    {
      // The check uses Host, so an explicit port such as :443 still passes, while an http address
      // or one carrying user info before the host fails.
      Uri uri;
      return Uri.TryCreate(url, UriKind.Absolute, out uri) &&
             uri.Scheme == Uri.UriSchemeHttps &&
             uri.UserInfo.Length == 0 &&
             (uri.Host.Equals("melrolio.example", StringComparison.OrdinalIgnoreCase) ||
              uri.Host.EndsWith(".melrolio.example", StringComparison.OrdinalIgnoreCase));
    }

    private async void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
      // Only messages whose source starts with PanelOrigin reach the bridge; all others get no
      // reply.
      if (!e.Source.StartsWith(PanelOrigin, StringComparison.OrdinalIgnoreCase)) return;
      string json;
      // TryGetWebMessageAsString throws ArgumentException when the page posted something other
      // than a string, and the JSON form is used instead, so the bridge receives either the posted
      // string or the value serialised as JSON.
      try { json = e.TryGetWebMessageAsString(); }
      catch (ArgumentException) { json = e.WebMessageAsJson; }
      // Empty messages and messages longer than 16,777,216 characters are dropped without a reply.
      if (string.IsNullOrEmpty(json) || json.Length > 16777216) return;
      string response;
      // A crash in the bridge is logged by exception type only, and the panel then receives no
      // reply for that message.
      try { response = await bridge.Handle(json); }
      catch (Exception ex) { log("Arch: bridge crashed (" + ex.GetType().Name + ")"); return; }
      Post(response);
    }

    public void Post(string json)
    {
      if (json == null) return;
      // BeginInvoke queues the post on the UI thread, so Post can be called from any thread; a
      // null reply posts nothing.
      Dispatcher.BeginInvoke((Action)delegate
      {
        // Posting is skipped while the browser does not yet exist, and errors from a closed or
        // failed browser are swallowed, so a late reply is silently lost.
        try { if (web != null && web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(json); }
        catch (InvalidOperationException) { }
        catch (System.Runtime.InteropServices.COMException) { }
      });
    }

    public void Reload()
    {
      Dispatcher.BeginInvoke((Action)delegate
      {
        // Reload follows the same dispatcher and error rules as Post, and it does nothing before
        // the browser has been created.
        try { if (web != null && web.CoreWebView2 != null) web.CoreWebView2.Navigate(PanelOrigin + "index.html?skin=revit&lang=" + language); }
        catch (InvalidOperationException) { }
        catch (System.Runtime.InteropServices.COMException) { }
      });
    }

    private void ShowFallback()
    {
      // Removes the WebView2 control if it was already added, so the fallback fills the whole
      // grid.
      Children.Clear();
      var panel = new StackPanel { Margin = new Thickness(16), VerticalAlignment = VerticalAlignment.Center };
      panel.Children.Add(new TextBlock { Text = text["noPanelTitle"], FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
      panel.Children.Add(new TextBlock { Text = text["noPanelLead"], FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x5b, 0x61, 0x70)), Margin = new Thickness(0, 0, 0, 12) });
      var button = new Button { Content = text["noPanelButton"], Padding = new Thickness(12, 6, 12, 6), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
      button.Click += delegate
      {
        // Process.Start runs on a pool thread so the UI thread is not blocked, and shell execution
        // opens the fixed address in the system's default browser.
        Task.Run(delegate
        {
          try { Process.Start(new ProcessStartInfo("https://go.microsoft.com/fwlink/p/?LinkId=2124703") { UseShellExecute = true }); }
          catch (Exception ex) { log("Arch: could not open the browser (" + ex.GetType().Name + ")"); }
        });
      };
      panel.Children.Add(button);
      Children.Add(panel);
    }
  }
}
