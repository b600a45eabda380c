/*
 * Ways to set button width; Custom is zero and so the default.
 */
namespace Calvetor.UI.Components.Button;

public enum Calvetor_button_width_mode
{
    Custom,
    Content,
    Stretch
}
