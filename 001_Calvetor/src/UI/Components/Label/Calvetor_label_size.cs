/*
 * Four label sizes numbered from 1, so zero matches no member.
 */
namespace Calvetor.UI.Components.Label;

public enum Calvetor_label_size
{
	small = 1,
	medium = 2,
	large = 3,
	very_large = 4
}
