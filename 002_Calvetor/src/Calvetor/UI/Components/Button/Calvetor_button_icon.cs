/*
 * Icons a button can show; None, value zero, is the default.
 */
namespace Calvetor.UI.Components.Button;

public enum Calvetor_button_icon
{
    None,
    Copy,
    New,
    Clear,
    Menu,
    Delete,
    Save,
    Refresh,
    Trash,
    Open_dropdown
}
