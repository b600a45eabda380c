/*
 * World regions as enum values; Europe is zero and so the default.
 */
namespace Calvetor_client.Splash_screen;

public enum RouteRegion
{
    Europe,
    Africa,
    MiddleEast,
    Asia,
    Oceania,
    NorthAmerica,
    SouthAmerica
}
