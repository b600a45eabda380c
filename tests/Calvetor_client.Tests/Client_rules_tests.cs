using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Calvetor.Shared.Chat.Configuration;
using Calvetor.Shared.Chat.Encryption;
using Calvetor.Shared.Logging;
using Calvetor_client.Client.Chat;
using Calvetor_client.Client.Conversations;
using Calvetor_client.Splash_screen;
using Xunit;

namespace Calvetor_client.Tests;

/// <summary>
/// The client's rules that need no network: crypto, the memory store, the send queue, the
/// conversation files, the log and the splash route.
/// </summary>
public sealed class Client_rules_tests : IDisposable
{
    private readonly string testDirectory = Directory.CreateTempSubdirectory("calvetor_tests_").FullName;

    public void Dispose()
    {
        Directory.Delete(testDirectory, recursive: true);
    }

    private static string New_key() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    [Fact]
    public void Crypto__round_trip_and_tampering()
    {
        string key = New_key();
        Guid sender = Guid.NewGuid();
        var message = Local_message_crypto.Chat__encrypt_text("Hello peer", sender, 7, key);

        Inner_message inner = Local_message_crypto.Chat__decrypt(message, key);
        Assert.Equal(Message_type.Text, inner.Message_type);
        Assert.Equal("Hello peer", inner.Message_content);
        Assert.Equal(sender, inner.Sender_client_guid);
        Assert.Equal(7, inner.Message_counter);
        Assert.DoesNotContain("Hello peer", Encoding.UTF8.GetString(Convert.FromBase64String(message.Ciphertext)));

        Assert.ThrowsAny<CryptographicException>(() => Local_message_crypto.Chat__decrypt(message, New_key()));

        byte[] changed = Convert.FromBase64String(message.Ciphertext);
        changed[0] ^= 1;
        message.Ciphertext = Convert.ToBase64String(changed);
        Assert.ThrowsAny<CryptographicException>(() => Local_message_crypto.Chat__decrypt(message, key));
    }

    [Fact]
    public void Memory_store__delivery_moves_only_forward_and_skips_excluded_and_unsent()
    {
        var store = new Chat_memory_store();
        Guid conversation = Guid.NewGuid();
        var sent = new Chat_memory_message { Flag__local = true, Message_delivery = enum__Message_delivery.Delivered_to_server };
        var read = new Chat_memory_message { Flag__local = true, Message_delivery = enum__Message_delivery.Read_by_peer };
        var excluded = new Chat_memory_message { Flag__local = true, Message_delivery = enum__Message_delivery.Delivered_to_server };
        var queued = new Chat_memory_message { Flag__local = true, Message_delivery = enum__Message_delivery.None };
        var failed = new Chat_memory_message { Flag__local = true, Message_delivery = enum__Message_delivery.Failed_to_send };
        var received = new Chat_memory_message { Flag__local = false, Message_delivery = enum__Message_delivery.None };
        foreach (var message in new[] { sent, read, excluded, queued, failed, received })
        {
            store.Chat__message__add(conversation, message);
        }

        store.Chat__messages__update_outgoing_delivery(conversation, enum__Message_delivery.Delivered_to_peer, [excluded]);

        Assert.Equal(enum__Message_delivery.Delivered_to_peer, sent.Message_delivery);
        Assert.Equal(enum__Message_delivery.Read_by_peer, read.Message_delivery);
        Assert.Equal(enum__Message_delivery.Delivered_to_server, excluded.Message_delivery);
        Assert.Equal(enum__Message_delivery.None, queued.Message_delivery);
        Assert.Equal(enum__Message_delivery.Failed_to_send, failed.Message_delivery);
        Assert.Equal(enum__Message_delivery.None, received.Message_delivery);

        // States that only the client knows are never spread, though their numbers are higher.
        store.Chat__messages__update_outgoing_delivery(conversation, enum__Message_delivery.Queued_for_send, []);
        Assert.Equal(enum__Message_delivery.Delivered_to_peer, sent.Message_delivery);
    }

    [Fact]
    public void Send_queue__takes_only_the_given_conversations_oldest_first()
    {
        var queue = new Outgoing_send_queue();
        Guid first = Guid.NewGuid();
        Guid other = Guid.NewGuid();
        var first_old = new Chat_memory_message();
        var first_new = new Chat_memory_message();
        queue.Enqueue(first, first_old, new());
        queue.Enqueue(other, new Chat_memory_message(), new());
        queue.Enqueue(first, first_new, new());

        var taken = queue.Dequeue_for_conversations(new HashSet<Guid> { first });

        Assert.Equal([first_old, first_new], taken.Select(The_item => The_item.Local_message));
        Assert.Empty(queue.Dequeue_for_conversations(new HashSet<Guid> { first }));
        Assert.Single(queue.Dequeue_for_conversations(new HashSet<Guid> { other }));
    }

