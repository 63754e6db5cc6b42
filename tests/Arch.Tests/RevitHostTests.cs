/*
 * Opens a sample Revit model through the session, joins RevitHost to an attached RevitQueue the
 * way the add-in does, and checks that placing an image adds a drafting view per call, gives
 * repeated labels a numbered suffix and imports every image type. Each run works in its own
 * temporary folder, which it deletes at the end.
 */
using Arch.Revit;
using Arch.UI;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Arch.Tests;

/// <summary>RevitHost through its queue, on the Revit stand-in's sample model, as ArchApp and the start join them.</summary>
public class RevitHostTests
{
    [Fact]
    public async Task Place_AddsADraftingViewWithTheImageToTheOpenModel()
    {
        var work = Path.Combine(Path.GetTempPath(), "arch-host-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        // The application object is built and then discarded, so only its construction matters to
        // the steps that follow.
        _ = new UIControlledApplication(new ControlledApplication("2025", LanguageType.English_USA));
        var queue = new RevitQueue(null);
        queue.Attach();
        var host = new RevitHost(queue, "2025", "en", work, new Strings("en"), null);
        var doc = UIApplication.Session.OpenAndActivateDocument(Path.Combine(work, "House.rvt")).Document;
        // Remember must accept the opened document before Model reports it; Model's Folder is then
        // the folder the model file was opened from.
        Assert.True(host.Remember(doc));
        Assert.Equal(work, host.Model().Folder);

        var image = Path.Combine(work, "r.jpg");
        File.WriteAllBytes(image, [1, 2, 3]);
        Assert.Equal("Arch Kitchen", await host.Place(image, "Kitchen", "Arch Kitchen"));
        // The same label asked for twice comes back as "Arch Kitchen (2)", so placing never reuses
        // a name already in the model.
        Assert.Equal("Arch Kitchen (2)", await host.Place(image, "Kitchen", "Arch Kitchen"));
        // One ImageInstance per Place call, so two in all.
        Assert.Equal(2, new FilteredElementCollector(doc).OfClass(typeof(ImageInstance)).Count());
        Assert.All(new FilteredElementCollector(doc).OfClass(typeof(ImageType)).Cast<ImageType>(), t => Assert.Equal(ImageTypeSource.Import, t.Source));
        // This cleanup is reached only when every assertion above passes.
        Directory.Delete(work, true);
    }
}
