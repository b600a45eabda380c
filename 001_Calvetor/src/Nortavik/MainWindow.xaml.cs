/*
 * Builds a ready-to-copy folder from the window's name, port and admin inputs, holding one server
 * package and two client packages that share one conversation. Create_button__click validates the
 * inputs and asks for an output folder. It refuses a root folder that already exists, then awaits
 * Installer__create_system_async with the button disabled. Creation copies embedded payloads into
 * each package and runs the bundled tor once, with a generated torrc, to get the server's onion
 * address. Only after that does it write the server and client configs, because both client
 * conversation configs carry that address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Calvetor.Shared.Chat.Api.Json.Admin_client__to__server.Command;
using Calvetor.Shared.Chat.Configuration;
using Calvetor.Shared.Chat.Constants;
using Calvetor.UI.Components.Confirmation;

namespace Nortavik;

public partial class MainWindow : Window
{
	public MainWindow()
	{
		this.InitializeComponent();
	}

	/// <summary>
	/// The split line is visible only while the body grid is wider than 1500 device-independent
	/// pixels, and this check runs again on every resize.
	/// </summary>
	private void Installer_body_grid__size_changed(object sender, SizeChangedEventArgs e)
	{
		this.Installer_right_split_line.Visibility = this.Installer_body_grid.ActualWidth > 1500 ? Visibility.Visible : Visibility.Collapsed;
	}

	/// <summary>
	/// The handler is async void, so every failure from creation is caught inside it and shown.
	/// Validation failures return quietly, because validation has already blinked a field or shown
	/// its own message.
	/// </summary>
	private async void Create_button__click(object sender, RoutedEventArgs e)
	{
		if (!this.Installer__validate_inputs(out var Server_name, out var Client_a_name, out var Client_b_name))
		{
			return;
		}

		var Output_folder_dialog = new OpenFolderDialog
		{
			Title = "Choose where to create the Calvetor system",
		};

		// ShowDialog returns a nullable bool, and comparing it with true treats both cancel and
		// null as no choice.
		var Folder_was_chosen = Output_folder_dialog.ShowDialog(this) == true;
		if (!Folder_was_chosen)
		{
			return;
		}

		// The root folder name comes from the sanitized server name, so two server names that
		// sanitize alike collide here, for example "My Server" and "my-server!" give
		// "Calvetor__My_Server" and "Calvetor__my_server".
		var Root_directory = Path.Combine(
			Output_folder_dialog.FolderName,
			"Calvetor__" + Installer__file_name__sanitize(Server_name));

		// The check runs before anything is written. A creation that fails part way leaves its
		// folders behind, so retrying with the same name and folder is refused here.
		if (Directory.Exists(Root_directory))
		{
			this.Server_name_textbox.Make_textbox_blink_red_for_1_second();
			Calvetor_message.Show(
				this,
				"Folder already exists",
				$"The folder already exists:{Environment.NewLine}{Root_directory}{Environment.NewLine}{Environment.NewLine}Change the server name or choose another output folder.");
			return;
		}

		// The button stays disabled across the await so a second click cannot start another
		// creation, and the finally block re-enables it on success or failure.
		this.Create_button.IsEnabled = false;
		try
		{
			await this.Installer__create_system_async(
				Root_directory,
				Server_name,
				Client_a_name,
				Client_b_name);
		}
		catch (Exception ex)
		{
			Calvetor_message.Show(this, "Create failed", ex.Message);
		}
		finally
		{
			this.Create_button.IsEnabled = true;
		}
	}

	/// <summary>
	/// Checks run in order: server name, client A, client B, distinct client names, then ports. The
	/// first failure stops the checks, and the out values are the trimmed texts even when the
	/// result is false.
	/// </summary>
	private bool Installer__validate_inputs(
		out string Server_name,
		out string Client_a_name,
		out string Client_b_name)
	{
		Server_name = this.Server_name_textbox.Text.Trim();
		Client_a_name = this.Client_a_name_textbox.Text.Trim();
		Client_b_name = this.Client_b_name_textbox.Text.Trim();

		if (string.IsNullOrWhiteSpace(Server_name))
		{
			this.Server_name_textbox.Make_textbox_blink_red_for_1_second();
			return false;
		}

		if (string.IsNullOrWhiteSpace(Client_a_name))
		{
			this.Client_a_name_textbox.Make_textbox_blink_red_for_1_second();
			return false;
		}

		if (string.IsNullOrWhiteSpace(Client_b_name))
		{
			this.Client_b_name_textbox.Make_textbox_blink_red_for_1_second();
			return false;
		}

		// The sanitized names are compared ignoring case because each client folder name is built
		// from them, so "Bob!" and "bob" would share one folder.
		if (Installer__file_name__sanitize(Client_a_name).Equals(Installer__file_name__sanitize(Client_b_name), StringComparison.OrdinalIgnoreCase))
		{
			this.Client_a_name_textbox.Make_textbox_blink_red_for_1_second();
			this.Client_b_name_textbox.Make_textbox_blink_red_for_1_second();
			Calvetor_message.Show(
				this,
				"Client names must differ",
				"Client A and Client B need different names.");
			return false;
		}

		// The three port values are compared by value, so 5000, 5000 and 6000 give 2 distinct of 3
		// and are refused.
		var Ports = new[]
		{
			this.Server_port_numeric.Value,
			this.Client_a_port_numeric.Value,
			this.Client_b_port_numeric.Value,
		};
		var Distinct_port_count = Ports.Distinct().Count();
		if (Distinct_port_count != Ports.Length)
		{
			Calvetor_message.Show(
				this,
				"Ports must differ",
				"Server, Client A, and Client B ports must be different.");
			return false;
		}

		return true;
	}

	/// <summary>
	/// The order matters: the server package must hold tor.exe before the onion address can be
	/// generated, and the configs are written only once that address exists.
	/// </summary>
	private async Task Installer__create_system_async(
		string Root_directory,
		string Server_name,
		string Client_a_name,
		string Client_b_name)
	{
		Directory.CreateDirectory(Root_directory);

		var Server_file_name_part = Installer__file_name__sanitize(Server_name);
		var Server_directory = Path.Combine(
			Root_directory,
			"Calvetor_server__" + Server_file_name_part);
		// Validation has already made the sanitized client names differ, so these two folder names
		// differ too. For example, server "My Server" with client "Bob" gives
		// "Client__for__My_Server___used_by__Bob".
		var Client_a_directory = Path.Combine(
			Root_directory,
			Installer__client_package_name__get(Server_name, Client_a_name));
		var Client_b_directory = Path.Combine(
			Root_directory,
			Installer__client_package_name__get(Server_name, Client_b_name));

		// One admin guid is made for each system even if no admin box is checked, and the server
		// config always receives it.
		var Admin_guid = Guid.NewGuid();
		var Conversation_guid = Guid.NewGuid();
		// 32 random bytes give a 44-character base64 key, and the same key goes into both client
		// configs.
		var Shared_key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

		// Each client config names the other client as its peer and gets its own client guid. Its
		// onion address starts empty and is set below once tor has produced it.
		var Client_a_config = Installer__create_conversation_config(
			Conversation_guid,
			Shared_key,
			Client_b_name,
			string.Empty,
			this.Client_a_admin_checkbox.IsChecked == true ? Admin_guid : null);
		var Client_b_config = Installer__create_conversation_config(
			Conversation_guid,
			Shared_key,
			Client_a_name,
			string.Empty,
			this.Client_b_admin_checkbox.IsChecked == true ? Admin_guid : null);

		Installer__create_server_package(Server_directory);
		var Server_onion_address = await Installer__server_package__generate_onion_address_async(
			Server_directory,
			this.Server_port_numeric.Value);
		// Both configs are patched in memory here, before the client packages write them to disk.
		Client_a_config.Server__onion_address = Server_onion_address;
		Client_b_config.Server__onion_address = Server_onion_address;

		Installer__write_server_config(
			Server_directory,
			Server_name,
			this.Server_port_numeric.Value,
			Admin_guid,
			Server_onion_address,
			Conversation_guid);

		Installer__create_client_package(
			Client_a_directory,
			Client_a_config,
			this.Client_a_port_numeric.Value);
		Installer__create_client_package(
			Client_b_directory,
			Client_b_config,
			this.Client_b_port_numeric.Value);
	}

	private static Conversation_config Installer__create_conversation_config(
		Guid The_conversation_guid,
		string The_key,
		string The_peer_nickname,
		string The_server_onion_address,
		Guid? The_admin_guid)
	{
		return new Conversation_config
		{
			conversation__guid = The_conversation_guid,
			conversation__client__guid = Guid.NewGuid(),
			conversation__local_encryption__key = The_key,
			Peer__nickname = The_peer_nickname,
			Server__onion_address = The_server_onion_address,
			Admin__guid = The_admin_guid,
		};
	}

	/// <summary>
	/// The Config and Data/Metadata/Conversations folders are created here because
	/// Installer__write_server_config writes into them later.
	/// </summary>
	private static void Installer__create_server_package(string The_server_directory)
	{
		Directory.CreateDirectory(The_server_directory);
		Installer__extract_payload(
			"Payload.Calvetor_server.exe",
			Path.Combine(The_server_directory, "Calvetor_server.exe"));
		Installer__extract_tor_files(The_server_directory);
		Directory.CreateDirectory(Path.Combine(The_server_directory, "Config"));
		Directory.CreateDirectory(Path.Combine(The_server_directory, "Data", "Metadata", "Conversations"));
	}

	private static void Installer__create_client_package(
		string The_client_directory,
		Conversation_config The_config,
		int The_client_local_tor_port)
	{
		Directory.CreateDirectory(The_client_directory);
		Installer__extract_payload(
			"Payload.Calvetor_client.exe",
			Path.Combine(The_client_directory, "Calvetor_client.exe"));
		Installer__extract_payload(
			"Payload.Calvetor_server.exe",
			Path.Combine(The_client_directory, "Data", "Server.data"));
		Installer__extract_tor_files(The_client_directory);
		Directory.CreateDirectory(Path.Combine(The_client_directory, "Data", "Chats"));

		// Sound is on by default, and the current conversation is the single conversation this
		// installer creates.
		Base64_json_file.Write__to__relative_path(
			The_client_directory,
			"Data/config.cfg",
			new Main_client_config
			{
				Flag__sound__on = true,
				Current_conversation__guid = The_config.conversation__guid,
				Client__local_tor__port = The_client_local_tor_port,
			});
		// The conversation config sits in a folder named after the shared conversation guid, so
		// both clients use the same relative path.
		Base64_json_file.Write__to__relative_path(
			The_client_directory,
			Path.Combine("Data", "Chats", The_config.conversation__guid.ToString(), "config.cfg"),
			The_config);
	}

	private static void Installer__write_server_config(
		string The_server_directory,
		string The_server_name,
		int The_server_local_relay_port,
		Guid The_admin_guid,
		string The_onion_address,
		Guid The_conversation_guid)
	{
		Base64_json_file.Write__to__relative_path(
			The_server_directory,
			"Config/main.cfg",
			new Server_config
			{
				Admin__guid = The_admin_guid,
				Server__name = The_server_name,
				Server__local_relay_port = The_server_local_relay_port,
				Onion_address = The_onion_address,
			});

		// The metadata starts with zero counts and null last-sent dates because no message exists
		// yet, and its creation time is in UTC.
		var Conversation_metadata_text = JsonSerializer.Serialize(
			new Conversation__metadata
			{
				Conversation_guid = The_conversation_guid,
				Conversation__metadata__date__created = DateTime.UtcNow,
				Pending_messages__count = 0,
				Client_A__pending_message_count = 0,
				Client_A__last_sent__date = null,
				Client_B__pending_message_count = 0,
				Client_B__last_sent__date = null,
			},
			Json_options);
		// The indented JSON is turned into UTF-8 bytes and then into base64 text, and that text is
		// the file content.
		var File_text = Convert.ToBase64String(Encoding.UTF8.GetBytes(Conversation_metadata_text));
		File.WriteAllText(
			Path.Combine(
				The_server_directory,
				"Data",
				"Metadata",
				"Conversations",
				$"{The_conversation_guid}.cfg"),
			File_text,
			Encoding.UTF8);
	}

	/// <summary>
	/// Writes a torrc and starts tor.exe, then polls once a second, for up to 90 seconds, for the
	/// hostname file that tor writes into the onion service directory.
	/// </summary>
	private async Task<string> Installer__server_package__generate_onion_address_async(
		string The_server_directory,
		int The_server_local_relay_port)
	{
		var Tor_directory = Path.Combine(The_server_directory, "darknet", "tor");
		var Tor_data_directory = Path.Combine(The_server_directory, "darknet", "data");
		var Tor_hidden_service_directory = Path.Combine(Tor_data_directory, "onion_service");
		var Tor_config_path = Path.Combine(Tor_directory, "torrc");
		var Tor_hostname_path = Path.Combine(Tor_hidden_service_directory, "hostname");

		Directory.CreateDirectory(Tor_directory);
		Directory.CreateDirectory(Tor_data_directory);
		Directory.CreateDirectory(Tor_hidden_service_directory);
		File.WriteAllText(
			Tor_config_path,
			string.Join(
				Environment.NewLine,
				"# Calvetor_server generated torrc",
				string.Empty,
				$"DataDirectory {Installer__quote__path(Tor_data_directory)}",
				string.Empty,
				"AvoidDiskWrites 1",
				"SafeLogging 1",
				"Log err stdout",
				string.Empty,
				$"GeoIPFile {Installer__quote__path(Path.Combine(Tor_directory, "geoip"))}",
				$"GeoIPv6File {Installer__quote__path(Path.Combine(Tor_directory, "geoip6"))}",
				string.Empty,
				$"HiddenServiceDir {Installer__quote__path(Tor_hidden_service_directory)}",
				"HiddenServiceVersion 3",
				$"HiddenServicePort {Network_constants.Server__port} 127.0.0.1:{The_server_local_relay_port}",
				string.Empty,
				"SocksPort 0",
				string.Empty),
			Utf8_without_bom);

		var Tor_output_lines = new List<string>();
		using var Tor_process = new System.Diagnostics.Process
		{
			StartInfo = new System.Diagnostics.ProcessStartInfo
			{
				FileName = Path.Combine(Tor_directory, "tor.exe"),
				Arguments = $"-f \"{Tor_config_path}\"",
				WorkingDirectory = Tor_directory,
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			},
		};

		try
		{
			// Both output streams feed one list, and the callbacks can run on other threads, which
			// is why capture and read both lock the list.
			Tor_process.OutputDataReceived += (_, Tor_output_event_args) =>
			{
				Installer__server_package__capture_tor_line(Tor_output_event_args.Data, Tor_output_lines);
			};
			Tor_process.ErrorDataReceived += (_, Tor_output_event_args) =>
			{
				Installer__server_package__capture_tor_line(Tor_output_event_args.Data, Tor_output_lines);
			};

			Tor_process.Start();
			// Asynchronous line reading can begin only after Start, and the handlers must already
			// be attached before it.
			Tor_process.BeginOutputReadLine();
			Tor_process.BeginErrorReadLine();

			var Timeout_at_utc = DateTime.UtcNow.AddSeconds(90);
			while (DateTime.UtcNow < Timeout_at_utc)
			{
				// The hostname file is checked before HasExited, so an address written just before
				// tor exits is still returned.
				if (File.Exists(Tor_hostname_path))
				{
					// The file may exist before tor has written it, so empty content keeps the
					// loop waiting.
					var Onion_address = (await File.ReadAllTextAsync(Tor_hostname_path)).Trim();
					if (!string.IsNullOrWhiteSpace(Onion_address))
					{
						return Onion_address;
					}
				}

				if (Tor_process.HasExited)
				{
					// The message carries tor's exit code and its last 8 captured lines.
					throw new InvalidOperationException($"Tor exited before generating a new server onion address. Exit code: {Tor_process.ExitCode}. Tor output: {Installer__server_package__last_tor_output(Tor_output_lines)}");
				}

				await Task.Delay(1000);
			}

			throw new TimeoutException(
				"Timed out while generating a new server onion address. Tor output: " +
				Installer__server_package__last_tor_output(Tor_output_lines));
		}
		finally
		{
			// Tor is stopped on success as well, because it is needed only to produce the
			// hostname. The whole process tree is killed, and the wait is capped at 5 seconds.
			if (!Tor_process.HasExited)
			{
				Tor_process.Kill(entireProcessTree: true);
				Tor_process.WaitForExit(5000);
			}
		}
	}

	/// <summary>
	/// Blank and null lines are skipped, and null arrives when a stream ends. At most 40 lines are
	/// kept: adding a 41st drops the oldest.
	/// </summary>
	private static void Installer__server_package__capture_tor_line(
		string The_line,
		List<string> The_tor_output_lines)
	{
		if (string.IsNullOrWhiteSpace(The_line))
		{
			return;
		}

		lock (The_tor_output_lines)
		{
			The_tor_output_lines.Add(The_line);
			if (The_tor_output_lines.Count > 40)
			{
				The_tor_output_lines.RemoveAt(0);
			}
		}
	}

	private static string Installer__server_package__last_tor_output(List<string> The_tor_output_lines)
	{
		lock (The_tor_output_lines)
		{
			// Only the 8 newest lines are joined with spaces, which keeps exception messages
			// short.
			return string.Join(" ", The_tor_output_lines.TakeLast(8));
		}
	}

	/// <summary>
	/// The server and client packages share this tor layout, and the empty data folder is made here
	/// for tor's DataDirectory.
	/// </summary>
	private static void Installer__extract_tor_files(string The_target_directory)
	{
		var Tor_directory = Path.Combine(The_target_directory, "darknet", "tor");
		Directory.CreateDirectory(Tor_directory);
		Installer__extract_payload("Payload.tor.exe", Path.Combine(Tor_directory, "tor.exe"));
		Installer__extract_payload("Payload.geoip", Path.Combine(Tor_directory, "geoip"));
		Installer__extract_payload("Payload.geoip6", Path.Combine(Tor_directory, "geoip6"));
		Directory.CreateDirectory(Path.Combine(The_target_directory, "darknet", "data"));
	}

	/// <summary>
	/// Resource names must match the embedded names exactly, or this throws. File.Create overwrites
	/// any file already at the target.
	/// </summary>
	private static void Installer__extract_payload(string The_resource_name, string The_target_path)
	{
		// Every target path here is combined under a folder, so the directory name is not null.
		var Target_directory = Path.GetDirectoryName(The_target_path)!;
		Directory.CreateDirectory(Target_directory);

		using var Payload_stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(The_resource_name);
		if (Payload_stream is null)
		{
			throw new InvalidOperationException($"Installer payload resource was not found: {The_resource_name}");
		}

		using var Target_stream = File.Create(The_target_path);
		Payload_stream.CopyTo(Target_stream);
	}

	private static string Installer__client_package_name__get(string The_server_name, string The_client_name)
	{
		return "Client__for__" + Installer__file_name__sanitize(The_server_name) +
			"___used_by__" + Installer__file_name__sanitize(The_client_name);
	}

	/// <summary>
	/// The full path is quoted and its backslashes are doubled. For example, C:\A b\data becomes
	/// "C:\\A b\\data" with the quotes.
	/// </summary>
	internal static string Installer__quote__path(string The_path)
	{
		return "\"" + Path.GetFullPath(The_path).Replace("\\", "\\\\") + "\"";
	}

	/// <summary>
	/// Keeps ASCII letters and digits, turns each run of spaces, hyphens and underscores into one
	/// underscore, and drops every other character. For example, " A--b c! " gives "A_b_c". An
	/// empty result gives "Calvetor".
	/// </summary>
	private static string Installer__file_name__sanitize(string The_file_name)
	{
		var Output = new StringBuilder();
		var Last_character_was_replacement = false;

		foreach (var Character in The_file_name.Trim())
		{
			if (char.IsAsciiLetterOrDigit(Character))
			{
				Output.Append(Character);
				Last_character_was_replacement = false;
				continue;
			}

			// Only the first character of a run is appended. Other characters are skipped without
			// resetting the flag, so "a-!-b" gives "a_b", and non-ASCII letters drop out, so
			// "Café" gives "Caf".
			var Character_should_be_replaced = Character is ' ' or '-' or '_';
			if (!Character_should_be_replaced || Last_character_was_replacement)
			{
				continue;
			}

			Output.Append('_');
			Last_character_was_replacement = true;
		}

		// Trimming removes an underscore left at either end, so "-x-" gives "x". Input such as
		// "!!!" leaves nothing and falls back to "Calvetor".
		var Sanitized_file_name = Output.ToString().Trim('_');
		return string.IsNullOrWhiteSpace(Sanitized_file_name) ? "Calvetor" : Sanitized_file_name;
	}

	/// <summary>
	/// Used for the torrc so the file starts with plain text.
	/// </summary>
	private static readonly UTF8Encoding Utf8_without_bom = new(encoderShouldEmitUTF8Identifier: false);
	private static readonly JsonSerializerOptions Json_options = new()
	{
		WriteIndented = true,
	};
}
