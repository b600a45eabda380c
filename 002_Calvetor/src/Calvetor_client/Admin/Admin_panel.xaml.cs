/*
 * Lets an admin talk to chat servers over Tor and create two-party conversations, along with the
 * files each party needs. A create request first generates a conversation guid, a shared random
 * key and one config per client. Unless a brand-new server is being built, it also registers the
 * pair with the selected server. The results are kept in the __last fields, which the file-writing
 * steps read afterwards, so those steps run only after that call returns true. In new-server mode,
 * a server folder is assembled and a temporary Tor process generates its onion address, which is
 * patched into both client configs before they are written. The conversation list comes through
 * the same JSON-over-HTTP admin command path and is shown in a grid through an observable
 * collection.
 */
using Command = Calvetor.Shared.Chat.Api.Json.Admin_client__to__server.Command;
using Calvetor.Shared.Chat.Configuration;
using Calvetor.Shared.Chat.Constants;
using Calvetor.UI.Components.Confirmation;
using Microsoft.Win32;
using Calvetor_client.Client.Networking.Chat;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.Linq;
using Calvetor.UI.Components.Input;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGrid = System.Windows.Controls.DataGrid;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;

namespace Calvetor_client.Admin;

public partial class Admin_panel : UserControl
{
    /// <summary>
    /// Shared by every request and response; indentation only shapes outgoing JSON, including the
    /// metadata record written for a new server.
    /// </summary>
    private static readonly JsonSerializerOptions Json_options = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Used for the generated torrc so the file does not start with a byte-order mark, which Tor
    /// would read as part of the first line.
    /// </summary>
    private static readonly UTF8Encoding Utf8_without_bom = new(encoderShouldEmitUTF8Identifier: false);

    /// <summary>
    /// Bound as the grid's ItemsSource in the constructor; refresh clears and refills it in place,
    /// so the binding never needs resetting.
    /// </summary>
    private readonly ObservableCollection<Conversation_metadata_view_model> conversationMetadata = new();
    private readonly string executableDirectory;
    /// <summary>
    /// The combobox shows this list instance directly; a List raises no change notifications, so
    /// edits to it only appear after Admin__server_accesses__updated_async calls Items.Refresh.
    /// </summary>
    private readonly List<Admin_server_access> adminServerAccesses;
    /// <summary>
    /// Local port of the admin's own Tor instance, passed to every HTTP client that sends admin
    /// commands.
    /// </summary>
    private readonly int adminClientLocalTorPort;
    private readonly Action<string> log;

    /// <summary>
    /// Outputs of the last successful Admin__conversation_pair__create_on_server_async call; the
    /// folder-writing steps read them afterwards, and the new-server step rewrites their onion
    /// addresses in place.
    /// </summary>
    private Conversation_config? Client_A_config__last;
    private Conversation_config? Client_B_config__last;
    /// <summary>
    /// Admin guid minted for a server being created; it goes into that server's main config and
    /// into any client config given admin rights.
    /// </summary>
    private Guid New_server_admin_guid__last;
    private string Client_A_name__last = string.Empty;
    private string Client_B_name__last = string.Empty;
    private string New_server_onion_address__last = string.Empty;
    /// <summary>
    /// Busy flags against re-entry: each async handler yields the UI thread at its awaits, so a
    /// second click or selection would otherwise start overlapping work.
    /// </summary>
    private bool bRefreshing__conversation_list;
    private bool bCreating__conversation_pair;

    public Admin_panel(
        string The_executable_directory,
        List<Admin_server_access> The_admin_server_accesses,
        int The_admin_client_local_tor_port,
        Action<string> The_log)
    {
        InitializeComponent();

        executableDirectory = The_executable_directory;
        adminServerAccesses = The_admin_server_accesses;
        adminClientLocalTorPort = The_admin_client_local_tor_port;
        log = The_log;

        Conversation_metadata_grid.ItemsSource = conversationMetadata;
        Admin_server_combobox.ItemsSource = adminServerAccesses;

        // Applied again after InitializeComponent, because checked events raised while the XAML
        // loads can reach Admin__create_mode__apply_visibility before every named element exists.
        Admin__create_mode__apply_visibility();
    }

    public async Task Admin__activate_async()
    {
        // With no known servers there is nothing to query, so the selection and any old rows are
        // cleared.
        if (adminServerAccesses.Count == 0)
        {
            Admin_server_combobox.SelectedIndex = -1;
            conversationMetadata.Clear();
            return;
        }

        // If this changes the selection, Admin_server_combobox__selection_changed starts a refresh
        // that sets the busy flag before its first await, so the call below returns at once; if
        // index 0 was already selected, the call below does the refresh.
        Admin_server_combobox.SelectedIndex = 0;

        await Admin__conversation_list__refresh();
    }

    public async Task Admin__server_accesses__updated_async(bool Flag__activate_if_visible)
    {
        // Re-reads the access list so added, removed or renamed entries show up in the dropdown.
        Admin_server_combobox.Items.Refresh();

        if (Flag__activate_if_visible)
        {
            await Admin__activate_async();
        }
    }

