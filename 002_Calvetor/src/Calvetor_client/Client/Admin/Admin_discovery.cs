/*
 * Looks up which onion servers accept one of the stored admin GUIDs, probing each one over Tor and
 * reporting progress through a callback. The conversation configs that carry an admin GUID are
 * grouped by server address. Each GUID is then POSTed to that server's /admin endpoint with a
 * validate-only flag, and the outcome becomes a grant, removal or completion message. Servers that
 * cannot be reached are retried every two minutes until they answer or the run is cancelled. A run
 * starts with Discover__admin_rights, which cancels any earlier run, and Dispose cancels the
 * current one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Calvetor.Shared.Chat.Configuration;
using Calvetor.Shared.Chat.Constants;
using Calvetor_client.Admin;
using Calvetor_client.Client.Conversations;
using Calvetor_client.Client.Networking.Chat;

namespace Calvetor_client.Client.Admin;
    public sealed class Admin_discovery : IDisposable
    {
        private readonly Conversation_repository conversationRepository;
        private readonly Func<CancellationToken, Task<bool>> ensureTorReady;
        private readonly Func<int> getClientLocalTorPort;
        private readonly Action<string> log;
        /// <summary>
        /// Receives every progress message: the candidate server list, a granted access, a removal
        /// for a rejected GUID, and the completion flag.
        /// </summary>
        private readonly Action<Admin_discovery_update> update;
        /// <summary>
        /// Guards the swap of the cancellation source so that concurrent Discover and Dispose calls
        /// never cancel or dispose the same source twice.
        /// </summary>
        private readonly object discoveryLock = new object();
        private static readonly TimeSpan Validation_timeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Pause between retry rounds for servers that did not respond.
        /// </summary>
        private static readonly TimeSpan Retry_unreachable_server_after = TimeSpan.FromMinutes(2);

        private static readonly JsonSerializerOptions Json_options = new JsonSerializerOptions
        {
            WriteIndented = false
        };

        /// <summary>
        /// Cancellation source of the run in progress; null before the first run and after Dispose.
        /// </summary>
        private CancellationTokenSource? discoveryCancellationTokenSource;

        public Admin_discovery(
            Conversation_repository The_conversation_repository,
            Func<CancellationToken, Task<bool>> The_ensure_tor_ready,
            Func<int> The_get_client_local_tor_port,
            Action<string> The_log,
            Action<Admin_discovery_update> The_update)
        {
            conversationRepository = The_conversation_repository;
            ensureTorReady = The_ensure_tor_ready;
            getClientLocalTorPort = The_get_client_local_tor_port;
            log = The_log;
            update = The_update;
        }

        /// <summary>
        /// Fire-and-forget: the caller returns at once, and all errors are handled inside the
        /// background run rather than surfaced here.
        /// </summary>
        public void Discover__admin_rights()
        {
            lock (discoveryLock)
            {
                discoveryCancellationTokenSource?.Cancel();
                discoveryCancellationTokenSource?.Dispose();
                discoveryCancellationTokenSource = new CancellationTokenSource();
                // The lambda captures this local instead of the field, so a later call that
                // replaces the field does not redirect this run to another token.
                var cancellationTokenSource = discoveryCancellationTokenSource;
                _ = Task.Run(() => Discover__admin_rights__run_async(cancellationTokenSource.Token));
            }
        }

        public void Dispose()
        {
            lock (discoveryLock)
            {
                discoveryCancellationTokenSource?.Cancel();
                discoveryCancellationTokenSource?.Dispose();
                discoveryCancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Unexpected failures are logged and still end with a completion message, while
        /// cancellation ends silently with no message.
        /// </summary>
        private async Task Discover__admin_rights__run_async(CancellationToken The_cancellation_token)
        {
            try
            {
                var conversations = conversationRepository.Conversations__load_all();
                // Blank or null addresses are filtered out before Trim is called. Because grouping
                // ignores case, " abc.onion" and "ABC.onion" fall into one group whose key is the
                // first trimmed spelling seen, with both configs in its list.
                var candidates = conversations
                    .Where(The_conversation => The_conversation.Conversation_config.Admin__guid.HasValue)
                    .Where(The_conversation => !string.IsNullOrWhiteSpace(The_conversation.Conversation_config.Server__onion_address))
                    .GroupBy(The_conversation => The_conversation.Conversation_config.Server__onion_address.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        The_group => The_group.Key,
                        The_group => The_group.Select(The_conversation => The_conversation.Conversation_config).ToList(),
                        StringComparer.OrdinalIgnoreCase);

                // With no candidates, an empty list and completion are reported together, so the
                // listener still receives a completed message.
                if (candidates.Count == 0)
                {
                    log($"Admin discovery skipped: no Admin__guid found in {conversations.Count} conversation config(s).");
                    update(new Admin_discovery_update
                    {
                        Candidate_server_onion_addresses = [],
                        Flag__completed = true
                    });
                    return;
                }

                // Tells the listener which servers will be probed before any result arrives.
                log($"Admin discovery: started with {candidates.Count} candidate server(s).");
                update(new Admin_discovery_update
                {
                    Candidate_server_onion_addresses = [.. candidates.Keys]
                });

                var unreachableCandidates = new Dictionary<string, List<Conversation_config>>(StringComparer.OrdinalIgnoreCase);
                await Discover__admin_rights__validate_candidates_async(candidates, unreachableCandidates, false, The_cancellation_token);
                // Completion is signalled after the first pass, even though unreachable servers
                // may still be retried in the background afterwards.
                update(new Admin_discovery_update
                {
                    Flag__completed = true
                });

                // The loop ends once every server has answered or cancellation is requested; a
                // cancelled Task.Delay throws OperationCanceledException, which the outer catch
                // absorbs.
                while (unreachableCandidates.Count > 0 && !The_cancellation_token.IsCancellationRequested)
                {
                    await Task.Delay(Retry_unreachable_server_after, The_cancellation_token);
                    // Iterates over a copy because the validation pass removes entries from
                    // unreachableCandidates, and changing a dictionary while enumerating it would
                    // throw.
                    var retryCandidates = new Dictionary<string, List<Conversation_config>>(unreachableCandidates, StringComparer.OrdinalIgnoreCase);
                    await Discover__admin_rights__validate_candidates_async(retryCandidates, unreachableCandidates, true, The_cancellation_token);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                log("Admin discovery failed: " + ex.Message);
                update(new Admin_discovery_update
                {
                    Flag__completed = true
                });
            }
        }

        /// <summary>
        /// Each server's GUIDs are tried in order. The loop stops at the first unreachable result,
        /// which marks the whole server unreachable, or at the first accepted GUID. A rejected GUID
        /// sends a removal and moves on to the next GUID.
        /// </summary>
        private async Task Discover__admin_rights__validate_candidates_async(
            Dictionary<string, List<Conversation_config>> The_candidates,
            Dictionary<string, List<Conversation_config>> The_unreachable_candidates,
            bool Flag__retry,
            CancellationToken The_cancellation_token)
        {
            foreach (var candidate in The_candidates)
            {
                The_cancellation_token.ThrowIfCancellationRequested();
                foreach (var conversationConfig in candidate.Value)
                {
                    if (!conversationConfig.Admin__guid.HasValue)
                    {
                        continue;
                    }

                    // Tor readiness is checked before every request; if Tor is not ready, the
                    // server is marked unreachable and retried in a later round.
                    if (!await ensureTorReady(The_cancellation_token))
                    {
                        // Assigning through the indexer makes marking a server that is already
                        // listed harmless.
                        The_unreachable_candidates[candidate.Key] = candidate.Value;
                        Discover__admin_rights__log_unreachable(candidate.Key, Flag__retry);
                        break;
                    }

                    var validationResult = await Discover__admin_rights__validate_one_async(
                        candidate.Key,
                        conversationConfig.Admin__guid.Value,
                        getClientLocalTorPort(),
                        The_cancellation_token
                    );
                    if (!validationResult.Flag__server_reached)
                    {
                        The_unreachable_candidates[candidate.Key] = candidate.Value;
                        Discover__admin_rights__log_unreachable(candidate.Key, Flag__retry);
                        break;
                    }

                    // Any answer, including a rejection, clears the server from the retry set.
                    The_unreachable_candidates.Remove(candidate.Key);
                    if (Flag__retry)
                    {
                        log("Server did finally respond to admin discovery.");
                    }

                    if (validationResult.Flag__success)
                    {
                        update(new Admin_discovery_update
                        {
                            Server__onion_address = candidate.Key,
                            Admin_server_access = new Admin_server_access
                            {
                                Server__name = validationResult.Server__name,
                                Server__onion_address = candidate.Key,
                                Admin__guid = conversationConfig.Admin__guid.Value,
                                Client__local_tor__port = getClientLocalTorPort()
                            }
                        });
                        // The first accepted GUID wins, and any remaining GUIDs for this server
                        // are not probed. For example, with GUIDs [A rejected, B accepted] the
                        // listener receives a removal followed by a grant.
                        break;
                    }

                    // The server answered but did not accept this GUID, so any access previously
                    // granted for this server is withdrawn.
                    update(new Admin_discovery_update
                    {
                        Server__onion_address = candidate.Key,
                        Flag__remove_server_access = true
                    });
                }
            }
        }

        /// <summary>
        /// Returns Flag__server_reached = false for any failure except cancellation by the caller,
        /// so the caller can treat the result simply as answered or not.
        /// </summary>
        private async Task<Admin_validation_result> Discover__admin_rights__validate_one_async(
            string The_server_onion_address,
            Guid The_admin_guid,
            int The_client_local_tor_port,
            CancellationToken The_cancellation_token)
        {
            try
            {
                // A linked source ends the request when either the caller cancels or ten seconds
                // pass.
                using var timeoutCancellation = CancellationTokenSource.CreateLinkedTokenSource(The_cancellation_token);
                timeoutCancellation.CancelAfter(Validation_timeout);
                using var httpClient = Chat_poll_client.Chat__create_tor_http_client(The_client_local_tor_port);
                var request_json = JsonSerializer.Serialize(
                    new
                    {
                        Admin__guid = The_admin_guid,
                        Flag__validate_only = true
                    },
                    Json_options
                );
                using var content = new StringContent(request_json, Encoding.UTF8, "application/json");
                // The admin endpoint is always on the onion service port over plain HTTP to the
                // onion address.
                var requestUri = "http://" + The_server_onion_address + ":" + Network_constants.Server__port + "/admin";

                using var response = await httpClient.PostAsync(requestUri, content, timeoutCancellation.Token);
                var response_json = await response.Content.ReadAsStringAsync(timeoutCancellation.Token);
                // The body is parsed whatever the HTTP status code. A non-JSON body throws and is
                // reported as an unreachable server.
                using var document = JsonDocument.Parse(response_json);

                // A missing Flag__success reads as false, and a missing or null Server__name
                // becomes empty. A Flag__success that is not a boolean makes GetBoolean throw,
                // which is treated as unreachable.
                return new Admin_validation_result
                {
                    Flag__server_reached = true,
                    Flag__success = document.RootElement.TryGetProperty("Flag__success", out var flag_success_element) && flag_success_element.GetBoolean(),
                    Server__name = document.RootElement.TryGetProperty("Server__name", out var server_name_element)
                        ? server_name_element.GetString() ?? string.Empty
                        : string.Empty
                };
            }
            catch (OperationCanceledException) when (The_cancellation_token.IsCancellationRequested)
            {
                // Only cancellation by the caller propagates; a timeout leaves the caller's token
                // uncancelled and falls through to the general catch.
                throw;
            }
            catch
            {
                // Network errors, timeouts and malformed responses all count as not reached, so
                // the server is queued for retry.
                return new Admin_validation_result
                {
                    Flag__server_reached = false
                };
            }
        }

        /// <summary>
        /// Logs only on the first pass, so retry rounds do not repeat the message every two
        /// minutes.
        /// </summary>
        private void Discover__admin_rights__log_unreachable(string The_server_onion_address, bool Flag__retry)
        {
            if (!Flag__retry)
            {
                log("Did not reach server for admin discovery. Will keep trying...");
            }
        }

        /// <summary>
        /// Outcome of one probe: whether the server answered, whether it accepted the GUID, and the
        /// server name it sent back.
        /// </summary>
        private sealed class Admin_validation_result
        {
            public bool Flag__server_reached { get; set; }
            public bool Flag__success { get; set; }
            public string Server__name { get; set; } = string.Empty;
        }
    }

    /// <summary>
    /// One progress message; which fields are set depends on the kind of message, and unset fields
    /// keep their defaults.
    /// </summary>
    public sealed class Admin_discovery_update
    {
        /// <summary>
        /// Empty for list and completion messages, which do not concern a single server.
        /// </summary>
        public string Server__onion_address { get; set; } = string.Empty;
        public Admin_server_access? Admin_server_access { get; set; }
        public List<string>? Candidate_server_onion_addresses { get; set; }
        /// <summary>
        /// Set when a reachable server rejected a GUID, so the listener drops access for this
        /// address.
        /// </summary>
        public bool Flag__remove_server_access { get; set; }
        public bool Flag__completed { get; set; }
    }
