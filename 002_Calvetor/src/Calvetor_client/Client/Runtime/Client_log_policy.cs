/*
 * Constants bounding client log length before trimming and the distance treated as near the bottom
 * for auto-scroll.
 */
namespace Calvetor_client.Client.Runtime;

public static class Client_log_policy
{
    public const int Maximum_characters_before_recycle = 1_500_000;

    public const int Characters_after_recycle = 1_000_000;
        
    public const double Auto_scroll_bottom_threshold = 40;
}
