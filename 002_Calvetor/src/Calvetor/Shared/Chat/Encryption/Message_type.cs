/*
 * Numbers message kinds from one, so a default zero names no member.
 */
namespace Calvetor.Shared.Chat.Encryption;

public enum Message_type
{
    Text = 1,
    Image = 2,
    Clear_history = 3
}
