/*
 * Window icon states; Initializing is zero and so the default.
 */
namespace Calvetor.UI.Windowing;

public enum Calvetor_window_icon_state
{
    Initializing,
    Offline,
    Online
}
