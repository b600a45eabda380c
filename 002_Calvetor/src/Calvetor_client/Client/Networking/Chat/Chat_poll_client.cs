/*
 * Exchanges chat data with a server's /poll endpoint over plain HTTP at an onion address, routed
 * through a SOCKS5 proxy on a loopback port. The single-conversation poll posts one JSON Send and
 * reads back one Receive. The multi-conversation exchange serializes its payload, uploads it as
 * Base64 chunks under one transport session GUID, and then either decodes the response carried in
 * the final chunk reply or downloads it chunk by chunk while reporting progress. Every chunk
 * request in the exchange goes through a retry wrapper allowing three attempts. Each public call
 * creates and disposes its own HttpClient, and the instance keeps no state between calls.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using Calvetor.Shared.Chat.Api.Json.Chat_client__to__server.Poll;
using Calvetor.Shared.Chat.Configuration;
using Calvetor.Shared.Chat.Constants;

namespace Calvetor_client.Client.Networking.Chat;

public sealed class Chat_poll_client : IDisposable
{
    public  Chat_poll_client() { }
    private static readonly JsonSerializerOptions Json_options = new()
    {
        WriteIndented = false
    };

    /// <summary>
    /// Builds a Send from the config's conversation and client GUIDs plus the given flags and
    /// message, with an empty API secret. A reply body that is JSON null becomes a failed Receive
    /// with no messages, while a body that is not JSON makes Deserialize throw to the caller.
    /// </summary>
    public async Task<Receive> Chat__poll_async(
        Conversation_config The_conversation_config,
        int The_client_local_tor_port,
        Message Message,
        bool Flag__delete__history,
        bool Flag__conversation__has_been_opened,
        CancellationToken The_cancellation_token)
    {
        var body = JsonSerializer.Serialize(new Send
        {
            Api_secret_guid = Guid.Empty,
            Conversation_guid = The_conversation_config.conversation__guid,
            Client_guid = The_conversation_config.conversation__client__guid,
            Flag__delete__history = Flag__delete__history,
            Flag__conversation__has_been_opened = Flag__conversation__has_been_opened,
            Message = Message
        }, Json_options);

        using var content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
        
        var onion_address = The_conversation_config.Server__onion_address.Trim();
        // Trim keeps whitespace stored around the onion address out of the URL.
        var url = "http://" + onion_address + ":" + Network_constants.Server__port + "/poll";

        // A fresh client per call means each request uses the given proxy port and the 15-second
        // timeout.
        using var httpClient = Chat__create_tor_http_client(The_client_local_tor_port);
        using var response = await httpClient.PostAsync(url, content, The_cancellation_token);
        var response_json = await response.Content.ReadAsStringAsync(The_cancellation_token);

        var result = JsonSerializer.Deserialize<Receive>(response_json, Json_options);
        if (result == null)
        {
            result = new Receive
            {
                Flag__success = false,
                Messages = []
            };
        }

        return result;
    }

    public async Task<Send__and__receive__receive> Chat__send__and__receive_async(
        string Server__onion_address,
        int The_client_local_tor_port,
        bool Flag__Last_call_was_received_with_success,
        List<Send__and__receive__conversation> Conversations,
        Action<int, int>? Receive_progress_updated,
        CancellationToken The_cancellation_token)
    {
        var sendPayload = new Send__and__receive__send
        {
            Api_secret_guid = Guid.Empty,
            Flag__Last_call_was_received_with_success = Flag__Last_call_was_received_with_success,
            Conversations = Conversations
        };
        var onion_address = Server__onion_address.Trim();
        var url = "http://" + onion_address + ":" + Network_constants.Server__port + "/poll";
        using var httpClient = Chat__create_tor_http_client(The_client_local_tor_port);
        // The payload is serialized once to UTF-8 bytes and then sliced by byte count, so a
        // multi-byte character can be split across two chunks; only the rejoined bytes form valid
        // UTF-8.
        var requestBytes = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(sendPayload, Json_options));
        var transportSessionGuid = Guid.NewGuid();
        // The do-while body runs at least once, and the retry call either returns a successful
        // reply or throws, so this default is always replaced before it is read.
        var finalChunkResponse = new Transport__chunk__receive
        {
            Flag__success = false,
            Flag__transport_session_failed = true,
            Message_to_client = "Transport request did not complete."
        };
        var offset = 0;
        var chunkIndex = 0;
        // Example: with a chunk limit of 1000 bytes and a 2500-byte payload, chunks 0, 1 and 2
        // carry 1000, 1000 and 500 bytes, and only chunk 2 has Flag__last_chunk set. An empty
        // payload still sends one zero-length chunk marked last.
        do
        {
            var chunkLength = Math.Min(Network_constants.Max__transport_chunk__bytes, requestBytes.Length - offset);
            var chunkPayload = new byte[chunkLength];
            Array.Copy(requestBytes, offset, chunkPayload, 0, chunkLength);
            offset += chunkLength;
            var chunkRequest = new Transport__chunk__send
            {
                Transport__session_guid = transportSessionGuid,
                Transport__chunk_index = chunkIndex,
                Flag__last_chunk = offset >= requestBytes.Length,
                Transport__payload_base64 = Convert.ToBase64String(chunkPayload)
            };
            // Only the reply to the last chunk is kept; earlier replies count only in that a
            // failed one makes the retry wrapper throw and end the upload.
            finalChunkResponse = await Chat__send_transport_chunk_with_retry_async(
                httpClient,
                url,
                chunkRequest,
                The_cancellation_token);
            chunkIndex++;
        }
        while (offset < requestBytes.Length);

        var responseBytes = await Chat__read_transport_response_bytes_async(
            httpClient,
            url,
            finalChunkResponse,
            Receive_progress_updated,
            The_cancellation_token);
        var responseJson = System.Text.Encoding.UTF8.GetString(responseBytes);
        // A JSON null body becomes a failed result with no conversations; malformed JSON throws to
        // the caller.
        var response = JsonSerializer.Deserialize<Send__and__receive__receive>(responseJson, Json_options);
        if (response == null)
        {
            response = new Send__and__receive__receive
            {
                Flag__success = false,
                Conversations = []
            };
        }

        return response;
    }

    /// <summary>
    /// Number of tries for each chunk request, for both upload and download chunks.
    /// </summary>
    private const int TransportMaximumAttempts = 3;

    private static async Task<byte[]> Chat__read_transport_response_bytes_async(
        HttpClient The_http_client,
        string The_url,
        Transport__chunk__receive The_final_chunk_response,
        Action<int, int>? Receive_progress_updated,
        CancellationToken The_cancellation_token)
    {
        // Failure flags on the final upload reply become an exception carrying the server's
        // message.
        if (!The_final_chunk_response.Flag__success ||
            The_final_chunk_response.Flag__transport_session_failed)
        {
            throw new InvalidOperationException(The_final_chunk_response.Message_to_client);
        }

        // When no chunked download is needed, the whole response comes inline as Base64 in the
        // final upload reply.
        if (!The_final_chunk_response.Flag__response_requires_chunk_download)
        {
            return Convert.FromBase64String(The_final_chunk_response.Transport__response_payload_base64);
        }

        if (The_final_chunk_response.Transport__response_session_guid == Guid.Empty)
        {
            throw new InvalidOperationException("Transport response session was not returned.");
        }

        using var responseStream = new MemoryStream();
        var isResponseComplete = false;
        var chunkIndex = 0;
        // A negative count is raised to 0. The count serves only progress reporting, since the
        // loop ends on the server's last-chunk flag and not on this count.
        var responseChunkCount = Math.Max(0, The_final_chunk_response.Transport__response_chunk_count);
        while (!isResponseComplete)
        {
            var downloadChunkRequest = new Transport__chunk__send
            {
                Transport__session_guid = Guid.NewGuid(),
                Flag__download_response_chunk = true,
                Transport__chunk_index = chunkIndex,
                Transport__response_session_guid = The_final_chunk_response.Transport__response_session_guid
            };
            var downloadChunkResponse = await Chat__send_transport_chunk_with_retry_async(
                The_http_client,
                The_url,
                downloadChunkRequest,
                The_cancellation_token);
            if (!downloadChunkResponse.Flag__success ||
                downloadChunkResponse.Flag__transport_session_failed)
            {
                throw new InvalidOperationException(downloadChunkResponse.Message_to_client);
            }
            var responseChunkBytes = Convert.FromBase64String(downloadChunkResponse.Transport__response_payload_base64);
            await responseStream.WriteAsync(responseChunkBytes, The_cancellation_token);
            // The largest count seen so far is kept, so the total never shrinks between chunks.
            // Progress goes out only when more than one chunk is expected, as (chunks received,
            // total), for example (1, 4), (2, 4), (3, 4), (4, 4).
            responseChunkCount = Math.Max(
                responseChunkCount,
                downloadChunkResponse.Transport__response_chunk_count);
            if (responseChunkCount > 1)
            {
                Receive_progress_updated?.Invoke(chunkIndex + 1, responseChunkCount);
            }
            // Completion depends only on the server's Flag__last_chunk; chunks are appended in
            // request order.
            isResponseComplete = downloadChunkResponse.Flag__last_chunk;
            chunkIndex++;
        }

        return responseStream.ToArray();
    }

    private static async Task<Transport__chunk__receive> Chat__send_transport_chunk_with_retry_async(
        HttpClient The_http_client,
        string The_url,
        Transport__chunk__send The_transport_chunk,
        CancellationToken The_cancellation_token)
    {
        Exception? lastException = null;
        // Attempts run from 1 to 3. A reply with failure flags counts as a failed attempt just
        // like a thrown exception, the attempt after it follows at once, and the last failure
        // becomes the inner exception of the final error.
        for (var attempt = 1; attempt <= TransportMaximumAttempts; attempt++)
        {
            try
            {
                var response = await Chat__send_transport_chunk_async(
                    The_http_client,
                    The_url,
                    The_transport_chunk,
                    The_cancellation_token);
                if (response.Flag__success && !response.Flag__transport_session_failed)
                {
                    return response;
                }

                lastException = new InvalidOperationException(response.Message_to_client);
            }
            // Only the caller's own cancellation ends the attempts; the client's timeout also
            // surfaces as a cancellation and is retried like any other failure.
            catch (OperationCanceledException) when (The_cancellation_token.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception exception)
            {
                lastException = exception;
            }
        }

        throw new InvalidOperationException(
            $"Transport chunk failed after {TransportMaximumAttempts} attempts: {lastException?.Message}",
            lastException);
    }

    private static async Task<Transport__chunk__receive> Chat__send_transport_chunk_async(
        HttpClient The_http_client,
        string The_url,
        Transport__chunk__send The_transport_chunk,
        CancellationToken The_cancellation_token)
    {
        var requestBody = JsonSerializer.Serialize(The_transport_chunk, Json_options);
        using var content = new StringContent(requestBody, System.Text.Encoding.UTF8, "application/json");
        using var response = await The_http_client.PostAsync(The_url, content, The_cancellation_token);
        var responseJson = await response.Content.ReadAsStringAsync(The_cancellation_token);
        // A JSON null body becomes a session-failed reply, so the retry wrapper counts it as a
        // failed attempt and does not pass null on.
        var transportResponse = JsonSerializer.Deserialize<Transport__chunk__receive>(
            responseJson,
            Json_options);
        if (transportResponse == null)
        {
            transportResponse = new Transport__chunk__receive
            {
                Flag__success = false,
                Flag__transport_session_failed = true,
                Message_to_client = "Invalid transport chunk response."
            };
        }

        return transportResponse;
    }

    public void Dispose()
    {
    }

    public static HttpClient Chat__create_tor_http_client(
        int The_client_local_tor_port)
    {
        // Requests go through a SOCKS5 proxy on the loopback address, and only the port changes
        // between calls.
        var proxy_url = $"socks5://127.0.0.1:{The_client_local_tor_port}";

        var handler = new HttpClientHandler
        {
            Proxy = new System.Net.WebProxy(proxy_url),
            UseProxy = true
        };

        return new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(15),
        };
    }
}
