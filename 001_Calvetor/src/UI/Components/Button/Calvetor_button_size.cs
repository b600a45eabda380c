/*
 * Button size modes, with Standard as the zero default.
 */
namespace Calvetor.UI.Components.Button;

public enum Calvetor_button_size
{
	Standard = 0,
	Custom = 1,
	Grid = 2
}