    private async void Create_button__click(object sender, RoutedEventArgs e)
    {
        // A click that arrives while a create is still awaiting is ignored rather than queued.
        if (bCreating__conversation_pair)
        {
            return;
        }

        bCreating__conversation_pair = true;
        button__create.IsEnabled = false;

        // Any failure here, including a missing package file or a Tor timeout thrown by the
        // package writers, ends in the message box below instead of escaping the async void
        // handler.
        try
        {
            if (Create_full_clients_radio.IsChecked == true)
            {
                await Admin__create_full_clients_package_async();
            }
            else
            {
                await Admin__create_conversation_pair_config_files_async();
            }
        }
        catch (Exception ex)
        {
            log($"Admin create failed: {ex.Message}");
            Calvetor_message.Show(Window.GetWindow(this), "Create failed", ex.Message);
        }
        finally
        {
            // Runs on success and failure alike, so the button and flag never stay locked.
            button__create.IsEnabled = true;
            bCreating__conversation_pair = false;
        }
    }

    private void Create_mode_radio__checked(object sender, RoutedEventArgs e)
    {
        Admin__create_mode__apply_visibility();
    }

    private void Create_new_server_checkbox__checked_changed(object sender, RoutedEventArgs e)
    {
        Admin__create_mode__apply_visibility();
    }

    private void Admin__create_mode__apply_visibility()
    {
        // Named elements are null when a checked event fires during InitializeComponent before
        // they are assigned; the method then does nothing, and the constructor's later call
        // applies the layout.
        if (
            Client_A__local_tor_port_label is null ||
            Client_A__local_tor_port_numeric is null ||
            Client_B__local_tor_port_label is null ||
            Client_B__local_tor_port_numeric is null ||
            Create_new_server_box is null ||
            New_server_name_label is null ||
            New_server_name_textbox is null ||
            New_server_local_relay_port_label is null ||
            New_server_local_relay_port_numeric is null
        )
        {
            return;
        }

        Visibility create_full_clients_visibility =
            Create_full_clients_radio?.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

        // The port fields and the new-server box use the same condition: both appear only in
        // full-clients mode.
        Visibility create_new_server_box_visibility =
            Create_full_clients_radio?.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

        // A new server's name and relay port need both full-clients mode and the checkbox; with
        // full clients checked but the box unchecked, these stay collapsed while the box itself is
        // visible.
        Visibility new_server_fields_visibility =
            Create_full_clients_radio?.IsChecked == true &&
            Create_new_server_checkbox?.IsChecked == true
                ? Visibility.Visible
                : Visibility.Collapsed;

        Client_A__local_tor_port_label.Visibility = create_full_clients_visibility;
        Client_A__local_tor_port_numeric.Visibility = create_full_clients_visibility;

        Client_B__local_tor_port_label.Visibility = create_full_clients_visibility;
        Client_B__local_tor_port_numeric.Visibility = create_full_clients_visibility;

        Create_new_server_box.Visibility = create_new_server_box_visibility;

        New_server_name_label.Visibility = new_server_fields_visibility;
        New_server_name_textbox.Visibility = new_server_fields_visibility;

        New_server_local_relay_port_label.Visibility = new_server_fields_visibility;
        New_server_local_relay_port_numeric.Visibility = new_server_fields_visibility;
    }

    /// <summary>
    /// Config-file mode: registers the pair on the selected server, then writes one config file per
    /// client into a folder the admin picks. If the folder dialog is cancelled, the pair already
    /// exists on the server but no files are written.
    /// </summary>
    private async Task Admin__create_conversation_pair_config_files_async()
    {
        bool flagCreateNewServer =
            Create_full_clients_radio?.IsChecked == true &&
            Create_new_server_checkbox?.IsChecked == true;

        bool created =
            await Admin__conversation_pair__create_on_server_async();

        // Validation and server errors were already shown to the admin, so the method just stops.
        if (!created)
        {
            return;
        }

        OpenFolderDialog dialog = new()
        {
            Title = "Choose where to create the conversation config files"
        };

        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }

        string server_name_for_files =
            Admin__server_name_for_client_package__get();

        // Each file holds one client's own config, whose peer nickname is the other client, so
        // client A's file is named as A importing to talk to B.
        Admin__write_conversation_config_file(
            dialog.FolderName,
            server_name_for_files,
            Client_A_name__last,
            Client_A_config__last!);

        Admin__write_conversation_config_file(
            dialog.FolderName,
            server_name_for_files,
            Client_B_name__last,
            Client_B_config__last!);

