using System.Windows.Media.Imaging;

namespace Calvetor.UI.Components.Chat;

/// <summary>
/// What the send area held when a send was requested: the pasted images and the typed text.
/// </summary>
public sealed class Chat_send_message_payload
{
    public IReadOnlyList<BitmapSource> Images { get; init; } = [];

    public string Text { get; init; } = string.Empty;
}
