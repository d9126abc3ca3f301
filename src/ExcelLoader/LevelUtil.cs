/*
 * Two lookups: the rise from z to the next Level above it, taken over every Level in the document
 * after mapping its elevation through the transform, and a name read from a text parameter.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace XLoader
{
    public static class LevelUtil
    {
        /// <summary>
        /// Elevation of the nearest level above z, measured from z; 0 when there is none
        /// </summary>
        public static double GetElevationOfNextBuildingStorey(Document doc, Transform transform, double z,
            List<Level> levels, bool isLevel)
        {
            var above = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .Select(t => transform.OfPoint(new XYZ(0, 0, t.Elevation)).Z - z)
                .Where(t => t > doc.Application.ShortCurveTolerance)
                .ToList();
            // ShortCurveTolerance drops levels at z; e.g. levels 0, 10, 20 ft and z 10 give -10,
            // 0, 10, and only 10 passes.
            return above.Any() ? above.Min() : 0.0;
        }

        public static bool GetNameOverride(Element element, string parameterName, out string name)
        {
            name = element.LookupParameter(parameterName)?.AsString();
            // Missing parameter gives a null name; null or empty text gives false.
            return !string.IsNullOrEmpty(name);
        }
    }
}
