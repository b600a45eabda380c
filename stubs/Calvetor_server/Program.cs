// Stand-in for the Calvetor relay server, so that the client's networking can run on one machine.
// Run it in a server package folder, or give that folder as its argument. It reads Config/main.cfg
// and Data/Metadata/Conversations/*.cfg and serves POST /admin and POST /poll over plain HTTP on
// 127.0.0.1:<Server__local_relay_port>, where the Tor stand-in's onion service leads. Pending
// messages live in memory only.
using System.Text;
using System.Text.Json;
using Calvetor.Shared.Chat.Configuration;
using Calvetor_server;

string Server_directory = args.Length > 0 ? Path.GetFullPath(args[0]) : Directory.GetCurrentDirectory();
Server_config Server_config = Base64_json_file.Read__from__relative_path<Server_config>(Server_directory, "Config/main.cfg");
Relay Relay = new(Server_directory, Server_config);

WebApplicationBuilder Builder = WebApplication.CreateBuilder();
Builder.Logging.SetMinimumLevel(LogLevel.Warning);
Builder.WebHost.UseUrls($"http://127.0.0.1:{Server_config.Server__local_relay_port}");
WebApplication App = Builder.Build();

App.MapPost("/admin", async (HttpRequest The_request) => Json_reply(Relay.Admin__handle(await Body__read_async(The_request))));
App.MapPost("/poll", async (HttpRequest The_request) => Json_reply(Relay.Poll__handle(await Body__read_async(The_request))));

Console.WriteLine($"Calvetor server stand-in \"{Server_config.Server__name}\" on 127.0.0.1:{Server_config.Server__local_relay_port}");
App.Run();

static async Task<string> Body__read_async(HttpRequest The_request)
{
    using StreamReader Reader = new(The_request.Body, Encoding.UTF8);
    return await Reader.ReadToEndAsync();
}

// The client reads property names exactly as its classes spell them, so ASP.NET's camel case is
// not used.
static IResult Json_reply(object The_reply)
{
    return Results.Text(JsonSerializer.Serialize(The_reply, The_reply.GetType()), "application/json", Encoding.UTF8);
}
