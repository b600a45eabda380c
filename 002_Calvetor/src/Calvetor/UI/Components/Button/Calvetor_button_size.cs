/*
 * Button size choices; Standard is zero and therefore the default.
 */
namespace Calvetor.UI.Components.Button;

public enum Calvetor_button_size
{
    Standard,
    Custom,
    Grid
}
