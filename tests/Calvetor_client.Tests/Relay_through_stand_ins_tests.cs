using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Calvetor.Shared.Chat.Api.Json.Admin_client__to__server.Command;
using Calvetor.Shared.Chat.Configuration;
using Calvetor.Shared.Chat.Encryption;
using Calvetor_client.Client.Admin;
using Calvetor_client.Client.Chat;
using Calvetor_client.Client.Conversations;
using Calvetor_client.Client.Networking.Chat;
using Calvetor_client.Client.Networking.Tor;
using Xunit;
using Poll = Calvetor.Shared.Chat.Api.Json.Chat_client__to__server.Poll;

namespace Calvetor_client.Tests;

/// <summary>
/// A server package with the relay stand-in behind an onion name that the Tor stand-in made from
/// an installer torrc, and a client package whose Tor_client_service runs the Tor stand-in.
/// </summary>
public sealed class Stand_in_system : IDisposable
{
    /// <summary>
    /// Every package folder is created under this temporary directory, and Dispose deletes the
    /// whole tree.
    /// </summary>
    public readonly string Root_directory = Directory.CreateTempSubdirectory("calvetor_system_").FullName;
    public readonly Guid Admin_guid = Guid.NewGuid();
    /// <summary>
    /// Metadata for all three conversations is written before the server starts, so the relay knows
    /// them from its first request.
    /// </summary>
    public readonly Guid[] Conversation_guids = [Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid()];
    public readonly string Client_directory;
    public readonly string Server_onion_address;
    public readonly int Relay_port = Free_port();
    public readonly int Client_tor_port = Free_port();
    public readonly Tor_client_service Tor_client;
    /// <summary>
    /// The constructor does not throw when Tor fails to start; the first test asserts this flag
    /// instead.
    /// </summary>
    public readonly bool Flag__tor_started;
    private readonly Process serverProcess;

    public Stand_in_system()
    {
        // The onion name is generated before the config is written because the config carries it,
        // and the server must accept connections before the client Tor starts.
        string server_directory = Package__create("server");
        Server_onion_address = Onion_address__generate(server_directory, Relay_port);
        Base64_json_file.Write__to__relative_path(server_directory, "Config/main.cfg", new Server_config
        {
            Server__name = "Test relay",
            Server__local_relay_port = Relay_port,
            Onion_address = Server_onion_address,
            Admin__guid = Admin_guid
        });
        foreach (Guid conversation_guid in Conversation_guids)
        {
            // The metadata is serialized to JSON and Base64-encoded by hand into
            // Data/Metadata/Conversations/<guid>.cfg.
            string metadata = JsonSerializer.Serialize(new Conversation__metadata { Conversation_guid = conversation_guid, Conversation__metadata__date__created = DateTime.UtcNow });
            string metadata_path = Path.Combine(server_directory, "Data", "Metadata", "Conversations", $"{conversation_guid}.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(metadata_path)!);
            File.WriteAllText(metadata_path, Convert.ToBase64String(Encoding.UTF8.GetBytes(metadata)));
        }

        // The server DLL path comes from assembly metadata, and the server directory is its only
        // argument.
        serverProcess = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(Stand_in_directory("Server_stand_in_directory"), "Calvetor_server.dll"), server_directory])
        {
            RedirectStandardOutput = true
        })!;
        // Blocks until the relay port accepts a TCP connection, or throws after 30 s.
        Port__wait_until_open(Relay_port);

        Client_directory = Package__create("client");
        // The callback ignores its argument.
        Tor_client = new Tor_client_service(Client_directory, _ => { });
        // A constructor cannot await, so the start is waited on synchronously.
        Flag__tor_started = Tor_client.Tor__client__start_async(Client_tor_port, CancellationToken.None).GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        Tor_client.Dispose();
        serverProcess.Kill(entireProcessTree: true);
        // Waits up to 5 s for the process to exit before the directory is deleted.
        serverProcess.WaitForExit(5000);
        Directory.Delete(Root_directory, recursive: true);
    }

    public static string Stand_in_directory(string The_key) =>
        typeof(Stand_in_system).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(The_attribute => The_attribute.Key == The_key).Value!;

    /// <summary>
    /// A package folder with the Tor stand-in in darknet/tor, as the installer lays it out.
    /// </summary>
    public string Package__create(string The_name)
    {
        // File.Copy does not overwrite, so each call needs a new name; the tests use "server",
        // "client", "busy_port", "slow_server" and "admin_client".
        string tor_directory = Path.Combine(Root_directory, The_name, "darknet", "tor");
        Directory.CreateDirectory(tor_directory);
        foreach (string file in Directory.EnumerateFiles(Stand_in_directory("Tor_stand_in_directory")))
        {
            File.Copy(file, Path.Combine(tor_directory, Path.GetFileName(file)));
        }

        return Path.Combine(Root_directory, The_name);
    }

    public static int Free_port()
    {
        // Binding to port 0 lets the OS choose a free loopback port, which is read back and
        // released for the caller.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static void Port__wait_until_open(int The_port)
    {
        // Retries every 100 ms; the exception filter swallows SocketException only before the
        // deadline, so after 30 s the exception escapes.
        for (DateTime deadline = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(100))
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, The_port);
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline)
            {
            }
        }
    }

    /// <summary>
    /// Runs Tor once with the torrc that the installer writes for a server package, and reads the
    /// hostname it leaves behind.
    /// </summary>
    public static string Onion_address__generate(string The_server_directory, int The_relay_port)
    {
        string tor_directory = Path.Combine(The_server_directory, "darknet", "tor");
        string service_directory = Path.Combine(The_server_directory, "darknet", "data", "onion_service");
        // Produces the full path in double quotes with backslashes doubled, so C:\tmp becomes
        // "C:\\tmp" for torrc's quoted strings.
        static string Quote(string The_path) => "\"" + Path.GetFullPath(The_path).Replace("\\", "\\\\") + "\"";
        // Errors go to stdout, the v3 service forwards virtual port 65191 to the relay port on
        // loopback, and SocksPort 0 turns off SOCKS for this one-off run.
        File.WriteAllText(Path.Combine(tor_directory, "torrc"), string.Join(Environment.NewLine,
            $"DataDirectory {Quote(Path.Combine(The_server_directory, "darknet", "data"))}",
            "Log err stdout",
            $"HiddenServiceDir {Quote(service_directory)}",
            "HiddenServiceVersion 3",
            $"HiddenServicePort 65191 127.0.0.1:{The_relay_port}",
            "SocksPort 0"));
        using Process tor = Process.Start(new ProcessStartInfo(Path.Combine(tor_directory, "tor.exe"), ["-f", Path.Combine(tor_directory, "torrc")])
        {
            RedirectStandardOutput = true
        })!;
        // Blocks until Tor writes its first line, or its output ends, then kills it; the hostname
        // file it left is read and its trailing newline trimmed.
        tor.StandardOutput.ReadLine();
        tor.Kill();
        return File.ReadAllText(Path.Combine(service_directory, "hostname")).Trim();
    }
}

