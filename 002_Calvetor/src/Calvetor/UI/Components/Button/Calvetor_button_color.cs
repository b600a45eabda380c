/*
 * Button color pairs, numbered from one, so zero names no member.
 */
namespace Calvetor.UI.Components.Button;

public enum Calvetor_button_color
{
    Blue_O__Blue_O = 1,
    Red_O__Red_O,
    Blue_R__Blue_R,
    Red_R__Red_R,
    Blue_O__Red_O,
    Blue_O__Blue_R,
    Grey_R__Grey_R
}
