/*
 * Loads conversation configs kept under Data/Chats beside the executable, with one subdirectory
 * per conversation, each holding a config.cfg whose text is Base64 of UTF-8 JSON. Each file is
 * decoded, and files with legacy fields are rewritten in the current form. Only configs with both
 * GUIDs, a local encryption key and a server onion address set are kept. The results are list
 * items that pair a config with its file path, sorted by display text, and deleting an item
 * removes the whole directory that holds that path.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Calvetor.Shared.Chat.Configuration;

namespace Calvetor_client.Client.Conversations;

public sealed class Conversation_list_item
{
    public Conversation_config Conversation_config { get; set; } = new();
    /// <summary>
    /// Full path to config.cfg; Conversations__delete removes the parent directory of this path, so
    /// it has to point inside the conversation's own folder.
    /// </summary>
    public string Config_path { get; set; } = string.Empty;

    /// <summary>
    /// Display text is the peer nickname when it has non-whitespace content, otherwise the
    /// conversation GUID in its default format; the repository sorts the list by this text.
    /// </summary>
    public override string ToString()
    {
        if (!string.IsNullOrWhiteSpace(Conversation_config.Peer__nickname))
        {
            return Conversation_config.Peer__nickname;
        }

        return Conversation_config.conversation__guid.ToString();
    }
}

public sealed class Conversation_repository(string The_executable_directory)
{
    private const string Conversation_config__file_name = "config.cfg";

    private readonly string executableDirectory = The_executable_directory;

    public List<Conversation_list_item> Conversations__load_all()
    {
        var chatsRoot = Path.Combine(executableDirectory, "Data", "Chats");
        // Creating the root first means a first run yields an empty list instead of a
        // DirectoryNotFoundException from the enumeration.
        Directory.CreateDirectory(chatsRoot);

        var conversations = new List<Conversation_list_item>();
        foreach (var conversationDirectory in Directory.EnumerateDirectories(chatsRoot))
        {
            var configPath = Path.Combine(conversationDirectory, Conversation_config__file_name);
            // Directories without a config file are skipped without any notice.
            if (!File.Exists(configPath))
            {
                continue;
            }

            // Any exception from reading, Base64 decoding, JSON parsing or the checks below drops
            // only this directory from the result; the loop goes on with the others.
            try
            {
                var encodedJson = File.ReadAllText(configPath, Encoding.UTF8);
                // Stored text must be Base64: a file holding plain JSON throws a FormatException
                // here and is left out of the list.
                var decodedJson = Encoding.UTF8.GetString(Convert.FromBase64String(encodedJson));
                var conversationConfig = JsonSerializer.Deserialize<Conversation_config>(decodedJson);
                // Files that carry old fields are rewritten in the current form. Serializing the
                // current type drops the legacy port property, so the rewrite happens only once. A
                // rewrite that fails, for example on a read-only file, keeps the conversation
                // listed, and the next load tries again.
                if (conversationConfig != null &&
                    (Conversations__config__apply_legacy_nickname(conversationConfig, decodedJson) ||
                     Conversations__config__has_legacy_local_tor_port(decodedJson)))
                {
                    try
                    {
                        Conversations__config__write(configPath, conversationConfig);
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                    {
                    }
                }

                // This check runs after migration, so a nickname recovered from the legacy field
                // is kept; configs missing either GUID, the key or the onion address are left out
                // of the list, but their files stay on disk.
                if (conversationConfig != null &&
                    conversationConfig.conversation__guid != Guid.Empty &&
                    conversationConfig.conversation__client__guid != Guid.Empty &&
                    !string.IsNullOrWhiteSpace(conversationConfig.conversation__local_encryption__key) &&
                    !string.IsNullOrWhiteSpace(conversationConfig.Server__onion_address))
                {
                    conversations.Add(new Conversation_list_item
                    {
                        Conversation_config = conversationConfig,
                        Config_path = configPath
                    });
                }
            }
            catch
            {
            }
        }

        // Sorting uses Conversation_list_item.ToString with the default string comparer, so
        // nicknamed and unnamed conversations are sorted together in one order.
        return conversations
            .OrderBy(The_conversation => The_conversation.ToString())
            .ToList();
    }

    public void Conversations__delete(Conversation_list_item The_conversation)
    {
        var conversationDirectory = Path.GetDirectoryName(The_conversation.Config_path);
        // GetDirectoryName gives null or empty for a root or empty path, and returning then means
        // nothing is deleted.
        if (string.IsNullOrWhiteSpace(conversationDirectory))
        {
            return;
        }

        if (Directory.Exists(conversationDirectory))
        {
            // Recursive delete removes config.cfg together with every other file in the
            // conversation's folder; exceptions such as one for a locked file reach the caller.
            Directory.Delete(conversationDirectory, recursive: true);
        }
    }

    /// <summary>
    /// Copies an old top-level "Nickname" value into Peer__nickname only when the current nickname
    /// is blank and the old value is not. Returning true tells the loader to rewrite the file.
    /// Example: JSON holding "Nickname":"peer1" and no Peer__nickname sets it to peer1 and returns
    /// true.
    /// </summary>
    private static bool Conversations__config__apply_legacy_nickname(
        Conversation_config The_conversation_config,
        string The_json)
    {
        if (!string.IsNullOrWhiteSpace(The_conversation_config.Peer__nickname))
        {
            return false;
        }

        using var json_document = JsonDocument.Parse(The_json);
        if (!json_document.RootElement.TryGetProperty("Nickname", out var nickname_property))
        {
            return false;
        }

        // A non-string Nickname value makes GetString throw, and the loader's outer catch then
        // leaves this conversation out.
        var nickname = nickname_property.GetString();
        if (string.IsNullOrWhiteSpace(nickname))
        {
            return false;
        }

        The_conversation_config.Peer__nickname = nickname;
        return true;
    }

    private static bool Conversations__config__has_legacy_local_tor_port(string The_json)
    {
        using var json_document = JsonDocument.Parse(The_json);
        var root = json_document.RootElement;
        // Only the presence of the property matters; its value is never read.
        return root.TryGetProperty("Client__local_tor__port", out _);
    }

    private static void Conversations__config__write(
        string The_config_path,
        Conversation_config The_conversation_config)
    {
        // Writes the same Base64-of-UTF-8-JSON form that the loader reads, and File.WriteAllText
        // replaces the whole file; the indentation shows only in the decoded text.
        var json = JsonSerializer.Serialize(The_conversation_config, new JsonSerializerOptions
        {
            WriteIndented = true
        });
        var bytes = Encoding.UTF8.GetBytes(json);
        var encoded_json = Convert.ToBase64String(bytes);
        File.WriteAllText(The_config_path, encoded_json, Encoding.UTF8);
    }
}