    private void Write_conversation_json(string The_folder_name, object The_config)
    {
        string folder = Path.Combine(testDirectory, "Data", "Chats", The_folder_name);
        Directory.CreateDirectory(folder);
        File.WriteAllText(
            Path.Combine(folder, "config.cfg"),
            Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(The_config))));
    }

    [Fact]
    public void Repository__filters_sorts_migrates_once_and_deletes()
    {
        // Neither the folders' names nor their creation order match the nickname order.
        Write_conversation_json("a", new { conversation__guid = Guid.NewGuid(), conversation__client__guid = Guid.NewGuid(), conversation__local_encryption__key = New_key(), Peer__nickname = "Mia", Server__onion_address = "a.onion" });
        Write_conversation_json("b", new { conversation__guid = Guid.NewGuid(), conversation__client__guid = Guid.NewGuid(), conversation__local_encryption__key = New_key(), Peer__nickname = "Zoe", Server__onion_address = "a.onion" });
        Write_conversation_json("c", new { conversation__guid = Guid.NewGuid(), conversation__client__guid = Guid.NewGuid(), conversation__local_encryption__key = New_key(), Nickname = "Adam", Client__local_tor__port = 9050, Server__onion_address = "a.onion" });
        Write_conversation_json("no_address", new { conversation__guid = Guid.NewGuid(), conversation__client__guid = Guid.NewGuid(), conversation__local_encryption__key = New_key(), Peer__nickname = "Kim" });
        var repository = new Conversation_repository(testDirectory);

        var conversations = repository.Conversations__load_all();

        Assert.Equal(["Adam", "Mia", "Zoe"], conversations.Select(The_conversation => The_conversation.ToString()));
        string rewritten_path = conversations[0].Config_path;
        string rewritten = Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(rewritten_path)));
        Assert.Contains("\"Peer__nickname\": \"Adam\"", rewritten);
        Assert.DoesNotContain("Client__local_tor__port", rewritten);
        DateTime written_at = File.GetLastWriteTimeUtc(rewritten_path);
        File.SetLastWriteTimeUtc(rewritten_path, written_at.AddHours(-1));
        repository.Conversations__load_all();
        Assert.Equal(written_at.AddHours(-1), File.GetLastWriteTimeUtc(rewritten_path));

        repository.Conversations__delete(conversations[0]);
        Assert.False(Directory.Exists(Path.GetDirectoryName(rewritten_path)));
        Assert.Equal(["Mia", "Zoe"], repository.Conversations__load_all().Select(The_conversation => The_conversation.ToString()));
    }

    [Fact]
    public void Base64_json_file__round_trip_and_defaults_for_a_missing_file()
    {
        Assert.Equal(65191, Base64_json_file.Read__from__relative_path<Main_client_config>(testDirectory, "Data/config.cfg").Client__local_tor__port);

        Base64_json_file.Write__to__relative_path(testDirectory, "Data/config.cfg", new Main_client_config { Client__local_tor__port = 9150, Flag__sound__on = false });

        string text = File.ReadAllText(Path.Combine(testDirectory, "Data", "config.cfg"));
        Assert.Contains("9150", Encoding.UTF8.GetString(Convert.FromBase64String(text)));
        var read = Base64_json_file.Read__from__relative_path<Main_client_config>(testDirectory, "Data/config.cfg");
        Assert.Equal(9150, read.Client__local_tor__port);
        Assert.False(read.Flag__sound__on);
    }

    [Fact]
    public void Log__masks_onion_names()
    {
        string onion = new string('a', 56) + ".onion";

        string line = Calvetor_log.Log("Server " + onion + " reached");

        Assert.DoesNotContain(onion, line);
        Assert.EndsWith(" : Server " + new string('x', 56) + ".onion reached", line);
        Assert.Equal(string.Empty, Calvetor_log.Log(string.Empty));
    }

    [Fact]
    public void Route__visits_five_regions_once_with_the_rendezvous_third_from_the_end()
    {
        var nodes = WorldMapNodeProvider.Nodes__get();
        Assert.All(Enum.GetValues<RouteRegion>(), The_region => Assert.True(nodes.Count(The_node => The_node.Region == The_region) >= 3));
        Assert.All(nodes, The_node => Assert.InRange(The_node.X, 0, 2048));
        Assert.All(nodes, The_node => Assert.InRange(The_node.Y, 0, 1152));

        var route = new RouteGenerator().Route__generate();

        Assert.Equal(5, route.Count);
        Assert.Equal(5, route.Select(The_node => The_node.Region).Distinct().Count());
        Assert.Equal([false, false, true, false, false], route.Select(The_node => The_node.Flag__rendezvous));
        Assert.DoesNotContain(nodes, The_node => The_node.Flag__rendezvous);
    }
}
