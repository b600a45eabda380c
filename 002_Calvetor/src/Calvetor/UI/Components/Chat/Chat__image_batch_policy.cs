/*
 * Asks the user to confirm before sending images whose combined file size exceeds 10 MiB, and
 * returns true when sending may go ahead. Only paths that exist at call time are counted.
 */
using System.IO;
using System.Windows;
using Calvetor.UI.Components.Confirmation;

namespace Calvetor.UI.Components.Chat;

public static class Chat__image_batch_policy
{
    public const long Warning_threshold_bytes = 10 * 1024 * 1024;

    public static bool Confirm_if_large_image_batch(
        Window The_owner,
        IReadOnlyList<string> The_image_paths
    )
    {
        long total_size = 0;

        foreach (var image_path in The_image_paths)
        {
            if (File.Exists(image_path))
            {
                total_size += new FileInfo(image_path).Length;
            }
        }

        // A total exactly at the threshold, or an empty list, returns true with no dialog.
        if (total_size <= Warning_threshold_bytes)
        {
            return true;
        }

        // For example, 15728640 bytes shows as 15.0 MB. The count in the message includes missing
        // paths.
        var total_size_mb = total_size / 1024.0 / 1024.0;

        return Calvetor_confirmation.Show(
            The_owner,
            "Large image batch",
            $"You are about to send {The_image_paths.Count} images ({total_size_mb:0.0} MB). Continue?"
        );
    }
}