/// <summary>
/// xUnit makes a new instance for each test, so chatPollClient and key are fresh per test while
/// The_system is shared.
/// </summary>
public sealed class Relay_through_stand_ins_tests(Stand_in_system The_system) : IClassFixture<Stand_in_system>
{
    private readonly Chat_poll_client chatPollClient = new();
    /// <summary>
    /// A random 32-byte key, Base64-encoded, is used both to encrypt and to decrypt within one
    /// test.
    /// </summary>
    private readonly string key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    private Task<Poll.Send__and__receive__receive> Send__and__receive_async(
        Guid The_conversation_guid,
        Guid The_client_guid,
        List<Poll.Message> The_messages,
        Action<int, int>? The_progress = null)
    {
        // Wraps a single conversation in the batch that Chat__send__and__receive_async expects.
        return chatPollClient.Chat__send__and__receive_async(
            The_system.Server_onion_address,
            The_system.Client_tor_port,
            true,
            [new Poll.Send__and__receive__conversation { Conversation_guid = The_conversation_guid, Client_guid = The_client_guid, Messages_to_send = The_messages }],
            The_progress,
            CancellationToken.None);
    }

    [Fact]
    public async Task Tor_client_service__starts_the_packaged_tor_and_refuses_without_it()
    {
        Assert.True(The_system.Flag__tor_started);
        // The torrc that Tor_client_service wrote must bind SOCKS to loopback on the chosen port.
        Assert.Contains($"SocksPort 127.0.0.1:{The_system.Client_tor_port}", File.ReadAllText(Path.Combine(The_system.Client_directory, "darknet", "tor", "torrc")));

        // This folder is never created, so there is no Tor to run and the start returns false
        // rather than throwing.
        string empty_package = Path.Combine(The_system.Root_directory, "no_tor");
        using var tor_client = new Tor_client_service(empty_package, _ => { });
        Assert.False(await tor_client.Tor__client__start_async(Stand_in_system.Free_port(), CancellationToken.None));

        // A Tor that exits at once, here because its port is taken, is reported without waiting
        // for the bootstrap timeout.
        string busy_package = The_system.Package__create("busy_port");
        using var busy_tor_client = new Tor_client_service(busy_package, _ => { });
        var port_holder = new TcpListener(IPAddress.Loopback, 0);
        port_holder.Start();
        Task<bool> busy_start = busy_tor_client.Tor__client__start_async(((IPEndPoint)port_holder.LocalEndpoint).Port, CancellationToken.None);
        // Assert.Same proves that the start finished before the 30 s delay did.
        Assert.Same(busy_start, await Task.WhenAny(busy_start, Task.Delay(TimeSpan.FromSeconds(30))));
        Assert.False(await busy_start);
        port_holder.Stop();

        // An onion name that no service stands behind is refused by Tor, and the call gives up.
        await Assert.ThrowsAsync<InvalidOperationException>(() => chatPollClient.Chat__send__and__receive_async(
            new string('b', 56) + ".onion", The_system.Client_tor_port, true, [], null, CancellationToken.None));
    }

