/*
 * Builds a random route of up to five stops, each in a different world region. The region order is
 * a shuffle of the RouteRegion values, cut to at most five. The first stop is any node from the
 * first region; each later stop comes from its region, among nodes whose names are not yet used,
 * favouring ones far from the previous stop. Every stop is a copy made by Clone_for_route, and the
 * stop third from the end is marked as the rendezvous.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calvetor_client.Splash_screen
{
    public sealed class RouteGenerator
    {
        /// <summary>
        /// Seeded from a fresh Guid's hash, so each instance gets its own seed.
        /// </summary>
        private readonly Random random =
            new Random(Guid.NewGuid().GetHashCode());

        private readonly IReadOnlyList<RouteNode> nodes =
            WorldMapNodeProvider.Nodes__get();

        public List<RouteNode> Route__generate()
        {
            var route = new List<RouteNode>();

            // Sorting by a random key shuffles the regions, and each region appears at most once.
            // Take(5) returns fewer than five when the enum has fewer values.
            var regions =
                Enum.GetValues<RouteRegion>()
                    .OrderBy(
                        _ => random.Next())
                    .Take(5)
                    .ToList();

            RouteNode current =
                Route__random_node_from_region__pick(
                        regions[0])
                    .Clone_for_route();
            route.Add(current);

            for (int index = 1; index < regions.Count; index++)
            {
                current =
                    Route__next_node__pick(
                            current,
                            regions[index],
                            route)
                        .Clone_for_route();

                route.Add(current);
            }

            // With five stops this marks index 2, the third stop. Because each stop was cloned,
            // only the route's copy carries the flag, not the provider's node.
            route[route.Count - 3].Flag__rendezvous = true;
            return route;
        }

        private RouteNode Route__random_node_from_region__pick(
            RouteRegion The_region)
        {
            var candidates =
                nodes
                    .Where(
                        The_node =>
                            The_node.Region == The_region)
                    .ToList();

            return candidates[
                random.Next(candidates.Count)];
        }

        private RouteNode Route__next_node__pick(
            RouteNode Current_node,
            RouteRegion The_region,
            List<RouteNode> Visited_nodes)
        {
            // Candidates are ranked by distance from the current stop, farthest first, with up to
            // 0.18 of random jitter that mostly breaks near ties. Only the top 20 are kept.
            var regionNodes =
                nodes
                    .Where(
                        The_node =>
                            The_node.Region == The_region
                            && Visited_nodes.All(
                                The_visited_node =>
                                    The_visited_node.Name
                                        != The_node.Name))
                    .OrderByDescending(
                        The_node =>
                            Route__distance__score(
                                Current_node,
                                The_node)
                                + (random.NextDouble()
                                    * 0.18))
                    .Take(20)
                    .ToList();

            // Raising a uniform value to the power 1.8 skews picks toward the front of the list,
            // that is, the farther nodes. Example: 0.5^1.8 ≈ 0.287, so with 20 candidates the
            // index is 5.
            int selectedIndex =
                Math.Min(
                    regionNodes.Count - 1,
                    (int)(Math.Pow(
                        random.NextDouble(),
                        1.8)
                        * regionNodes.Count));

            return regionNodes[selectedIndex];
        }

        /// <summary>
        /// Plain Euclidean distance in map coordinates.
        /// </summary>
        private static double Route__distance__score(
            RouteNode A,
            RouteNode B)
        {
            double deltaX = A.X - B.X;
            double deltaY = A.Y - B.Y;

            return Math.Sqrt(
                (deltaX * deltaX)
                + (deltaY * deltaY));
        }
    }
}
