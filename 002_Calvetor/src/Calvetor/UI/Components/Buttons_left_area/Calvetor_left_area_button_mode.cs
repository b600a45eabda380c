/*
 * Left-area button shapes; Square is zero and so the default.
 */
namespace Calvetor.UI.Components.Buttons_left_area;

public enum Calvetor_left_area_button_mode
{
    Square,
    Full_width
}