    [Fact]
    public async Task Text__from_client_a_reaches_client_b_and_a_sees_it_delivered()
    {
        Guid conversation = The_system.Conversation_guids[0];
        Guid client_a = Guid.NewGuid();
        Guid client_b = Guid.NewGuid();
        // Client_b polls once first, so the server already knows it when client_a sends and
        // reports the peer online.
        await Send__and__receive_async(conversation, client_b, []);

        var sent = await Send__and__receive_async(conversation, client_a, [Local_message_crypto.Chat__encrypt_text("Hi B", client_a, 1, key)]);
        Assert.True(sent.Flag__success);
        Assert.Equal(enum__Message_delivery.Delivered_to_server, sent.Conversations.Single().Message_delivery__from_this_client_to_peer);
        Assert.True(sent.Conversations.Single().Flag__peer_online);

        var received = await Send__and__receive_async(conversation, client_b, []);
        Inner_message inner = Local_message_crypto.Chat__decrypt(received.Conversations.Single().Messages.Single(), key);
        Assert.Equal("Hi B", inner.Message_content);
        Assert.Equal(client_a, inner.Sender_client_guid);

        // Once client_b has received the message, client_a's delivery state rises above
        // Delivered_to_server, and client_b's next poll is empty because the message is handed out
        // only once.
        var after = await Send__and__receive_async(conversation, client_a, []);
        Assert.True(after.Conversations.Single().Message_delivery__from_this_client_to_peer > enum__Message_delivery.Delivered_to_server);
        Assert.Empty((await Send__and__receive_async(conversation, client_b, [])).Conversations.Single().Messages);
    }

    [Fact]
    public async Task Image__over_one_chunk_goes_up_and_comes_back_in_chunks()
    {
        Guid conversation = The_system.Conversation_guids[1];
        Guid client_a = Guid.NewGuid();
        Guid client_b = Guid.NewGuid();
        // 300 KiB of random bytes gives 409,600 Base64 characters, which the test expects to span
        // more than one chunk.
        string image_base64 = Convert.ToBase64String(RandomNumberGenerator.GetBytes(300 * 1024));

        var sent = await Send__and__receive_async(conversation, client_a, [Local_message_crypto.Chat__encrypt_image(image_base64, client_a, 1, key)]);
        Assert.True(sent.Conversations.Single().Flag__success);

        var progress = new ConcurrentQueue<(int, int)>();
        // ConcurrentQueue keeps the callback's (received, total) pairs in order even if they
        // arrive from another thread.
        var received = await Send__and__receive_async(conversation, client_b, [], (The_received, The_total) => progress.Enqueue((The_received, The_total)));

        Inner_message inner = Local_message_crypto.Chat__decrypt(received.Conversations.Single().Messages.Single(), key);
        Assert.Equal(Message_type.Image, inner.Message_type);
        Assert.Equal(image_base64, inner.Message_content);
        int total = progress.First().Item2;
        Assert.True(total > 1);
        // Progress must be exactly (1, total), (2, total) … (total, total), in that order.
        Assert.Equal(Enumerable.Range(1, total).Select(The_index => (The_index, total)), progress);
    }

