/*
 * Plain data carriers shared by the core. HttpAnswer and the Transport delegate let ArchApi swap
 * its network sender: a Transport gets method, URL, body, headers and a timeout in seconds.
 */
using System.Collections.Generic;

namespace Arch.Core
{
    public sealed class ModelInfo { public string FileName = "", Title = "", Key = "", Folder; }
    public sealed class CaptureResult { public bool Empty; public string Preview; public int Width, Height; }
    public sealed class PickedFile { public string Path, Name, ContentType, Poster; public long Size; public double DurationMs; }
    public sealed class HttpAnswer { public int Status; public byte[] Body; public Dictionary<string, string> Headers; }
    public delegate HttpAnswer Transport(string method, string url, byte[] body, IDictionary<string, string> headers, int timeoutSeconds);
}
