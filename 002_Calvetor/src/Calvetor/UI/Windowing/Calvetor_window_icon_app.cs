/*
 * Selects which application's window icon applies, client or server.
 */
namespace Calvetor.UI.Windowing;

public enum Calvetor_window_icon_app
{
    Client,
    Server
}
