/*
 * Left-area button color pairs, starting at zero unlike the main button color enum.
 */
namespace Calvetor.UI.Components.Buttons_left_area;

public enum Calvetor_left_area_button_color
{
    Blue_O__Blue_O,
    Red_O__Red_O,
    Blue_R__Blue_R,
    Red_R__Red_R,
    Blue_O__Red_O
}