        // Fire-and-forget refresh shows the new pair in the grid without making the file step wait
        // on the network.
        if (!flagCreateNewServer)
        {
            Admin__conversation_list__refresh_in_background();
        }
    }

    /// <summary>
    /// Full-clients mode: once the pair exists, builds a standalone folder per client with
    /// executable, Tor files and configs, and optionally a folder for a new server.
    /// </summary>
    private async Task Admin__create_full_clients_package_async()
    {
        bool flagCreateNewServer =
            Create_new_server_checkbox?.IsChecked == true;
        bool created =
            await Admin__conversation_pair__create_on_server_async();

        if (!created)
        {
            return;
        }

        OpenFolderDialog dialog = new()
        {
            Title = "Choose where to create the client packages"
        };

        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }

        string server_name_for_package =
            Admin__server_name_for_client_package__get();

        string client_a_package_name =
            Admin__client_package_name__get(
                server_name_for_package,
                Client_A_name__last);

        string client_b_package_name =
            Admin__client_package_name__get(
                server_name_for_package,
                Client_B_name__last);

        // Nicknames already differ ignoring case, but sanitizing can still merge them: with server
        // Home, Red-1 and Red 1 both become Client__for__Home___used_by__Red_1. The suffixes keep
        // the second copy from deleting the first folder.
        if (string.Equals(client_a_package_name, client_b_package_name, StringComparison.OrdinalIgnoreCase))
        {
            client_a_package_name += "__Client_A";
            client_b_package_name += "__Client_B";
        }

        string client_a_package_directory =
            Path.Combine(dialog.FolderName, client_a_package_name);

        string client_b_package_directory =
            Path.Combine(dialog.FolderName, client_b_package_name);

        // The server package must be written before the client packages: generating its onion
        // address fills Server__onion_address in both client configs, which were created with an
        // empty address.
        if (Create_new_server_checkbox?.IsChecked == true)
        {
            string server_package_name =
                "Calvetor_server__" + Admin__file_name__sanitize(New_server_name_textbox.Text);

            string server_package_directory =
                Path.Combine(dialog.FolderName, server_package_name);

            // The server gets a metadata record for this same conversation guid, so it knows the
            // pair without any create command being sent.
            await Admin__write_new_server_package_async(
                server_package_directory,
                New_server_name_textbox.Text.Trim(),
                New_server_local_relay_port_numeric.Value,
                Client_A_config__last!.conversation__guid);
        }

        Admin__write_client_package(
            Client_A_config__last!,
            client_a_package_directory,
            Client_A__local_tor_port_numeric.Value);

        Admin__write_client_package(
            Client_B_config__last!,
            client_b_package_directory,
            Client_B__local_tor_port_numeric.Value);

        // In new-server mode the selected server was not changed, so there is nothing new to list.
        if (!flagCreateNewServer)
        {
            Admin__conversation_list__refresh_in_background();
        }
    }

    private void Admin__conversation_list__refresh_in_background()
    {
        // Starts the refresh without awaiting it; the busy flag still keeps it from overlapping a
        // refresh already running.
        _ = Admin__conversation_list__refresh();
    }

    private async void Refresh_list_button__click(object sender, RoutedEventArgs e)
    {
        await Admin__conversation_list__refresh();
    }

    private async void Delete_conversation_row_button__click(object sender, RoutedEventArgs e)
    {
        // The delete button sits inside a grid row, so its DataContext is that row's view model;
        // the server addressed is whatever the combobox currently selects.
        if (sender is not FrameworkElement framework_element ||
            framework_element.DataContext is not Conversation_metadata_view_model view_model ||
            Admin_server_combobox.SelectedItem is not Admin_server_access access)
        {
            return;
        }

        bool confirmed =
            Calvetor_confirmation.Show(
                Window.GetWindow(this),
                "Delete conversation",
                "Are you sure you want to delete this conversation?");

        if (!confirmed)
        {
            return;
        }

        Command.Receive receive =
            await Admin__server__send_command(access, new Command.Send
            {
                Admin__guid = access.Admin__guid,
                Flag__delete__conversation = true,
                Conversation_guid = view_model.Conversation_guid
            });

        // Only the deleted flag triggers a reload; otherwise the row stays and the server's
        // message is shown.
        if (receive.Flag__conversation_deleted)
        {
            await Admin__conversation_list__refresh();
        }
        else
        {
            Calvetor_message.Show(
                Window.GetWindow(this),
                "Delete conversation failed",
                $"Server response: {receive.Message_to_admin}");
        }
    }

    private async void Admin_server_combobox__selection_changed(object sender, SelectionChangedEventArgs e)
    {
        // Selection is null after the list empties or the index is set to -1, and there is no
        // server to query then.
        if (Admin_server_combobox.SelectedItem is not null)
        {
            await Admin__conversation_list__refresh();
        }
    }

    private void Conversation_metadata_grid__preview_mouse_wheel(object sender, MouseWheelEventArgs e)
    {
        // The search starts from the grid's visual parent, so the grid's own inner ScrollViewer is
        // skipped and the nearest enclosing one is found.
        ScrollViewer? parent_scroll_viewer = UI__parent_scrollviewer__find((DependencyObject)sender);

        if (parent_scroll_viewer is null)
        {
            return;
        }

        // Marking the original handled stops the grid from consuming the wheel; a fresh event
        // raised on the outer viewer lets the whole panel scroll even while the pointer is over
        // the grid.
        e.Handled = true;

        MouseWheelEventArgs new_event =
            new(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = UIElement.MouseWheelEvent,
                Source = sender
            };

        parent_scroll_viewer.RaiseEvent(new_event);
    }

    /// <summary>
    /// Walks up the visual tree one parent at a time and returns the first ScrollViewer, or null
    /// after passing the root.
    /// </summary>
    private static ScrollViewer? UI__parent_scrollviewer__find(DependencyObject The_dependency_object)
    {
        DependencyObject? parent = VisualTreeHelper.GetParent(The_dependency_object);

        while (parent is not null)
        {
            if (parent is ScrollViewer scroll_viewer)
            {
                return scroll_viewer;
            }

            parent = VisualTreeHelper.GetParent(parent);
        }

        return null;
    }

    private async Task Admin__conversation_list__refresh()
    {
        // Overlapping refresh requests are dropped, not queued.
        if (bRefreshing__conversation_list)
        {
            return;
        }

        object? selected_item = Admin_server_combobox.SelectedItem;
        if (selected_item is not Admin_server_access access)
        {
            return;
        }

        // Set before the first await, so any call that starts while the request is pending returns
        // at the check above.
        bRefreshing__conversation_list = true;
        button__refresh_list.IsEnabled = false;

        try
        {
            Command.Receive receive =
                await Admin__server__send_command(access, new Command.Send
                {
                    Admin__guid = access.Admin__guid,
                    Flag__get__conversation_list = true
                });

            // On failure the old rows stay in place and only the log records the server message.
            if (!receive.Flag__success)
            {
                log($"Refresh conversation list failed: {receive.Message_to_admin}");
                return;
            }

            conversationMetadata.Clear();

            // A name reported by the server replaces the stored one; that stored name later labels
            // client packages and config files.
            if (!string.IsNullOrWhiteSpace(receive.Server__name))
            {
                access.Server__name = receive.Server__name;
            }

            foreach (Command.Conversation__metadata conversation_metadata in receive.Conversation__metadata)
            {
                conversationMetadata.Add(Conversation_metadata_view_model.From__metadata(conversation_metadata));
            }

            // Redraws the combobox entry, which may now show a changed server name, and the grid
            // rows.
            Admin_server_combobox.Items.Refresh();
            Conversation_metadata_grid.Items.Refresh();
        }
        finally
        {
            button__refresh_list.IsEnabled = true;
            bRefreshing__conversation_list = false;
        }
    }

	/// <summary>
	/// Validates the nicknames, mints the conversation guid and shared key, and builds both client
	/// configs. Unless a new server is being made, it then registers the pair on the selected
	/// server. Returns true only when the __last fields hold the configs for this request.
	/// </summary>
	private async Task<bool> Admin__conversation_pair__create_on_server_async()
	{
		Admin_server_access? selected_access =
			Admin_server_combobox.SelectedItem as Admin_server_access;

		// A new server in full-client mode never contacts the selected one, so it needs none.
		if (selected_access is null &&
			!(Create_full_clients_radio?.IsChecked == true && Create_new_server_checkbox?.IsChecked == true))
		{
			Calvetor_message.Show(
				Window.GetWindow(this),
				"Admin server required",
				"Select an admin server.");

			return false;
		}

		string client_a_nickname =
			Client_A__nickname_textbox.Text.Trim();

		string client_b_nickname =
			Client_B__nickname_textbox.Text.Trim();

		// Nicknames that match ignoring case, such as Red and red, are rejected: both boxes flash
		// and nothing is created or sent.
		if (string.Equals(client_a_nickname, client_b_nickname, StringComparison.OrdinalIgnoreCase))
		{
			Client_A__nickname_textbox.Make_textbox_blink_red_for_1_second();
			Client_B__nickname_textbox.Make_textbox_blink_red_for_1_second();

			return false;
		}

		// Saved for naming the files and packages written after this method returns true.
		Client_A_name__last = client_a_nickname;
		Client_B_name__last = client_b_nickname;

		Guid conversation_guid =
			System.Guid.NewGuid();

		// 32 random bytes become a 44-character Base64 string; both configs get the same key, so
		// the two clients share it.
		string shared_key =
			Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

		// For a new server, no request is sent; the onion address stays empty until the server
		// package step generates it and writes it into both configs.
		if (
			Create_full_clients_radio?.IsChecked == true &&
			Create_new_server_checkbox?.IsChecked == true)
		{
			New_server_admin_guid__last =
				System.Guid.NewGuid();

			// Client A's config names B as its peer, and B's names A; a client carries the admin
			// guid only when its admin-rights box is checked.
			Client_A_config__last =
				Admin__create_conversation_config(
					conversation_guid,
					shared_key,
					client_b_nickname,
					"",
					Client_A__admin_rights_checkbox?.IsChecked == true
						? New_server_admin_guid__last
						: null);

			Client_B_config__last =
				Admin__create_conversation_config(
					conversation_guid,
					shared_key,
					client_a_nickname,
					"",
					Client_B__admin_rights_checkbox?.IsChecked == true
						? New_server_admin_guid__last
						: null);

			return true;
		}

		Client_A_config__last =
			Admin__create_conversation_config(
				conversation_guid,
				shared_key,
				client_b_nickname,
				selected_access!.Server__onion_address,
				Client_A__admin_rights_checkbox?.IsChecked == true
					? selected_access.Admin__guid
					: null);

		Client_B_config__last =
			Admin__create_conversation_config(
				conversation_guid,
				shared_key,
				client_a_nickname,
				selected_access.Server__onion_address,
				Client_B__admin_rights_checkbox?.IsChecked == true
					? selected_access.Admin__guid
					: null);

		// The server is sent only the conversation guid; the key and nicknames stay in the client
		// configs.
		Command.Receive receive =
			await Admin__server__send_command(selected_access, new Command.Send
			{
				Admin__guid = selected_access.Admin__guid,
				Flag__create__conversation_pair = true,
				Conversation_guid = conversation_guid
			});

		if (!receive.Flag__success)
		{
			Calvetor_message.Show(
				Window.GetWindow(this),
				"Create conversation pair failed",
				$"Server response: {receive.Message_to_admin}");

			return false;
		}

		return true;
	}

    /// <summary>
    /// Sends one admin command as JSON over a fresh Tor-routed HttpClient and parses the JSON
    /// reply. Every failure becomes a Receive with a message, so callers check flags instead of
    /// catching exceptions.
    /// </summary>
    private async Task<Command.Receive> Admin__server__send_command(
        Admin_server_access The_access,
        Command.Send The_send)
    {
        try
        {
            using HttpClient http_client = Chat_poll_client.Chat__create_tor_http_client(adminClientLocalTorPort);

            string json =
                JsonSerializer.Serialize(
                    The_send,
                    Json_options);

            using StringContent content =
                new StringContent(
                    json,
                    System.Text.Encoding.UTF8,
                    "application/json");

            // Network_constants.Server__port is the virtual hidden-service port that the generated
            // torrc maps to the server's local relay port.
            string url =
                $"http://{The_access.Server__onion_address}:{Network_constants.Server__port}/admin";

            using HttpResponseMessage response =
                await http_client.PostAsync(url, content);

            // The HTTP status is not checked; whatever body comes back is parsed, and a body that
            // is not valid JSON throws and lands in the catch below.
            string response_json =
                await response.Content.ReadAsStringAsync();

            Command.Receive? receive =
                JsonSerializer.Deserialize<Command.Receive>(
                    response_json,
                    Json_options);

            // A body of literal null deserializes to null, which is replaced by a result carrying
            // an explanatory message.
            return receive ??
                new Command.Receive
                {
                    Message_to_admin = "Invalid server response."
                };
        }
        catch (Exception ex)
        {
            return new Command.Receive
            {
                Flag__success = false,
                Message_to_admin = $"Admin server request failed: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Each call mints a new client guid, so the two configs of one pair share the conversation
    /// guid and key but differ in client guid.
    /// </summary>
    private static Conversation_config Admin__create_conversation_config(
        Guid The_conversation_guid,
        string The_key,
        string The_nickname,
        string The_server_onion_address,
        Guid? The_admin_guid)
    {
        return new Conversation_config
        {
            conversation__guid = The_conversation_guid,
            conversation__client__guid = System.Guid.NewGuid(),
            conversation__local_encryption__key = The_key,
            Peer__nickname = The_nickname,
            Server__onion_address = The_server_onion_address,
            Admin__guid = The_admin_guid
        };
    }

    /// <summary>
    /// Copying comes first because it deletes and recreates the folder, which would wipe any config
    /// written before it.
    /// </summary>
    private void Admin__write_client_package(
        Conversation_config The_config,
        string The_package_directory,
        int The_client_local_tor_port)
    {
        Admin__copy_client_package(executableDirectory, The_package_directory);

        // Points the client at this conversation and at the chosen local Tor port.
        Main_client_config main_config = new()
        {
            Flag__sound__on = true,
            Current_conversation__guid = The_config.conversation__guid,
            Client__local_tor__port = The_client_local_tor_port
        };

        Base64_json_file.Write__to__relative_path(
            The_package_directory,
            "Data/config.cfg",
            main_config);

        // The conversation config sits in a folder named after the conversation guid, matching
        // Current_conversation__guid above.
        Base64_json_file.Write__to__relative_path(
            The_package_directory,
            Path.Combine(
                "Data",
                "Chats",
                The_config.conversation__guid.ToString(),
                "config.cfg"),
            The_config);
    }

    /// <summary>
    /// Builds a server folder, generates its onion address with a temporary Tor, writes the
    /// server's main config and a metadata record for the conversation, and patches both client
    /// configs with the address.
    /// </summary>
    private async Task Admin__write_new_server_package_async(
        string The_package_directory,
        string The_server_name,
        int The_server_local_relay_port,
        Guid The_conversation_guid)
    {
        // Runs first because it removes any existing folder of the same name; CreateDirectory
        // below does nothing for folders the copy already made.
        Admin__copy_server_package(executableDirectory, The_package_directory);

        Directory.CreateDirectory(Path.Combine(The_package_directory, "Config"));
        Directory.CreateDirectory(Path.Combine(The_package_directory, "Data", "Metadata", "Conversations"));

        New_server_onion_address__last =
            await Admin__server_package__generate_onion_address_async(
                The_package_directory,
                The_server_local_relay_port,
                log);

        // Both client configs were created with an empty address in new-server mode; they are
        // updated here so the client packages written afterwards point at this server.
        Client_A_config__last!.Server__onion_address = New_server_onion_address__last;
        Client_B_config__last!.Server__onion_address = New_server_onion_address__last;

        // The default name matches Admin__server_name_for_client_package__get, so package names
        // and the server's own name agree when the textbox is left blank.
        Server_config server_config = new()
        {
            Admin__guid = New_server_admin_guid__last,
            Server__name =
                string.IsNullOrWhiteSpace(The_server_name)
                    ? "My private chat server"
                    : The_server_name,
            Server__local_relay_port = The_server_local_relay_port,
            Onion_address = New_server_onion_address__last
        };

        Base64_json_file.Write__to__relative_path(
            The_package_directory,
            "Config/main.cfg",
            server_config);

        // A zeroed record with a UTC creation time lists this conversation on the new server, with
        // no messages pending and none sent.
        Command.Conversation__metadata conversation_metadata =
            new()
            {
                Conversation_guid = The_conversation_guid,
                Conversation__metadata__date__created = System.DateTime.UtcNow,
                Pending_messages__count = 0,
                Client_A__pending_message_count = 0,
                Client_A__last_sent__date = null,
                Client_B__pending_message_count = 0,
                Client_B__last_sent__date = null
            };

        // This record is written directly as Base64 of UTF-8 JSON, not through Base64_json_file.
        string conversation_metadata_json =
            JsonSerializer.Serialize(conversation_metadata, Json_options);

        string conversation_metadata_base64 =
            Convert.ToBase64String(Encoding.UTF8.GetBytes(conversation_metadata_json));

        // The file name is the conversation guid plus .cfg, inside the folder created at the start
        // of this method.
        string conversation_metadata_path =
            Path.Combine(
                The_package_directory,
                "Data",
                "Metadata",
                "Conversations",
                $"{The_conversation_guid}.cfg");

        File.WriteAllText(
            conversation_metadata_path,
            conversation_metadata_base64,
            Encoding.UTF8);
    }

    private static void Admin__write_conversation_config_file(
        string The_target_directory,
        string The_server_name,
        string The_importing_client_name,
        Conversation_config The_config)
    {
        string file_name =
            Admin__conversation_config_file_name__get(
                The_server_name,
                The_importing_client_name,
                The_config.Peer__nickname);

        Base64_json_file.Write__to__relative_path(
            The_target_directory,
            file_name,
            The_config);
    }

    private static string Admin__conversation_config_file_name__get(
        string The_server_name,
        string The_importing_client_name,
        string The_peer_name)
    {
        // Example: server Home, importing client Red and peer Blue give
        // Client_conversation___Home___Red_imports__to_talk_to__Blue followed by the config
        // extension.
        return
            $"Client_conversation___{Admin__file_name__sanitize(The_server_name)}___" +
            $"{Admin__file_name__sanitize(The_importing_client_name)}_imports__to_talk_to__" +
            $"{Admin__file_name__sanitize(The_peer_name)}{File_constants.Conversation_config__extension}";
    }

    /// <summary>
    /// Chooses the server name for file and folder names. In new-server mode it takes the textbox
    /// text or the default the server config uses. Otherwise it takes the selected server's name,
    /// with a fallback when that name is blank or nothing is selected.
    /// </summary>
    private string Admin__server_name_for_client_package__get()
    {
        if (Create_full_clients_radio?.IsChecked == true &&
            Create_new_server_checkbox?.IsChecked == true)
        {
            string server_name = New_server_name_textbox.Text.Trim();

            return
                string.IsNullOrWhiteSpace(server_name)
                    ? "My private chat server"
                    : server_name;
        }

        Admin_server_access? selected_access =
            Admin_server_combobox.SelectedItem as Admin_server_access;

        return
            selected_access is null || string.IsNullOrWhiteSpace(selected_access.Server__name)
                ? "Calvetor server"
                : selected_access.Server__name;
    }

    private static string Admin__client_package_name__get(
        string The_server_name,
        string The_client_name)
    {
        // Example: server My home and client Red give Client__for__My_home___used_by__Red.
        return
            "Client__for__" +
            Admin__file_name__sanitize(The_server_name) +
            "___used_by__" +
            Admin__file_name__sanitize(The_client_name);
    }

    /// <summary>
    /// Rebuilds the folder from scratch: an existing folder at this path is deleted with everything
    /// in it, so two packages must not share a path.
    /// </summary>
    private static void Admin__copy_client_package(
        string The_source_directory,
        string The_target_directory)
    {
        if (Directory.Exists(The_target_directory))
        {
            Directory.Delete(The_target_directory, recursive: true);
        }

        Directory.CreateDirectory(The_target_directory);

        File.Copy(
            Path.Combine(The_source_directory, "Calvetor_client.exe"),
            Path.Combine(The_target_directory, "Calvetor_client.exe"),
            true);

        string data_directory =
            Path.Combine(The_target_directory, "Data");

        Directory.CreateDirectory(data_directory);

        // Server.data is checked before this copy; a missing or empty file throws, leaving the
        // folder with only the executable so far.
        File.Copy(
            Admin__server_data_path__get(The_source_directory),
            Path.Combine(data_directory, "Server.data"),
            true);

        string tor_target_directory =
            Path.Combine(The_target_directory, "darknet", "tor");

        Directory.CreateDirectory(tor_target_directory);

        // Each of these must exist in the admin tool's own darknet/tor folder, or File.Copy
        // throws.
        string[] tor_files =
        [
            "tor.exe",
            "geoip",
            "geoip6"
        ];

        foreach (string tor_file in tor_files)
        {
            File.Copy(
                Path.Combine(The_source_directory, "darknet", "tor", tor_file),
                Path.Combine(tor_target_directory, tor_file),
                true);
        }

        Directory.CreateDirectory(Path.Combine(The_target_directory, "darknet", "data"));
        Directory.CreateDirectory(Path.Combine(The_target_directory, "Data", "Chats"));
    }

    /// <summary>
    /// Same steps as the client copy without the client executable and Data/Chats; it adds the
    /// server's metadata folder instead.
    /// </summary>
    private static void Admin__copy_server_package(
        string The_source_directory,
        string The_target_directory)
    {
        if (Directory.Exists(The_target_directory))
        {
            Directory.Delete(The_target_directory, recursive: true);
        }

        Directory.CreateDirectory(The_target_directory);

        // The server executable is the Server.data file from the admin tool's folder, copied under
        // the name Calvetor_server.exe.
        File.Copy(
            Admin__server_data_path__get(The_source_directory),
            Path.Combine(The_target_directory, "Calvetor_server.exe"),
            true);

        string tor_target_directory =
            Path.Combine(The_target_directory, "darknet", "tor");

        Directory.CreateDirectory(tor_target_directory);

        string[] tor_files =
        [
            "tor.exe",
            "geoip",
            "geoip6"
        ];

        foreach (string tor_file in tor_files)
        {
            File.Copy(
                Path.Combine(The_source_directory, "darknet", "tor", tor_file),
                Path.Combine(tor_target_directory, tor_file),
                true);
        }

        Directory.CreateDirectory(Path.Combine(The_target_directory, "darknet", "data"));
        Directory.CreateDirectory(Path.Combine(The_target_directory, "Data", "Metadata", "Conversations"));
    }

    /// <summary>
    /// Returns the path only when the file exists and is non-empty, throwing otherwise so package
    /// creation stops early.
    /// </summary>
    private static string Admin__server_data_path__get(string The_source_directory)
    {
        string server_data_path =
            Path.Combine(The_source_directory, "Data", "Server.data");

        if (!File.Exists(server_data_path))
        {
            throw new FileNotFoundException(
                "Data\\Server.data was not found. Server package creation requires Server.data.",
                server_data_path);
        }

        FileInfo file_info =
            new(server_data_path);

        if (file_info.Length == 0)
        {
            throw new InvalidDataException(
                "Data\\Server.data is empty. Server package creation requires a valid Server.data file.");
        }

        return server_data_path;
    }

    /// <summary>
    /// Writes a torrc that sets up a version 3 hidden service inside the package, then starts the
    /// package's tor.exe with it. It polls for the hostname file Tor writes once the service keys
    /// exist. The temporary Tor is stopped in the finally block whether the method returns or
    /// throws.
    /// </summary>
    private static async Task<string> Admin__server_package__generate_onion_address_async(
        string The_package_directory,
        int The_server_local_relay_port,
        Action<string> The_log)
    {
        string tor_directory =
            Path.Combine(The_package_directory, "darknet", "tor");

        string tor_data_directory =
            Path.Combine(The_package_directory, "darknet", "data");

        string hidden_service_directory =
            Path.Combine(tor_data_directory, "onion_service");

        string torrc_path =
            Path.Combine(tor_directory, "torrc");

        string hostname_path =
            Path.Combine(hidden_service_directory, "hostname");

        Directory.CreateDirectory(tor_directory);
        Directory.CreateDirectory(tor_data_directory);
        Directory.CreateDirectory(hidden_service_directory);

		/*
		### Security ###
		AvoidDiskWrites 1
		Stops Tor from flushing state/log data to disk too aggressively.

		SafeLogging 1
		Prevents sensitive info (like IPs, nicknames, etc.) from being logged.

		Log err stdout
		Logs only error messages to standard output (minimal logging overhead).
		*/
		string[] torrc_lines =
		[
			"# Calvetor_server generated torrc",
			"",
			$"DataDirectory {Admin__torrc__path__quote(tor_data_directory)}",
			"",
			"AvoidDiskWrites 1",
			"SafeLogging 1",
			"Log err stdout",
			"",
			$"GeoIPFile {Admin__torrc__path__quote(Path.Combine(tor_directory, "geoip"))}",
			$"GeoIPv6File {Admin__torrc__path__quote(Path.Combine(tor_directory, "geoip6"))}",
			"",
			$"HiddenServiceDir {Admin__torrc__path__quote(hidden_service_directory)}",
			"HiddenServiceVersion 3",
			$"HiddenServicePort {Network_constants.Server__port} 127.0.0.1:{The_server_local_relay_port}",
			"",
			"SocksPort 0",
			""
		];

		string torrc = string.Join(Environment.NewLine, torrc_lines);

		File.WriteAllText(torrc_path, torrc, Utf8_without_bom);

        // Filled from two background callbacks, so every access takes a lock on the list itself.
        List<string> tor_output_lines = [];

		using Process tor_process = new()
		{
			StartInfo = new ProcessStartInfo
			{
				FileName = Path.Combine(tor_directory, "tor.exe"),
				Arguments = $"-f \"{torrc_path}\"",
				WorkingDirectory = tor_directory,
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			}
		};

		tor_process.OutputDataReceived += (_, eventArgs) =>
		{
			Admin__server_package__log_tor_line(eventArgs.Data, tor_output_lines, The_log);
		};

		tor_process.ErrorDataReceived += (_, eventArgs) =>
		{
			Admin__server_package__log_tor_line(eventArgs.Data, tor_output_lines, The_log);
		};

		The_log("Admin create server: starting Tor to generate onion address.");
		// Start must come before BeginOutputReadLine and BeginErrorReadLine, which need a running
		// process with redirected streams.
		tor_process.Start();

		tor_process.BeginOutputReadLine();
		tor_process.BeginErrorReadLine();

		// Polls once a second for up to 90 seconds, about 90 checks.
		DateTime deadline_utc = DateTime.UtcNow.AddSeconds(90);

		try
		{
			while (DateTime.UtcNow < deadline_utc)
			{
				if (File.Exists(hostname_path))
				{
					// Tor's hostname file ends with a newline, hence the trim; an empty read means
					// the file is still being written, so polling continues.
					string onion_address = (await File.ReadAllTextAsync(hostname_path)).Trim();

					if (!string.IsNullOrWhiteSpace(onion_address))
					{
						The_log("Admin create server: generated onion address.");
						return onion_address;
					}
				}

				// A Tor that quit early cannot produce the file, so the loop fails at once with
				// its exit code and recent output instead of waiting out the deadline.
				if (tor_process.HasExited)
				{
					string tor_output =
						Admin__server_package__last_tor_output(tor_output_lines);

					throw new InvalidOperationException(
						$"Tor exited before generating a new server onion address. Exit code: {tor_process.ExitCode}. Tor output: {tor_output}");
				}

				await Task.Delay(1000);
			}

			string tor_output_after_timeout =
				Admin__server_package__last_tor_output(tor_output_lines);

			throw new TimeoutException(
				$"Timed out while generating a new server onion address. Tor output: {tor_output_after_timeout}");
		}
		finally
		{
			// Runs on success, timeout and early exit alike; the whole process tree is killed and
			// up to 5 seconds allowed for it to exit.
			if (!tor_process.HasExited)
			{
				The_log("Admin create server: stopping temporary Tor process.");
				tor_process.Kill(entireProcessTree: true);
				tor_process.WaitForExit(5000);
			}
		}
	}

    private static string Admin__torrc__path__quote(string The_path)
    {
        // Tor reads backslashes inside quoted values as escapes, so each is doubled: C:\pkg\tor is
        // written as "C:\\pkg\\tor".
        return "\"" + Path.GetFullPath(The_path).Replace("\\", "\\\\") + "\"";
    }

    private static string Admin__server_package__last_tor_output(List<string> The_tor_output_lines)
    {
        lock (The_tor_output_lines)
        {
            // Joins at most the last 8 captured lines with spaces, for exception messages.
            return string.Join(" ", The_tor_output_lines.TakeLast(8).ToArray());
        }
    }

    private static void Admin__server_package__log_tor_line(
        string? The_line,
        List<string> The_tor_output_lines,
        Action<string> The_log)
    {
        // Null marks the end of a stream and blank lines carry nothing, so both are skipped.
        if (string.IsNullOrWhiteSpace(The_line))
        {
            return;
        }

        lock (The_tor_output_lines)
        {
            The_tor_output_lines.Add(The_line);
            // Caps the buffer at 40 lines by dropping the oldest: the 41st line pushes out the
            // first.
            if (The_tor_output_lines.Count > 40)
            {
                The_tor_output_lines.RemoveAt(0);
            }
        }

        // Called from a process callback thread; any exception the log throws is swallowed so it
        // cannot escape the event handler.
        try
        {
            The_log($"Admin create server Tor: {The_line}");
        }
        catch
        {
        }
    }


    private static string Admin__file_name__sanitize(string The_file_name)
    {
        StringBuilder builder = new();
        bool last_character_was_underscore = false;

        // Example: "  My chat - server! " trims to "My chat - server!" and yields My_chat_server.
        // The space after My adds one underscore, the space, hyphen and space after chat add a
        // single one, and ! is dropped.
        foreach (char character in The_file_name.Trim())
        {
            if (char.IsAsciiLetterOrDigit(character))
            {
                builder.Append(character);
                last_character_was_underscore = false;
                continue;
            }

            // Spaces, underscores and hyphens collapse to one underscore per run; any other
            // non-ASCII-alphanumeric character is dropped.
            if (character == ' ' || character == '_' || character == '-')
            {
                if (!last_character_was_underscore)
                {
                    builder.Append('_');
                    last_character_was_underscore = true;
                }
            }
        }

        // Leading and trailing underscores are cut; input with no ASCII letters or digits, such as
        // only spaces or non-Latin letters, ends empty and falls back to Conversation.
        string sanitized = builder.ToString().Trim('_');

        return string.IsNullOrWhiteSpace(sanitized) ? "Conversation" : sanitized;
    }
}

public partial class Conversation_metadata_view_model
{
    /// <summary>
    /// Text forms of one metadata row, one per grid column.
    /// </summary>
    public string Conversation_guid__text => Conversation_guid.ToString();
    public string Date_created__text { get; set; } = "";
    public string Pending_messages__count__text { get; set; } = "";
    public string Client_A__pending_message_count__text { get; set; } = "";
    public string Client_A__last_sent__date__text { get; set; } = "";
    public string Client_B__pending_message_count__text { get; set; } = "";
    public string Client_B__last_sent__date__text { get; set; } = "";

    private static string Admin__date__text(DateTime? The_date_time_utc)
    {
        // A null date, such as a client that has not sent yet, shows as an empty cell; other dates
        // format as year-month-day and 24-hour time.
        if (The_date_time_utc is null)
        {
            return "";
        }

        return The_date_time_utc.Value.ToString("yyyy-MM-dd HH:mm");
    }
}
