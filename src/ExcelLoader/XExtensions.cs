/*
 * Extension helpers on Revit types: a worksharing check on an element, a reset of a parameter to
 * an empty value, plan geometry of curve loops taken from each curve's start point, a model-space
 * bounding box, and a bottom-face search. Area, Center and GetCurveLoopBounds all rely on the
 * start points, so a curved segment counts only as its chord.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace XLoader
{
    public static class XExtensions
    {
        /// <summary>
        /// False when the model is workshared and another user holds the element
        /// </summary>
        public static bool ElementIsAvailable(this Element element, out string owner)
        {
            // Null when the element has no such parameter; an empty or null owner means nobody
            // holds it.
            owner = element.get_Parameter(BuiltInParameter.EDITED_BY)?.AsString();
            // A model that is not workshared always passes, whoever the owner is.
            return !element.Document.IsWorkshared || string.IsNullOrEmpty(owner) ||
                   owner == element.Document.Application.Username;
        }

        /// <summary>
        /// Text takes the given word, numbers 0, ids the invalid id; a read-only parameter is left alone
        /// </summary>
        public static void ReSetParameter(this Parameter parameter, string value)
        {
            if (parameter.IsReadOnly)
            {
                return;
            }

            // A StorageType.None parameter matches no case and keeps its value.
            switch (parameter.StorageType)
            {
                case StorageType.String:
                    parameter.Set(value);
                    break;
                case StorageType.Double:
                    parameter.Set(0.0);
                    break;
                case StorageType.Integer:
                    parameter.Set(0);
                    break;
                case StorageType.ElementId:
                    parameter.Set(ElementId.InvalidElementId);
                    break;
            }
        }

        /// <summary>
        /// Z is dropped and one point is kept for each curve, so the list has as many points as the
        /// loop has curves.
        /// </summary>
        public static IList<UV> ToUVPoints(this CurveLoop loop) =>
            loop.Select(t => t.GetEndPoint(0)).Select(t => new UV(t.X, t.Y)).ToList();

        /// <summary>
        /// Shoelace sum over the start points; e.g. (0,0),(2,0),(2,2),(0,2) gives 0+4+4+0 = 8, so
        /// 4, and Abs makes the result the same for both orientations.
        /// </summary>
        public static double Area(this CurveLoop loop)
        {
            var points = loop.ToUVPoints();
            var area = 0.0;
            for (var i = 0; i < points.Count; i++)
            {
                var next = points[(i + 1) % points.Count];
                area += points[i].U * next.V - next.U * points[i].V;
            }

            return Math.Abs(area) / 2;
        }

        /// <summary>
        /// Plain mean of the start points, not the area centroid, so a side split into many curves
        /// pulls the result toward it.
        /// </summary>
        public static XYZ Center(this CurveLoop loop)
        {
            var points = loop.Select(t => t.GetEndPoint(0)).ToList();
            return new XYZ(points.Average(t => t.X), points.Average(t => t.Y), points.Average(t => t.Z));
        }

        /// <summary>
        /// Extents of the loop in plan, from its lowest point up by height
        /// </summary>
        public static BoundingBoxXYZ GetCurveLoopBounds(this CurveLoop loop, double height)
        {
            var points = loop.Select(t => t.GetEndPoint(0)).ToList();
            var z = points.Min(t => t.Z);
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(t => t.X), points.Min(t => t.Y), z),
                Max = new XYZ(points.Max(t => t.X), points.Max(t => t.Y), z + height)
            };
        }

        /// <summary>
        /// All eight corners go through the box's Transform because a rotated box's Min and Max
        /// alone do not bound it; the new box has no transform of its own.
        /// </summary>
        public static BoundingBoxXYZ BoundingBoxInModelCoordinate(this BoundingBoxXYZ box)
        {
            var corners = new[] {box.Min.X, box.Max.X}.SelectMany(x => new[] {box.Min.Y, box.Max.Y}
                    .SelectMany(y => new[] {box.Min.Z, box.Max.Z}.Select(z => box.Transform.OfPoint(new XYZ(x, y, z)))))
                .ToList();
            return new BoundingBoxXYZ
            {
                Min = new XYZ(corners.Min(t => t.X), corners.Min(t => t.Y), corners.Min(t => t.Z)),
                Max = new XYZ(corners.Max(t => t.X), corners.Max(t => t.Y), corners.Max(t => t.Z))
            };
        }

        public static XYZ Center(this BoundingBoxXYZ box) => box.Min.Add(box.Max).Multiply(0.5);

        /// <summary>
        /// Matches a planar face whose normal points straight down (Z = -1); null when the solid
        /// has none.
        /// </summary>
        public static PlanarFace GetBottomFace(this Solid solid) =>
            solid.Faces.OfType<PlanarFace>().FirstOrDefault(t => (t.FaceNormal.Z + 1).IsZero());

        /// <summary>
        /// Absolute tolerance of 1e-9, not scaled by the size of the value.
        /// </summary>
        public static bool IsZero(this double value) => Math.Abs(value) < 1e-9;
    }
}
