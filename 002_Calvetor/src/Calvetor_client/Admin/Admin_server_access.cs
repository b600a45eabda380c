/*
 * Holds what the admin client needs to reach one server, and shows the server name as its text,
 * falling back to the onion address when the name is null, empty or whitespace.
 */
namespace Calvetor_client.Admin;

public sealed class Admin_server_access
{
    public string Server__name { get; set; } = string.Empty;

    public string Server__onion_address { get; set; } = string.Empty;

    public Guid Admin__guid { get; set; }

    public int Client__local_tor__port { get; set; }

    public override string ToString()
    {
        if (!string.IsNullOrWhiteSpace(Server__name))
            return Server__name;

        return Server__onion_address;
    }
}
