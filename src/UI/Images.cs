/*
 * Turns images into size-bounded JPEG data URLs for a web page and inspects them. Load decodes a
 * file fully into a frozen bitmap, Fit scales down without ever enlarging, Jpeg encodes, and
 * DataUrl chains Fit and Jpeg into a base64 data URL. LooksEmpty tests whether a small copy is
 * almost a single colour. VideoPoster asks the Windows shell for a video thumbnail and returns it
 * through DataUrl, or null when the shell cannot supply one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Arch.Core;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Arch.UI
{
  // Loading, scaling and JPEG encoding of images. Decoding and re-encoding in WPF keeps this dependency free.
  public static class Images
  {
    public static BitmapSource Load(string path)
    {
      using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
      {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the using block can close the file
        // while the image stays usable, and Freeze lets other threads read it; embedded colour
        // profiles are ignored.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
      }
    }

    public static BitmapSource Fit(BitmapSource source, int maxWidth, int maxHeight)
    {
      // Example: 2000x1000 into 800x800 gives min(0.4, 0.8) = 0.4, so the result is 800x400; a
      // smaller image has its scale capped at 1, and any scale of 0.999 or more returns the source
      // unchanged.
      double scale = Math.Min(1.0, Math.Min(maxWidth / (double)source.PixelWidth, maxHeight / (double)source.PixelHeight));
      if (scale >= 0.999) return source;
      var result = new TransformedBitmap(source, new ScaleTransform(scale, scale));
      result.Freeze();
      return result;
    }

    public static byte[] Jpeg(BitmapSource source, int quality)
    {
      // JpegBitmapEncoder accepts quality 1 to 100; DataUrl passes 78 unless given another value.
      var encoder = new JpegBitmapEncoder { QualityLevel = quality };
      encoder.Frames.Add(BitmapFrame.Create(source));
      using (var stream = new MemoryStream())
      {
        encoder.Save(stream);
        return stream.ToArray();
      }
    }

    public static string DataUrl(BitmapSource source, int maxWidth, int maxHeight, int quality = 78)
    {
      return "data:image/jpeg;base64," + Convert.ToBase64String(Jpeg(Fit(source, maxWidth, maxHeight), quality));
    }

    // Heuristic only: true when almost every pixel is close to the dominant colour.
    public static bool LooksEmpty(BitmapSource source)
    {
      // Works on at most 160x160 pixels in Bgra32, so each pixel is four bytes and the stride is
      // width times 4.
      var thumb = new FormatConvertedBitmap(Fit(source, 160, 160), PixelFormats.Bgra32, null, 0);
      int width = thumb.PixelWidth, height = thumb.PixelHeight, stride = width * 4;
      var buffer = new byte[stride * height];
      thumb.CopyPixels(buffer, stride, 0);
      var counts = new Dictionary<int, int>();
      for (int i = 0; i < buffer.Length; i += 4)
      {
        // Each colour channel keeps its top 5 bits, packed with blue in bits 0-4, green in 5-9 and
        // red in 10-14, and alpha is ignored; for example, white (255,255,255) gives 31 | 31<<5 |
        // 31<<10 = 32767.
        int key = (buffer[i] >> 3) | ((buffer[i + 1] >> 3) << 5) | ((buffer[i + 2] >> 3) << 10);
        int value; counts.TryGetValue(key, out value); counts[key] = value + 1;
      }
      int dominant = 0, best = -1;
      // On a tie, the entry met first in enumeration stays dominant because the comparison is
      // strict.
      foreach (var pair in counts) if (pair.Value > best) { best = pair.Value; dominant = pair.Key; }
      // Rebuilds each channel's lower bucket value; Bgra32 holds blue, green, red in that order.
      int b0 = (dominant & 31) << 3, g0 = ((dominant >> 5) & 31) << 3, r0 = ((dominant >> 10) & 31) << 3;
      int different = 0;
      for (int i = 0; i < buffer.Length; i += 4)
      {
        // Example: against white's bucket value 248, a pixel at (200,200,200) gives 3 x 48 = 144,
        // which is above 48, so it counts as different.
        int delta = Math.Abs(buffer[i] - b0) + Math.Abs(buffer[i + 1] - g0) + Math.Abs(buffer[i + 2] - r0);
        if (delta > 48) different++;
      }
      // The allowance is 0.2% of pixels with a floor of 3; for a 160x90 thumbnail that is 14400 x
      // 0.002 = 28.8, so up to 28 differing pixels still count as empty.
      return different < Math.Max(3, width * height * 0.002);
    }

    // Shell thumbnail extraction for video files, sent as a JPEG data URL.
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(
      [MarshalAs(UnmanagedType.LPWStr)] string path, IntPtr bindContext,
      ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory item);

    /// <summary>
    /// The GUID identifies the interface that VideoPoster requests from the shell by passing it as
    /// iid.
    /// </summary>
    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
      /// <summary>
      /// PreserveSig returns the HRESULT instead of throwing, so VideoPoster compares it with 0
      /// itself.
      /// </summary>
      [PreserveSig]
      int GetImage(Size size, int flags, out IntPtr bitmap);
    }

    /// <summary>
    /// Two sequential ints, matching the shell's SIZE structure of width then height.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Size { public int X; public int Y; }

    /// <summary>
    /// Releases the bitmap handle that GetImage returns; the finally block calls it once a handle
    /// exists.
    /// </summary>
    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr handle);

    public static string VideoPoster(string path)
    {
      IntPtr bitmap = IntPtr.Zero;
      try
      {
        Guid iid = typeof(IShellItemImageFactory).GUID;
        IShellItemImageFactory item;
        // With PreserveSig false on the import, a failing HRESULT surfaces as an exception, and
        // the filter below turns the listed types into a null result.
        SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out item);
        // SIIGBF.BIGGERSIZEOK(1) | THUMBNAILONLY(8): only a thumbnail, never the file's icon.
        if (item.GetImage(new Size { X = 480, Y = 270 }, 0x9, out bitmap) != 0 || bitmap == IntPtr.Zero) return null;
        var source = Imaging.CreateBitmapSourceFromHBitmap(bitmap, IntPtr.Zero, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        // Conversion to Bgr24 drops the alpha channel before JPEG encoding.
        var bgr = new FormatConvertedBitmap(source, PixelFormats.Bgr24, null, 0);
        bgr.Freeze();
        // Because BIGGERSIZEOK allows the shell to return a larger image, DataUrl scales it back
        // to fit 480x270 and encodes at quality 80.
        return DataUrl(bgr, 480, 270, 80);
      }
      catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException || ex is ArgumentException ||
                                 ex is InvalidCastException || ex is FileNotFoundException ||
                                 ex is UnauthorizedAccessException || ex is NotSupportedException) { return null; }
      finally { if (bitmap != IntPtr.Zero) DeleteObject(bitmap); }
    }
  }
}
