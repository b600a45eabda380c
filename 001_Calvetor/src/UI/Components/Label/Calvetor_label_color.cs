/*
 * Label colour choices numbered from 1, so zero matches no member.
 */
namespace Calvetor.UI.Components.Label;

public enum Calvetor_label_color
{
	standard = 1,
	red_light = 2
}
