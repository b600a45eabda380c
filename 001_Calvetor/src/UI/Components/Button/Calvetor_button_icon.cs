/*
 * Button icon choices; None is zero and therefore the default value.
 */
namespace Calvetor.UI.Components.Button;

public enum Calvetor_button_icon
{
	None = 0,
	Copy = 1,
	New = 2,
	Clear = 3,
	Menu = 4,
	Delete = 5,
	Save = 6,
	Refresh = 7,
	Trash = 8,
	Open_dropdown = 9
}
