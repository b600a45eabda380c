/*
 * A map node record whose one mutable flag, the rendezvous marker, is reset on the copy
 * Clone_for_route makes with a with expression.
 */
namespace Calvetor_client.Splash_screen
{
    public sealed record RouteNode(
        string Name,
        RouteRegion Region,
        double X,
        double Y)
    {
        public bool Flag__rendezvous { get; set; }

        public RouteNode Clone_for_route()
        {
            return this with
            {
                Flag__rendezvous = false,
            };
        }
    }
}
