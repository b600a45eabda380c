/*
 * Runs the chat client's main window. It loads and repairs the local config, builds the
 * conversation list, and draws each conversation from an in-memory message store, with a log view
 * and an admin panel shown in place of the chat when chosen. Outgoing text and images are
 * encrypted, stored with a pending delivery state and queued; a five-second timer and each send
 * start a pass that starts Tor if needed, sends one batched request per server and processes the
 * replies. The shared isPolling flag keeps passes from overlapping, and a failure policy restarts
 * Tor or pauses passes after repeated failures, while server and peer status dictionaries drive
 * each list item's status, the title and the window icon.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Calvetor.Shared.Chat.Api.Json;
using Calvetor.Shared.Chat.Configuration;
using Calvetor.Shared.Chat.Constants;
using Calvetor.Shared.Chat.Encryption;
using static Calvetor.UI.Components.Chat.Chat__image_batch_policy;
using Calvetor.UI.Components.Chat;
using Calvetor.UI.Components.Confirmation;
using Calvetor.UI.Windowing;
using Calvetor_client.Admin;
using Calvetor_client.Client.Admin;
using Calvetor_client.Client.Chat;
using Calvetor_client.Client.Conversations;
using Calvetor_client.Client.Images;
using Calvetor_client.Client.Networking.Chat;
using Calvetor_client.Client.Networking.Tor;
using Calvetor_client.Client.Runtime;
using Calvetor_client.Client.Sound;
using Calvetor.Shared.Logging;
using Calvetor.UI.Components.Label;
using Calvetor.UI.Components.Buttons_left_area;
using System.Threading;
using System.Threading.Tasks;

using Calvetor.UI.Components.Button;
using Calvetor_client.Client.Components.UI.Conversation;
using Calvetor_client.Client.Server_status;
using Calvetor.UI.Components.Input;
using Poll = Calvetor.Shared.Chat.Api.Json.Chat_client__to__server.Poll;

namespace Calvetor_client
{
    /// <summary>
    /// Main client shell. Loads local configuration, owns UI state, coordinates polling, and keeps node startup isolated in its own service.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Folder the program runs from; every relative data path used below (Data/config.cfg,
        /// Data/Chats and the darknet folders) is resolved against it, so all client state lives
        /// beside the executable.
        /// </summary>
        private readonly string executableDirectory;
        private readonly Conversation_repository conversationRepository;
        private readonly Client_sound_engine soundEngine;
        private readonly Calvetor_window_icon_handler windowIconHandler;
        /// <summary>
        /// Drives a send/receive pass every five seconds. It is started only after a conversation
        /// is selected and Tor is running, and stopped when the open conversation is deleted.
        /// </summary>
        private readonly DispatcherTimer pollTimer = new() { Interval = TimeSpan.FromSeconds(5) };
        /// <summary>
        /// Moves queued log lines into the log box every two seconds. It runs only while the log
        /// view is shown, so lines pile up in the queue while the chat or admin view is open.
        /// </summary>
        private readonly DispatcherTimer logViewTimer = new() { Interval = TimeSpan.FromSeconds(2) };
        /// <summary>
        /// Log lines arrive through a callback handed to the Tor, sound and admin discovery
        /// services, so every read and write of this list holds queuedLogEntriesLock.
        /// </summary>
        private readonly List<string> queuedLogEntries = [];
        private readonly object queuedLogEntriesLock = new();
        private readonly Chat_poll_client chatPollClient = new();
        private readonly Chat_memory_store chatMemoryStore = new();
        /// <summary>
        /// Holds each outgoing message as both its memory copy and its encrypted form until a
        /// send/receive pass dequeues it for the server of its conversation.
        /// </summary>
        private readonly Outgoing_send_queue outgoingSendQueue = new();
        /// <summary>
        /// Cancelled when the window closes; its token goes to Tor startup, the semaphore waits and
        /// every poll, so pending network work ends with the window.
        /// </summary>
        private readonly CancellationTokenSource shutdownCancellationTokenSource = new();
        /// <summary>
        /// Lets only one Tor stop-and-start run at a time; both the ensure and the restart helpers
        /// take it, so they never stop each other's process halfway.
        /// </summary>
        private readonly SemaphoreSlim torStartupSemaphore = new(1, 1);

        /// <summary>
        /// Servers on which admin discovery reported admin rights. A non-empty list makes the Admin
        /// button visible, and its entries supply the server name shown in the chat header.
        /// </summary>
        private readonly List<Admin_server_access> adminServerAccesses = [];
        /// <summary>
        /// Last known reachability per server, keyed by trimmed onion address without regard to
        /// case; a server with no entry is treated as Checking by the lookup helper.
        /// </summary>
        private readonly Dictionary<string, enum__server_connection_status> dictionary__server_connection_status
            = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last reported peer presence per conversation guid; a conversation with no entry is
        /// treated as Checking, which shows the Checking display status.
        /// </summary>
        private readonly Dictionary<Guid, enum__conversation_peer_status> dictionary__conversation_peer_status = new();
        /// <summary>
        /// Whether the last send/receive call to each server succeeded; the value is handed to the
        /// next call for that server.
        /// </summary>
        private readonly Dictionary<string, bool> dictionary__server_last_receive_success
            = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// How long passes are skipped after the third send/receive failure in a row before Tor is
        /// restarted.
        /// </summary>
        private static readonly TimeSpan Send_receive_failure_pause = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Holds defaults until Initialize_client_async replaces it with the loaded config; later
        /// changes (sound, selected conversation) are written back to Data/config.cfg.
        /// </summary>
        private Main_client_config mainClientConfig = new();

        /// <summary>
        /// Null until Initialize_client_async runs, so the Tor helpers return false for any call
        /// made before that.
        /// </summary>
        private Tor_client_service? torClientService;
        private Admin_discovery? adminDiscovery;
        private Conversation_config? currentConversationConfig;
        private Calvetor_conversation_list_item? currentConversationListComponent;
        /// <summary>
        /// Running counter handed to each encrypted message; it is incremented before use, so the
        /// first message sent in a session gets 1.
        /// </summary>
        private long messageCounter;
        /// <summary>
        /// Set while a send/receive pass or a single poll runs. Both entry points check it and
        /// return at once, so two network passes never run together.
        /// </summary>
        private bool isPolling;
        /// <summary>
        /// Set first in the closing handler; async continuations check it to skip UI and status
        /// updates once shutdown has begun.
        /// </summary>
        private bool isClosing;
        private bool isShowingLog;
        private bool isShowingAdmin;
        private bool isClientOnline;
        /// <summary>
        /// Becomes true on the first definite icon state. Afterwards a server in Checking no longer
        /// brings back the Initializing icon, so the icon shows Offline instead.
        /// </summary>
        private bool bClient_icon_first_check_resolved;
        private bool imageZoomIsDragging;
        /// <summary>
        /// Set once a drag moves more than three pixels; a release without it is treated as a click
        /// and closes the zoom view.
        /// </summary>
        private bool imageZoomHasDragged;
        /// <summary>
        /// Current zoom factor of the image view, kept between 1 and 6 by the wheel handler.
        /// </summary>
        private double imageZoomScale = 1d;
        private System.Windows.Point imageZoomDragStartPoint;
        private System.Windows.Point imageZoomDragStartTranslation;
        private Admin_panel? adminPanel;
        /// <summary>
        /// Port Tor was last started on, or null when it was stopped or failed to start; compared
        /// with the configured port to decide whether a start is needed.
        /// </summary>
        private int? currentTorPort;
        /// <summary>
        /// Failures in a row counted by the failure policy; it returns to zero when a server
        /// becomes reachable or when the pause begins.
        /// </summary>
        private int consecutiveSendReceiveFailureCount;
        /// <summary>
        /// Passes are skipped until this UTC time; MinValue means there is no pause.
        /// </summary>
        private DateTime sendReceivePausedUntilUtc = DateTime.MinValue;
        /// <summary>
        /// Set when the pause begins so the first pass after the pause restarts Tor once before it
        /// continues.
        /// </summary>
        private bool bRestartTorAfterSendReceivePause;
        /// <summary>
        /// True while a restart runs; failures reported in that time are not counted, so one
        /// restart cannot trigger another.
        /// </summary>
        private bool bTorRestartInProgress;

        /// <summary>
        /// Creates the client shell without starting Tor.
        /// Prepares the icon, sound, conversation and admin discovery services and wires the timers.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // Placeholder title; the first call to the title helper replaces it with the view
            // name, the peer nickname or the online state.
            Title = "Calvetor - Connecting...";
            executableDirectory = AppContext.BaseDirectory;
            // The icon starts as Initializing; refresh_from_server_states later moves it to Online
            // or Offline from the server status dictionary.
            windowIconHandler = new Calvetor_window_icon_handler(this, Calvetor_window_icon_app.Client);
            windowIconHandler.Window_icon__set(Calvetor_window_icon_state.Initializing);
            // The sound engine writes through the same log queue as the rest of the window.
            soundEngine = new Client_sound_engine(Calvetor_client__log__append);
            conversationRepository = new Conversation_repository(executableDirectory);
            // Admin discovery receives callbacks instead of window fields: a Tor readiness check,
            // the port, a log sink and an update sink that posts to the UI thread.
            adminDiscovery = new Admin_discovery(
                conversationRepository,
                Calvetor_client__admin_discovery__ensure_tor_ready_async,
                () =>
                {
                    // The lambda reads mainClientConfig when called, so discovery sees the config
                    // loaded in Initialize_client_async rather than the defaults present at
                    // construction.
                    return mainClientConfig.Client__local_tor__port;
                },
                Calvetor_client__log__append,
                Calvetor_client__admin_discovery__update_received);
            // Handlers are attached here, but neither timer starts yet; selection starts the poll
            // timer and the view state starts the log timer.
            pollTimer.Tick += Poll_timer__tick;
            logViewTimer.Tick += Log_view_timer__tick;
            // The closing handler stops the timers and disposes Tor, discovery and the poll
            // client.
            Closing += MainWindow__closing;
        }

        /// <summary>
        /// Finishes shell initialization.
        /// Loads configuration, restores the UI state, and selects the last used conversation.
        /// </summary>
        public async Task Initialize_client_async()
        {
            // Yields at Background priority so the window can render before the file and UI work
            // below runs.
            await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);

            try
            {
                // Folders are created before any config is read or written, so the writes below
                // and later chat storage find their directories.
                Calvetor_client__startup__ensure_runtime_folders(executableDirectory);

                // The service is created here but not started; Tor starts on the first selection
                // or when admin discovery asks for it.
                torClientService = new Tor_client_service(executableDirectory, Calvetor_client__log__append);
                mainClientConfig = Calvetor_client__startup__ensure_main_config(executableDirectory);
                Calvetor_client__ui__apply_config(mainClientConfig);
                // Builds list items whose servers start as Checking, so the icon stays
                // Initializing until the first result arrives.
                Calvetor_client__ui__load_conversations();
                Calvetor_client__ui__set_online_state(false);

                // Startup shows the log view; selecting a conversation switches to the chat.
                isShowingLog = true;
                Calvetor_client__ui__apply_view_state();
                // Selection persists the guid, renders stored messages and starts Tor and polling,
                // so it runs after the config and list are in place.
                Calvetor_client__conversation__auto_select_on_startup();
                // Discovery runs after the list is loaded because it works from the conversation
                // repository.
                adminDiscovery?.Discover__admin_rights();
            }
            catch (Exception ex)
            {
                // Any startup failure leaves the client offline with the log visible, so the error
                // message can be read there.
                Calvetor_client__log__append("Initialization failed: " + ex.Message);
                Calvetor_client__ui__set_online_state(false);
                Calvetor_client__window_icon__set_resolved_offline();
                isShowingLog = true;
                Calvetor_client__ui__apply_view_state();
            }
        }

        private static void Calvetor_client__startup__ensure_runtime_folders(string The_executable_directory)
        {
            // CreateDirectory has no effect for folders that already exist, so this runs on every
            // start without checks.
            string[] folders = ["Data", Path.Combine("Data", "Chats"), Path.Combine("darknet", "tor"), Path.Combine("darknet", "data")];
            foreach (string folder in folders)
                Directory.CreateDirectory(Path.Combine(The_executable_directory, folder));
        }

        private static Main_client_config Calvetor_client__startup__ensure_main_config(string The_executable_directory)
        {
            // The main config is Base64 text of UTF-8 JSON at Data/config.cfg.
            string configPath = Path.Combine(The_executable_directory,
                "Data/config.cfg");
            // Recorded before the read below so a first run can be told apart from an existing
            // file.
            bool configAlreadyExisted = File.Exists(configPath);
            bool hasLocalTorPort = false;
            bool writeConfig = false;
            // The deserialized object is used in every case below; only its port field and the
            // write decision depend on the checks that follow.
            Main_client_config config = Base64_json_file.Read__from__relative_path<Main_client_config>(The_executable_directory,
                "Data/config.cfg");

            // The file is parsed a second time by hand to learn whether the port property is
            // present at all, which the deserialized object cannot show because a missing property
            // keeps its default.
            if (configAlreadyExisted)
            {
                try
                {
                    using JsonDocument document = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(configPath, Encoding.UTF8))));
                    hasLocalTorPort = document.RootElement.TryGetProperty(nameof(Main_client_config.Client__local_tor__port), out JsonElement _);
                }
                catch
                {
                    // An unreadable file counts as lacking the port, which gives the legacy scan a
                    // chance to supply one.
                    hasLocalTorPort = false;
                }
            }

            // Example: a config without the property and a conversation config holding 9150 ends
            // with port 9150 and writeConfig true; with no legacy value the default port stays.
            if (!hasLocalTorPort)
            {
                int? legacyLocalTorPort = Calvetor_client__startup__read_legacy_conversation_local_tor_port(The_executable_directory);
                if (legacyLocalTorPort.HasValue)
                {
                    config.Client__local_tor__port = legacyLocalTorPort.Value;
                    writeConfig = true;
                }
            }

            // A stored port of 65190 is moved to 65191 and the change is saved.
            if (config.Client__local_tor__port == 65190)
            {
                config.Client__local_tor__port = 65191;
                writeConfig = true;
            }

            // Writes on first run, when the property was absent (so it is present next time), or
            // when a value changed above; an existing complete and unchanged config is left
            // untouched.
            if ((!configAlreadyExisted || !hasLocalTorPort) || writeConfig )
                Base64_json_file.Write__to__relative_path(The_executable_directory, "Data/config.cfg", config);

            return config;
        }

        private static int? Calvetor_client__startup__read_legacy_conversation_local_tor_port(string The_executable_directory)
        {
            // Without a chats folder there is nothing to scan and no legacy port.
            string chatsPath = Path.Combine(The_executable_directory, "Data", "Chats");
            if (!Directory.Exists(chatsPath))
                return null;

            // Searches all subfolders; the first config with a valid port that the enumeration
            // yields is used.
            foreach (string conversationConfigPath in Directory.EnumerateFiles(chatsPath, "config.cfg", SearchOption.AllDirectories))
            {
                try
                {
                    // Each conversation config is Base64 text of UTF-8 JSON, the same format
                    // config__write produces.
                    string allContents = File.ReadAllText(conversationConfigPath, Encoding.UTF8);
                    string json = Encoding.UTF8.GetString(Convert.FromBase64String(allContents));
                    using JsonDocument document = JsonDocument.Parse(json);
                    // Accepts only an integer from 1 to 65535; a value of 0, 70000 or a string is
                    // skipped and the search goes on to the next file.
                    if (document.RootElement.TryGetProperty(nameof(Main_client_config.Client__local_tor__port), out JsonElement localTorPortElement)
                        && localTorPortElement.TryGetInt32(out int localTorPort)
                        && localTorPort > 0
                        && localTorPort <= 65535)
                    {
                        return localTorPort;
                    }
                }
                catch
                {
                    // Keep the first-run fallback tolerant of stale or condensed conversation configs.
                }
            }

            // Null tells the caller to keep the default port.
            return null;
        }

        private void Calvetor_client__ui__apply_config(Main_client_config The_main_client_config)
        {
            // The Admin button stays hidden until discovery reports at least one server with admin
            // access.
            Admin_button.Visibility = Visibility.Collapsed;
            // The engine flag and the button icon both follow the saved sound setting.
            soundEngine.bSound_on = The_main_client_config.Flag__sound__on;
            Sound_toggle_button.Icon = The_main_client_config.Flag__sound__on
                ? Calvetor_left_area_button_icon.Sound_on
                : Calvetor_left_area_button_icon.Sound_off;
        }

        private void Calvetor_client__ui__load_conversations()
        {
            // Rebuilds the list from disk. Old items and their handlers are discarded, so any
            // stored reference to an old item goes stale; import re-finds the selected one.
            Conversation_list.Children.Clear();

            foreach (Conversation_list_item conversation in conversationRepository.Conversations__load_all())
            {
                Calvetor_conversation_list_item conversationComponent = new(conversation);
                // Each handler captures its own item, so menu actions act on the clicked
                // conversation rather than the selected one.
                conversationComponent.Conversation_selected += (_, _) => Calvetor_client__conversation__select(conversationComponent);
                conversationComponent.Copy_all_messages_requested += (_, _) => Calvetor_client__conversation__copy_all_messages(conversationComponent);
                conversationComponent.Clear_messages_requested += (_, _) => Calvetor_client__conversation__clear_messages_from_menu(conversationComponent);
                conversationComponent.Delete_requested += (_, _) => Calvetor_client__conversation__delete_from_menu(conversationComponent);
                // The trimmed address is the key used for every status dictionary lookup.
                string serverOnionAddress = conversation.Conversation_config.Server__onion_address.Trim();
                // A known server keeps its status across reloads; a new one starts as Checking.
                if (!dictionary__server_connection_status.TryGetValue(serverOnionAddress, out enum__server_connection_status serverStatus))
                {
                    serverStatus = enum__server_connection_status.Checking;
                    dictionary__server_connection_status[serverOnionAddress] = serverStatus;
                }

                Conversation_list.Children.Add(conversationComponent);
                // Peer presence also comes from its dictionary, so a reload keeps the last known
                // status of each conversation.
                Calvetor_client__conversation_status__refresh(conversationComponent, serverStatus, Calvetor_client__conversation_peer_status__get(conversationComponent));
            }
        }

        private void Calvetor_client__conversation__auto_select_on_startup()
        {
            Calvetor_conversation_list_item? componentToSelect = null;

            foreach (object child in Conversation_list.Children)
            {
                if (child is not Calvetor_conversation_list_item component)
                    continue;

                // A match on the saved guid wins and ends the search.
                if (mainClientConfig.Current_conversation__guid.HasValue
                    && component.Conversation.Conversation_config.conversation__guid == mainClientConfig.Current_conversation__guid.Value)
                {
                    componentToSelect = component;
                    break;
                }

                // The first item is kept as a fallback in case the saved guid is not found.
                componentToSelect ??= component;
            }

            // Example: saved guid matches the second of three items, so that one opens; saved guid
            // not found, so the first opens; no saved guid, so one opens only when exactly one
            // conversation exists.
            if (componentToSelect is not null && (mainClientConfig.Current_conversation__guid.HasValue || Conversation_list.Children.Count == 1))
            {
                Calvetor_client__log__append("Auto-selecting conversation: " + componentToSelect.Conversation.ToString());
                Calvetor_client__conversation__select(componentToSelect);
            }
        }

        private async void Send_message_area__send_requested(object sender, EventArgs e)
        {
            // Takes the typed text and attached images out of the input area in one step.
            Chat_send_message_payload payload = Send_message_area.Consume_payload();

            // Images go first, one at a time and in order, then the text, so the text ends up
            // below the pictures.
            foreach (System.Windows.Media.Imaging.BitmapSource image in payload.Images)
                await Calvetor_client__message__send_local_image_async(image);

            // False keeps this call from clearing the input area.
            if (!string.IsNullOrWhiteSpace(payload.Text))
                await Calvetor_client__message__send_local_text_async(payload.Text, false);
        }

        private void Middle_root_grid__size_changed(object sender, SizeChangedEventArgs e)
        {
            // Both the boundary line and the header width depend on the middle grid's width.
            Calvetor_client__ui__update_chat_boundary_line();
            Calvetor_client__ui__update_header_content_width();
        }

        private async void Poll_timer__tick(object? sender, EventArgs e)
        {
            // A tick during a running pass returns at once through the isPolling check, so slow
            // passes simply skip ticks.
            await Calvetor_client__send__and__receive_all_servers_async();
        }

        private async void Calvetor_client__conversation__select(Calvetor_conversation_list_item Conversation_component)
        {
            // The previous item loses its selected mark so only one item shows as selected.
            currentConversationListComponent?.UI__conversation_item__set_selected(false);
            currentConversationListComponent = Conversation_component;
            // Opening a conversation clears its unread count.
            currentConversationListComponent.UI__conversation_item__clear_unread();
            currentConversationListComponent.UI__conversation_item__set_selected(true);
            Conversation_list_item selectedConversation = Conversation_component.Conversation;
            currentConversationConfig = selectedConversation.Conversation_config;
            isShowingLog = false;
            isShowingAdmin = false;
            // Saved at each selection so the next start reopens this conversation.
            mainClientConfig.Current_conversation__guid = currentConversationConfig.conversation__guid;
            Base64_json_file.Write__to__relative_path(executableDirectory, "Data/config.cfg", mainClientConfig);

            // Cleared before rendering so bubbles from the previous conversation do not remain.
            Message_stack.Children.Clear();

            // The flags above switch to the chat view, so the view state is applied before the
            // stored messages are drawn into it.
            Calvetor_client__ui__apply_view_state();
            Calvetor_client__conversation__render_memory(currentConversationConfig.conversation__guid);
            Calvetor_client__message_input__focus();

            // Polling starts only once Tor runs. If the start fails, every server is shown offline
            // and the timer is not started here.
            if (await Calvetor_client__tor__ensure_async())
            {
                pollTimer.Start();
                await Calvetor_client__send__and__receive_all_servers_async();
            }
            else
            {
                Calvetor_client__all_known_servers__mark_unreachable();
            }
        }

        private void Calvetor_client__conversation__clear_messages_from_menu(Calvetor_conversation_list_item Conversation_component)
        {
            // Selecting first makes the clear act on the clicked conversation, since clearing
            // works on currentConversationConfig; the selection continues in the background and
            // the clear waits for any pass it starts.
            if (!ReferenceEquals(currentConversationListComponent, Conversation_component))
                Calvetor_client__conversation__select(Conversation_component);

            Calvetor_client__conversation__clear_messages_local_and_remote();
        }

        private void Calvetor_client__conversation__copy_all_messages(Calvetor_conversation_list_item Conversation_component)
        {
            Guid conversationGuid = Conversation_component.Conversation.Conversation_config.conversation__guid;
            string peerNickname = Conversation_component.Conversation.ToString();
            string clipboardText = Calvetor_client__conversation__format_messages_for_clipboard(conversationGuid, peerNickname);

            // Nothing is copied for a conversation with no stored messages, which leaves the
            // clipboard as it was.
            if (!string.IsNullOrEmpty(clipboardText))
                Clipboard.SetText(clipboardText);
        }

        private string Calvetor_client__conversation__format_messages_for_clipboard(Guid Conversation_guid, string Peer_nickname)
        {
            StringBuilder sb = new();

            // Messages are listed in the order the memory store returns them.
            foreach (Chat_memory_message message in chatMemoryStore.Chat__messages__get(Conversation_guid))
            {
                string sender = message.Flag__local ? "Me" : Peer_nickname;
                string header = $"{message.Created_utc.ToLocalTime():HH:mm} {sender}:";
                // Images copy as a placeholder line; text line breaks are folded to LF and then
                // expanded to CRLF, so existing CRLF pairs are not doubled.
                string content = message.Message_type == Message_type.Image
                    ? "<Sent a picture>"
                    : message.Message_content.Replace("\r\n", "\n").Replace("\n", "\r\n");

                // Entries are separated by one line break, with none after the last.
                if (sb.Length > 0)
                    sb.Append("\r\n");

                // Example: "hi" at 14:05 from peer Bob becomes "14:05 Bob: hi"; "a\nb" becomes
                // "14:05 Bob:" followed by "a" and "b" on their own lines.
                if (content.Contains("\r\n", StringComparison.Ordinal))
                    sb.Append(header).Append("\r\n").Append(content);
                else
                    sb.Append(header).Append(' ').Append(content);
            }

            return sb.ToString();
        }

        private async void Calvetor_client__conversation__clear_messages_local_and_remote()
        {
            if (currentConversationConfig is null)
                return;

            // The guid is kept so a change of selection during the wait below can be detected.
            Guid conversationGuid = currentConversationConfig.conversation__guid;

            // The local screen and memory are cleared at once, before the server is told.
            Message_stack.Children.Clear();
            chatMemoryStore.Chat__messages__clear(currentConversationConfig.conversation__guid);

            Guid clientGuid = currentConversationConfig.conversation__client__guid;
            // The clear request is encrypted like a normal message, with the next counter value
            // and the conversation's key.
            Poll.Message clearHistoryMessage = Local_message_crypto.Chat__encrypt_clear_history(clientGuid,
                ++messageCounter,
                currentConversationConfig.conversation__local_encryption__key);
            // The menu action returns at once. A running poll pass would make the send below do
            // nothing, so it waits for that pass to end. The poll goes to the selected
            // conversation, so the message is sent only while the cleared one is still selected.
            while (isPolling && !isClosing)
                await Task.Delay(TimeSpan.FromMilliseconds(100));
            // Sent through the single-conversation poll with the delete flag set; the reply is
            // processed like any other poll result.
            if (currentConversationConfig?.conversation__guid == conversationGuid)
                await Calvetor_client__poll__receive_async(clearHistoryMessage, true);
        }

        private void Calvetor_client__conversation__delete_from_menu(Calvetor_conversation_list_item Conversation_component)
        {
            string peerNickname = Conversation_component.Conversation.ToString();
            // Two confirmations in a row; cancelling either one leaves the conversation and its
            // history in place.
            if (!Calvetor_confirmation.Show(this,
                    "Delete conversation",
                    "Are you sure you want to delete " + peerNickname + "? You will not be able to talk to this person again!"))
            {
                return;
            }

            if (!Calvetor_confirmation.Show(this,
                    "Delete conversation",
                    "Are you absolutely sure of this? This operation is irreversible!"))
            {
                return;
            }

            // The address is read before deletion so the server's status entry can be dropped if
            // no other conversation uses it.
            string serverOnionAddress = Conversation_component.Conversation.Conversation_config.Server__onion_address.Trim();
            // Removes the stored conversation, then its memory, peer status and list item.
            conversationRepository.Conversations__delete(Conversation_component.Conversation);
            chatMemoryStore.Chat__messages__clear(Conversation_component.Conversation.Conversation_config.conversation__guid);
            dictionary__conversation_peer_status.Remove(Conversation_component.Conversation.Conversation_config.conversation__guid);
            // The item leaves the list before the server check, so the check sees only the
            // remaining conversations.
            Conversation_list.Children.Remove(Conversation_component);
            Calvetor_client__server_status__remove_if_unused(serverOnionAddress);
            // Discovery runs again since the set of servers may have shrunk.
            adminDiscovery?.Discover__admin_rights();

            // Deleting the open conversation also stops the poll timer; it starts again on the
            // next selection.
            if (ReferenceEquals(currentConversationListComponent, Conversation_component))
            {
                currentConversationListComponent = null;
                currentConversationConfig = null;
                Message_stack.Children.Clear();
                pollTimer.Stop();
                Calvetor_client__ui__apply_view_state();
            }
        }

        private void Calvetor_client__server_status__remove_if_unused(string The_server_onion_address)
        {
            string serverOnionAddress = The_server_onion_address.Trim();
            if (string.IsNullOrWhiteSpace(serverOnionAddress))
                return;

            // Compared trimmed and without regard to case, matching the dictionary's comparer.
            bool isServerStillUsed = Conversation_list.Children
                .OfType<Calvetor_conversation_list_item>()
                .Any(The_component => The_component.Conversation.Conversation_config.Server__onion_address.Trim()
                    .Equals(serverOnionAddress, StringComparison.OrdinalIgnoreCase));

            if (isServerStillUsed)
                return;

            // Dropping the entry and recomputing the icon keeps a removed server from holding the
            // icon at Online or Initializing.
            dictionary__server_connection_status.Remove(serverOnionAddress);
            Calvetor_client__window_icon__refresh_from_server_states();
        }

        private void Calvetor_client__conversation__render_memory(Guid Conversation_guid, bool Flag__scroll_to_end_after_render = true)
        {
            // Stored messages are drawn with the store flag off, so rendering never adds copies to
            // memory.
            foreach (Chat_memory_message message in chatMemoryStore.Chat__messages__get(Conversation_guid))
            {
                try
                {
                    if (message.Message_type == Message_type.Text)
                        Calvetor_client__message__append_text(message.Message_content, message.Flag__local, false, message.Message_delivery, false, message.Created_utc);
                    else if (message.Message_type == Message_type.Image)
                    {
                        // Images are kept as JPEG Base64 and decoded again each time they are
                        // drawn.
                        System.Windows.Media.Imaging.BitmapImage image = Image_message_processor.Images__bitmap_from_jpg_base64(message.Message_content);
                        Calvetor_client__message__append_image(image, message.Flag__local, message.Message_content, false, message.Message_delivery, false, message.Created_utc);
                    }
                }
                catch (Exception ex)
                {
                    // A message that fails to draw is logged and skipped; the remaining messages
                    // still render.
                    Calvetor_client__log__append("Could not render stored message: " + ex.Message);
                }
            }

            // The re-render path passes false and restores the scroll position itself.
            if (Flag__scroll_to_end_after_render)
                Message_scroll.ScrollToEnd();
        }

        private async Task<bool> Calvetor_client__tor__ensure_async()
        {
            // Null before initialization finishes, so no start is tried.
            if (torClientService is null)
                return false;

            // Serializes with the restart helper; the wait throws once shutdown has been
            // requested.
            await torStartupSemaphore.WaitAsync(shutdownCancellationTokenSource.Token);
            try
            {
                // Example: currentTorPort 9150 and configured 9150 returns true without touching
                // Tor; after a failed start currentTorPort is null, so a new start is tried.
                if (currentTorPort == mainClientConfig.Client__local_tor__port)
                    return true;

                // Stops any running process first so one on an old port does not remain.
                torClientService.Tor__client__stop();
                currentTorPort = null;
                bool started = await torClientService.Tor__client__start_async(mainClientConfig.Client__local_tor__port,
                    shutdownCancellationTokenSource.Token);
                // Only a successful start records the port, so the next call retries after a
                // failure.
                currentTorPort = started ? mainClientConfig.Client__local_tor__port : null;
                // The online state and title follow the start result.
                Calvetor_client__ui__set_online_state(started);
                return started;
            }
            finally
            {
                torStartupSemaphore.Release();
            }
        }

        private async Task<bool> Calvetor_client__tor__restart_async()
        {
            if (torClientService is null)
                return false;

            await torStartupSemaphore.WaitAsync(shutdownCancellationTokenSource.Token);
            try
            {
                // The flag tells the failure policy to ignore failures reported while this restart
                // runs.
                bTorRestartInProgress = true;
                // Unlike the ensure helper, this stops and starts Tor even when it already runs on
                // the configured port.
                torClientService.Tor__client__stop();
                currentTorPort = null;
                bool started = await torClientService.Tor__client__start_async(mainClientConfig.Client__local_tor__port,
                    shutdownCancellationTokenSource.Token);
                currentTorPort = started ? mainClientConfig.Client__local_tor__port : null;
                Calvetor_client__ui__set_online_state(started);
                return started;
            }
            finally
            {
                // Cleared in finally so a failed or cancelled restart does not leave failures
                // ignored.
                bTorRestartInProgress = false;
                torStartupSemaphore.Release();
            }
        }

        private void Calvetor_client__server__mark_reachable(string The_server_onion_address)
        {
            // Logs only on a change from Offline, so steady success stays quiet.
            if (dictionary__server_connection_status.TryGetValue(The_server_onion_address, out enum__server_connection_status previousStatus)
                && previousStatus == enum__server_connection_status.Offline)
            {
                Calvetor_client__log__append("Server reachable again.");
            }

            Calvetor_client__server_status__set(The_server_onion_address, enum__server_connection_status.Online);
            // Any reachable server ends a failure streak and any pending pause or restart.
            Calvetor_client__send_receive_failure_policy__reset();
        }

        private void Calvetor_client__server__mark_unreachable(string The_server_onion_address)
        {
            // Logs when the server was not already Offline, including an unknown or Checking
            // server, so repeated failures log one line.
            if (!dictionary__server_connection_status.TryGetValue(The_server_onion_address, out enum__server_connection_status previousStatus)
                || previousStatus != enum__server_connection_status.Offline)
            {
                Calvetor_client__log__append("Server unreachable.");
            }

            Calvetor_client__server_status__set(The_server_onion_address, enum__server_connection_status.Offline);
        }

        private void Calvetor_client__all_known_servers__mark_unreachable()
        {
            // Each distinct non-empty address is marked once, so each server logs at most one
            // line.
            foreach (string serverOnionAddress in Conversation_list.Children.OfType<Calvetor_conversation_list_item>()
                .Select(The_component => The_component.Conversation.Conversation_config.Server__onion_address.Trim())
                .Where(The_server_onion_address => !string.IsNullOrWhiteSpace(The_server_onion_address))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList())
            {
                Calvetor_client__server__mark_unreachable(serverOnionAddress);
            }
        }

        private void Calvetor_client__server_status__set(string The_server_onion_address, enum__server_connection_status The_status)
        {
            string serverOnionAddress = The_server_onion_address.Trim();
            // Trimmed so the same key is used as by the list loader and the lookups.
            dictionary__server_connection_status[serverOnionAddress] = The_status;

            // Every list item on that server is redrawn with its stored peer status.
            foreach (object child in Conversation_list.Children)
            {
                if (child is not Calvetor_conversation_list_item component)
                    continue;

                if (!component.Conversation.Conversation_config.Server__onion_address.Trim().Equals(serverOnionAddress, StringComparison.OrdinalIgnoreCase))
                    continue;

                Calvetor_client__conversation_status__refresh(component, The_status, Calvetor_client__conversation_peer_status__get(component));
            }

            // Each status change also recomputes the window icon and online state.
            Calvetor_client__window_icon__refresh_from_server_states();
        }

        private void Calvetor_client__window_icon__refresh_from_server_states()
        {
            // The icon reflects all known servers, not just the one that changed.
            bool bAnyServerIsOnline = dictionary__server_connection_status.Values.Any(The_status => The_status == enum__server_connection_status.Online);
            bool bAnyServerIsChecking = dictionary__server_connection_status.Values.Any(The_status => The_status == enum__server_connection_status.Checking);

            // Example: one server Online and one Offline shows the Online icon.
            if (bAnyServerIsOnline)
            {
                bClient_icon_first_check_resolved = true;
                Calvetor_client__ui__set_online_state(true);
                windowIconHandler.Window_icon__set(Calvetor_window_icon_state.Online);
                return;
            }

            // Before the first resolution, Checking with nothing Online keeps Initializing; at
            // startup all servers are Checking, so the icon waits for the first result.
            if (!bClient_icon_first_check_resolved && bAnyServerIsChecking)
            {
                windowIconHandler.Window_icon__set(Calvetor_window_icon_state.Initializing);
                return;
            }

            // All remaining cases show Offline, including an empty dictionary when there are no
            // conversations.
            bClient_icon_first_check_resolved = true;
            Calvetor_client__ui__set_online_state(false);
            windowIconHandler.Window_icon__set(Calvetor_window_icon_state.Offline);
        }

        private void Calvetor_client__window_icon__set_resolved_offline()
        {
            // Used when startup fails, so the icon does not stay at Initializing.
            bClient_icon_first_check_resolved = true;
            Calvetor_client__ui__set_online_state(false);
            windowIconHandler.Window_icon__set(Calvetor_window_icon_state.Offline);
        }

        private void Calvetor_client__conversation_status__set_peer_presence(
            Calvetor_conversation_list_item The_conversation_component,
            bool Flag__peer_online,
            enum__conversation_display_status? Previous_status = null)
        {
            // Without a snapshot from the caller, the status the item shows now counts as the
            // previous one.
            enum__conversation_display_status previousStatus = Previous_status ?? The_conversation_component.Current_online_status;
            enum__conversation_peer_status peerStatus = Flag__peer_online
                ? enum__conversation_peer_status.Online
                : enum__conversation_peer_status.Offline;
            // The presence is stored so later server status changes redraw the item with it.
            dictionary__conversation_peer_status[The_conversation_component.Conversation.Conversation_config.conversation__guid] = peerStatus;

            // The server status is looked up so the display precedence rules apply.
            enum__server_connection_status serverStatus = Calvetor_client__server_connection_status__get(
                The_conversation_component.Conversation.Conversation_config.Server__onion_address);
            // Marking the server reachable earlier in the same pass already refreshed the item,
            // which is why callers pass the status recorded before the poll.
            enum__conversation_display_status currentStatus = Calvetor_client__conversation_status__refresh(The_conversation_component, serverStatus, peerStatus);

            // Sound only for Peer_offline to Peer_online; coming from Checking or Server_offline
            // plays nothing, so the first result after start is silent.
            if (previousStatus == enum__conversation_display_status.Peer_offline
                && currentStatus == enum__conversation_display_status.Peer_online)
            {
                soundEngine.Sound__play(enum__client_sound.User_online);
            }
        }

        private enum__conversation_display_status Calvetor_client__conversation_status__refresh(
            Calvetor_conversation_list_item The_conversation_component,
            enum__server_connection_status Server_status,
            enum__conversation_peer_status Peer_status)
        {
            // The item is redrawn and the chosen status returned so callers can compare it with
            // the earlier one.
            enum__conversation_display_status displayStatus = Calvetor_client__conversation_status__display__get(Server_status, Peer_status);
            The_conversation_component.UI__conversation_item__set_online_status(displayStatus);
            return displayStatus;
        }

        private enum__conversation_display_status Calvetor_client__conversation_status__display__get(
            enum__server_connection_status Server_status,
            enum__conversation_peer_status Peer_status)
        {
            // Precedence example: server Offline always shows Server_offline; server Online with
            // peer Checking shows Checking; server Online with peer Online shows Peer_online.
            if (Server_status == enum__server_connection_status.Offline)
                return enum__conversation_display_status.Server_offline;

            if (Server_status == enum__server_connection_status.Checking || Peer_status == enum__conversation_peer_status.Checking)
                return enum__conversation_display_status.Checking;

            return Peer_status == enum__conversation_peer_status.Online
                ? enum__conversation_display_status.Peer_online
                : enum__conversation_display_status.Peer_offline;
        }

        private enum__server_connection_status Calvetor_client__server_connection_status__get(string The_server_onion_address)
        {
            string serverOnionAddress = The_server_onion_address.Trim();
            // A server without an entry counts as Checking.
            return dictionary__server_connection_status.TryGetValue(serverOnionAddress, out enum__server_connection_status status)
                ? status
                : enum__server_connection_status.Checking;
        }

        private enum__conversation_peer_status Calvetor_client__conversation_peer_status__get(Calvetor_conversation_list_item The_conversation_component)
        {
            Guid conversationGuid = The_conversation_component.Conversation.Conversation_config.conversation__guid;
            // A conversation without an entry counts as Checking.
            return dictionary__conversation_peer_status.TryGetValue(conversationGuid, out enum__conversation_peer_status status)
                ? status
                : enum__conversation_peer_status.Checking;
        }

        private void Calvetor_client__sound__play_receive_batch(bool Flag__received_text, bool Flag__received_image)
        {
            // One sound per batch; when images and text arrive together only the image sound
            // plays.
            if (Flag__received_image)
                soundEngine.Sound__play(enum__client_sound.Received_image);
            else if (Flag__received_text)
                soundEngine.Sound__play(enum__client_sound.Received_message);
        }

        private async Task<bool> Calvetor_client__admin_discovery__ensure_tor_ready_async(CancellationToken The_cancellation_token)
        {
            // On the UI thread the Tor helper is called directly.
            if (Dispatcher.CheckAccess())
                return await Calvetor_client__tor__ensure_for_admin_discovery_async(The_cancellation_token);

            // From another thread the call is marshalled to the dispatcher, because the Tor
            // helpers touch UI state and window fields; InvokeAsync yields an operation whose
            // result is the Task, hence the double await.
            return await await Dispatcher.InvokeAsync(() => Calvetor_client__tor__ensure_for_admin_discovery_async(The_cancellation_token));
        }

        private void Calvetor_client__admin_discovery__update_received(Admin_discovery_update The_update)
        {
            // Updates are dropped once closing or dispatcher shutdown has begun.
            if (isClosing || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                return;

            // Posted rather than invoked, so discovery does not wait for the UI thread.
            _ = Dispatcher.BeginInvoke(() => Calvetor_client__admin_discovery__apply_update(The_update));
        }

        private void Calvetor_client__admin_discovery__apply_update(Admin_discovery_update The_update)
        {
            if (The_update.Candidate_server_onion_addresses is not null)
            {
                // A candidate list removes accesses to servers that are no longer candidates.
                HashSet<string> candidateServers = The_update.Candidate_server_onion_addresses.ToHashSet(StringComparer.OrdinalIgnoreCase);
                adminServerAccesses.RemoveAll(The_access => !candidateServers.Contains(The_access.Server__onion_address));
            }

            if (The_update.Admin_server_access is not null)
            {
                // Updates by address without regard to case, so a server has at most one entry.
                int existingIndex = adminServerAccesses.FindIndex(The_access =>
                    The_access.Server__onion_address.Equals(The_update.Admin_server_access.Server__onion_address, StringComparison.OrdinalIgnoreCase));
                if (existingIndex >= 0)
                    adminServerAccesses[existingIndex] = The_update.Admin_server_access;
                else
                    adminServerAccesses.Add(The_update.Admin_server_access);
            }

            // An explicit removal drops the access for the named server.
            if (The_update.Flag__remove_server_access && !string.IsNullOrWhiteSpace(The_update.Server__onion_address))
            {
                adminServerAccesses.RemoveAll(The_access =>
                    The_access.Server__onion_address.Equals(The_update.Server__onion_address, StringComparison.OrdinalIgnoreCase));
            }

            // The button appears while at least one access remains.
            Admin_button.Visibility = adminServerAccesses.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The panel is told of the change together with whether it is currently shown.
            if (adminPanel is not null)
                _ = adminPanel.Admin__server_accesses__updated_async(isShowingAdmin);
        }

        private async Task<bool> Calvetor_client__tor__ensure_for_admin_discovery_async(CancellationToken The_cancellation_token)
        {
            // The port is logged before and after the wait so a stuck start can be traced.
            Calvetor_client__log__append($"Admin discovery: before Tor startup await for port {mainClientConfig.Client__local_tor__port}.");
            try
            {
            // The start runs under the usual semaphore; the timeout below does not stop it, so it
            // may finish later and still hold the semaphore until then.
            Task<bool> torStartupTask = Calvetor_client__tor__ensure_async();
            // Example: Tor ready after 20 seconds returns its result; no result after 60 seconds
            // logs a timeout and returns false; a cancelled delay ends the wait early and also
            // takes the timeout path.
            Task completedTask = await Task.WhenAny(
                torStartupTask,
                Task.Delay(TimeSpan.FromSeconds(60), The_cancellation_token));

            if (completedTask == torStartupTask)
            {
                bool bStarted = await torStartupTask;
                Calvetor_client__log__append($"Admin discovery: after Tor startup await for port {mainClientConfig.Client__local_tor__port}; ready={bStarted}.");
                return bStarted;
            }
            }
            catch (OperationCanceledException) when (The_cancellation_token.IsCancellationRequested)
            {
                // A cancellation exception becomes false only when the caller's token was
                // cancelled; other exceptions reach the caller.
                return false;
            }

            Calvetor_client__log__append($"Admin discovery: Tor startup timeout after 60 seconds for port {mainClientConfig.Client__local_tor__port}.");
            return false;
        }

        private async Task Calvetor_client__message__send_local_text_async(string? The_message_content = null, bool Flag__clear_send_area = true)
        {
            // Null content means the input box's text; the text is trimmed either way.
            string text = (The_message_content ?? Send_message_area.Text).Trim();
            // Blank text or no open conversation sends nothing.
            if (string.IsNullOrWhiteSpace(text) || currentConversationConfig is null)
                return;

            Guid clientGuid = currentConversationConfig.conversation__client__guid;
            // The text is encrypted now with the conversation's client guid, the next counter
            // value and its key.
            Poll.Message encryptedMessage = Local_message_crypto.Chat__encrypt_text(text,
                clientGuid,
                ++messageCounter,
                currentConversationConfig.conversation__local_encryption__key);

            // Delivery None shows a spinner until a pass sets the outcome.
            Chat_memory_message localMessage = new()
            {
                Message_type = Message_type.Text,
                Message_content = text,
                Flag__local = true,
                Message_delivery = enum__Message_delivery.None,
                Created_utc = DateTime.UtcNow
            };

            // Stored first, then drawn with the store flag off so memory does not get a second
            // copy.
            chatMemoryStore.Chat__message__add(currentConversationConfig.conversation__guid, localMessage);
            Calvetor_client__message__append_text(text, true, false, localMessage.Message_delivery, true, localMessage.Created_utc);

            if (Flag__clear_send_area)
                Send_message_area.Clear();

            // The memory object and its encrypted form are queued together; the pass later sets
            // the memory object's delivery in place.
            outgoingSendQueue.Enqueue(currentConversationConfig.conversation__guid, localMessage, encryptedMessage);

            // Not awaited; if a pass is already running this call returns at once and the message
            // waits in the queue for a later pass.
            _ = Calvetor_client__send__and__receive_all_servers_async();
        }

        private void Calvetor_client__message__append_text(
            string The_message_content,
            bool Is__local,
            bool Flag__store = true,
            enum__Message_delivery Message_delivery = enum__Message_delivery.None,
            bool Flag__scroll_to_end = true,
            DateTime? Created_utc = null)
        {
            DateTime createdUtc = Created_utc ?? DateTime.UtcNow;
            // Storing needs an open conversation; without one the bubble is only drawn.
            if (Flag__store && currentConversationConfig is not null)
            {
                chatMemoryStore.Chat__message__add(currentConversationConfig.conversation__guid, new Chat_memory_message
                {
                    Message_type = Message_type.Text,
                    Message_content = The_message_content,
                    Flag__local = Is__local,
                    Message_delivery = Message_delivery,
                    Created_utc = createdUtc
                });
            }

            // Local and remote text get different colors; the block wraps within the panel's
            // width.
            TextBlock textBlock = new()
            {
                Text = The_message_content,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14,
                Foreground = Is__local ? Text_primary : Text_remote,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };
            // Text and label share a wrap panel, so the time label drops under the text when it
            // does not fit beside it.
            WrapPanel contentPanel = new() { MaxWidth = 760 };
            contentPanel.Children.Add(textBlock);
            // The label returns an action that swaps the delivery status for a copy button while
            // the bubble is hovered.
            FrameworkElement copyLabel = Calvetor_client__message__text_copy_label(The_message_content, Is__local, Message_delivery, createdUtc, out System.Action<bool> setCopyHover);
            copyLabel.Margin = new Thickness(8, 7, 0, 0);
            copyLabel.VerticalAlignment = VerticalAlignment.Bottom;
            contentPanel.Children.Add(copyLabel);

            // Local bubbles align right with an 8 pixel right margin; remote ones align left.
            Border border = new()
            {
                Child = contentPanel,
                Margin = new Thickness(0, 4, Is__local ? 8 : 0, 4),
                Padding = new Thickness(10),
                MaxWidth = 820,
                Background = Is__local ? Chat_bubble_local : Chat_bubble_remote,
                HorizontalAlignment = Is__local ? HorizontalAlignment.Right : HorizontalAlignment.Left
            };
            // Hover is tracked on the whole bubble, not just the label.
            border.MouseEnter += (_, _) => setCopyHover(true);
            border.MouseLeave += (_, _) => setCopyHover(false);

            Message_stack.Children.Add(border);

            // Stored-message rendering passes false so the caller decides when to scroll.
            if (Flag__scroll_to_end)
                Message_scroll.ScrollToEnd();
        }

        private void Log_button__click(object sender, RoutedEventArgs e)
        {
            // Only the selection mark is cleared; currentConversationConfig stays set, so polling
            // continues but the conversation no longer counts as opened.
            isShowingLog = true;
            isShowingAdmin = false;
            Calvetor_client__conversation__clear_visual_selection();
            Calvetor_client__ui__apply_view_state();
        }

        private void Copy_log_button__click(object sender, RoutedEventArgs e)
        {
            // An empty log copies nothing.
            if (string.IsNullOrWhiteSpace(Log_textbox.Text))
                return;

            Clipboard.SetText(Log_textbox.Text);
            // Only a Calvetor button sender gets the blink feedback.
            if (sender is Calvetor_button flashingButton)
                flashingButton.Make_button_blink_for_1_second();
        }

        private void Clear_log_button__click(object sender, RoutedEventArgs e)
        {
            // The queue and the box are cleared under the same lock, so no pending line reappears
            // after the clear.
            lock (queuedLogEntriesLock)
            {
                queuedLogEntries.Clear();
                Log_textbox.Clear();
            }
        }

        private void Sound_toggle_button__click(object sender, RoutedEventArgs e)
        {
            // The toggle takes effect in the engine and is saved at once.
            mainClientConfig.Flag__sound__on = !mainClientConfig.Flag__sound__on;
            soundEngine.bSound_on = mainClientConfig.Flag__sound__on;
            Base64_json_file.Write__to__relative_path(executableDirectory, "Data/config.cfg", mainClientConfig);
            Sound_toggle_button.Icon = mainClientConfig.Flag__sound__on
                ? Calvetor_left_area_button_icon.Sound_on
                : Calvetor_left_area_button_icon.Sound_off;
        }

        private void Close_button__click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MainWindow__closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Set first so continuations of running passes see it and skip UI work.
            isClosing = true;
            // Cancelling before disposal ends pending Tor starts and polls before the services
            // they use are disposed.
            shutdownCancellationTokenSource.Cancel();
            pollTimer.Stop();
            logViewTimer.Stop();
            torClientService?.Dispose();
            adminDiscovery?.Dispose();
            chatPollClient.Dispose();
            // The token source is disposed last, after every user has been stopped.
            shutdownCancellationTokenSource.Dispose();
        }

        private async void Admin_button__click(object sender, RoutedEventArgs e)
        {
            // Without any admin access there is nothing to show.
            if (adminServerAccesses.Count == 0)
                return;

            // Created on first click and reused; it receives the window's own access list and the
            // port configured at that moment.
            adminPanel ??= new Admin_panel(executableDirectory, adminServerAccesses, mainClientConfig.Client__local_tor__port, Calvetor_client__log__append);
            Admin_content.Content = adminPanel;
            isShowingAdmin = true;
            isShowingLog = false;
            // Leaving the chat clears the selection mark, as the log button does.
            Calvetor_client__conversation__clear_visual_selection();
            Calvetor_client__ui__apply_view_state();
            // Activation runs after the view switch so the panel is visible while it loads.
            await adminPanel.Admin__activate_async();
        }

        private void Calvetor_client__conversation__clear_visual_selection()
        {
            currentConversationListComponent?.UI__conversation_item__set_selected(false);
            currentConversationListComponent = null;
        }

        private Calvetor_conversation_list_item? Calvetor_client__conversation__find_component(Guid Conversation_guid)
        {
            foreach (object child in Conversation_list.Children)
            {
                // Matches by conversation guid; null when the conversation is no longer listed,
                // such as after a deletion during a pass.
                if (child is Calvetor_conversation_list_item component && component.Conversation.Conversation_config.conversation__guid == Conversation_guid)
                    return component;
            }

            return null;
        }

        private void Window__drag_enter(object sender, System.Windows.DragEventArgs e)
        {
            // The overlay and drop effect are updated on enter and on every move.
            Calvetor_client__drag_drop__update_overlay(e);
        }

        private void Window__drag_over(object sender, System.Windows.DragEventArgs e)
        {
            Calvetor_client__drag_drop__update_overlay(e);
        }

        private void Window__drag_leave(object sender, System.Windows.DragEventArgs e)
        {
            // The overlay hides as soon as the drag leaves the window.
            Drop_overlay.Visibility = Visibility.Collapsed;
        }

        private async void Window__drop(object sender, System.Windows.DragEventArgs e)
        {
            Drop_overlay.Visibility = Visibility.Collapsed;
            // Only file drops are handled.
            if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
                return;

            string[] droppedPaths = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop)!;

            // A conversation config takes precedence: the first such path is imported and the rest
            // of the drop is ignored.
            string? conversationConfigPath = droppedPaths.FirstOrDefault(Calvetor_client__drag_drop__is_conversation_config_path);
            if (conversationConfigPath is not null)
            {
                await Calvetor_client__conversation_config__import_async(conversationConfigPath);
                return;
            }

            // Only supported extensions are kept; other files are ignored without a message.
            List<string> imagePaths = droppedPaths.Where(Calvetor_client__drag_drop__is_supported_image_path).ToList();
            // Large batches ask first; declining sends none of the images.
            if (imagePaths.Count > 0 && !Confirm_if_large_image_batch(this, imagePaths))
                return;

            int invalidImageCount = 0;
            foreach (string droppedImagePath in imagePaths)
            {
                // Sent in order; a file that cannot be decoded as an image counts as invalid.
                if (!await Calvetor_client__message__send_local_image_async(droppedImagePath))
                    invalidImageCount++;
            }

            // Example: one invalid file dropped alone gets the singular message; two invalid among
            // five get "2 images were not sent due to wrong format."
            if (invalidImageCount == 1 && imagePaths.Count == 1)
            {
                Calvetor_message.Show(
                    this,
                    "Invalid image",
                    "The selected file is not a valid image file.");
            }
            else if (invalidImageCount > 0)
            {
                Calvetor_message.Show(
                    this,
                    "Invalid images",
                    $"{invalidImageCount} images were not sent due to wrong format.");
            }
        }

        private async Task<bool> Calvetor_client__message__send_local_image_async(string The_image_path)
        {
            // Decoding here rejects files that only carry an image extension.
            if (!Calvetor_client__image__try_load_from_path(The_image_path, out System.Windows.Media.Imaging.BitmapImage? displayImage) || displayImage is null)
                return false;

            // Preparation runs inside the shared method so its failures show a failed bubble with
            // this image.
            await Calvetor_client__message__send_local_image_async(() => Image_message_processor.Images__prepare_jpg_message(displayImage), displayImage);
            // True once the file decoded, even if preparation fails later.
            return true;
        }

        private Task Calvetor_client__message__send_local_image_async(System.Windows.Media.Imaging.BitmapSource The_bitmap_source)
        {
            // The source serves both as input for the JPEG and as the image shown if sending
            // fails.
            return Calvetor_client__message__send_local_image_async(
                () => Image_message_processor.Images__prepare_jpg_message(The_bitmap_source),
                The_bitmap_source);
        }

        private Task Calvetor_client__message__send_local_image_async(Func<byte[]> The_prepare_jpg_message,
            System.Windows.Media.Imaging.BitmapSource? The_failed_display_image = null)
        {
            // Without an open conversation a notice bubble is drawn; it is not stored because
            // storing needs a conversation.
            if (currentConversationConfig is null)
            {
                Calvetor_client__message__append_text("Select a conversation before sending an image.", false);
                return Task.CompletedTask;
            }

            try
            {
                // Runs inside the try so encoding errors take the failure path below.
                byte[] imageBytes = The_prepare_jpg_message();
                string imageBase64 = Convert.ToBase64String(imageBytes);
                Guid clientGuid = currentConversationConfig.conversation__client__guid;
                Poll.Message encryptedMessage = Local_message_crypto.Chat__encrypt_image(imageBase64,
                    clientGuid,
                    ++messageCounter,
                    currentConversationConfig.conversation__local_encryption__key);

                Chat_memory_message localMessage = new()
                {
                    Message_type = Message_type.Image,
                    Message_content = imageBase64,
                    Flag__local = true,
                    Message_delivery = enum__Message_delivery.None,
                    Created_utc = DateTime.UtcNow
                };

                chatMemoryStore.Chat__message__add(currentConversationConfig.conversation__guid, localMessage);
                // The bubble is drawn from the prepared JPEG, so it shows what the peer will
                // receive.
                Calvetor_client__message__append_image(
                    Image_message_processor.Images__bitmap_from_jpg_base64(imageBase64),
                    true,
                    imageBase64,
                    false,
                    localMessage.Message_delivery,
                    true,
                    localMessage.Created_utc);

                // Queued like text and followed by a pass that is not awaited.
                outgoingSendQueue.Enqueue(currentConversationConfig.conversation__guid, localMessage, encryptedMessage);
                _ = Calvetor_client__send__and__receive_all_servers_async();
            }
            catch (Exception ex)
            {
                // With a display image the failure appears as that image marked failed, passed
                // with null Base64 so it is not stored; otherwise the error is only logged.
                if (The_failed_display_image is not null)
                {
                    Calvetor_client__message__append_image(
                        Calvetor_client__image__bitmap_image_from_source(The_failed_display_image),
                        true,
                        null,
                        false,
                        enum__Message_delivery.Failed_to_send,
                        true,
                        DateTime.UtcNow);
                }
                else
                {
                    Calvetor_client__log__append("Image send failed: " + ex.Message);
                }
            }

            // All work is synchronous, so the returned task is already complete.
            return Task.CompletedTask;
        }

        private static System.Windows.Media.Imaging.BitmapImage Calvetor_client__image__bitmap_image_from_source(System.Windows.Media.Imaging.BitmapSource The_bitmap_source)
        {
            // The source is encoded as PNG in memory to obtain a BitmapImage for the bubble.
            System.Windows.Media.Imaging.PngBitmapEncoder encoder = new();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(The_bitmap_source));

            using MemoryStream memoryStream = new();
            encoder.Save(memoryStream);
            // The stream is rewound so the decoder reads from the start.
            memoryStream.Position = 0;

            System.Windows.Media.Imaging.BitmapImage bitmapImage = new();
            bitmapImage.BeginInit();
            // OnLoad decodes during EndInit, so the stream can be disposed when the method
            // returns.
            bitmapImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmapImage.StreamSource = memoryStream;
            bitmapImage.EndInit();
            // Frozen so the image is read-only and can be shared.
            bitmapImage.Freeze();
            return bitmapImage;
        }

        private static bool Calvetor_client__image__try_load_from_path(string The_image_path, out System.Windows.Media.Imaging.BitmapImage? The_bitmap_image)
        {
            The_bitmap_image = null;

            try
            {
                System.Windows.Media.Imaging.BitmapImage bitmapImage = new();
                bitmapImage.BeginInit();
                // OnLoad reads the whole file during EndInit, so decode errors surface here and
                // the file is not held open afterwards.
                bitmapImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                // The Uri needs an absolute path; a relative path throws and the method returns
                // false.
                bitmapImage.UriSource = new Uri(The_image_path);
                bitmapImage.EndInit();
                bitmapImage.Freeze();
                The_bitmap_image = bitmapImage;
                return true;
            }
            catch
            {
                // Any failure, including an unsupported format, returns false instead of throwing.
                return false;
            }
        }

        private void Calvetor_client__drag_drop__update_overlay(System.Windows.DragEventArgs e)
        {
            bool hasImage = false;
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                string[] paths = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop)!;
                // The overlay shows when any path is an image or a conversation config, even when
                // mixed with other files.
                hasImage = paths.Any(The_path => Calvetor_client__drag_drop__is_supported_image_path(The_path)
                    || Calvetor_client__drag_drop__is_conversation_config_path(The_path));
            }

            // Copy tells the drag source the drop is accepted; None shows it is refused.
            e.Effects = hasImage ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None;
            Drop_overlay.Visibility = hasImage ? Visibility.Visible : Visibility.Collapsed;
            // Marked handled so default drag handling does not override the effect set here.
            e.Handled = true;
        }

        private async Task Calvetor_client__conversation_config__import_async(string The_path)
        {
            try
            {
                // The file holds Base64 of UTF-8 JSON; bad Base64 or JSON throws and is reported
                // by the catch.
                string allContents = await File.ReadAllTextAsync(The_path, Encoding.UTF8);
                string json = Encoding.UTF8.GetString(Convert.FromBase64String(allContents));
                // A JSON null yields an empty config, which the guid check below rejects.
                Conversation_config conversationConfig = JsonSerializer.Deserialize<Conversation_config>(json) ?? new Conversation_config();
                Calvetor_client__conversation_config__apply_legacy_nickname(conversationConfig, json);

                // Both guids are needed to store and poll the conversation, so a config missing
                // either is refused.
                if (conversationConfig.conversation__guid == Guid.Empty || conversationConfig.conversation__client__guid == Guid.Empty)
                {
                    Calvetor_message.Show(this,
                        "Import failed",
                        "Invalid .scon file: missing conversation identifiers.");
                    return;
                }

                // The folder is named after the conversation guid, so importing the same guid
                // again overwrites its config.
                string targetFolder = Path.Combine(
                    executableDirectory,
                    "Data",
                    "Chats",
                    conversationConfig.conversation__guid.ToString());
                Directory.CreateDirectory(targetFolder);
                Calvetor_client__conversation_config__write(Path.Combine(targetFolder, "config.cfg"), conversationConfig);

                // The list is rebuilt so the new conversation appears.
                Calvetor_client__ui__load_conversations();
                // The reload builds new list entries, so the open conversation's entry is found
                // again; otherwise deleting it would not close it.
                if (currentConversationListComponent is not null)
                {
                    currentConversationListComponent = Calvetor_client__conversation__find_component(currentConversationListComponent.Conversation.Conversation_config.conversation__guid);
                    currentConversationListComponent?.UI__conversation_item__set_selected(true);
                }
                // Discovery reruns only when the imported config carries an admin guid.
                if (conversationConfig.Admin__guid.HasValue)
                    adminDiscovery?.Discover__admin_rights();
            }
            catch (Exception ex)
            {
                Calvetor_message.Show(
                    this,
                    "Import failed",
                    "Could not import .scon file: " + ex.Message);
            }
        }

        private static bool Calvetor_client__drag_drop__is_conversation_config_path(string The_path)
        {
            // Extension compared without regard to case against the shared constant.
            return Path.GetExtension(The_path).Equals(File_constants.Conversation_config__extension, StringComparison.OrdinalIgnoreCase);
        }

        private static void Calvetor_client__conversation_config__apply_legacy_nickname(Conversation_config The_conversation_config, string The_json)
        {
            // A nickname already set is kept.
            if (!string.IsNullOrWhiteSpace(The_conversation_config.Peer__nickname))
                return;

            using JsonDocument document = JsonDocument.Parse(The_json);
            // Falls back to a "Nickname" property in the raw JSON when the config's own nickname
            // is blank.
            if (document.RootElement.TryGetProperty("Nickname", out JsonElement nicknameElement))
                The_conversation_config.Peer__nickname = nicknameElement.GetString() ?? string.Empty;
        }

        private static void Calvetor_client__conversation_config__write(string The_target_path, Conversation_config The_conversation_config)
        {
            // Indented JSON encoded as UTF-8 and Base64, the same format the import and legacy
            // scan read.
            string json = JsonSerializer.Serialize(The_conversation_config, new JsonSerializerOptions { WriteIndented = true });
            string allContents = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
            File.WriteAllText(The_target_path, allContents, Encoding.UTF8);
        }

        private static bool Calvetor_client__drag_drop__is_supported_image_path(string The_path)
        {
            string extension = Path.GetExtension(The_path).ToLowerInvariant();
            // Example: "Photo.PNG" becomes ".png" and matches; ".webp" or a file without an
            // extension does not.
            return extension is ".jpg" or ".jpeg" or ".png" or ".bmp" or ".gif";
        }

        private async Task<Poll.Receive> Calvetor_client__poll__receive_async(Poll.Message Message, bool Flag__delete__history, IReadOnlyList<Chat_memory_message>? Messages_sent_in_this_poll = null)
        {
            Messages_sent_in_this_poll ??= Array.Empty<Chat_memory_message>();

            // Busy, closing or no conversation: the given messages are marked failed and an
            // unsuccessful result is returned without contacting the server.
            if (currentConversationConfig is null || isPolling || isClosing)
            {
                foreach (Chat_memory_message localMessage in Messages_sent_in_this_poll)
                    localMessage.Message_delivery = enum__Message_delivery.Failed_to_send;
                Calvetor_client__message__rerender_current_conversation_if_visible();

                return new Poll.Receive
                {
                    Flag__success = false,
                    Messages = []
                };
            }

            // Claims the shared flag so timer passes return at once until finally clears it.
            isPolling = true;
            try
            {
                // Admin rights are requested only while the chat is visible.
                bool bAdminRightsRequested = !isShowingLog && !isShowingAdmin;
                // Snapshot before the poll, for the peer-online sound check.
                enum__conversation_display_status? statusBeforePoll = currentConversationListComponent?.Current_online_status;
                Poll.Receive result = await chatPollClient.Chat__poll_async(currentConversationConfig,
                    mainClientConfig.Client__local_tor__port,
                    Message,
                    Flag__delete__history,
                    bAdminRightsRequested,
                    shutdownCancellationTokenSource.Token);
                // The online state and server status follow the poll's success flag.
                Calvetor_client__ui__set_online_state(result.Flag__success);
                if (result.Flag__success)
                {
                    Calvetor_client__server__mark_reachable(currentConversationConfig.Server__onion_address);
                    if (currentConversationListComponent is not null)
                        Calvetor_client__conversation_status__set_peer_presence(currentConversationListComponent, result.Flag__peer_online, statusBeforePoll);
                }
                else
                {
                    Calvetor_client__server__mark_unreachable(currentConversationConfig.Server__onion_address);
                }
                // Messages sent with this poll become delivered to the server or failed.
                foreach (Chat_memory_message localMessage in Messages_sent_in_this_poll)
                    localMessage.Message_delivery = result.Flag__success ? enum__Message_delivery.Delivered_to_server : enum__Message_delivery.Failed_to_send;
                // Peer-side delivery reported by the server is applied to this conversation's
                // stored messages.
                chatMemoryStore.Chat__messages__update_outgoing_delivery(currentConversationConfig.conversation__guid,
                    result.Message_delivery__from_this_client_to_peer,
                    Messages_sent_in_this_poll);
                // Redrawn before incoming messages are handled, so new ones append below the
                // updated history.
                Calvetor_client__message__rerender_current_conversation_if_visible();

                // Closing during the network call skips the message handling.
                if (isClosing)
                    return result;

                bool bReceivedTextMessageFromPeer = false;
                bool bReceivedImageMessageFromPeer = false;

                foreach (Poll.Message encryptedMessage in result.Messages)
                {
                    try
                    {
                        Inner_message innerMessage = Local_message_crypto.Chat__decrypt(encryptedMessage, currentConversationConfig.conversation__local_encryption__key);
                        // Messages this client sent come back from the server and are skipped.
                        if (innerMessage.Sender_client_guid == currentConversationConfig.conversation__client__guid)
                            continue;

                        // With the log or admin view shown, messages are only stored and counted
                        // as unread.
                        if (isShowingLog || isShowingAdmin)
                        {
                            Guid conversationGuid = currentConversationConfig.conversation__guid;
                            Calvetor_conversation_list_item? conversationComponent = Calvetor_client__conversation__find_component(conversationGuid);

                            // A clear request empties this conversation's memory and unread count
                            // without touching the screen.
                            if (innerMessage.Message_type == Message_type.Clear_history)
                            {
                                chatMemoryStore.Chat__messages__clear(conversationGuid);
                                conversationComponent?.UI__conversation_item__clear_unread();
                                continue;
                            }

                            // Stored with the receive time, since no send time is kept.
                            DateTime receivedAtUtc = DateTime.UtcNow;
                            chatMemoryStore.Chat__message__add(conversationGuid, new Chat_memory_message
                            {
                                Message_type = innerMessage.Message_type,
                                Message_content = innerMessage.Message_content,
                                Flag__local = false,
                                Created_utc = receivedAtUtc
                            });
                            // The unread count rises for each stored message.
                            conversationComponent?.UI__conversation_item__increment_unread();
                            bReceivedTextMessageFromPeer |= innerMessage.Message_type == Message_type.Text;
                            bReceivedImageMessageFromPeer |= innerMessage.Message_type == Message_type.Image;
                            continue;
                        }

                        // With the chat visible, text is drawn and stored through the append
                        // helper with the store flag on.
                        if (innerMessage.Message_type == Message_type.Text)
                        {
                            Calvetor_client__message__append_text(
                                innerMessage.Message_content,
                                false,
                                true,
                                enum__Message_delivery.None,
                                true,
                                DateTime.UtcNow);
                            bReceivedTextMessageFromPeer = true;
                        }
                        else if (innerMessage.Message_type == Message_type.Image)
                        {
                            // Images are decoded before drawing; a decode error goes to the catch
                            // below.
                            System.Windows.Media.Imaging.BitmapImage image = Image_message_processor.Images__bitmap_from_jpg_base64(innerMessage.Message_content);
                            Calvetor_client__message__append_image(
                                image,
                                false,
                                innerMessage.Message_content,
                                true,
                                enum__Message_delivery.None,
                                true,
                                DateTime.UtcNow);
                            bReceivedImageMessageFromPeer = true;
                        }
                        else if (innerMessage.Message_type == Message_type.Clear_history)
                        {
                            // A clear request from the peer empties both memory and screen.
                            chatMemoryStore.Chat__messages__clear(currentConversationConfig.conversation__guid);
                            Message_stack.Children.Clear();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A message that fails to decrypt appears as a peer text bubble; the store
                        // flag defaults to true, so it is also kept in memory.
                        Calvetor_client__message__append_text("Could not decrypt message: " + ex.Message, false);
                    }
                }

                // One sound for the whole batch.
                Calvetor_client__sound__play_receive_batch(bReceivedTextMessageFromPeer, bReceivedImageMessageFromPeer);

                return result;
            }
            catch (Exception ex)
            {
                // On an exception while not closing, the server shows unreachable and the error is
                // logged.
                if (!isClosing)
                {
                    Calvetor_client__ui__set_online_state(false);
                    if (currentConversationConfig is not null)
                        Calvetor_client__server__mark_unreachable(currentConversationConfig.Server__onion_address);
                    Calvetor_client__log__append("Poll failed: " + ex.Message);
                }

                // Messages sent with the failed poll are marked failed and the view redrawn.
                foreach (Chat_memory_message localMessage in Messages_sent_in_this_poll)
                    localMessage.Message_delivery = enum__Message_delivery.Failed_to_send;
                Calvetor_client__message__rerender_current_conversation_if_visible();

                return new Poll.Receive
                {
                    Flag__success = false,
                    Messages = []
                };
            }
            finally
            {
                // Released in finally so an exception never leaves polling blocked.
                isPolling = false;
            }
        }

        private async Task Calvetor_client__send__and__receive_all_servers_async()
        {
            // Returns at once while another pass or poll runs or the window closes.
            if (isPolling || isClosing)
                return;

            // Claims the shared flag for the whole pass, including Tor startup and every server
            // request.
            isPolling = true;
            try
            {
                // While paused the pass ends here; finally still releases the flag.
                if (await Calvetor_client__send_receive_failure_policy__should_pause_or_resume_async())
                    return;

                // Without Tor every server shows offline and queued messages stay queued.
                if (!await Calvetor_client__tor__ensure_async())
                {
                    Calvetor_client__all_known_servers__mark_unreachable();
                    return;
                }

                // Copied to a list so the loop works on a fixed set while awaits let other
                // handlers change the list.
                List<Calvetor_conversation_list_item> components = Conversation_list.Children.OfType<Calvetor_conversation_list_item>().ToList();
                // Example: two conversations on one server written in different case and one on
                // another give two groups and two requests.
                foreach (IGrouping<string, Calvetor_conversation_list_item> serverGroup in components.GroupBy(
                    The_component => The_component.Conversation.Conversation_config.Server__onion_address.Trim(),
                    StringComparer.OrdinalIgnoreCase))
                {
                    HashSet<Guid> conversationGuids = serverGroup.Select(The_component => The_component.Conversation.Conversation_config.conversation__guid)
                        .ToHashSet();
                    // Removes only items for this server's conversations; items for other servers
                    // stay queued for their own group.
                    List<Outgoing_send_queue_item> outgoingItems = outgoingSendQueue.Dequeue_for_conversations(conversationGuids);
                    // Ordered by Creation_order so messages reach the server in the order they
                    // were written.
                    Dictionary<Guid, List<Outgoing_send_queue_item>> outgoingByConversation = outgoingItems
                        .GroupBy(The_item => The_item.conversation__guid)
                        .ToDictionary(The_group => The_group.Key, The_group => The_group.OrderBy(The_item => The_item.Creation_order).ToList());
                    // Display status before the call, used for the peer-online sound check.
                    Dictionary<Guid, enum__conversation_display_status> statusBeforePollByConversation = serverGroup.ToDictionary(
                        The_component => The_component.Conversation.Conversation_config.conversation__guid,
                        The_component => The_component.Current_online_status);
                    List<Poll.Send__and__receive__conversation> conversations = [];

                    foreach (Calvetor_conversation_list_item component in serverGroup)
                    {
                        Conversation_config config = component.Conversation.Conversation_config;
                        outgoingByConversation.TryGetValue(config.conversation__guid, out List<Outgoing_send_queue_item>? queuedOutgoingItems);
                        // Only the conversation shown in the chat view counts as opened.
                        bool flagConversationOpen = currentConversationConfig?.conversation__guid == config.conversation__guid
                            && !isShowingLog
                            && !isShowingAdmin;

                        // A conversation with nothing queued still joins the request with an empty
                        // list, so its incoming messages are received.
                        conversations.Add(new Poll.Send__and__receive__conversation
                        {
                            Conversation_guid = config.conversation__guid,
                            Client_guid = config.conversation__client__guid,
                            Messages_to_send = queuedOutgoingItems?.Select(The_item => The_item.Encrypted_payload).ToList() ?? [],
                            Flag__conversation__has_been_opened = flagConversationOpen
                        });
                    }

                    try
                    {
                        // A missing entry counts as no earlier success.
                        bool flagServerHadSuccessfulReceive = dictionary__server_last_receive_success.TryGetValue(serverGroup.Key, out bool wasSuccessful)
                            && wasSuccessful;
                        // Set to false before the call, so an exception leaves it false for the
                        // next call.
                        dictionary__server_last_receive_success[serverGroup.Key] = false;

                        // The progress callback may run on another thread; the update helper
                        // marshals it to the UI.
                        Poll.Send__and__receive__receive result = await chatPollClient.Chat__send__and__receive_async(serverGroup.Key,
                            mainClientConfig.Client__local_tor__port,
                            flagServerHadSuccessfulReceive,
                            conversations,
                            Calvetor_client__receive_progress__update,
                            shutdownCancellationTokenSource.Token);
                        // Stores this call's outcome for the next call to the same server.
                        dictionary__server_last_receive_success[serverGroup.Key] = result.Flag__success;
                        Calvetor_client__receive_progress__clear();

                        // Online state and server status follow the request's success flag.
                        Calvetor_client__ui__set_online_state(result.Flag__success);
                        if (result.Flag__success)
                            Calvetor_client__server__mark_reachable(serverGroup.Key);
                        else
                            Calvetor_client__server__mark_unreachable(serverGroup.Key);

                        // A failed request marks every dequeued message failed; they are not put
                        // back in the queue.
                        if (!result.Flag__success)
                        {
                            foreach (Outgoing_send_queue_item outgoingItem in outgoingItems)
                                outgoingItem.Local_message.Message_delivery = enum__Message_delivery.Failed_to_send;
                        }

                        foreach (Poll.Send__and__receive__conversation_result conversationResult in result.Conversations)
                        {
                            // A result for a conversation no longer listed is ignored.
                            Calvetor_conversation_list_item? conversationComponent = Calvetor_client__conversation__find_component(conversationResult.Conversation_guid);
                            if (conversationComponent is null)
                                continue;

                            Conversation_config config = conversationComponent.Conversation.Conversation_config;

                            outgoingByConversation.TryGetValue(conversationResult.Conversation_guid, out List<Outgoing_send_queue_item>? queuedOutgoingItems);
                            List<Chat_memory_message> conversationMessages = queuedOutgoingItems?.Select(The_item => The_item.Local_message).ToList() ?? [];
                            // Each conversation's own success flag decides its messages' delivery
                            // state.
                            foreach (Chat_memory_message localMessage in conversationMessages)
                                localMessage.Message_delivery = conversationResult.Flag__success ? enum__Message_delivery.Delivered_to_server : enum__Message_delivery.Failed_to_send;

                            // Peer-side delivery reported by the server is applied to that
                            // conversation's stored messages.
                            chatMemoryStore.Chat__messages__update_outgoing_delivery(conversationResult.Conversation_guid,
                                conversationResult.Message_delivery__from_this_client_to_peer,
                                conversationMessages);

                            // Presence and incoming messages are handled only when the request as
                            // a whole succeeded.
                            if (result.Flag__success)
                            {
                                statusBeforePollByConversation.TryGetValue(conversationResult.Conversation_guid, out enum__conversation_display_status statusBeforePoll);
                                Calvetor_client__conversation_status__set_peer_presence(conversationComponent, conversationResult.Flag__peer_online, statusBeforePoll);
                                Calvetor_client__send__and__receive__process_received_messages(config, conversationComponent, conversationResult.Messages);
                            }
                        }
                        // The failure policy runs after results are applied and may restart Tor
                        // within this pass.
                        if (!result.Flag__success)
                            await Calvetor_client__send_receive_failure_policy__handle_failure_async();
                    }
                    catch (Exception ex)
                    {
                        // An exception takes the same path as a failed request: progress hidden,
                        // server unreachable, messages failed, failure counted.
                        Calvetor_client__receive_progress__clear();
                        Calvetor_client__ui__set_online_state(false);
                        Calvetor_client__server__mark_unreachable(serverGroup.Key);
                        Calvetor_client__log__append("Send__and__receive failed: " + ex.Message);
                        foreach (Outgoing_send_queue_item outgoingItem in outgoingItems)
                            outgoingItem.Local_message.Message_delivery = enum__Message_delivery.Failed_to_send;
                        await Calvetor_client__send_receive_failure_policy__handle_failure_async();
                    }
                }

                // Once after all servers, the open conversation is redrawn from memory, which
                // shows delivery changes and received text.
                Calvetor_client__message__rerender_current_conversation_if_visible();
            }
            finally
            {
                // Released in finally, including after a pause or Tor failure return.
                isPolling = false;
            }
        }

        private void Calvetor_client__receive_progress__update(int Received_chunks, int Total_chunks)
        {
            // Single-chunk replies show no progress, and nothing is shown after closing starts.
            if (isClosing || Total_chunks <= 1)
                return;

            // Example: 1 of 3 chunks gives 33 percent; a reported 0 of 3 is raised to 1 and also
            // shows 33 percent.
            int receivedChunks = Math.Clamp(Received_chunks, 1, Total_chunks);
            int percent = Math.Clamp((int)Math.Round(receivedChunks * 100d / Total_chunks), 0, 100);
            // Called from another thread, the update is posted to the dispatcher.
            if (!Dispatcher.CheckAccess())
            {
                _ = Dispatcher.BeginInvoke(() => Calvetor_client__receive_progress__show(receivedChunks, Total_chunks, percent));
                return;
            }

            Calvetor_client__receive_progress__show(receivedChunks, Total_chunks, percent);
        }

        private void Calvetor_client__receive_progress__show(int Received_chunks, int Total_chunks, int Percent)
        {
            Receiving_progress_percent_text.Text = $"{Percent}%";
            // The pulse starts only when the pill becomes visible, so repeated updates do not
            // restart it.
            if (Receiving_progress_pill.Visibility != Visibility.Visible)
            {
                // Opacity moves from 1 to 0.55 over 520 milliseconds and back, repeating until
                // cleared.
                System.Windows.Media.Animation.DoubleAnimation pulseAnimation = new(1d, 0.55, TimeSpan.FromMilliseconds(520))
                {
                    AutoReverse = true,
                    RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
                };
                Receiving_progress_pill.BeginAnimation(OpacityProperty, pulseAnimation);
            }

            Receiving_progress_pill.Visibility = Visibility.Visible;
        }

        private void Calvetor_client__receive_progress__clear()
        {
            // Posts itself to the UI thread when called from elsewhere.
            if (!Dispatcher.CheckAccess())
            {
                _ = Dispatcher.BeginInvoke(Calvetor_client__receive_progress__clear);
                return;
            }

            // The animation is removed before opacity is reset, since an active animation would
            // hide the value set below.
            Receiving_progress_pill.BeginAnimation(OpacityProperty, null);
            Receiving_progress_pill.Opacity = 1d;
            Receiving_progress_pill.Visibility = Visibility.Collapsed;
        }

        private async Task<bool> Calvetor_client__send_receive_failure_policy__should_pause_or_resume_async()
        {
            // Returning true makes the caller end the pass while the pause lasts.
            if (DateTime.UtcNow < sendReceivePausedUntilUtc)
                return true;

            // With no restart pending the pass continues normally.
            if (!bRestartTorAfterSendReceivePause)
                return false;

            // Cleared before restarting, so a failed restart is not retried here; later failures
            // go through the failure handler.
            bRestartTorAfterSendReceivePause = false;
            Calvetor_client__log__append("Restarting client Tor after send/receive pause.");
            await Calvetor_client__tor__restart_async();
            // After the restart the pass goes on.
            return false;
        }

        /// <summary>
        /// Counts one failed send/receive. The first and second failures in a row each restart Tor.
        /// The third resets the count, sets a five-minute pause, and leaves the restart for when
        /// the pause ends. Failures during a running restart or while closing are not counted, nor
        /// while another server is online: Tor works then, and a restart would only cut it off.
        /// </summary>
        private async Task Calvetor_client__send_receive_failure_policy__handle_failure_async()
        {
            // The failing server was marked unreachable just before this call, so an Online entry
            // here belongs to another server.
            if (isClosing || bTorRestartInProgress
                || dictionary__server_connection_status.ContainsValue(enum__server_connection_status.Online))
                return;

            consecutiveSendReceiveFailureCount++;
            const int Max_consecutive_send_receive_failures_before_pause = 3;

            // Example: a third failure at time T resets the count and skips passes until T plus
            // five minutes; the first pass after that restarts Tor.
            if (consecutiveSendReceiveFailureCount >= Max_consecutive_send_receive_failures_before_pause)
            {
                consecutiveSendReceiveFailureCount = 0;
                sendReceivePausedUntilUtc = DateTime.UtcNow.Add(Send_receive_failure_pause);
                bRestartTorAfterSendReceivePause = true;
                Calvetor_client__log__append($"Send/receive failed {Max_consecutive_send_receive_failures_before_pause} times in a row. Pausing for {Send_receive_failure_pause.TotalMinutes:0} minutes before restarting client Tor.");
                return;
            }

            // The log line shows the count, for example "(2/3)".
            Calvetor_client__log__append($"Restarting client Tor after failed send/receive ({consecutiveSendReceiveFailureCount}/{Max_consecutive_send_receive_failures_before_pause}).");
            await Calvetor_client__tor__restart_async();
        }

        private void Calvetor_client__send_receive_failure_policy__reset()
        {
            // Called when any server becomes reachable, ending the streak, the pause and any
            // pending restart.
            consecutiveSendReceiveFailureCount = 0;
            sendReceivePausedUntilUtc = DateTime.MinValue;
            bRestartTorAfterSendReceivePause = false;
        }

        private void Calvetor_client__send__and__receive__process_received_messages(
            Conversation_config Config,
            Calvetor_conversation_list_item Conversation_component,
            List<Poll.Message> Messages)
        {
            bool bReceivedTextMessageFromPeer = false;
            bool bReceivedImageMessageFromPeer = false;

            foreach (Poll.Message encryptedMessage in Messages)
            {
                try
                {
                    Inner_message innerMessage = Local_message_crypto.Chat__decrypt(encryptedMessage, Config.conversation__local_encryption__key);
                    // Messages this client sent come back from the server and are skipped.
                    if (innerMessage.Sender_client_guid == Config.conversation__client__guid)
                        continue;

                    // A clear request empties memory and the unread count even when the
                    // conversation is not on screen; the screen is cleared only when it is.
                    if (innerMessage.Message_type == Message_type.Clear_history)
                    {
                        chatMemoryStore.Chat__messages__clear(Config.conversation__guid);
                        Conversation_component.UI__conversation_item__clear_unread();
                        if (currentConversationConfig?.conversation__guid == Config.conversation__guid
                            && !isShowingLog
                            && !isShowingAdmin)
                        {
                            Message_stack.Children.Clear();
                        }
                        continue;
                    }

                    // Images are decoded before storing, so an image that fails to decode is
                    // logged and never stored.
                    System.Windows.Media.Imaging.BitmapImage? bitmapImage = null;
                    if (innerMessage.Message_type == Message_type.Image)
                        bitmapImage = Image_message_processor.Images__bitmap_from_jpg_base64(innerMessage.Message_content);

                    // Stored with the receive time, since no send time is kept.
                    DateTime receivedAtUtc = DateTime.UtcNow;
                    chatMemoryStore.Chat__message__add(Config.conversation__guid, new Chat_memory_message
                    {
                        Message_type = innerMessage.Message_type,
                        Message_content = innerMessage.Message_content,
                        Flag__local = false,
                        Created_utc = receivedAtUtc
                    });
                    // The flags pick the one sound played for this conversation's batch.
                    bReceivedTextMessageFromPeer |= innerMessage.Message_type == Message_type.Text;
                    bReceivedImageMessageFromPeer |= innerMessage.Message_type == Message_type.Image;

                    // For the visible conversation only images are appended here; text appears
                    // through the re-render at the end of the pass.
                    if (currentConversationConfig?.conversation__guid == Config.conversation__guid && !isShowingLog && !isShowingAdmin)
                    {
                        if (bitmapImage is not null)
                            Calvetor_client__message__append_image(bitmapImage, false, innerMessage.Message_content, false, enum__Message_delivery.None, true, receivedAtUtc);
                    }
                    else
                    {
                        // Any other conversation, or any while the log or admin view is shown,
                        // gets its unread count raised.
                        Conversation_component.UI__conversation_item__increment_unread();
                    }
                }
                catch (Exception ex)
                {
                    // Decrypt failures are logged here rather than shown as bubbles.
                    Calvetor_client__log__append("Could not decrypt message: " + ex.Message);
                }
            }

            // One sound for this conversation's batch.
            Calvetor_client__sound__play_receive_batch(bReceivedTextMessageFromPeer, bReceivedImageMessageFromPeer);
        }

        private void Calvetor_client__message__rerender_current_conversation_if_visible()
        {
            // Nothing to redraw when no conversation is open or the chat view is hidden.
            if (currentConversationConfig is null || isShowingLog || isShowingAdmin)
                return;

            // The position is captured before clearing changes the extent.
            bool flagWasNearBottom = Calvetor_client__message_scroll__is_near_bottom();
            double previousVerticalOffset = Message_scroll.VerticalOffset;
            Message_stack.Children.Clear();
            Calvetor_client__conversation__render_memory(currentConversationConfig.conversation__guid, false);
            // Restoring waits for Background priority so the new content has been laid out; within
            // 80 pixels of the bottom it scrolls to the end, otherwise to the old offset.
            _ = Dispatcher.BeginInvoke(() =>
            {
                if (flagWasNearBottom)
                    Message_scroll.ScrollToEnd();
                else
                    Message_scroll.ScrollToVerticalOffset(previousVerticalOffset);
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        private bool Calvetor_client__message_scroll__is_near_bottom()
        {
            double distanceFromBottom = Message_scroll.ExtentHeight - (Message_scroll.VerticalOffset + Message_scroll.ViewportHeight);
            // Example: extent 2000, offset 1450, viewport 500 leaves 50 pixels, so the view counts
            // as near the bottom.
            return distanceFromBottom <= 80d;
        }

        private void Calvetor_client__message__append_image(
            System.Windows.Media.Imaging.BitmapImage The_bitmap_image,
            bool Is__local,
            string? The_image_base64 = null,
            bool Flag__store = true,
            enum__Message_delivery Message_delivery = enum__Message_delivery.None,
            bool Flag__scroll_to_end = true,
            DateTime? Created_utc = null)
        {
            DateTime createdUtc = Created_utc ?? DateTime.UtcNow;
            // Stored only with Base64 content; failed local images pass null and are only drawn.
            if (Flag__store
                && currentConversationConfig is not null
                && !string.IsNullOrWhiteSpace(The_image_base64))
            {
                chatMemoryStore.Chat__message__add(currentConversationConfig.conversation__guid, new Chat_memory_message
                {
                    Message_type = Message_type.Image,
                    Message_content = The_image_base64,
                    Flag__local = Is__local,
                    Message_delivery = Message_delivery,
                    Created_utc = createdUtc
                });
            }

            // Width is capped at 350 pixels; smaller images keep their pixel width.
            Chat__message_image_view image = new(
                The_bitmap_image,
                Math.Min(350, The_bitmap_image.PixelWidth))
            {
                HorizontalAlignment = Is__local ? HorizontalAlignment.Right : HorizontalAlignment.Left
            };
            // Clicking the image opens the zoom view with its source.
            image.Image_clicked += (_, The_image_source) => Calvetor_client__image_zoom__open(The_image_source);

            Grid imageLayout = new();
            imageLayout.Children.Add(image);

            // Local images show time and delivery, remote ones only the time; the overlay is not
            // hit-testable, so clicks reach the image.
            Border imageMetadata = new()
            {
                Child = Is__local
                    ? Calvetor_client__message__delivery_label(Message_delivery, createdUtc)
                    : Calvetor_client__message__time_label(createdUtc),
                Background = Overlay_message_delivery,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(0, 0, 6, 5),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                IsHitTestVisible = false
            };
            imageLayout.Children.Add(imageMetadata);

            Border container = new()
            {
                Child = imageLayout,
                Padding = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(2),
                BorderBrush = Border_subtle,
                Margin = Is__local ? new Thickness(0, 4, 8, 4) : new Thickness(0, 4, 0, 4),
                HorizontalAlignment = Is__local ? HorizontalAlignment.Right : HorizontalAlignment.Left
            };

            // Local images sit in a right-aligned panel, remote ones are added directly.
            if (Is__local)
            {
                StackPanel localPanel = new()
                {
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                localPanel.Children.Add(container);
                Message_stack.Children.Add(localPanel);
            }
            else
            {
                Message_stack.Children.Add(container);
            }

            if (Flag__scroll_to_end)
                Message_scroll.ScrollToEnd();
        }

        private void Calvetor_client__image_zoom__open(ImageSource The_image_source)
        {
            // Each opening starts unzoomed with no drag in progress.
            imageZoomScale = 1d;
            imageZoomIsDragging = false;
            imageZoomHasDragged = false;

            Image_zoom_view.Source = The_image_source;
            // A fresh transform group resets scale and offset; the accessors below expect this
            // group.
            Image_zoom_view.RenderTransform = Calvetor_client__image_zoom__create_transform(imageZoomScale, 0, 0);
            Image_zoom_overlay.Visibility = Visibility.Visible;
        }

        private void Calvetor_client__image_zoom__close()
        {
            imageZoomIsDragging = false;
            imageZoomHasDragged = false;
            // Releasing capture ends any drag left open.
            Image_zoom_view.ReleaseMouseCapture();
            Image_zoom_overlay.Visibility = Visibility.Collapsed;
            // Clearing the source drops the image reference while hidden.
            Image_zoom_view.Source = null;
        }

        private void Image_zoom_overlay__mouse_left_button_down(object sender, MouseButtonEventArgs e)
        {
            // Clicks on the image itself are handled by the image handlers and do not reach here.
            Calvetor_client__image_zoom__close();
        }

        private void Image_zoom_view__mouse_left_button_down(object sender, MouseButtonEventArgs e)
        {
            imageZoomIsDragging = true;
            imageZoomHasDragged = false;
            // Positions are taken relative to the overlay so they do not shift as the image moves.
            imageZoomDragStartPoint = e.GetPosition(Image_zoom_overlay);

            TranslateTransform translateTransform = Calvetor_client__image_zoom__translation_transform();
            // The offset at drag start is the base the movement is added to.
            imageZoomDragStartTranslation = new System.Windows.Point(translateTransform.X, translateTransform.Y);
            // Capture keeps move and release events coming when the cursor leaves the image.
            Image_zoom_view.CaptureMouse();
            // Handled so the overlay's click handler does not close the view.
            e.Handled = true;
        }

        private void Image_zoom_view__mouse_move(object sender, MouseEventArgs e)
        {
            // Dragging pans only when zoomed in; at scale 1 a press and release simply closes.
            if (!imageZoomIsDragging || imageZoomScale <= 1d)
                return;

            System.Windows.Point currentPoint = e.GetPosition(Image_zoom_overlay);
            System.Windows.Vector dragOffset = currentPoint - imageZoomDragStartPoint;
            // Movement over three pixels in either direction marks a real drag.
            if (Math.Abs(dragOffset.X) > 3d || Math.Abs(dragOffset.Y) > 3d)
                imageZoomHasDragged = true;

            TranslateTransform translateTransform = Calvetor_client__image_zoom__translation_transform();
            // Example: start offset (10, 0) and a drag of (25, -5) give (35, -5).
            translateTransform.X = imageZoomDragStartTranslation.X + dragOffset.X;
            translateTransform.Y = imageZoomDragStartTranslation.Y + dragOffset.Y;
        }

        private void Image_zoom_view__mouse_left_button_up(object sender, MouseButtonEventArgs e)
        {
            if (!imageZoomIsDragging)
                return;

            imageZoomIsDragging = false;
            Image_zoom_view.ReleaseMouseCapture();

            // A release without dragging acts as a click and closes the view.
            if (!imageZoomHasDragged)
                Calvetor_client__image_zoom__close();

            e.Handled = true;
        }

        private void Image_zoom_overlay__mouse_wheel(object sender, MouseWheelEventArgs e)
        {
            if (Image_zoom_overlay.Visibility != Visibility.Visible)
                return;

            double previousScale = imageZoomScale;
            // Example: from 1, one notch up gives 1.12; at 1.05, one notch down gives 0.924,
            // clamped to 1.
            double scaleFactor = e.Delta > 0 ? 1.12 : 0.88;
            imageZoomScale = Math.Clamp(imageZoomScale * scaleFactor, 1d, 6d);

            ScaleTransform scaleTransform = Calvetor_client__image_zoom__scale_transform();
            TranslateTransform translateTransform = Calvetor_client__image_zoom__translation_transform();
            scaleTransform.ScaleX = imageZoomScale;
            scaleTransform.ScaleY = imageZoomScale;

            // The offset is reset when returning to 1 and when leaving 1, so a new zoom starts
            // centered.
            if (imageZoomScale == 1d || previousScale == 1d)
            {
                translateTransform.X = 0;
                translateTransform.Y = 0;
            }

            e.Handled = true;
        }

        private static TransformGroup Calvetor_client__image_zoom__create_transform(double The_scale, double The_translate_x, double The_translate_y)
        {
            // Scale comes first and translation second; the accessors rely on these positions.
            TransformGroup transformGroup = new();
            transformGroup.Children.Add(new ScaleTransform(The_scale, The_scale));
            transformGroup.Children.Add(new TranslateTransform(The_translate_x, The_translate_y));
            return transformGroup;
        }

        private ScaleTransform Calvetor_client__image_zoom__scale_transform()
        {
            // Index 0 holds the scale, as built by the create helper.
            return (ScaleTransform)((TransformGroup)Image_zoom_view.RenderTransform).Children[0];
        }

        private TranslateTransform Calvetor_client__image_zoom__translation_transform()
        {
            // Index 1 holds the translation, as built by the create helper.
            return (TranslateTransform)((TransformGroup)Image_zoom_view.RenderTransform).Children[1];
        }

        private static System.Windows.FrameworkElement Calvetor_client__message__delivery_label(enum__Message_delivery Message_delivery, DateTime Created_utc)
        {
            StackPanel panel = new()
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            panel.Children.Add(new TextBlock
            {
                Text = Created_utc.ToLocalTime().ToString("HH:mm"),
                FontSize = 11,
                Foreground = Text_muted,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0)
            });

            // A pending message shows the spinner after its time.
            if (Message_delivery == enum__Message_delivery.None)
            {
                panel.Children.Add(Calvetor_client__message__delivery_spinner());
                return panel;
            }

            // Delivered_to_peer and Read_by_peer share the double check; read is told apart by the
            // accent color below.
            string symbol = Message_delivery switch
            {
                enum__Message_delivery.Delivered_to_server => "✓",
                enum__Message_delivery.Delivered_to_peer => "✓✓",
                enum__Message_delivery.Read_by_peer => "✓✓",
                enum__Message_delivery.Failed_to_send => "⚠",
                _ => string.Empty
            };

            // Failures use the danger color, everything else the muted color.
            System.Windows.Media.Brush foreground = Message_delivery switch
            {
                enum__Message_delivery.Read_by_peer => Accent_blue,
                enum__Message_delivery.Failed_to_send => Text_danger,
                _ => Text_muted
            };

            panel.Children.Add(new TextBlock
            {
                Text = symbol,
                FontSize = 12,
                Foreground = foreground,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });

            return panel;
        }

        private static System.Windows.FrameworkElement Calvetor_client__message__text_copy_label(string The_message_content,
            bool Is__local,
            enum__Message_delivery Message_delivery,
            DateTime Created_utc,
            out System.Action<bool> Set_copy_hover)
        {
            StackPanel timePanel = new()
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            timePanel.Children.Add(Calvetor_client__message__time_label(Created_utc));

            // A fixed 28 by 24 cell holds both status and copy button, so swapping them does not
            // shift the layout.
            Grid actionPanel = new()
            {
                Width = 28,
                Height = 24,
                Margin = new Thickness(4, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            // Remote messages get a hidden placeholder so both sides keep the same layout.
            FrameworkElement statusElement = Is__local
                ? Calvetor_client__message__delivery_status_icon(Message_delivery)
                : new Border { Visibility = Visibility.Hidden };
            statusElement.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            statusElement.VerticalAlignment = System.Windows.VerticalAlignment.Center;

            Calvetor_button copyButton = new()
            {
                Icon = Calvetor_button_icon.Copy,
                Color = Calvetor_button_color.Grey_R__Grey_R,
                Size = Calvetor_button_size.Custom,
                Width = 24,
                Height = 24,
                MinHeight = 24,
                Padding = new Thickness(2),
                Margin = new Thickness(0),
                Visibility = Visibility.Hidden,
                bRounded_corners = true,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // Handled so the click does not reach other handlers; it copies the message text and
            // blinks the button.
            copyButton.Click += (_, e) =>
            {
                e.Handled = true;
                Clipboard.SetText(The_message_content);
                copyButton.Make_button_blink_for_1_second();
            };

            actionPanel.Children.Add(statusElement);
            actionPanel.Children.Add(copyButton);
            timePanel.Children.Add(actionPanel);

            // Hovering shows the copy button in place of the status; leaving brings the status
            // back for local messages only.
            Set_copy_hover = flagHovered =>
            {
                if (flagHovered)
                {
                    statusElement.Visibility = Visibility.Hidden;
                    copyButton.Visibility = Visibility.Visible;
                }
                else
                {
                    copyButton.Visibility = Visibility.Hidden;
                    statusElement.Visibility = Is__local ? Visibility.Visible : Visibility.Hidden;
                }
            };

            return timePanel;
        }

        private static System.Windows.FrameworkElement Calvetor_client__message__delivery_status_icon(enum__Message_delivery Message_delivery)
        {
            // Same mapping as the delivery label, without the time.
            if (Message_delivery == enum__Message_delivery.None)
                return Calvetor_client__message__delivery_spinner();

            string symbol = Message_delivery switch
            {
                enum__Message_delivery.Delivered_to_server => "✓",
                enum__Message_delivery.Delivered_to_peer => "✓✓",
                enum__Message_delivery.Read_by_peer => "✓✓",
                enum__Message_delivery.Failed_to_send => "⚠",
                _ => string.Empty
            };

            System.Windows.Media.Brush foreground = Message_delivery switch
            {
                enum__Message_delivery.Read_by_peer => Accent_blue,
                enum__Message_delivery.Failed_to_send => Text_danger,
                _ => Text_muted
            };

            return new TextBlock
            {
                Text = symbol,
                FontSize = 12,
                Foreground = foreground,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
        }

        private static System.Windows.FrameworkElement Calvetor_client__message__time_label(DateTime Created_utc)
        {
            // Time is shown in local time as hours and minutes.
            return new TextBlock
            {
                Text = Created_utc.ToLocalTime().ToString("HH:mm"),
                FontSize = 11,
                Foreground = Text_muted,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
        }

        private static System.Windows.FrameworkElement Calvetor_client__message__delivery_spinner()
        {
            System.Windows.Shapes.Ellipse spinner = new()
            {
                Width = 13,
                Height = 13,
                StrokeThickness = 2,
                Stroke = Text_muted,
                Fill = System.Windows.Media.Brushes.Transparent,
                StrokeDashArray = [2, 2],
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };

            RotateTransform rotateTransform = new();
            // The origin at the center makes the dashed circle spin in place.
            spinner.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            spinner.RenderTransform = rotateTransform;

            // One full turn every 850 milliseconds, repeating for as long as the spinner exists.
            System.Windows.Media.Animation.DoubleAnimation animation = new(0, 360, TimeSpan.FromMilliseconds(850))
            {
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            };
            rotateTransform.BeginAnimation(RotateTransform.AngleProperty, animation);

            return spinner;
        }

        private void Calvetor_client__log__append(string The_line)
        {
            // Each line is formatted through Calvetor_log.Log and queued; it appears on the next
            // drain while the log is visible.
            lock (queuedLogEntriesLock)
                queuedLogEntries.Add(Calvetor_log.Log(The_line));
        }

        private void Log_view_timer__tick(object? sender, EventArgs e)
        {
            Calvetor_client__log__drain_to_textbox();
        }

        private void Calvetor_client__log__drain_to_textbox()
        {
            lock (queuedLogEntriesLock)
            {
                // An empty queue leaves the box and its scroll position untouched.
                if (queuedLogEntries.Count == 0)
                    return;

                // Near-bottom is judged before appending, using the threshold from
                // Client_log_policy.
                bool flagWasNearBottom = Math.Max(0d, Log_textbox.ExtentHeight - Log_textbox.ViewportHeight) - Log_textbox.VerticalOffset <= Client_log_policy.Auto_scroll_bottom_threshold;
                double previousVerticalOffset = Log_textbox.VerticalOffset;
                foreach (string line in queuedLogEntries)
                    Log_textbox.AppendText(line + Environment.NewLine);
                // Cleared while still holding the lock, so no line is drawn twice.
                queuedLogEntries.Clear();

                // Trimming happens before the scroll is restored, so the restore sees the final
                // text.
                Calvetor_client__log__recycle_text_if_needed();

                // Near the bottom the view follows new lines; otherwise it stays where the reader
                // left it.
                if (flagWasNearBottom)
                    Log_textbox.ScrollToEnd();
                else
                    Log_textbox.ScrollToVerticalOffset(previousVerticalOffset);
            }
        }

        private void Calvetor_client__log__recycle_text_if_needed()
        {
            // Short logs are left alone.
            if (Log_textbox.Text.Length <= Client_log_policy.Maximum_characters_before_recycle)
                return;

            // Example: with a text just over the maximum and a keep size of, say, 4000 characters,
            // the cut starts 4000 from the end.
            int windowStart = Math.Max(0, Log_textbox.Text.Length - Client_log_policy.Characters_after_recycle);
            int lineStart = Log_textbox.Text.IndexOf(Environment.NewLine, windowStart, StringComparison.Ordinal);
            // The cut then moves past the next line break so the first kept line is whole; without
            // a later break the raw cut is used.
            if (lineStart >= 0)
                windowStart = lineStart + Environment.NewLine.Length;

            Log_textbox.Text = Log_textbox.Text[windowStart..];
        }

        private void Calvetor_client__ui__set_online_state(bool Is_online)
        {
            // The online state shows in the title only when no conversation is open and no other
            // view is shown.
            isClientOnline = Is_online;
            Calvetor_client__ui__update_title();
        }

        private void Calvetor_client__ui__update_title()
        {
            // Precedence: admin view, then log view, then the online state without a conversation,
            // then the peer nickname.
            if (isShowingAdmin)
            {
                Title = "Calvetor - Admin";
                return;
            }

            if (isShowingLog)
            {
                Title = "Calvetor - Log";
                return;
            }

            if (currentConversationConfig is null)
            {
                Title = "Calvetor - Client - " + (isClientOnline ? "Online" : "Offline");
                return;
            }

            Title = "Calvetor - " + currentConversationConfig.Peer__nickname;
        }

        private void Calvetor_client__ui__apply_view_state()
        {
            // Exactly one of chat, log and admin content is visible, driven by the two flags.
            bool bShowingChat = !isShowingLog && !isShowingAdmin;
            Message_scroll.Visibility = bShowingChat ? Visibility.Visible : Visibility.Collapsed;
            Log_textbox.Visibility = isShowingLog ? Visibility.Visible : Visibility.Collapsed;
            Admin_content_host.Visibility = isShowingAdmin ? Visibility.Visible : Visibility.Collapsed;
            Message_input_panel.Visibility = bShowingChat ? Visibility.Visible : Visibility.Collapsed;
            Log_action_panel.Visibility = isShowingLog ? Visibility.Visible : Visibility.Collapsed;
            // The admin action panel stays hidden in every view.
            Admin_action_panel.Visibility = Visibility.Collapsed;
            Middle_content_grid.Margin = isShowingLog ? new Thickness(0) : new Thickness(14, 0, 14, 0);
            // The bottom row collapses only in the admin view.
            Middle_bottom_row.Height = isShowingLog || bShowingChat ? GridLength.Auto : new GridLength(0);
            Calvetor_client__ui__update_header_text(bShowingChat);
            // The log timer runs only while the log is shown.
            if (isShowingLog)
                logViewTimer.Start();
            else
                logViewTimer.Stop();
            Calvetor_client__ui__update_chat_boundary_line();
            Calvetor_client__ui__update_header_content_width();
            Calvetor_client__ui__update_title();
        }

        private void Calvetor_client__ui__update_header_text(bool Is_showing_chat)
        {
            if (Is_showing_chat && currentConversationConfig is not null)
            {
                Middle_header_label.Text = currentConversationConfig.Peer__nickname;
                Middle_header_label.Size = Calvetor_label_size.medium;
                Middle_header_label.FontWeight = FontWeights.Normal;
                Middle_header_label.Margin = new Thickness(0);

                // The server name comes from admin access data; without it the label is empty.
                string serverDisplayName = Calvetor_client__ui__current_server_display_name__get();
                Middle_header_server_label.Text = serverDisplayName;
                Middle_header_server_label.Visibility = Visibility.Visible;
                return;
            }

            Middle_header_label.Text = isShowingAdmin ? "Admin" : isShowingLog ? "Log" : string.Empty;
            Middle_header_label.Size = Calvetor_label_size.large;
            Middle_header_label.FontWeight = FontWeights.Bold;
            Middle_header_label.Margin = new Thickness(0);
            Middle_header_server_label.Text = string.Empty;
            Middle_header_server_label.Visibility = Visibility.Collapsed;
        }

        private string Calvetor_client__ui__current_server_display_name__get()
        {
            string serverOnionAddress = currentConversationConfig?.Server__onion_address.Trim() ?? string.Empty;
            // Empty when there is no admin access for the current conversation's server.
            return adminServerAccesses.FirstOrDefault(The_access =>
                The_access.Server__onion_address.Equals(serverOnionAddress, StringComparison.OrdinalIgnoreCase))?.Server__name
                ?? string.Empty;
        }

        private void Calvetor_client__ui__update_header_content_width()
        {
            const double Max_header_content_width = 1500;

            // Example: a 1200 pixel grid gives 1180; a 1600 pixel grid gives 1500; a grid under 20
            // pixels gives 0.
            Middle_header_content_grid.Width = Math.Min(Max_header_content_width, Math.Max(0, Middle_root_grid.ActualWidth - 20));
        }

        private void Calvetor_client__ui__update_chat_boundary_line()
        {
            const double Max_header_content_width = 1500;

            // The boundary line shows outside the log view when the grid is wider than the header
            // maximum.
            bool flagShowChatWidthBoundaryLine = !isShowingLog && Middle_root_grid.ActualWidth > Max_header_content_width;
            Chat_max_width_boundary_line.Visibility = flagShowChatWidthBoundaryLine
                ? Visibility.Visible
                : Visibility.Collapsed;
            // The progress pill moves 9 pixels left to clear the line.
            Receiving_progress_pill.Margin = flagShowChatWidthBoundaryLine
                ? new Thickness(0, 0, 9, 0)
                : new Thickness(0);
        }

        private void Calvetor_client__message_input__focus()
        {
            // Input priority runs the focus after the view switch; it is skipped if the log or
            // admin view opened meanwhile.
            _ = Dispatcher.BeginInvoke(new System.Action(() =>
            {
                if (!isShowingLog && !isShowingAdmin)
                    Send_message_area.Focus_input();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Static brushes shared by all bubbles and labels the window creates.
        /// </summary>
        private static readonly System.Windows.Media.Brush Text_primary = UI__brush(185, 243, 255);
        private static readonly System.Windows.Media.Brush Text_remote = UI__brush(116, 184, 255);
        private static readonly System.Windows.Media.Brush Text_muted = UI__brush(145, 168, 182);
        private static readonly System.Windows.Media.Brush Text_danger = UI__brush(255, 138, 154);
        private static readonly System.Windows.Media.Brush Accent_blue = UI__brush(73, 217, 255);
        private static readonly System.Windows.Media.Brush Border_subtle = UI__brush(18, 62, 93);
        private static readonly System.Windows.Media.Brush Chat_bubble_local = UI__brush(7, 28, 44);
        private static readonly System.Windows.Media.Brush Chat_bubble_remote = UI__brush(18, 16, 45);
        /// <summary>
        /// The overlay behind image metadata is partly transparent, with alpha 190.
        /// </summary>
        private static readonly System.Windows.Media.Brush Overlay_message_delivery = UI__brush(190, 5, 9, 18);

        private static System.Windows.Media.SolidColorBrush UI__brush(byte Red, byte Green, byte Blue)
        {
            System.Windows.Media.SolidColorBrush brush = new(System.Windows.Media.Color.FromRgb(Red, Green, Blue));
            // Freezing makes the brush read-only, so the shared static instances can be used by
            // every element and from any thread.
            brush.Freeze();
            return brush;
        }

        private static System.Windows.Media.SolidColorBrush UI__brush(byte Alpha, byte Red, byte Green, byte Blue)
        {
            System.Windows.Media.SolidColorBrush brush = new(System.Windows.Media.Color.FromArgb(Alpha, Red, Green, Blue));
            brush.Freeze();
            return brush;
        }
    }
}
