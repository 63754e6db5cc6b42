using System.Collections.Generic;
using System.Threading.Tasks;

namespace Arch.Core;

/// <summary>What the bridge asks of the host application (Revit, through RevitHost).</summary>
public interface IBridgeHost
{
    string AppVersion { get; }
    string Language { get; }
    string DeviceName();
    ModelInfo Model();
    Task<Dictionary<string, object?>> ListViews();
    Task<CaptureResult> Capture(string viewId, string jpegPath);
    Task<string> Place(string imagePath, string name, string label);
    Task<PickedFile?> PickFile(string purpose);
    Task<string?> PickFolder(string folderName);
    void OpenBrowser(string url);
    string MediaUrl(string fileName);
}
