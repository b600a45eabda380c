/*
 * Turns images into JPEG bytes that fit the client's image message size limit, and turns Base64
 * JPEG message content back into a frozen WPF bitmap. Preparing an image first scales it so its
 * longer side is at most 3000 pixels, then encodes it at falling JPEG quality until the result
 * fits, and throws if none does.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Calvetor.Shared.Chat.Constants;

namespace Calvetor_client.Client.Images;

public static class Image_message_processor
{
    private const int Jpeg_quality_initial = 100;
    private const int Jpeg_quality_minimum = 50;
    private const int Jpeg_quality_step = 5;
    private const int Maximum_image_side_pixel_count = 3000;

    /// <summary>
    /// The image is decoded in full when created (OnLoad), ignoring embedded colour profiles, and
    /// then goes through the same scaling and encoding as a bitmap argument.
    /// </summary>
    public static byte[] Images__prepare_jpg_message(string The_image_path)
    {
        return Images__prepare_jpg_message(BitmapFrame.Create(
            new Uri(The_image_path),
            BitmapCreateOptions.IgnoreColorProfile,
            BitmapCacheOption.OnLoad));
    }

    public static byte[] Images__prepare_jpg_message(BitmapSource The_bitmap_source)
    {
        var original_width = The_bitmap_source.PixelWidth;
        var original_height = The_bitmap_source.PixelHeight;
        var scale = Images__calculate_scale(original_width, original_height);
        BitmapSource working_source = The_bitmap_source;

        if (scale < 1)
        {
            working_source = new TransformedBitmap(
                The_bitmap_source,
                new ScaleTransform(scale, scale));
        }

        // Quality runs 100, 95, down to 50, so there are at most eleven encodes; the first result
        // within the limit is returned, which means an image that fits at once comes back at
        // quality 100.
        for (var quality = Jpeg_quality_initial; quality >= Jpeg_quality_minimum; quality -= Jpeg_quality_step)
        {
            var jpg_bytes = Images__encode_jpg(working_source, quality);
            if (jpg_bytes.Length <= Client_constants.Max__image_message__bytes)
            {
                return jpg_bytes;
            }
        }

        throw new InvalidOperationException("Image could not be compressed to <= 2 MB JPG.");
    }

    public static BitmapImage Images__bitmap_from_jpg_base64(string Message_content)
    {
        var jpgBytes = Convert.FromBase64String(Message_content);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, and Freeze makes the image read-only so it
        // can be used from threads other than the one that created it.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(jpgBytes);
        image.EndInit();
        image.Freeze();
        return image;
    }

    private static double Images__calculate_scale(int The_width, int The_height)
    {
        var maximum_side = Math.Max(The_width, The_height);
        if (maximum_side <= Maximum_image_side_pixel_count)
        {
            return 1d;
        }

        // Example: 6000×4000 gives 3000/6000 = 0.5, so both sides are halved to 3000×2000 and the
        // aspect ratio is kept.
        return Maximum_image_side_pixel_count / (double)maximum_side;
    }

    private static byte[] Images__encode_jpg(BitmapSource The_bitmap_source, int The_quality)
    {
        var encoder = new JpegBitmapEncoder
        {
            QualityLevel = The_quality
        };
        encoder.Frames.Add(BitmapFrame.Create(The_bitmap_source));
        using (var outputStream = new MemoryStream())
        {
            encoder.Save(outputStream);
            return outputStream.ToArray();
        }
    }
}
