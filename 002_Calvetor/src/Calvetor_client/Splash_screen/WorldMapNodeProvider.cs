using System.Collections.Generic;

namespace Calvetor_client.Splash_screen
{
    /// <summary>
    /// The fixed places of the splash route, at least three in each region, placed on the
    /// 2048 x 1152 world surface that the route animation draws on.
    /// </summary>
    public static class WorldMapNodeProvider
    {
        private const double Map_width = 2048.0;
        private const double Map_height = 1152.0;

        private static readonly IReadOnlyList<RouteNode> Nodes =
        [
            Node__from_coordinates("Reykjavik", RouteRegion.Europe, 64.15, -21.94),
            Node__from_coordinates("Lisbon", RouteRegion.Europe, 38.72, -9.14),
            Node__from_coordinates("Berlin", RouteRegion.Europe, 52.52, 13.40),
            Node__from_coordinates("Helsinki", RouteRegion.Europe, 60.17, 24.94),
            Node__from_coordinates("Athens", RouteRegion.Europe, 37.98, 23.73),

            Node__from_coordinates("Dakar", RouteRegion.Africa, 14.72, -17.47),
            Node__from_coordinates("Lagos", RouteRegion.Africa, 6.52, 3.38),
            Node__from_coordinates("Nairobi", RouteRegion.Africa, -1.29, 36.82),
            Node__from_coordinates("Cape Town", RouteRegion.Africa, -33.92, 18.42),

            Node__from_coordinates("Istanbul", RouteRegion.MiddleEast, 41.01, 28.98),
            Node__from_coordinates("Riyadh", RouteRegion.MiddleEast, 24.71, 46.68),
            Node__from_coordinates("Tehran", RouteRegion.MiddleEast, 35.69, 51.39),
            Node__from_coordinates("Muscat", RouteRegion.MiddleEast, 23.59, 58.41),

            Node__from_coordinates("Mumbai", RouteRegion.Asia, 19.08, 72.88),
            Node__from_coordinates("Singapore", RouteRegion.Asia, 1.35, 103.82),
            Node__from_coordinates("Beijing", RouteRegion.Asia, 39.90, 116.41),
            Node__from_coordinates("Tokyo", RouteRegion.Asia, 35.68, 139.69),

            Node__from_coordinates("Perth", RouteRegion.Oceania, -31.95, 115.86),
            Node__from_coordinates("Sydney", RouteRegion.Oceania, -33.87, 151.21),
            Node__from_coordinates("Auckland", RouteRegion.Oceania, -36.85, 174.76),

            Node__from_coordinates("Vancouver", RouteRegion.NorthAmerica, 49.28, -123.12),
            Node__from_coordinates("Mexico City", RouteRegion.NorthAmerica, 19.43, -99.13),
            Node__from_coordinates("Chicago", RouteRegion.NorthAmerica, 41.88, -87.63),
            Node__from_coordinates("New York", RouteRegion.NorthAmerica, 40.71, -74.01),

            Node__from_coordinates("Bogota", RouteRegion.SouthAmerica, 4.71, -74.07),
            Node__from_coordinates("Lima", RouteRegion.SouthAmerica, -12.05, -77.04),
            Node__from_coordinates("Sao Paulo", RouteRegion.SouthAmerica, -23.55, -46.63),
            Node__from_coordinates("Buenos Aires", RouteRegion.SouthAmerica, -34.60, -58.38),
        ];

        public static IReadOnlyList<RouteNode> Nodes__get()
        {
            return Nodes;
        }

        /// <summary>
        /// Equirectangular placement: longitude -180 is the left edge and latitude 90 the top.
        /// </summary>
        private static RouteNode Node__from_coordinates(
            string The_name,
            RouteRegion The_region,
            double The_latitude,
            double The_longitude)
        {
            return new RouteNode(
                The_name,
                The_region,
                (The_longitude + 180.0) / 360.0 * Map_width,
                (90.0 - The_latitude) / 180.0 * Map_height);
        }
    }
}
