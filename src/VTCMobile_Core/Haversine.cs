/*
 * Computes the great-circle distance between two positions with the haversine formula, using an
 * Earth radius of 3960 for miles and 6371 otherwise.
 */
using System;

namespace VTCMobile_Core
{
    internal static class Haversine
    {
        public static double Distance(Position pos1, Position pos2, DistanceType type)
        {
            double R = (type == DistanceType.Miles) ? 3960 : 6371;
            double dLat = toRadian(pos2.Latitude - pos1.Latitude);
            double dLon = toRadian(pos2.Longitude - pos1.Longitude);
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                       Math.Cos(toRadian(pos1.Latitude)) * Math.Cos(toRadian(pos2.Latitude)) *
                       Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            // Min clamps rounding above 1 so Asin stays defined; one degree of latitude gives
            // about 111.2 km.
            double c = 2 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
            double d = R * c;
            return d;
        }

        private static double toRadian(double degrees)
        {
            return (Math.PI / 180) * degrees;
        }
    }
}
