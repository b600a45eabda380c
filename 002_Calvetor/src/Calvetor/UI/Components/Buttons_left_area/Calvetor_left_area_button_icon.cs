/*
 * Icons for left-area buttons; None, value zero, is the default.
 */
namespace Calvetor.UI.Components.Buttons_left_area;

public enum Calvetor_left_area_button_icon
{
    None,
    Log,
    Admin,
    Sound_on,
    Sound_off
}
