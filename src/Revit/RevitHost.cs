/*
 * Connects the panel's bridge to a running Revit session. It follows one project document, lists
 * that document's printable 3D views with cached thumbnails and a guessed interior or exterior
 * label, exports views to JPEG, places images into new drafting views, and shows file and folder
 * dialogs. Revit work runs inside queue.Run, where PanelDocument finds the followed document again
 * by key on every call. The caches, panelKey, docStamp and the thumbnail pass state are guarded by
 * the sync lock, while model is replaced as a whole. Document changes bump docStamp and drop
 * cached entries, and ListViews starts a background thumbnail pass that reports through Emit.
 */
using System.Globalization;
using System.Windows.Threading;
using Arch.Core;
using Arch.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using View = Autodesk.Revit.DB.View;

namespace Arch.Revit;

/// <summary>
/// The panel's view of Revit. Every Revit call runs through the queue; dialogs run on the UI
/// dispatcher.
/// </summary>
public sealed partial class RevitHost : IBridgeHost
{
    /// <summary>
    /// Every Revit API call in this class is made inside a delegate passed to this queue.
    /// </summary>
    readonly RevitQueue queue;
    readonly string revitVersion;
    readonly string language;
    readonly string workFolder;
    readonly Strings text;
    readonly Action<string> log;
    /// <summary>
    /// Counts changes to the followed document; each thumbnail records the value from when its
    /// render began, so a lower stamp means the view may have changed since.
    /// </summary>
    long docStamp;
    /// <summary>
    /// True while one Thumbnails loop is draining passWaiting; read and written only under sync.
    /// </summary>
    bool passRunning;
    /// <summary>
    /// RetryThumbnail drops a view once its failure count exceeds this, so a view gets at most
    /// three retries.
    /// </summary>
    const int ThumbTries = 3;
    /// <summary>
    /// Debounce flag: set while a delayed viewsChanged event is scheduled, so bursts of edits raise
    /// one event.
    /// </summary>
    bool viewsChangedPending;

    /// <summary>
    /// When null, OnUi runs dialogs inline on the calling thread.
    /// </summary>
    public Dispatcher? Ui { get; set; }

    /// <summary>
    /// Raised from background task continuations, not from the UI thread.
    /// </summary>
    public event Action<string>? Emit;

    readonly object sync = new();
    /// <summary>
    /// Keyed by view UniqueId.
    /// </summary>
    readonly Dictionary<string, Thumb> thumbs = new();
    /// <summary>
    /// Cached space label per view UniqueId; filled by Space and cleared when the view is modified.
    /// </summary>
    readonly Dictionary<string, string> spaces = new();
    /// <summary>
    /// Element id value to name for the views in the last listing; decides whether a deletion or
    /// edit affects what the panel shows.
    /// </summary>
    readonly Dictionary<long, string> viewNames = new();
    /// <summary>
    /// Replaced whole rather than mutated, so a reader that copies the reference once sees one
    /// consistent snapshot.
    /// </summary>
    volatile ModelInfo model = new();
    /// <summary>
    /// Changes only when Model() is called, so the followed document is the one whose key Model()
    /// last returned.
    /// </summary>
    string panelKey = "";
    /// <summary>
    /// FIFO queue of view UniqueIds awaiting a thumbnail, kept free of duplicates.
    /// </summary>
    readonly List<string> passWaiting = new();
    /// <summary>
    /// Failure count per view, cleared only when that view's thumbnail succeeds.
    /// </summary>
    readonly Dictionary<string, int> thumbFailures = new();

    public RevitHost(RevitQueue queue, string revitVersion, string language, string workFolder, Strings text,
        Action<string>? log)
    {
        this.queue = queue;
        this.revitVersion = revitVersion;
        this.language = language;
        this.workFolder = workFolder;
        this.text = text;
        // A null log becomes a no-op, so later code calls log without checks.
        this.log = log ?? (_ => { });
    }

    public string AppVersion => revitVersion;

    public string Language => language;

    public string DeviceName() => RevitRules.DeviceName(revitVersion, Environment.MachineName);

    public ModelInfo Model()
    {
        // Reads the snapshot once, then records its key so change events and listings filter on
        // the document the panel just read.
        var current = model;
        lock (sync)
            panelKey = current.Key ?? "";
        return current;
    }

