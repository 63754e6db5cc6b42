// The start that plays Revit's part with the Revit stand-in, and no more: it loads the add-in,
// opens a sample model, runs its ribbon command and keeps the pane's window open until it is closed.
using System;
using System.IO;
using System.Windows;
using Arch.Revit;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

static class Program
{
    [STAThread]
    static int Main()
    {
        // Created first, so it counts the pane's window and stops when that closes.
        var wpf = new System.Windows.Application { ShutdownMode = ShutdownMode.OnLastWindowClose };
        var revit = new UIControlledApplication(new ControlledApplication("2025", LanguageType.English_USA));
        var app = new ArchApp();
        if (app.OnStartup(revit) != Result.Succeeded) return 1;
        // As a user opens a model: the stand-in makes a sample one, saved beside the temp files.
        UIApplication.Session.OpenAndActivateDocument(Path.Combine(Path.GetTempPath(), "Sample House.rvt"));
        string message = "";
        var shown = new ShowPanelCommand().Execute(new ExternalCommandData { Application = UIApplication.Session }, ref message, new ElementSet());
        if (shown != Result.Succeeded) { Console.Error.WriteLine(message); return 1; }
        wpf.Run();
        app.OnShutdown(revit);
        return 0;
    }
}
