/*
 * Compares two raycast hits by distance, so sorting with it puts the nearest hit first.
 */
using UnityEngine;

namespace ExternalTools.Common.Tools
{
    public static class RayCastTools
    {
        public static int SortRaycastHit(RaycastHit i1, RaycastHit i2)
        {
            return i1.distance.CompareTo(i2.distance);
        }
    }
}