    public string MediaUrl(string fileName) => ArchPanelView.MediaOrigin + Uri.EscapeDataString(fileName);

    public void OpenBrowser(string url)
    {
        // The shell launch runs off the calling thread; a failure is logged by exception type
        // only.
        Task.Run(() =>
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                log("Arch: could not open the browser (" + e.GetType().Name + ")");
            }
        });
    }

    /// <summary>Records the document as the current model. True when the model key changed.</summary>
    public bool Remember(Document doc)
    {
        // Linked and family documents are ignored and leave the current model unchanged.
        if (doc is null || doc.IsLinked || doc.IsFamilyDocument)
            return false;
        string? path = null;
        string? title = null;
        // If reading PathName or Title throws, they stay null and DocumentKey receives the nulls.
        try
        {
            path = doc.PathName;
            title = doc.Title;
        }
        catch (Exception) { }
        var key = RevitRules.DocumentKey(path, title);
        // For an unsaved document, FileName falls back to the title, Title is empty and Folder is
        // null.
        var saved = !string.IsNullOrWhiteSpace(path);
        string? folder = null;
        try
        {
            // GetDirectoryName can throw ArgumentException for a malformed path; the folder then
            // stays null.
            if (saved) folder = Path.GetDirectoryName(path);
        }
        catch (ArgumentException) { }
        var previous = model.Key;
        model = new ModelInfo
        {
            Key = key,
            FileName = saved ? Path.GetFileName(path) : title ?? "",
            Title = saved ? RevitRules.DocumentName(path, title) : "",
            Folder = folder,
        };
        return previous != key;
    }

    /// <summary>
    /// Clears model only when the closing document is the one followed, but empties all three
    /// caches regardless.
    /// </summary>
    public void Forget(Document doc)
    {
        string? key = null;
        try
        {
            key = RevitRules.DocumentKey(doc.PathName, doc.Title);
        }
        catch (Exception) { }
        // If the key cannot be computed, the model is kept.
        if (key is not null && key == model.Key)
            model = new ModelInfo();
        lock (sync)
        {
            thumbs.Clear();
            spaces.Clear();
            viewNames.Clear();
        }
    }

    public void OnDocumentChanged(DocumentChangedEventArgs e)
    {
        Document doc;
        try
        {
            doc = e.GetDocument();
        }
        catch (Exception)
        {
            return;
        }
        // Events for any document other than the followed one are ignored.
        if (doc is null || RevitRules.DocumentKey(doc.PathName, doc.Title) != PanelKey())
            return;
        var changed = false;
        lock (sync)
        {
            // Bumped for every change to the followed document, even ones that touch no view, so
            // existing thumbnails become candidates for refresh.
            docStamp++;
            // A new non-template 3D view always warrants an event, since it is not yet listed.
            foreach (var id in e.GetAddedElementIds())
                if (doc.GetElement(id) is View3D view && !view.IsTemplate)
                    changed = true;
            // A deletion matters only when the id was in the last listing.
            foreach (var id in e.GetDeletedElementIds())
                if (viewNames.Remove(IdValue(id)))
                    changed = true;
            foreach (var id in e.GetModifiedElementIds())
            {
                // A modified 3D view always loses its cached thumbnail and space, but raises an
                // event only if it is currently listed.
                if (doc.GetElement(id) is View3D view && !view.IsTemplate)
                {
                    thumbs.Remove(view.UniqueId);
                    spaces.Remove(view.UniqueId);
                    if (viewNames.ContainsKey(IdValue(id)))
                        changed = true;
                }
            }
        }
        if (changed)
            ViewsChangedSoon();
    }

    /// <summary>
    /// The first call schedules one event 800 ms later, and calls inside that window are absorbed.
    /// The flag is cleared before Emit, so a change arriving during the emit schedules a fresh
    /// event.
    /// </summary>
    void ViewsChangedSoon()
    {
        lock (sync)
        {
            if (viewsChangedPending) return;
            viewsChangedPending = true;
        }
        Task.Delay(800).ContinueWith(_ =>
        {
            lock (sync)
                viewsChangedPending = false;
            Emit?.Invoke(Bridge.Event("viewsChanged", null));
        });
    }

    string PanelKey()
    {
        lock (sync)
            return panelKey;
    }

    static long IdValue(ElementId id) => id.Value;

    /// <summary>
    /// Prefers the active document and sets active only in that case; otherwise it scans open
    /// non-linked, non-family documents. Returns null when no key matches. It must run inside the
    /// queue.
    /// </summary>
    Document? PanelDocument(UIApplication app, out bool active)
    {
        active = false;
        var key = PanelKey();
        var current = app.ActiveUIDocument?.Document;
        if (current is not null && RevitRules.DocumentKey(current.PathName, current.Title) == key)
        {
            active = true;
            return current;
        }
        foreach (Document doc in app.Application.Documents)
            if (!doc.IsLinked && !doc.IsFamilyDocument && RevitRules.DocumentKey(doc.PathName, doc.Title) == key)
                return doc;
        return null;
    }

    /// <summary>Printable 3D views, in project browser order, then by name.</summary>
    static List<View3D> Views3D(Document doc)
    {
        var views = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
            .Where(v => !v.IsTemplate && v.CanBePrinted)
            .ToList();
        BrowserOrganization? browser = null;
        try
        {
            browser = BrowserOrganization.GetCurrentBrowserOrganizationForViews(doc);
        }
        catch (Exception) { }

        string FolderPath(View3D v)
        {
            try
            {
                return browser is null ? "" : string.Join(" / ", browser.GetFolderItems(v.Id).Select(f => f.Name));
            }
            catch (Exception)
            {
                return "";
            }
        }

        return views.Select(v => (View: v, Folder: FolderPath(v)))
            .OrderBy(x => x.Folder, RevitRules.BrowserOrder)
            .ThenBy(x => x.View.Name, RevitRules.BrowserOrder)
            .Select(x => x.View)
            .ToList();
    }

    public async Task<Dictionary<string, object?>> ListViews()
    {
        // The listing and the list of ids needing thumbnails are built together on the Revit side.
        var (listing, missing) = await queue.Run<(Dictionary<string, object?>, List<string>)>(app =>
        {
            var doc = PanelDocument(app, out var active);
            var rows = new List<object?>();
            var stale = new List<string>();
            if (doc is null)
                return (new Dictionary<string, object?> { ["projectName"] = "", ["views"] = rows }, stale);

            var views = Views3D(doc);
            View3D? current = null;
            // The current view is taken only when the followed document is the active one.
            if (active)
            {
                try
                {
                    current = app.ActiveUIDocument.ActiveView as View3D;
                }
                catch (Exception) { }
            }
            // Moves the active 3D view to the front; the rest keep browser order.
            if (current is not null && views.Any(v => v.Id == current.Id))
                views = new[] { views.First(v => v.Id == current.Id) }
                    .Concat(views.Where(v => v.Id != current.Id))
                    .ToList();

            var now = DateTime.UtcNow;
            lock (sync)
            {
                // Rebuilt from scratch on each listing, so OnDocumentChanged compares against
                // exactly what the panel was last shown.
                viewNames.Clear();
                foreach (var view in views)
                {
                    viewNames[IdValue(view.Id)] = view.Name;
                    var row = new Dictionary<string, object?>
                    {
                        ["id"] = "v-" + view.UniqueId,
                        ["name"] = view.Name,
                        ["space"] = Space(doc, view),
                    };
                    if (current is not null && view.Id == current.Id)
                        row["current"] = true;
                    if (thumbs.TryGetValue(view.UniqueId, out var thumb))
                    {
                        row["thumbnail"] = thumb.DataUrl;
                        if (thumb.Empty)
                            row["empty"] = true;
                        // A cached thumbnail is re-rendered only when the document changed after
                        // its render began and it is over 60 s old. For example, with stamp 4 and
                        // docStamp 7, a 90 s old thumbnail is refreshed but a 30 s old one is
                        // still shown.
                        if (thumb.Stamp < docStamp && now - thumb.At > TimeSpan.FromSeconds(60))
                            stale.Add(view.UniqueId);
                    }
                    else
                    {
                        stale.Add(view.UniqueId);
                    }
                    rows.Add(row);
                }
            }
            var info = model;
            // An unsaved model has an empty Title, so the name comes from FileName, which then
            // holds the document title.
            var projectName = info.Title.Length > 0 ? info.Title : Path.GetFileNameWithoutExtension(info.FileName ?? "");
            return (new Dictionary<string, object?> { ["projectName"] = projectName ?? "", ["views"] = rows }, stale);
        }).ConfigureAwait(false);

        // The thumbnail pass is started without awaiting, so the listing returns at once.
        if (missing.Count > 0)
            _ = Thumbnails(missing);
        return listing;
    }

    /// <summary>
    /// Reads and writes spaces, so callers hold sync, as ListViews does. If Guess returns null,
    /// perspective views count as interior and others as exterior.
    /// </summary>
    string Space(Document doc, View3D view)
    {
        if (spaces.TryGetValue(view.UniqueId, out var known))
            return known;
        var space = Guess(doc, view) ?? (view.IsPerspective ? "interior" : "exterior");
        spaces[view.UniqueId] = space;
        return space;
    }

    /// <summary>One thumbnail pass at a time; later requests join the queue of the running pass.</summary>
    async Task Thumbnails(List<string> ids)
    {
        // New ids merge into the waiting list; if a pass is already running it picks them up, and
        // this call returns.
        lock (sync)
        {
            foreach (var id in ids)
                if (!passWaiting.Contains(id))
                    passWaiting.Add(id);
            if (passRunning) return;
            passRunning = true;
        }

        var any = false;
        try
        {
            while (true)
            {
                string uid;
                long stamp;
                lock (sync)
                {
                    if (passWaiting.Count == 0)
                    {
                        passRunning = false;
                        break;
                    }
                    uid = passWaiting[0];
                    passWaiting.RemoveAt(0);
                    // docStamp is captured before rendering, so an edit made during the export
                    // leaves this thumbnail marked older than the document.
                    stamp = docStamp;
                }

                string? file = null;
                var gone = false;
                try
                {
                    // gone is set only when the view no longer exists, which suppresses any retry.
                    file = await queue.Run<string?>(app =>
                    {
                        var doc = PanelDocument(app, out _);
                        if (doc?.GetElement(uid) is not View3D view)
                        {
                            gone = true;
                            return null;
                        }
                        var folder = Path.Combine(workFolder, "thumb-" + Guid.NewGuid().ToString("N"));
                        return Export(doc, view, folder, 320);
                    }).ConfigureAwait(false);

                    if (file is not null)
                    {
                        var image = Images.Load(file);
                        var thumb = new Thumb
                        {
                            DataUrl = Images.DataUrl(image, 160, 100, 72),
                            Empty = Images.LooksEmpty(image),
                            Stamp = stamp,
                            At = DateTime.UtcNow,
                        };
                        lock (sync)
                        {
                            thumbs[uid] = thumb;
                            // A success resets the view's failure count.
                            thumbFailures.Remove(uid);
                        }
                        any = true;
                        // Skips the retry; the finally block still removes the temporary folder.
                        continue;
                    }
                }
                catch (Exception e)
                {
                    log("Arch: a thumbnail failed (" + e.GetType().Name + ")");
                }
                finally
                {
                    // The export folder is deleted whether decoding succeeded or threw.
                    if (file is not null)
                        TryDeleteFolder(Path.GetDirectoryName(file));
                }

                // A null file or an exception both lead here, and the view is retried unless it
                // was gone.
                if (!gone)
                    RetryThumbnail(uid);
            }
        }
        catch (Exception e)
        {
            // If the loop itself fails, the pass is marked stopped and every still-waiting id gets
            // its own delayed retry.
            log("Arch: thumbnails stopped (" + e.GetType().Name + ")");
            List<string> waiting;
            lock (sync)
            {
                passRunning = false;
                waiting = new List<string>(passWaiting);
                passWaiting.Clear();
            }
            foreach (var uid in waiting)
                RetryThumbnail(uid);
        }

        // One event per pass, and only when at least one thumbnail was stored.
        if (any)
            Emit?.Invoke(Bridge.Event("viewsChanged", null));
    }

    /// <summary>
    /// The delay grows with the count: the first failure retries after 5 s, the second after 10 s,
    /// the third after 15 s, and a fourth is dropped. The retry calls Thumbnails, which joins a
    /// running pass or starts a new one.
    /// </summary>
    void RetryThumbnail(string uid)
    {
        int failures;
        lock (sync)
        {
            thumbFailures.TryGetValue(uid, out failures);
            failures++;
            thumbFailures[uid] = failures;
        }
        if (failures > ThumbTries) return;
        Task.Delay(5000 * failures).ContinueWith(_ => Thumbnails(new List<string> { uid }));
    }

    public async Task<CaptureResult> Capture(string viewId, string jpegPath)
    {
        // Ids must have the "v-" plus UniqueId form that ListViews produces.
        if (!viewId.StartsWith("v-", StringComparison.Ordinal))
            throw new ApiError("not_found", 0, "view_gone");
        var uid = viewId[2..];
        var file = await queue.Run<string?>(app =>
        {
            var doc = PanelDocument(app, out _);
            if (doc is null)
                throw new ApiError("not_found", 0, "model_closed");
            if (doc.GetElement(uid) is not View3D view || view.IsTemplate)
                throw new ApiError("not_found", 0, "view_gone");
            var folder = Path.Combine(workFolder, "export-" + Guid.NewGuid().ToString("N"));
            return Export(doc, view, folder, 2048);
        }).ConfigureAwait(false);
        // A null file means Revit wrote nothing, and Export has already removed its folder.
        if (file is null)
            throw new IOException("Revit wrote no image");
        try
        {
            var image = Images.Load(file);
            // A blank render is reported as empty and nothing is copied to jpegPath.
            if (Images.LooksEmpty(image))
                return new CaptureResult { Empty = true };
            File.Copy(file, jpegPath, true);
            return new CaptureResult
            {
                Preview = Images.DataUrl(image, 480, 300, 78),
                Width = image.PixelWidth,
                Height = image.PixelHeight,
            };
        }
        finally
        {
            // The temporary export folder is removed on every path, including a failed copy.
            TryDeleteFolder(Path.GetDirectoryName(file));
        }
    }

    /// <summary>Exports one view as a JPEG into <paramref name="folder"/>. Null, with the folder removed, when Revit wrote nothing.</summary>
    static string? Export(Document doc, View view, string folder, int pixels)
    {
        Directory.CreateDirectory(folder);
        var options = new ImageExportOptions
        {
            ExportRange = ExportRange.SetOfViews,
            FilePath = Path.Combine(folder, "view"),
            HLRandWFViewsFileType = ImageFileType.JPEGLossless,
            ShadowViewsFileType = ImageFileType.JPEGLossless,
            ImageResolution = ImageResolution.DPI_150,
            ZoomType = ZoomFitType.FitToPage,
            FitDirection = FitDirectionType.Horizontal,
            PixelSize = pixels,
        };
        options.SetViewsAndSheets(new List<ElementId> { view.Id });
        doc.ExportImage(options);
        var written = new DirectoryInfo(folder).GetFiles("*.jp*g")
            .Where(f => f.Length > 0)
            .OrderByDescending(f => f.Length)
            .FirstOrDefault();
        if (written is null)
        {
            TryDeleteFolder(folder);
            return null;
        }
        return written.FullName;
    }

    /// <summary>
    /// Only IO and access errors are swallowed; anything else still propagates.
    /// </summary>
    static void TryDeleteFolder(string? folder)
    {
        try
        {
            if (folder is not null && Directory.Exists(folder))
                Directory.Delete(folder, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    public async Task<string> Place(string imagePath, string name, string label)
    {
        // The image is copied under a sanitized label so the imported image carries that name; the
        // temporary folder is removed after the Revit call, whether it succeeds or fails.
        var folder = Path.Combine(workFolder, "place-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var named = Path.Combine(folder, PanelRules.SafeName(label, "Arch", 100) + Path.GetExtension(imagePath));
        File.Copy(imagePath, named, true);
        try
        {
            return await queue.Run<string>(app =>
            {
                var doc = PanelDocument(app, out _);
                if (doc is null)
                    throw new ApiError("not_found", 0, "model_closed");
                // Refuses when the document is read-only or already inside an open transaction.
                if (doc.IsReadOnly || doc.IsModifiable)
                    throw new ApiError("busy", 0, "model_busy");
                // Uses the first drafting view type the collector returns.
                var drafting = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting);
                if (drafting is null)
                    throw new ApiError("unavailable", 0, "no_drafting_type");

                using var transaction = new Transaction(doc, label);
                transaction.Start();
                var view = ViewDrafting.Create(doc, drafting.Id);
                view.Name = UniqueViewName(doc, label);
                var imageType = ImageType.Create(doc, new ImageTypeOptions(named, false, ImageTypeSource.Import));
                ImageInstance.Create(doc, view, imageType.Id, new ImagePlacementOptions());
                // Anything other than Committed throws; the using declaration still disposes the
                // transaction.
                if (transaction.Commit() != TransactionStatus.Committed)
                    throw new ApiError("place_failed", 0, null);
                return view.Name;
            }).ConfigureAwait(false);
        }
        finally
        {
            TryDeleteFolder(folder);
        }
    }

    /// <summary>
    /// Names are compared case-insensitively. For example, if "Render" and "Render (2)" exist, the
    /// result is "Render (3)".
    /// </summary>
    static string UniqueViewName(Document doc, string label)
    {
        var taken = new HashSet<string>(
            new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Select(v => v.Name),
            StringComparer.OrdinalIgnoreCase);
        var candidate = label;
        var suffix = 2;
        while (taken.Contains(candidate))
        {
            candidate = label + " (" + suffix + ")";
            suffix++;
        }
        return candidate;
    }

    public Task<PickedFile?> PickFile(string purpose)
    {
        return OnUi<PickedFile?>(() =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = text["pickTitle"],
                Filter = text["pickFilter"] + "|*.avi;*.mp4;*.mov",
                CheckFileExists = true,
                Multiselect = false,
            };
            // Cancelling the dialog yields null rather than an error.
            if (!dialog.ShowDialog().GetValueOrDefault())
                return null;
            var path = dialog.FileName;
            var contentType = PanelRules.VideoType(path);
            // A file whose type PanelRules.VideoType does not recognize is rejected with an error,
            // not silently ignored.
            if (contentType is null)
                throw new ApiError("invalid_request", 0, "unsupported_type");
            var size = new FileInfo(path).Length;
            // The limit is 256 MiB. The message shows the size in whole MiB by integer division,
            // so 300,000,000 bytes reads as 286.
            if (size > 268_435_456)
            {
                System.Windows.MessageBox.Show(
                    text.Get("tooBigLead", ("size", (size / 1_048_576).ToString(CultureInfo.InvariantCulture))),
                    text["tooBigTitle"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return null;
            }
            return new PickedFile
            {
                Path = path,
                Name = Path.GetFileName(path),
                ContentType = contentType,
                Size = size,
                DurationMs = PanelRules.VideoDurationMs(path),
                Poster = Images.VideoPoster(path),
            };
        });
    }

    public Task<string?> PickFolder(string folderName)
    {
        return OnUi<string?>(() =>
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = text.Get("folderTitle", ("name", folderName)),
                ShowNewFolderButton = true,
            };
            dialog.UseDescriptionForTitle = true;
            // The dialog always opens at the user's Documents folder; cancelling returns null.
            dialog.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
        });
    }

    Task<T> OnUi<T>(Func<T> call)
    {
        var dispatcher = Ui;
        // Runs inline when there is no dispatcher or the caller is already on its thread.
        // Exceptions are returned as a faulted task, so callers always see failures through the
        // task.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            try
            {
                return Task.FromResult(call());
            }
            catch (Exception e)
            {
                return FromError<T>(e);
            }
        }
        // Marshals to the UI thread; an exception thrown there faults the returned task.
        return dispatcher.InvokeAsync(call).Task;
    }

    static Task<T> FromError<T>(Exception e)
    {
        var source = new TaskCompletionSource<T>();
        source.SetException(e);
        return source.Task;
    }

    /// <summary>Interior or exterior from the camera: inside a room, or under something. Null when Revit cannot tell.</summary>
    static string? Guess(Document doc, View3D view)
    {
        try
        {
            if (!view.IsPerspective)
                return RevitRules.SpaceGuess(false, null, null);
            var eye = view.GetOrientation().EyePosition;
            bool? inRoom = null;
            bool? covered = null;
            try
            {
                inRoom = doc.GetRoomAtPoint(eye) is not null;
            }
            catch (Exception) { }
            if (!inRoom.GetValueOrDefault())
                covered = CoveredAbove(doc, eye);
            return RevitRules.SpaceGuess(true, inRoom, covered);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Stamp is docStamp from when rendering began, and At is the UTC time it was stored; ListViews
    /// uses both to decide staleness.
    /// </summary>
    sealed class Thumb
    {
        public string? DataUrl;
        public bool Empty;
        public long Stamp;
        public DateTime At;
    }
}
