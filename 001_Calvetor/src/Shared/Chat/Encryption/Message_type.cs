/*
 * Message kinds numbered from 1, so zero matches no member.
 */
namespace Calvetor.Shared.Chat.Encryption;

public enum Message_type
{
	Text = 1,
	Image = 2,
	Clear_history = 3
}
