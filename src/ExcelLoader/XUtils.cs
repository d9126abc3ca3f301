/*
 * Reads zone footprints and moves zone values onto elements. GetCurveLoops turns a zone into plan
 * loops, from boundary segments for spatial elements or from the downward face of the first solid
 * with volume for anything else; SetParameterItem writes one ParameterPair's source value into the
 * element parameter named by its target key, converting to that parameter's storage type;
 * CreateIntersectLine makes a long probe line through a point.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using ZoneApp;

namespace XLoader
{
    public static class XUtils
    {
        /// <summary>
        /// Boundary loops of a zone, outer first: spatial elements from their boundary segments,
        /// anything else (levels, masses) from the bottom face of its solid
        /// </summary>
        public static bool GetCurveLoops(View3D view, Element zone, Options options, out IList<CurveLoop> loops)
        {
            loops = new List<CurveLoop>();
            if (zone is SpatialElement spatialElement)
            {
                foreach (var segments in spatialElement.GetBoundarySegments(new SpatialElementBoundaryOptions()))
                {
                    loops.Add(CurveLoop.Create(segments.Select(t => t.GetCurve()).ToList()));
                }
            }
            else
            {
                if (view != null)
                {
                    // The caller's Options object keeps this view after the call.
                    options.View = view;
                }

                // Only top-level Solid objects are looked at, so a solid inside a GeometryInstance
                // is not found and the method returns false.
                var solid = zone.get_Geometry(options)?.OfType<Solid>().FirstOrDefault(t => t.Volume > 0);
                var face = solid?.GetBottomFace();
                if (face != null)
                {
                    loops = face.GetEdgesAsCurveLoops();
                }
            }

            return loops.Count > 0;
        }

        /// <summary>
        /// Writes the value of pair j's zone parameter into the element's parameter of that pair
        /// </summary>
        public static bool SetParameterItem(Element element, ZoneData zoneData, int j)
        {
            // j must be a valid index into ZoneData.ParameterPair.
            var pair = zoneData.ParameterPair[j];
            var value = pair.Source?.Value;
            if (pair.Target == null || value == null)
            {
                return false;
            }

            var key = pair.Target.ParameterKey;
            // Key decoding follows ParameterItem: e.g. -1000001 reads a built-in parameter, a
            // positive key is looked up as a ParameterElement, and -1 finds no element, so
            // parameter stays null and the pair is skipped.
            var parameter = key < -1
                ? element.get_Parameter((BuiltInParameter) key)
                : element.Document.GetElement(new ElementId((int) key)) is ParameterElement paraElem
                    ? element.get_Parameter(paraElem.GetDefinition())
                    : null;
            if (parameter == null || parameter.IsReadOnly)
            {
                return false;
            }

            try
            {
                // Convert turns the source value into the target's type: "12.5" goes into a Double
                // as 12.5, but into an Integer it throws FormatException and gives false, while
                // the double 12.5 is rounded to even and stored as 12.
                switch (parameter.StorageType)
                {
                    case StorageType.String:
                        return parameter.Set(Convert.ToString(value, CultureInfo.InvariantCulture));
                    case StorageType.Double:
                        return parameter.Set(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                    case StorageType.Integer:
                        return parameter.Set(Convert.ToInt32(value, CultureInfo.InvariantCulture));
                    case StorageType.ElementId:
                        return parameter.Set(new ElementId(Convert.ToInt32(value, CultureInfo.InvariantCulture)));
                    default:
                        return false;
                }
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// A line through the point along the direction, reaching 100 m to both sides
        /// </summary>
        public static Line CreateIntersectLine(XYZ point, XYZ direction)
        {
            // 100 m is about 328.08 ft in internal units, so the line is about 656 ft long;
            // direction is normalized first, so its length does not matter.
            var reach = direction.Normalize().Multiply(UnitUtils.ConvertToInternalUnits(100, UnitTypeId.Meters));
            return Line.CreateBound(point.Subtract(reach), point.Add(reach));
        }
    }
}
