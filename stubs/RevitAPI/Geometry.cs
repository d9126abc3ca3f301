// Stand-in for Autodesk Revit's API (Revit is a CAD program and is not rebuilt here): geometry.
// Lines only; a Transform is a translation; a Solid is a straight extrusion of curve loops
// (the first loop outer, the others holes).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static XYZ Zero { get; } = new XYZ(0, 0, 0);
        public static XYZ BasisZ { get; } = new XYZ(0, 0, 1);
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public XYZ Add(XYZ source) => new XYZ(X + source.X, Y + source.Y, Z + source.Z);
        public XYZ Subtract(XYZ source) => Add(source.Multiply(-1));
        public XYZ Multiply(double value) => new XYZ(X * value, Y * value, Z * value);
        public XYZ CrossProduct(XYZ source) =>
            new XYZ(Y * source.Z - Z * source.Y, Z * source.X - X * source.Z, X * source.Y - Y * source.X);
        public XYZ Normalize() => Multiply(1 / Math.Sqrt(X * X + Y * Y + Z * Z));
    }

    public class UV
    {
        public UV(double u, double v)
        {
            U = u;
            V = v;
        }

        public double U { get; }
        public double V { get; }
    }

    public class Transform
    {
        private Transform(XYZ origin)
        {
            Origin = origin;
        }

        public static Transform Identity => new Transform(XYZ.Zero);
        public XYZ Origin { get; }

        public static Transform CreateTranslation(XYZ vector) => new Transform(vector);
        public XYZ OfPoint(XYZ point) => point.Add(Origin);
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
        public Transform Transform { get; set; } = Transform.Identity;

        // the box around all the boxes; null when there are none
        internal static BoundingBoxXYZ Union(IEnumerable<BoundingBoxXYZ> boxes)
        {
            var list = boxes.Where(t => t != null).ToList();
            return !list.Any() ? null : new BoundingBoxXYZ
            {
                Min = new XYZ(list.Min(t => t.Min.X), list.Min(t => t.Min.Y), list.Min(t => t.Min.Z)),
                Max = new XYZ(list.Max(t => t.Max.X), list.Max(t => t.Max.Y), list.Max(t => t.Max.Z))
            };
        }
    }

    public class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint)
        {
            MinimumPoint = minimumPoint;
            MaximumPoint = maximumPoint;
        }

        public XYZ MinimumPoint { get; }
        public XYZ MaximumPoint { get; }
    }

    public abstract class GeometryObject
    {
    }

    public enum SetComparisonResult
    {
        Disjoint,
        Overlap
    }

    public class IntersectionResult
    {
        public XYZ XYZPoint { get; internal set; }
    }

    public class IntersectionResultArray : List<IntersectionResult>
    {
    }

    public abstract class Curve : GeometryObject
    {
        private readonly XYZ[] ends;

        protected Curve(XYZ start, XYZ end)
        {
            ends = new[] {start, end};
        }

        public XYZ GetEndPoint(int index) => ends[index];

        public XYZ Evaluate(double parameter, bool normalized)
        {
            var vector = ends[1].Subtract(ends[0]);
            return ends[0].Add(normalized ? vector.Multiply(parameter) : vector.Normalize().Multiply(parameter));
        }

        public Curve CreateTransformed(Transform transform) =>
            Line.CreateBound(transform.OfPoint(ends[0]), transform.OfPoint(ends[1]));

        public Curve CreateOffset(double offsetDist, XYZ referenceVector)
        {
            var shift = ((Line) this).Direction.CrossProduct(referenceVector).Multiply(offsetDist);
            return Line.CreateBound(ends[0].Add(shift), ends[1].Add(shift));
        }

        /// <summary>
        /// Crossing is tested only in plan, ignoring Z, so lines at different heights that cross in
        /// plan give Overlap here, whereas Revit intersects in 3D and reports Disjoint.
        /// </summary>
        public SetComparisonResult Intersect(Curve curve, out IntersectionResultArray resultArray)
        {
            resultArray = new IntersectionResultArray();
            var point = CrossingXY(ends[0], ends[1].Subtract(ends[0]), curve.ends[0],
                curve.ends[1].Subtract(curve.ends[0]), out var t, out var u);
            if (point == null || t < 0 || t > 1 || u < 0 || u > 1)
            {
                return SetComparisonResult.Disjoint;
            }

            resultArray.Add(new IntersectionResult {XYZPoint = point});
            return SetComparisonResult.Overlap;
        }

        // where the line p + t * dp crosses the line q + u * dq in plan; null when they are parallel
        internal static XYZ CrossingXY(XYZ p, XYZ dp, XYZ q, XYZ dq, out double t, out double u)
        {
            var denominator = dp.X * dq.Y - dp.Y * dq.X;
            var r = q.Subtract(p);
            t = (r.X * dq.Y - r.Y * dq.X) / denominator;
            u = (r.X * dp.Y - r.Y * dp.X) / denominator;
            return Math.Abs(denominator) < 1e-12 ? null : p.Add(dp.Multiply(t));
        }
    }

    public class Line : Curve
    {
        private Line(XYZ start, XYZ end) : base(start, end)
        {
        }

        public XYZ Direction => GetEndPoint(1).Subtract(GetEndPoint(0)).Normalize();

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2) => new Line(endpoint1, endpoint2);
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private List<Curve> curves = new List<Curve>();

        /// <summary>
        /// No check that the curves join end to end, unlike Revit, which throws for curves that do
        /// not form a contiguous loop.
        /// </summary>
        public static CurveLoop Create(IList<Curve> curves) => new CurveLoop {curves = curves.ToList()};

        public static CurveLoop CreateViaTransform(CurveLoop loop, Transform transform)
        {
            var copy = Create(loop.curves);
            copy.Transform(transform);
            return copy;
        }

        // each line moves along tangent x normal, and neighbours are joined where they cross
        public static CurveLoop CreateViaOffset(CurveLoop original, double offsetDist, XYZ normal)
        {
            var lines = original.curves.Select(t => t.CreateOffset(offsetDist, normal)).ToList();
            var corners = lines.Select((t, i) =>
            {
                var previous = lines[(i + lines.Count - 1) % lines.Count];
                return Curve.CrossingXY(previous.GetEndPoint(0), previous.GetEndPoint(1).Subtract(previous.GetEndPoint(0)),
                    t.GetEndPoint(0), t.GetEndPoint(1).Subtract(t.GetEndPoint(0)), out _, out _) ?? t.GetEndPoint(0);
            }).ToList();
            return Polygon(corners);
        }

        // the closed polygon through the corners
        internal static CurveLoop Polygon(IList<XYZ> corners) =>
            Create(corners.Select((t, i) => (Curve) Line.CreateBound(t, corners[(i + 1) % corners.Count])).ToList());

        public void Transform(Transform transform) =>
            curves = curves.Select(t => t.CreateTransformed(transform)).ToList();

        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Face : GeometryObject
    {
        private readonly IList<CurveLoop> loops;

        internal Face(IList<CurveLoop> loops)
        {
            this.loops = loops;
        }

        public IList<CurveLoop> GetEdgesAsCurveLoops() =>
            loops.Select(t => CurveLoop.CreateViaTransform(t, Transform.Identity)).ToList();
    }

    public class PlanarFace : Face
    {
        internal PlanarFace(IList<CurveLoop> loops, XYZ faceNormal) : base(loops)
        {
            FaceNormal = faceNormal;
        }

        public XYZ FaceNormal { get; }
    }

    public class FaceArray : List<Face>
    {
    }

    public class Solid : GeometryObject
    {
        internal Solid(IEnumerable<CurveLoop> loops, double height)
        {
            Loops = loops.ToList();
            Height = height;
        }

        internal List<CurveLoop> Loops { get; }
        internal double Height { get; }
        private IEnumerable<XYZ> Points => Loops[0].Select(t => t.GetEndPoint(0));

        public double Volume => (Area(Loops[0]) - Loops.Skip(1).Sum(Area)) * Height;

        /// <summary>
        /// Only the bottom and top faces are given, unlike a Revit extrusion, whose Faces also
        /// holds the side faces.
        /// </summary>
        public FaceArray Faces => new FaceArray
        {
            new PlanarFace(Loops, XYZ.BasisZ.Multiply(-1)),
            new PlanarFace(Loops.Select(t => CurveLoop.CreateViaTransform(t,
                Transform.CreateTranslation(XYZ.BasisZ.Multiply(Height)))).ToList(), XYZ.BasisZ)
        };

        public BoundingBoxXYZ GetBoundingBox()
        {
            var z = Points.Min(t => t.Z);
            return new BoundingBoxXYZ
            {
                Min = new XYZ(Points.Min(t => t.X), Points.Min(t => t.Y), z),
                Max = new XYZ(Points.Max(t => t.X), Points.Max(t => t.Y), z + Height)
            };
        }

        internal Solid Transformed(Transform transform) =>
            new Solid(Loops.Select(t => CurveLoop.CreateViaTransform(t, transform)), Height);

        private static double Area(CurveLoop loop)
        {
            var points = loop.Select(t => t.GetEndPoint(0)).ToList();
            return Math.Abs(points.Select((t, i) => t.X * points[(i + 1) % points.Count].Y -
                                                    points[(i + 1) % points.Count].X * t.Y).Sum()) / 2;
        }
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> objects;

        internal GeometryElement(IEnumerable<GeometryObject> objects)
        {
            this.objects = objects.ToList();
        }

        public GeometryElement GetTransformed(Transform transform) =>
            new GeometryElement(objects.Select(t => t is Solid solid ? solid.Transformed(transform) : t));

        public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement symbol;

        internal GeometryInstance(GeometryElement symbol, Transform transform)
        {
            this.symbol = symbol;
            Transform = transform;
        }

        public Transform Transform { get; }

        public GeometryElement GetInstanceGeometry() => symbol.GetTransformed(Transform);
        public GeometryElement GetSymbolGeometry(Transform transform) => symbol.GetTransformed(transform);
    }

    public class SolidOptions
    {
        // the stand-in draws nothing, so material and style are not kept
        public SolidOptions(ElementId materialId, ElementId graphicsStyleId)
        {
        }
    }

    public static class GeometryCreationUtilities
    {
        /// <summary>
        /// extrusionDir is ignored and the prism always rises along Z, unlike Revit, which extrudes
        /// along the given direction.
        /// </summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir,
            double extrusionDist, SolidOptions options = null) => new Solid(profileLoops, extrusionDist);
    }

    public enum BooleanOperationsType
    {
        Union,
        Difference
    }

    public static class BooleanOperationsUtils
    {
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
        {
            var result = new Solid(solid0.Loops, solid0.Height);
            ExecuteBooleanOperationModifyingOriginalSolid(result, solid1, booleanType);
            return result;
        }

        // Plain: only takes a prism out of another of the same base and height, as a hole.
        public static void ExecuteBooleanOperationModifyingOriginalSolid(Solid solid0, Solid solid1,
            BooleanOperationsType booleanType)
        {
            if (booleanType != BooleanOperationsType.Difference || solid0.Height != solid1.Height ||
                solid0.GetBoundingBox().Min.Z != solid1.GetBoundingBox().Min.Z)
            {
                throw new InvalidOperationException("Failed to perform the Boolean operation for the two solids.");
            }

            solid0.Loops.Add(solid1.Loops[0]);
        }
    }
}
