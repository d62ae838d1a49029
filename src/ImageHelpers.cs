/*
 * Converts WPF bitmaps to PNG (raw or Base64) and JPEG bytes, and loads bitmaps from Base64 PNG
 * strings or image files. Both load paths run cheap size checks before the full decode. After
 * decoding, they check the bitmap again against the same pixel limit and freeze it.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace CaldeVio;

public static class ImageHelpers
{
    /// <summary>
    /// This pixel-count ceiling is shared by the PNG header check and ValidateBitmap. 12,000 ×
    /// 10,000 is exactly at the limit and passes; 12,000 × 10,001 fails.
    /// </summary>
    private const long MaxSourcePixels = 120_000_000L;
    /// <summary>
    /// 512 MiB, that is 536,870,912 bytes, is the cap on image files read by LoadBitmap.
    /// </summary>
    private const long MaxSourceFileBytes = 512L * 1024 * 1024;
    private const int MaxEmbeddedImageBytes = 300 * 1024 * 1024;
    public static string ToPngBase64(BitmapSource bitmap)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>
    /// Encode an opaque bitmap for fast viewport display. Unlike ToPngBase64, this has no
    /// transparency metadata and therefore cannot be used for cutout or alpha-preserving images.
    /// </summary>
    public static byte[] ToJpegBytes(BitmapSource bitmap, int quality = 95)
    {
        // Out-of-range qualities are clamped rather than rejected: 0 becomes 1 and 150 becomes
        // 100.
        var encoder = new JpegBitmapEncoder { QualityLevel = Math.Clamp(quality, 1, 100) };
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    public static BitmapSource FromPngBase64(string base64)
    {
        // Reject implausible embedded assets before allocating and before WIC gets a chance
        // to process a malformed/huge header.
        if ((base64.Length / 4) * 3 > MaxEmbeddedImageBytes)
            throw new InvalidDataException("This embedded image is too large to decode safely.");
        var bytes = Convert.FromBase64String(base64);
        ValidatePngHeader(bytes);
        using var ms = new MemoryStream(bytes, writable: false);
        // OnLoad reads all pixels while the stream is still open, so the bitmap stays valid after
        // the using block disposes the stream.
        var decoder = new PngBitmapDecoder(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var bmp = decoder.Frames[0];
        ValidateBitmap(bmp);
        bmp.Freeze(); return bmp;
    }

    /// <summary>
    /// Load an image from a file path. Throws when the file is missing, empty, too large
    /// or has too many pixels to load safely.
    /// </summary>
    public static BitmapSource LoadBitmap(string path)
    {
        var fileInfo = new FileInfo(path);
        if (!fileInfo.Exists) throw new FileNotFoundException("The image could not be found.", path);
        if (fileInfo.Length <= 0) throw new InvalidDataException("This image file is empty.");
        if (fileInfo.Length > MaxSourceFileBytes) throw new InvalidDataException("This image file is too large to load safely.");
        // WIC reads dimensions from the encoded header without first allocating the
        // full-resolution pixel buffer. This protects against decompression-bomb images
        // before the normal BitmapImage path attempts to materialise them.
        using (var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            var decoder = BitmapDecoder.Create(source, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
            if (decoder.Frames.Count == 0) throw new InvalidDataException("This image contains no readable frames.");
            ValidateBitmap(decoder.Frames[0]);
        }

        var img = new BitmapImage();
        img.BeginInit();
        img.CacheOption = BitmapCacheOption.OnLoad;  // load fully so the file unlocks
        // UriKind.Absolute makes the Uri constructor throw for a relative path, so callers must
        // pass a full path.
        img.UriSource = new Uri(path, UriKind.Absolute);
        img.EndInit();
        // The image is checked again because BitmapImage decodes the file a second time, and these
        // dimensions come from that load.
        ValidateBitmap(img);
        img.Freeze();
        return img;
    }

    /// <summary>
    /// Check the PNG signature and read width/height straight from the IHDR chunk
    /// without decoding the whole image. Throws if the bytes aren't a valid PNG or
    /// the dimensions are too large.
    /// </summary>
    private static void ValidatePngHeader(byte[] bytes)
    {
        // PNG signature plus a complete IHDR chunk: 8-byte signature,
        // 4-byte length, 4-byte type, then width and height.
        if (bytes.Length < 24 || bytes[0] != 0x89 || bytes[1] != (byte)'P' || bytes[2] != (byte)'N' || bytes[3] != (byte)'G')
            throw new InvalidDataException("The embedded image is not a valid PNG.");
        // Width and height are big-endian 32-bit values at offsets 16–19 and 20–23, right after
        // the IHDR length and type fields.
        uint width = ((uint)bytes[16] << 24) | ((uint)bytes[17] << 16) | ((uint)bytes[18] << 8) | bytes[19];
        uint height = ((uint)bytes[20] << 24) | ((uint)bytes[21] << 16) | ((uint)bytes[22] << 8) | bytes[23];
        // Widening to ulong keeps the product exact: a 65,536 × 65,536 header would wrap to 0 in
        // uint arithmetic.
        if (width == 0 || height == 0 || ((ulong)width * height) > (ulong)MaxSourcePixels)
            throw new InvalidDataException($"This embedded image is {width:N0} × {height:N0} pixels and is too large to load safely.");
    }

    private static void ValidateBitmap(BitmapSource bitmap)
    {
        // Dimensions below 1 count as 1, so this check rejects only oversized images. The long
        // cast keeps 50,000 × 50,000 from overflowing int.
        if (Math.Max(1, bitmap.PixelWidth) * (long)Math.Max(1, bitmap.PixelHeight) > MaxSourcePixels)
            throw new InvalidDataException($"This image is {bitmap.PixelWidth:N0} × {bitmap.PixelHeight:N0} pixels and is too large to load safely. Resize it first.");
    }

    public static byte[] ToPngBytes(BitmapSource bitmap)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }
}
