// Part of the relay server stand-in: the admin commands, the polls and the chunked transport.
using System.Text;
using System.Text.Json;
using Calvetor.Shared.Chat.Configuration;
using Calvetor.Shared.Chat.Constants;
using Calvetor.Shared.Chat.Encryption;
using Command = Calvetor.Shared.Chat.Api.Json.Admin_client__to__server.Command;
using Poll = Calvetor.Shared.Chat.Api.Json.Chat_client__to__server.Poll;

namespace Calvetor_server;

public sealed class Relay
{
    private static readonly TimeSpan Peer_online_window = TimeSpan.FromSeconds(30);
    private static readonly JsonSerializerOptions Metadata_json_options = new() { WriteIndented = true };

    private readonly string metadataDirectory;
    private readonly Server_config serverConfig;
    private readonly object relayLock = new();
    private readonly Dictionary<Guid, Conversation_state> conversations = new();
    private readonly Dictionary<Guid, SortedDictionary<int, byte[]>> uploadSessions = new();
    private readonly Dictionary<Guid, List<byte[]>> downloadSessions = new();

    public Relay(string The_server_directory, Server_config The_server_config)
    {
        serverConfig = The_server_config;
        metadataDirectory = Path.Combine(The_server_directory, "Data", "Metadata", "Conversations");
        Directory.CreateDirectory(metadataDirectory);
        foreach (string Metadata_path in Directory.EnumerateFiles(metadataDirectory, "*.cfg"))
        {
            string Json = Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(Metadata_path, Encoding.UTF8)));
            Command.Conversation__metadata? Metadata = JsonSerializer.Deserialize<Command.Conversation__metadata>(Json);
            if (Metadata is not null)
            {
                conversations[Metadata.Conversation_guid] = new Conversation_state { Metadata = Metadata };
            }
        }
    }

    public Command.Receive Admin__handle(string The_body)
    {
        Command.Send Send = JsonSerializer.Deserialize<Command.Send>(The_body) ?? new();
        // The discovery call sends a flag that the admin command class does not carry.
        using JsonDocument Document = JsonDocument.Parse(The_body);
        bool Flag__validate_only = Document.RootElement.TryGetProperty("Flag__validate_only", out JsonElement Validate_only) && Validate_only.GetBoolean();

        if (Send.Admin__guid != serverConfig.Admin__guid)
        {
            return new Command.Receive { Flag__invalid_admin_api_secret = true, Message_to_admin = "Invalid admin secret." };
        }

        lock (relayLock)
        {
            if (Send.Flag__create__conversation_pair)
            {
                if (Send.Conversation_guid == Guid.Empty || conversations.ContainsKey(Send.Conversation_guid))
                {
                    return new Command.Receive { Message_to_admin = "The conversation guid is empty or already in use." };
                }

                var Metadata = new Command.Conversation__metadata
                {
                    Conversation_guid = Send.Conversation_guid,
                    Conversation__metadata__date__created = DateTime.UtcNow
                };
                conversations[Metadata.Conversation_guid] = new Conversation_state { Metadata = Metadata };
                File.WriteAllText(
                    Metadata__path(Metadata.Conversation_guid),
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(Metadata, Metadata_json_options))),
                    Encoding.UTF8);
                return new Command.Receive { Flag__success = true, Flag__conversation_created = true, Server__name = serverConfig.Server__name };
            }

            if (Send.Flag__delete__conversation)
            {
                if (!conversations.Remove(Send.Conversation_guid))
                {
                    return new Command.Receive { Message_to_admin = "The conversation does not exist." };
                }

                File.Delete(Metadata__path(Send.Conversation_guid));
                return new Command.Receive { Flag__success = true, Flag__conversation_deleted = true, Server__name = serverConfig.Server__name };
            }

            if (Send.Flag__get__conversation_list || Flag__validate_only)
            {
                return new Command.Receive
                {
                    Flag__success = true,
                    Server__name = serverConfig.Server__name,
                    Conversation__metadata = Send.Flag__get__conversation_list
                        ? conversations.Values.Select(The_state => The_state.Metadata__with_counts()).ToList()
                        : []
                };
            }
        }

        return new Command.Receive { Message_to_admin = "No admin action was requested." };
    }

    /// <summary>
    /// A body with a transport session guid is a chunk of a batched call; any other body is a
    /// single poll.
    /// </summary>
    public object Poll__handle(string The_body)
    {
        using JsonDocument Document = JsonDocument.Parse(The_body);
        if (!Document.RootElement.TryGetProperty(nameof(Poll.Transport__chunk__send.Transport__session_guid), out _))
        {
            Poll.Send Send = JsonSerializer.Deserialize<Poll.Send>(The_body)!;
            Poll.Send__and__receive__conversation_result Result = Conversation__poll(
                Send.Conversation_guid,
                Send.Client_guid,
                Send.Message is null ? [] : [Send.Message],
                Send.Flag__delete__history,
                Send.Flag__conversation__has_been_opened,
                false);
            return new Poll.Receive
            {
                Flag__success = Result.Flag__success,
                Flag__conversation_does_not_exists = Result.Flag__conversation_does_not_exists,
                Flag__history__deleted = Result.Flag__history__deleted,
                Flag__peer_online = Result.Flag__peer_online,
                Message_delivery__from_this_client_to_peer = Result.Message_delivery__from_this_client_to_peer,
                Messages = Result.Messages
            };
        }

        return Transport__chunk__handle(JsonSerializer.Deserialize<Poll.Transport__chunk__send>(The_body)!);
    }

    private Poll.Transport__chunk__receive Transport__chunk__handle(Poll.Transport__chunk__send The_chunk)
    {
        int Chunk_bytes = Network_constants.Max__transport_chunk__bytes;
        byte[] Response_bytes;
        lock (relayLock)
        {
            if (The_chunk.Flag__download_response_chunk)
            {
                if (!downloadSessions.TryGetValue(The_chunk.Transport__response_session_guid, out List<byte[]>? Download_chunks) ||
                    The_chunk.Transport__chunk_index < 0 || The_chunk.Transport__chunk_index >= Download_chunks.Count)
                {
                    return new Poll.Transport__chunk__receive { Flag__transport_session_failed = true, Message_to_client = "Unknown download chunk." };
                }

                bool Flag__last_chunk = The_chunk.Transport__chunk_index == Download_chunks.Count - 1;
                if (Flag__last_chunk)
                {
                    downloadSessions.Remove(The_chunk.Transport__response_session_guid);
                }

                return new Poll.Transport__chunk__receive
                {
                    Flag__success = true,
                    Flag__last_chunk = Flag__last_chunk,
                    Transport__response_session_guid = The_chunk.Transport__response_session_guid,
                    Transport__chunk_index = The_chunk.Transport__chunk_index,
                    Transport__response_chunk_count = Download_chunks.Count,
                    Transport__response_payload_base64 = Convert.ToBase64String(Download_chunks[The_chunk.Transport__chunk_index])
                };
            }

            if (!uploadSessions.TryGetValue(The_chunk.Transport__session_guid, out SortedDictionary<int, byte[]>? Upload_chunks))
            {
                uploadSessions[The_chunk.Transport__session_guid] = Upload_chunks = new();
            }

            // A chunk sent again after a lost reply replaces itself.
            Upload_chunks[The_chunk.Transport__chunk_index] = Convert.FromBase64String(The_chunk.Transport__payload_base64);
            if (!The_chunk.Flag__last_chunk)
            {
                return new Poll.Transport__chunk__receive { Flag__success = true, Transport__chunk_index = The_chunk.Transport__chunk_index };
            }

            uploadSessions.Remove(The_chunk.Transport__session_guid);
            if (!Upload_chunks.Keys.SequenceEqual(Enumerable.Range(0, Upload_chunks.Count)))
            {
                return new Poll.Transport__chunk__receive { Flag__transport_session_failed = true, Message_to_client = "Upload chunks are missing." };
            }

            Poll.Send__and__receive__send Request = JsonSerializer.Deserialize<Poll.Send__and__receive__send>(Upload_chunks.Values.SelectMany(The_bytes => The_bytes).ToArray())!;
            Response_bytes = JsonSerializer.SerializeToUtf8Bytes(Send__and__receive(Request));
            if (Response_bytes.Length <= Chunk_bytes)
            {
                return new Poll.Transport__chunk__receive
                {
                    Flag__success = true,
                    Flag__transport_session_completed = true,
                    Transport__response_payload_base64 = Convert.ToBase64String(Response_bytes)
                };
            }

            Guid Response_session_guid = Guid.NewGuid();
            downloadSessions[Response_session_guid] = Response_bytes.Chunk(Chunk_bytes).ToList();
            return new Poll.Transport__chunk__receive
            {
                Flag__success = true,
                Flag__transport_session_completed = true,
                Flag__response_requires_chunk_download = true,
                Transport__response_session_guid = Response_session_guid,
                Transport__response_chunk_count = downloadSessions[Response_session_guid].Count
            };
        }
    }

    private Poll.Send__and__receive__receive Send__and__receive(Poll.Send__and__receive__send The_request)
    {
        var Reply = new Poll.Send__and__receive__receive { Flag__success = true };
        foreach (Poll.Send__and__receive__conversation Conversation in The_request.Conversations)
        {
            // Messages handed out by the previous batched reply are gone once the client says it
            // got that reply, and are handed out again when it says it did not.
            if (conversations.TryGetValue(Conversation.Conversation_guid, out Conversation_state? State) &&
                State.Client__index(Conversation.Client_guid) is int Client_index)
            {
                if (!The_request.Flag__Last_call_was_received_with_success)
                {
                    State.Waiting[Client_index].InsertRange(0, State.Handed_out[Client_index]);
                }

                State.Handed_out[Client_index].Clear();
            }

            Reply.Conversations.Add(Conversation__poll(
                Conversation.Conversation_guid,
                Conversation.Client_guid,
                Conversation.Messages_to_send,
                Conversation.Flag__delete__history,
                Conversation.Flag__conversation__has_been_opened,
                true));
        }

        return Reply;
    }

    private Poll.Send__and__receive__conversation_result Conversation__poll(
        Guid The_conversation_guid,
        Guid The_client_guid,
        List<Poll.Message> The_messages_to_send,
        bool Flag__delete__history,
        bool Flag__conversation__has_been_opened,
        bool Flag__batched)
    {
        lock (relayLock)
        {
            if (!conversations.TryGetValue(The_conversation_guid, out Conversation_state? State))
            {
                return new Poll.Send__and__receive__conversation_result { Conversation_guid = The_conversation_guid, Flag__conversation_does_not_exists = true };
            }

            // The first two clients that call become client A and B; a third one is refused.
            int? Slot = State.Client__index(The_client_guid) ?? Array.IndexOf(State.Clients, Guid.Empty);
            if (Slot is not int Client_index || Client_index < 0)
            {
                return new Poll.Send__and__receive__conversation_result { Conversation_guid = The_conversation_guid };
            }

            int Peer_index = 1 - Client_index;
            State.Clients[Client_index] = The_client_guid;
            State.Last_call_utc[Client_index] = DateTime.UtcNow;

            if (Flag__delete__history)
            {
                foreach (List<Poll.Message> Messages in State.Waiting.Concat(State.Handed_out))
                {
                    Messages.Clear();
                }
            }

            if (The_messages_to_send.Count > 0)
            {
                State.Waiting[Peer_index].AddRange(The_messages_to_send);
                State.Delivery_from[Client_index] = enum__Message_delivery.Delivered_to_server;
                State.Last_sent_utc[Client_index] = DateTime.UtcNow;
            }

            List<Poll.Message> Handed_messages = [.. State.Waiting[Client_index]];
            State.Waiting[Client_index].Clear();
            if (Flag__batched)
            {
                State.Handed_out[Client_index].AddRange(Handed_messages);
            }

            // Everything the peer sent has now been taken by this client.
            if (State.Delivery_from[Peer_index] != enum__Message_delivery.None)
            {
                State.Delivery_from[Peer_index] = Flag__conversation__has_been_opened
                    ? enum__Message_delivery.Read_by_peer
                    : (enum__Message_delivery)Math.Max((int)State.Delivery_from[Peer_index], (int)enum__Message_delivery.Delivered_to_peer);
            }

            return new Poll.Send__and__receive__conversation_result
            {
                Conversation_guid = The_conversation_guid,
                Flag__success = true,
                Flag__history__deleted = Flag__delete__history,
                Flag__peer_online = DateTime.UtcNow - State.Last_call_utc[Peer_index] < Peer_online_window,
                Message_delivery__from_this_client_to_peer = State.Delivery_from[Client_index],
                Messages = Handed_messages
            };
        }
    }

    private string Metadata__path(Guid The_conversation_guid)
    {
        return Path.Combine(metadataDirectory, $"{The_conversation_guid}.cfg");
    }

    /// <summary>
    /// Index 0 is client A and index 1 client B; Waiting[i] holds the messages for client i.
    /// </summary>
    private sealed class Conversation_state
    {
        public Command.Conversation__metadata Metadata { get; init; } = new();
        public Guid[] Clients { get; } = [Guid.Empty, Guid.Empty];
        public List<Poll.Message>[] Waiting { get; } = [[], []];
        public List<Poll.Message>[] Handed_out { get; } = [[], []];
        public DateTime[] Last_call_utc { get; } = [DateTime.MinValue, DateTime.MinValue];
        public DateTime?[] Last_sent_utc { get; } = [null, null];
        public enum__Message_delivery[] Delivery_from { get; } = [enum__Message_delivery.None, enum__Message_delivery.None];

        public int? Client__index(Guid The_client_guid)
        {
            int Index = Array.IndexOf(Clients, The_client_guid);
            return Index >= 0 && The_client_guid != Guid.Empty ? Index : null;
        }

        /// <summary>
        /// A client's pending count is what it sent that its peer has not taken yet.
        /// </summary>
        public Command.Conversation__metadata Metadata__with_counts()
        {
            return new Command.Conversation__metadata
            {
                Conversation_guid = Metadata.Conversation_guid,
                Conversation__metadata__date__created = Metadata.Conversation__metadata__date__created,
                Pending_messages__count = Waiting[0].Count + Waiting[1].Count,
                Client_A__pending_message_count = Waiting[1].Count,
                Client_A__last_sent__date = Last_sent_utc[0] ?? Metadata.Client_A__last_sent__date,
                Client_B__pending_message_count = Waiting[0].Count,
                Client_B__last_sent__date = Last_sent_utc[1] ?? Metadata.Client_B__last_sent__date
            };
        }
    }
}
