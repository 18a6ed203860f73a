/*
 * Converts a distance in kilometres into degrees of latitude or longitude on a sphere with a
 * radius of 6378 km.
 */
using System;
using Xamarin.Essentials;

namespace EltaTo.Helpers
{
    public class LocationHelper
    {
        public const Int32 RADIUS_EARTH = 6378; //kilometers
        public const Double DEGREES_TO_RADIANS = 0.017453292519943295;
        public const Double RADIANS_TO_DEGREES = 57.29577951308232;


        public static Double KmsToDegreesLatitude(Double kms)
        {
            var degrees_to_something_magic = RADIANS_TO_DEGREES;

            return (kms / RADIUS_EARTH) * degrees_to_something_magic;
        }

        public static Double KmsToDegreesLongitude(Double kms, Double atLatitude)
        {
            // A line of longitude narrows with the cosine of the latitude. For 10 km, the equator
            // gives about 0.09°, while at 60° the radius halves to 3189 km and gives about 0.18°.
            var radiusAtAlignedLatitude = RADIUS_EARTH * Math.Cos(atLatitude * DEGREES_TO_RADIANS);

            return (kms / radiusAtAlignedLatitude) * RADIANS_TO_DEGREES;
        }
    }
}
