using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ZoneApp
{
    public class PointInPoly
    {
        /// <summary>
        /// Even-odd rule: a ray from the point crosses the polygon's edges an odd number of times
        /// </summary>
        public bool PolygonContains(IList<UV> polygon, UV point)
        {
            var inside = false;
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                var a = polygon[i];
                var b = polygon[j];
                if ((a.V > point.V) != (b.V > point.V) &&
                    point.U < (b.U - a.U) * (point.V - a.V) / (b.V - a.V) + a.U)
                {
                    inside = !inside;
                }
            }

            return inside;
        }
    }
}
