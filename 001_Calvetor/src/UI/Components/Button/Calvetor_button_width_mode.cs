/*
 * Button width modes; Custom is zero and hence the default value.
 */
namespace Calvetor.UI.Components.Button;

public enum Calvetor_button_width_mode
{
	Custom = 0,
	Content = 1,
	Stretch = 2
}
