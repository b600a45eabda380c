/*
 * Label sizes from one to four; a zero value matches no member.
 */
namespace Calvetor.UI.Components.Label;

public enum Calvetor_label_size
{
    small = 1,
    medium,
    large,
    very_large
}
