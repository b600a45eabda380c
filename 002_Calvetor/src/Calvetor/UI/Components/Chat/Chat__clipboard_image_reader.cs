/*
 * Reads an image from the WPF clipboard and returns it as a frozen BitmapSource.
 * Try_get_clipboard_image first tries two PNG formats as raw streams and decodes them straight
 * into memory. If neither yields an image, it falls back to Clipboard.GetImage and passes that
 * bitmap through Normalize_bitmap_source. Normalization converts the bitmap to 32-bit BGRA and
 * calls Ensure_visible_alpha to make fully transparent but coloured images opaque. It then encodes
 * the result to PNG and decodes it back, so the caller gets a frozen BitmapImage that no longer
 * depends on the clipboard.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Calvetor.UI.Components.Chat;

internal static class Chat__clipboard_image_reader
{
    public static bool Try_get_clipboard_image(out BitmapSource? The_image)
    {
        // The out value must be set on every path, so callers see null whenever false is returned.
        The_image = null;

        var data_object = Clipboard.GetDataObject();
        if (data_object is null)
        {
            return false;
        }

        // "PNG" is tried before "image/png". A format that is present but fails to decode falls
        // through to the next one instead of ending the method.
        foreach (var format in new[] { "PNG", "image/png" })
        {
            if (data_object.GetDataPresent(format) &&
                Try_get_bitmap_from_clipboard_data(data_object.GetData(format), out The_image))
            {
                return true;
            }
        }

        // This is reached only when no PNG stream decoded. Only images from this path are
        // normalized; PNG stream results are returned as decoded.
        var clipboard_image = Clipboard.GetImage();
        if (clipboard_image is null)
        {
            return false;
        }

        The_image = Normalize_bitmap_source(clipboard_image);
        return true;
    }

    private static bool Try_get_bitmap_from_clipboard_data(
        object? The_data,
        out BitmapSource? The_image
    )
    {
        The_image = null;

        // Null or non-stream data gives false, so the caller moves on to the next format.
        if (The_data is not Stream data_stream)
        {
            return false;
        }

        using var memory_stream = new MemoryStream();
        // Rewinds the clipboard stream so the copy starts at its first byte, then rewinds the copy
        // so the decoder does too.
        data_stream.Position = 0;
        data_stream.CopyTo(memory_stream);
        memory_stream.Position = 0;

        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad makes EndInit read every byte at once, so the bitmap stays valid after the
            // using statement disposes memory_stream.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = memory_stream;
            bitmap.EndInit();
            bitmap.Freeze();

            The_image = bitmap;
            return true;
        }
        catch
        {
            // Any decode failure becomes false, so the next format or the GetImage fallback gets
            // its turn.
            return false;
        }
    }

    private static BitmapSource Normalize_bitmap_source(
        BitmapSource The_source
    )
    {
        BitmapSource normalized_source = The_source;

        // Bgra32 and Pbgra32 both store 4 bytes per pixel with alpha last, which the stride and
        // byte offsets in Ensure_visible_alpha depend on. Any other format is converted to Bgra32
        // first.
        if (normalized_source.Format != PixelFormats.Bgra32 &&
            normalized_source.Format != PixelFormats.Pbgra32)
        {
            normalized_source = new FormatConvertedBitmap(
                normalized_source,
                PixelFormats.Bgra32,
                null,
                0
            );
        }

        normalized_source = Ensure_visible_alpha(normalized_source);

        // Encoding to PNG and decoding back gives a standalone BitmapImage instead of a chain of
        // converted sources.
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(normalized_source));

        using var memory_stream = new MemoryStream();
        encoder.Save(memory_stream);

        memory_stream.Position = 0;

        var normalized_bitmap = new BitmapImage();
        normalized_bitmap.BeginInit();
        normalized_bitmap.CacheOption = BitmapCacheOption.OnLoad;
        normalized_bitmap.StreamSource = memory_stream;
        normalized_bitmap.EndInit();
        normalized_bitmap.Freeze();

        return normalized_bitmap;
    }

    private static BitmapSource Ensure_visible_alpha(
        BitmapSource The_source
    )
    {
        // Four bytes per pixel. For example, a width of 100 gives a stride of 400, and a 100 by 50
        // image needs a 20000-byte buffer.
        int stride = The_source.PixelWidth * 4;

        byte[] pixels = new byte[stride * The_source.PixelHeight];
        The_source.CopyPixels(pixels, stride, 0);

        bool has_non_zero_alpha = false;
        bool has_non_black_color = false;

        // Each pixel is laid out as blue, green, red, alpha at offsets 0 to 3.
        for (int index = 0; index < pixels.Length; index += 4)
        {
            has_non_zero_alpha |= pixels[index + 3] != 0;
            has_non_black_color |= pixels[index] != 0 ||
                                   pixels[index + 1] != 0 ||
                                   pixels[index + 2] != 0;
        }

        // The source is returned unchanged if any pixel has alpha, or if every colour byte is
        // zero. Example: all alpha bytes are 0 and one pixel has red 255, so every alpha byte is
        // set to 255.
        if (has_non_zero_alpha || !has_non_black_color)
        {
            return The_source;
        }

        for (int index = 0; index < pixels.Length; index += 4)
        {
            pixels[index + 3] = byte.MaxValue;
        }

        // The result is always labelled Bgra32. With every alpha at 255, premultiplied and
        // straight colour values are the same.
        var visible_source = BitmapSource.Create(
            The_source.PixelWidth,
            The_source.PixelHeight,
            The_source.DpiX,
            The_source.DpiY,
            PixelFormats.Bgra32,
            null,
            pixels,
            stride
        );

        visible_source.Freeze();
        return visible_source;
    }
}
