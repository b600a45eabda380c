/*
 * Message delivery states, with None as the zero default.
 */
namespace Calvetor.Shared.Chat.Encryption;

public enum enum__Message_delivery
{
	None = 0,
	Delivered_to_server = 1,
	Delivered_to_peer = 2,
	Read_by_peer = 3,
	Failed_to_send = 4
}
