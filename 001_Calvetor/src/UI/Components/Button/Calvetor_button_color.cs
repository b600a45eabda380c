namespace Calvetor.UI.Components.Button;

/// <summary>
/// Each name gives two styles, joined by a double underscore, in the order the summary lists them:
/// color, then O for Outline or R for Rounded.
/// </summary>
public enum Calvetor_button_color
{
	/// <summary>
	/// blue - Outline
	/// blue - Outline
	/// </summary>
	Blue_O__Blue_O = 1,

	/// <summary>
	/// red - Outline
	/// red - Outline
	/// </summary>
	Red_O__Red_O = 2,

	/// <summary>
	/// 
	/// blue - Rounded
	/// </summary>
	Blue_R__Blue_R = 3,

	/// <summary>
	/// red - Rounded
	/// </summary>
	Red_R__Red_R = 4,

	/// <summary>
	/// blue - Outline
	/// red - Outline
	/// </summary>
	Blue_O__Red_O = 5,

	/// <summary>
	/// blue - Outline
	/// blue - Rounded
	/// </summary>
	Blue_O__Blue_R = 6,

	/// <summary>
	/// gray - Rounded
	/// gray - Rounded
	/// </summary>
	Grey_R__Grey_R = 7,
}
