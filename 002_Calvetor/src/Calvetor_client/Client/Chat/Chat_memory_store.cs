/*
 * Keeps chat messages in memory, grouped by conversation guid, behind one lock so adds, reads,
 * clears and delivery updates can come from different threads. A conversation's list is created on
 * its first add and dropped as a whole by a clear. Reads hand back a copy of the list, so callers
 * can enumerate it without holding the lock. Delivery updates only raise the state of local
 * messages, skipping the ones the caller excludes and the ones in states this update must not
 * touch.
 */
using Calvetor.Shared.Chat.Encryption;
using System.Collections.Generic;
using System.Linq;

namespace Calvetor_client.Client.Chat;

public sealed class Chat_memory_store
{
    private readonly object messageLock = new();
    /// <summary>
    /// One list per conversation, kept in the order messages were added.
    /// </summary>
    private readonly Dictionary<System.Guid, List<Chat_memory_message>> messagesByConversation = new();

    public void Chat__message__add(
        System.Guid The_conversation_guid,
        Chat_memory_message The_message
    )
    {
        lock (messageLock)
        {
            // The first message for a guid creates its list and stores it under that guid.
            if (!messagesByConversation.TryGetValue(
                    The_conversation_guid,
                    out List<Chat_memory_message>? conversation_messages
                ))
            {
                conversation_messages = new List<Chat_memory_message>();
                messagesByConversation[The_conversation_guid] = conversation_messages;
            }

            conversation_messages.Add(The_message);
        }
    }

    public IReadOnlyList<Chat_memory_message> Chat__messages__get(
        System.Guid The_conversation_guid
    )
    {
        lock (messageLock)
        {
            // ToList builds a new list holding the same message objects. Later adds do not show up
            // in the caller's list, but later delivery changes to those messages do. An unknown
            // guid gives an empty list, not null.
            return messagesByConversation.TryGetValue(
                The_conversation_guid,
                out List<Chat_memory_message>? conversation_messages
            )
                ? conversation_messages.ToList()
                : new List<Chat_memory_message>();
        }
    }

    public void Chat__messages__clear(System.Guid The_conversation_guid)
    {
        lock (messageLock)
        {
            // Removing a guid that is not present just returns false, and that result is
            // discarded.
            _ = messagesByConversation.Remove(The_conversation_guid);
        }
    }

    public void Chat__messages__update_outgoing_delivery(
        System.Guid The_conversation_guid,
        enum__Message_delivery The_message_delivery,
        IReadOnlyCollection<Chat_memory_message> The_messages_to_exclude
    )
    {
        lock (messageLock)
        {
            // A bulk update never applies the Created_locally, Queued_for_send or Failed_to_send
            // states, and it does nothing for an unknown conversation.
            if (The_message_delivery is enum__Message_delivery.Created_locally
                    or enum__Message_delivery.Queued_for_send
                    or enum__Message_delivery.Failed_to_send
                || !messagesByConversation.TryGetValue(
                    The_conversation_guid,
                    out List<Chat_memory_message>? conversation_messages
                ))
            {
                return;
            }

            foreach (Chat_memory_message conversation_message in conversation_messages)
            {
                // Excluded messages are compared by reference, because the message class does not
                // override equality. Messages that were never sent or failed keep their state; a
                // message still waiting in the send queue is at None.
                if (!conversation_message.Flag__local
                    || The_messages_to_exclude.Contains(conversation_message)
                    || conversation_message.Message_delivery is enum__Message_delivery.None
                        or enum__Message_delivery.Created_locally
                        or enum__Message_delivery.Failed_to_send)
                {
                    continue;
                }

                // The enum is compared by its numeric value and only ever raised, so a late or
                // repeated update that carries a lower value cannot move a message back.
                if (The_message_delivery > conversation_message.Message_delivery)
                {
                    conversation_message.Message_delivery = The_message_delivery;
                }
            }
        }
    }
}

/// <summary>
/// A mutable record shared by the store and the send queue. Created_utc defaults to the moment the
/// object is constructed.
/// </summary>
public sealed class Chat_memory_message
{
    public Message_type Message_type { get; set; }

    public string Message_content { get; set; } = string.Empty;

    public bool Flag__local { get; set; }

    public enum__Message_delivery Message_delivery { get; set; }

    public System.DateTime Created_utc { get; set; } = System.DateTime.UtcNow;
}