    [Fact]
    public async Task Single_poll__with_delete_history_drops_the_waiting_messages()
    {
        // Chat__poll_async takes a Conversation_config, so client A's config is built directly
        // here.
        var config_a = new Conversation_config { conversation__guid = The_system.Conversation_guids[2], conversation__client__guid = Guid.NewGuid(), conversation__local_encryption__key = key, Server__onion_address = The_system.Server_onion_address };
        Guid client_b = Guid.NewGuid();
        await Send__and__receive_async(config_a.conversation__guid, config_a.conversation__client__guid, [Local_message_crypto.Chat__encrypt_text("forget me", config_a.conversation__client__guid, 1, key)]);

        // The poll carries an encrypted clear-history message from client A.
        Poll.Receive cleared = await chatPollClient.Chat__poll_async(
            config_a,
            The_system.Client_tor_port,
            Local_message_crypto.Chat__encrypt_clear_history(config_a.conversation__client__guid, 2, key),
            true,
            true,
            CancellationToken.None);
        Assert.True(cleared.Flag__success);
        Assert.True(cleared.Flag__history__deleted);

        // Client_b receives only the Clear_history message; the earlier "forget me" text was
        // dropped.
        var received = await Send__and__receive_async(config_a.conversation__guid, client_b, []);
        Assert.Equal(Message_type.Clear_history, Local_message_crypto.Chat__decrypt(received.Conversations.Single().Messages.Single(), key).Message_type);
    }

    [Fact]
    public async Task Chunk__answered_after_the_client_timeout_is_sent_again()
    {
        // Behind its own onion name, a listener leaves the first connection unanswered past the
        // client's 15 s timeout and pipes every later one to the relay.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // A separate package gets its own onion name whose service port points at this listener,
        // not at the relay.
        string onion_address = Stand_in_system.Onion_address__generate(The_system.Package__create("slow_server"), ((IPEndPoint)listener.LocalEndpoint).Port);
        _ = Task.Run(async () =>
        {
            using TcpClient unanswered = await listener.AcceptTcpClientAsync();
            while (true)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                var relay = new TcpClient();
                await relay.ConnectAsync(IPAddress.Loopback, The_system.Relay_port);
                // Each later connection is piped both ways to the relay, and the loop goes
                // straight back to accepting.
                _ = Task.WhenAny(client.GetStream().CopyToAsync(relay.GetStream()), relay.GetStream().CopyToAsync(client.GetStream()));
            }
        });

        // An empty batch is enough; success shows the retried request reached the relay through
        // the pipe.
        var result = await chatPollClient.Chat__send__and__receive_async(onion_address, The_system.Client_tor_port, true, [], null, CancellationToken.None);
        Assert.True(result.Flag__success);
        // Stopping the listener makes the pending accept throw, which ends the background loop.
        listener.Stop();
    }

    [Fact]
    public async Task Admin_discovery__grants_access_with_the_admin_guid_and_withdraws_it_without()
    {
        string package = The_system.Package__create("admin_client");
        var config = new Conversation_config { conversation__guid = Guid.NewGuid(), conversation__client__guid = Guid.NewGuid(), conversation__local_encryption__key = key, Server__onion_address = The_system.Server_onion_address, Admin__guid = The_system.Admin_guid };
        // Conversation_repository reads this config from Data/Chats/<guid>/config.cfg, with
        // Admin__guid set to the server's admin guid.
        Base64_json_file.Write__to__relative_path(package, $"Data/Chats/{config.conversation__guid}/config.cfg", config);

        async Task<Admin_discovery_update> Discover_async()
        {
            // Admin_discovery reports through updates.Add, and the consumer blocks on a worker
            // thread until the first update that grants or removes access; all other updates are
            // skipped.
            var updates = new BlockingCollection<Admin_discovery_update>();
            using var discovery = new Admin_discovery(new Conversation_repository(package), _ => Task.FromResult(true), () => The_system.Client_tor_port, _ => { }, updates.Add);
            discovery.Discover__admin_rights();
            return await Task.Run(() => updates.GetConsumingEnumerable().First(The_update => The_update.Admin_server_access is not null || The_update.Flag__remove_server_access));
        }

        Admin_discovery_update granted = await Discover_async();
        Assert.Equal("Test relay", granted.Admin_server_access!.Server__name);
        Assert.Equal(The_system.Server_onion_address, granted.Server__onion_address);

        // A random admin guid no longer matches the server's, so the next discovery reports that
        // access is removed and carries no server access.
        config.Admin__guid = Guid.NewGuid();
        Base64_json_file.Write__to__relative_path(package, $"Data/Chats/{config.conversation__guid}/config.cfg", config);
        Admin_discovery_update withdrawn = await Discover_async();
        Assert.True(withdrawn.Flag__remove_server_access);
        Assert.Null(withdrawn.Admin_server_access);
    }
}
