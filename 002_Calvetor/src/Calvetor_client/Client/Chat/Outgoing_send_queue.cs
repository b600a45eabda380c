/*
 * Holds encrypted outgoing messages together with their local message until they can be sent. A
 * counter under the shared lock numbers each item as it is enqueued. Dequeue takes every item for
 * a given set of conversations at once, removes them, and returns them in enqueue order.
 */
using Chat_client__to__server = Calvetor.Shared.Chat.Api.Json.Chat_client__to__server;
using System.Collections.Generic;
using System.Linq;

namespace Calvetor_client.Client.Chat;

public sealed class Outgoing_send_queue
{
    private readonly object queueLock = new();
    private readonly List<Outgoing_send_queue_item> queuedItems = new();
    /// <summary>
    /// It is pre-incremented, so the first item gets 1.
    /// </summary>
    private long nextCreationOrder;

    public void Enqueue(
        System.Guid Conversation_guid,
        Chat_memory_message Local_message,
        Chat_client__to__server.Poll.Message Encrypted_payload
    )
    {
        lock (queueLock)
        {
            queuedItems.Add(new Outgoing_send_queue_item
            {
                conversation__guid = Conversation_guid,
                Local_message = Local_message,
                Encrypted_payload = Encrypted_payload,
                Creation_order = ++nextCreationOrder
            });
        }
    }

    public List<Outgoing_send_queue_item> Dequeue_for_conversations(
        IReadOnlySet<System.Guid> Conversation_guids
    )
    {
        lock (queueLock)
        {
            // Selects the items for the requested conversations and sorts them by enqueue number;
            // other conversations' items stay queued.
            List<Outgoing_send_queue_item> ready_items = queuedItems
                .Where(The_item => Conversation_guids.Contains(The_item.conversation__guid))
                .OrderBy(The_item => The_item.Creation_order)
                .ToList();

            // When nothing matches, the list is left untouched.
            if (ready_items.Count == 0)
            {
                return new List<Outgoing_send_queue_item>();
            }

            // Runs under the same lock as the selection with the same predicate, so the removed
            // items are exactly the returned ones.
            _ = queuedItems.RemoveAll(The_item =>
                Conversation_guids.Contains(The_item.conversation__guid)
            );

            return ready_items;
        }
    }
}

public sealed class Outgoing_send_queue_item
{
    public System.Guid conversation__guid { get; set; }

    public Chat_memory_message Local_message { get; set; } = new();

    public Chat_client__to__server.Poll.Message Encrypted_payload { get; set; } = new();

    public long Creation_order { get; set; }
}
