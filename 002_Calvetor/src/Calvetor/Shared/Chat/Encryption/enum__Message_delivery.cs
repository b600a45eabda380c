/*
 * Lists delivery states of a message; None is zero and so the default.
 */
namespace Calvetor.Shared.Chat.Encryption;


public enum enum__Message_delivery
{
    None,
    Delivered_to_server,
    Delivered_to_peer,
    Read_by_peer,
    Failed_to_send,
    Created_locally,
    Queued_for_send
}
