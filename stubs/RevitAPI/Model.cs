// Stand-in for Autodesk Revit's API (Revit is a CAD program and is not rebuilt here): the model,
// its elements, categories, parameters, units and element filters. Internal units are feet.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Rooms = -2000001,
        OST_MEPSpaces = -2000002,
        OST_Areas = -2000003,
        OST_Mass = -2000004,
        OST_Levels = -2000005,
        OST_Furniture = -2000006,
        OST_DuctSystem = -2000007,
        OST_PipingSystem = -2000008,
        OST_ElectricalCircuit = -2000009,
        OST_RasterImages = -2000010
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        ROOM_NAME = -1000001,
        EDITED_BY = -1000002
    }

    public enum StorageType
    {
        None,
        Integer,
        Double,
        String,
        ElementId
    }

    public enum CategoryType
    {
        Model,
        Annotation
    }

    public enum GraphicsStyleType
    {
        Projection,
        Cut
    }

    public class ElementId
    {
        public ElementId(int id)
        {
            IntegerValue = id;
        }

        public ElementId(BuiltInCategory category) : this((int) category)
        {
        }

        public static ElementId InvalidElementId { get; } = new ElementId(-1);
        public int IntegerValue { get; }

        public override bool Equals(object obj) => obj is ElementId other && other.IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString();
        public static bool operator ==(ElementId left, ElementId right) => Equals(left, right);
        public static bool operator !=(ElementId left, ElementId right) => !Equals(left, right);
    }

    public class ElementSet
    {
    }

    public class ForgeTypeId
    {
        internal ForgeTypeId(double internalUnitsPerUnit = 1)
        {
            InternalUnitsPerUnit = internalUnitsPerUnit;
        }

        internal double InternalUnitsPerUnit { get; }
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId();
        public static ForgeTypeId Distance { get; } = new ForgeTypeId();

        public static class Boolean
        {
            public static ForgeTypeId YesNo { get; } = new ForgeTypeId();
        }

        public static class String
        {
            public static ForgeTypeId Text { get; } = new ForgeTypeId();
        }
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId(1 / 304.8);
        public static ForgeTypeId Meters { get; } = new ForgeTypeId(1 / 0.3048);
        public static ForgeTypeId CubicMeters { get; } = new ForgeTypeId(Math.Pow(1 / 0.3048, 3));
    }

    public static class UnitUtils
    {
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) =>
            value * unitTypeId.InternalUnitsPerUnit;

        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) =>
            value / unitTypeId.InternalUnitsPerUnit;
    }

    public class Document
    {
        private int lastId;

        public Document(string pathName)
        {
            PathName = pathName;
            Settings = new Settings(this);
        }

        public string PathName { get; }
        public Application Application { get; } = new Application();
        public bool IsWorkshared { get; set; }
        public Settings Settings { get; }
        internal List<Element> Elements { get; } = new List<Element>();

        public Element GetElement(ElementId id) => Elements.FirstOrDefault(t => t.Id == id);

        // The stand-in's models have one workset, and it is not a user workset.
        public WorksetId GetWorksetId(ElementId id) => new WorksetId(0);
        public WorksetTable GetWorksetTable() => new WorksetTable();

        internal ElementId NewId() => new ElementId(++lastId);
    }

    public class WorksetId
    {
        public WorksetId(int id)
        {
            IntegerValue = id;
        }

        public int IntegerValue { get; }
    }

    public class Workset
    {
        public string Name { get; }
    }

    public class WorksetTable
    {
        /// <summary>
        /// Gives null for every id, unlike Revit, which returns the Workset for a valid id.
        /// </summary>
        public Workset GetWorkset(WorksetId id) => null;
    }

    public class Transaction : IDisposable
    {
        public Transaction(Document document, string name)
        {
        }

        /// <summary>
        /// Start, Commit and RollBack do nothing here: in Revit a model change needs a started
        /// transaction and RollBack undoes the changes, while in this stub edits succeed without
        /// one and stay after RollBack.
        /// </summary>
        public void Start()
        {
        }

        public void Commit()
        {
        }

        public void RollBack()
        {
        }

        public void Dispose()
        {
        }
    }

    public class Settings
    {
        internal Settings(Document document)
        {
            Categories = new Categories(document);
        }

        public Categories Categories { get; }
    }

    public class Categories
    {
        private readonly Document document;
        private readonly Dictionary<ElementId, Category> categories = new Dictionary<ElementId, Category>();

        internal Categories(Document document)
        {
            this.document = document;
        }

        /// <summary>
        /// A name already in the map is silently replaced, unlike Revit, which refuses a duplicate
        /// subcategory name with an exception.
        /// </summary>
        public Category NewSubcategory(Category parentCategory, string name)
        {
            var subcategory = new Category(document, document.NewId());
            categories[subcategory.Id] = subcategory;
            parentCategory.SubCategories.Items[name] = subcategory;
            return subcategory;
        }

        // built-in categories are there from the start
        internal Category Find(ElementId id)
        {
            // Any id below -1 becomes a category, even one that names no built-in category, unlike
            // Revit, which returns null for such ids.
            if (!categories.ContainsKey(id) && id.IntegerValue < -1)
            {
                categories[id] = new Category(document, id);
            }

            return categories.TryGetValue(id, out var category) ? category : null;
        }
    }

    public class Category
    {
        private readonly Document document;
        private readonly Dictionary<GraphicsStyleType, GraphicsStyle> styles = new Dictionary<GraphicsStyleType, GraphicsStyle>();

        internal Category(Document document, ElementId id)
        {
            this.document = document;
            Id = id;
        }

        public ElementId Id { get; }
        /// <summary>
        /// Fixed to Model for every category, unlike Revit, which gives Annotation for annotation
        /// categories.
        /// </summary>
        public CategoryType CategoryType => CategoryType.Model;
        public bool IsVisibleInUI => true;
        public Material Material { get; set; }
        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();

        public static Category GetCategory(Document document, ElementId categoryId) =>
            document.Settings.Categories.Find(categoryId);

        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType graphicsStyleType)
        {
            if (!styles.ContainsKey(graphicsStyleType))
            {
                styles[graphicsStyleType] = new GraphicsStyle(document);
            }

            return styles[graphicsStyleType];
        }
    }

    public class CategoryNameMap
    {
        internal Dictionary<string, Category> Items { get; } = new Dictionary<string, Category>();

        public bool Contains(string key) => Items.ContainsKey(key);
        public Category get_Item(string key) => Items[key];
    }

    public class Definition
    {
        private readonly ForgeTypeId dataType;

        public Definition(string name, ForgeTypeId dataType, BuiltInParameter builtInParameter = BuiltInParameter.INVALID)
        {
            Name = name;
            this.dataType = dataType;
            BuiltInParameter = builtInParameter;
        }

        public string Name { get; }
        public BuiltInParameter BuiltInParameter { get; }

        public ForgeTypeId GetDataType() => dataType;
    }

    public class Parameter
    {
        private object value;

        public Parameter(Element element, Definition definition, StorageType storageType, object value = null)
        {
            Element = element;
            Definition = definition;
            StorageType = storageType;
            this.value = value;
            element.Parameters.Add(this);
        }

        public Element Element { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; set; }
        public bool HasValue => value != null;

        public double AsDouble() => value is double number ? number : 0;
        public int AsInteger() => value is int number ? number : 0;
        public string AsString() => value as string;
        public ElementId AsElementId() => value as ElementId ?? ElementId.InvalidElementId;
        /// <summary>
        /// Gives the raw value as invariant text with no unit formatting, unlike Revit, which
        /// formats the value in the document's display units.
        /// </summary>
        public string AsValueString() => Convert.ToString(value, CultureInfo.InvariantCulture);

        public bool Set(string text) => Store(text, StorageType.String);
        public bool Set(double number) => Store(number, StorageType.Double);
        public bool Set(int number) => Store(number, StorageType.Integer);
        public bool Set(ElementId id) => Store(id, StorageType.ElementId);

        private bool Store(object newValue, StorageType type)
        {
            if (IsReadOnly || type != StorageType)
            {
                return false;
            }

            value = newValue;
            return true;
        }
    }

    public class Options
    {
        public ViewDetailLevel DetailLevel { get; set; }
        public View View { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
    }

    public enum ViewDetailLevel
    {
        Coarse,
        Medium,
        Fine
    }

    public class Element
    {
        internal Element(Document document, ElementId categoryId)
        {
            Document = document;
            Id = document.NewId();
            Category = categoryId == null ? null : Category.GetCategory(document, categoryId);
            document.Elements.Add(this);
        }

        public ElementId Id { get; }
        public Document Document { get; }
        public Category Category { get; }
        public virtual string Name { get; set; }
        public IList<Parameter> Parameters { get; } = new List<Parameter>();
        internal List<GeometryObject> Shape { get; } = new List<GeometryObject>();

        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            Parameters.FirstOrDefault(t => t.Definition.BuiltInParameter == parameterId);

        public Parameter get_Parameter(Definition definition) => Parameters.FirstOrDefault(t => t.Definition == definition);

        public Parameter LookupParameter(string name) => Parameters.FirstOrDefault(t => t.Definition.Name == name);

        /// <summary>
        /// options (view, detail level) are ignored, unlike Revit, where they change the geometry
        /// returned.
        /// </summary>
        public virtual GeometryElement get_Geometry(Options options) =>
            Shape.Any() ? new GeometryElement(Shape) : null;

        public BoundingBoxXYZ get_BoundingBox(View view) =>
            BoundingBoxXYZ.Union(Shape.OfType<Solid>().Select(t => t.GetBoundingBox()));

        /// <summary>
        /// Only category hiding is checked, unlike Revit, where elements hidden one by one in the
        /// view also count.
        /// </summary>
        public bool IsHidden(View view) => Category != null && view.GetCategoryHidden(Category.Id);
    }

    public class Material : Element
    {
        private Material(Document document) : base(document, null)
        {
        }

        public static ElementId Create(Document document, string name) => new Material(document) {Name = name}.Id;
    }

    public class GraphicsStyle : Element
    {
        internal GraphicsStyle(Document document) : base(document, null)
        {
        }
    }

    public class DirectShape : Element
    {
        private DirectShape(Document document, ElementId categoryId) : base(document, categoryId)
        {
        }

        public static DirectShape CreateElement(Document document, ElementId categoryId) =>
            new DirectShape(document, categoryId);

        public void SetShape(IList<GeometryObject> shape)
        {
            Shape.Clear();
            Shape.AddRange(shape);
        }
    }

    public class Level : Element
    {
        private Level(Document document, double elevation) : base(document, new ElementId(BuiltInCategory.OST_Levels))
        {
            Elevation = elevation;
        }

        public double Elevation { get; }
        /// <summary>
        /// Always equal to Elevation, unlike Revit, where ProjectElevation is measured from the
        /// project base point and Elevation depends on the level type's base setting.
        /// </summary>
        public double ProjectElevation => Elevation;

        public static Level Create(Document document, double elevation) => new Level(document, elevation);

        // In a 3D view a level shows as a thin slab over the extents of the model's other elements.
        public override GeometryElement get_Geometry(Options options)
        {
            var box = BoundingBoxXYZ.Union(Document.Elements.Where(t => !(t is Level)).Select(t => t.get_BoundingBox(null)));
            if (options.View == null || box == null)
            {
                return null;
            }

            var loop = CurveLoop.Polygon(new[]
            {
                new XYZ(box.Min.X, box.Min.Y, Elevation), new XYZ(box.Max.X, box.Min.Y, Elevation),
                new XYZ(box.Max.X, box.Max.Y, Elevation), new XYZ(box.Min.X, box.Max.Y, Elevation)
            });
            return new GeometryElement(new[] {new Solid(new[] {loop}, 0.1)});
        }
    }

    public class ParameterElement : Element
    {
        private readonly Definition definition;

        private ParameterElement(Document document, Definition definition) : base(document, null)
        {
            this.definition = definition;
        }

        public static ParameterElement Create(Document document, Definition definition) =>
            new ParameterElement(document, definition);

        public Definition GetDefinition() => definition;
    }

    public class ParameterFilterElement : Element
    {
        private ICollection<ElementId> categories;
        private ElementFilter filter;

        private ParameterFilterElement(Document document) : base(document, null)
        {
        }

        public static ParameterFilterElement Create(Document document, string name,
            ICollection<ElementId> categories, ElementFilter elementFilter) =>
            new ParameterFilterElement(document) {Name = name, categories = categories, filter = elementFilter};

        public ICollection<ElementId> GetCategories() => categories.ToList();
        public ElementFilter GetElementFilter() => filter;
    }

    public class BoundarySegment
    {
        private readonly Curve curve;

        internal BoundarySegment(Curve curve)
        {
            this.curve = curve;
        }

        public Curve GetCurve() => curve;
    }

    public class SpatialElementBoundaryOptions
    {
    }

    // Stands on its level with the given boundary (outer loop first, then holes) and height.
    public abstract class SpatialElement : Element
    {
        private readonly IList<CurveLoop> boundary;

        internal SpatialElement(Level level, IList<CurveLoop> boundary, double height, BuiltInCategory category)
            : base(level.Document, new ElementId(category))
        {
            this.boundary = boundary;
            Shape.Add(new Solid(boundary, height));
        }

        /// <summary>
        /// options are ignored, unlike Revit, where they choose the boundary location, such as wall
        /// finish or wall centre.
        /// </summary>
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) =>
            boundary.Select(t => (IList<BoundarySegment>) t.Select(c => new BoundarySegment(c)).ToList()).ToList();
    }

    public class Location
    {
    }

    public class LocationCurve : Location
    {
        public Curve Curve { get; internal set; }
    }

    public enum WallFunction
    {
        Interior,
        Exterior
    }

    public enum WallKind
    {
        Basic,
        Curtain
    }

    public class WallType
    {
        public WallFunction Function { get; internal set; }
        public string FamilyName { get; internal set; }
        public WallKind Kind { get; internal set; }
        public double Width { get; internal set; }
    }

    public class Wall : Element
    {
        internal Wall(Document document) : base(document, null)
        {
        }

        public WallType WallType { get; internal set; }
        public Location Location { get; internal set; }
    }

    public class FamilyInstance : Element
    {
        internal FamilyInstance(Document document) : base(document, null)
        {
        }

        public Element Host { get; internal set; }
        public XYZ FacingOrientation { get; internal set; }
    }

    public enum DisplayStyle
    {
        Wireframe,
        HLR,
        Shading
    }

    public abstract class View : Element
    {
        private readonly HashSet<ElementId> hiddenCategories = new HashSet<ElementId>();

        internal View(Document document) : base(document, null)
        {
        }

        public bool IsTemplate { get; set; }
        public DisplayStyle DisplayStyle { get; set; } = DisplayStyle.Shading;

        public bool GetCategoryHidden(ElementId categoryId) => hiddenCategories.Contains(categoryId);

        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            if (hide)
            {
                hiddenCategories.Add(categoryId);
            }
            else
            {
                hiddenCategories.Remove(categoryId);
            }
        }
    }

    public class View3D : View
    {
        private View3D(Document document) : base(document)
        {
        }

        public bool AreAnnotationCategoriesHidden { get; set; }
        public bool IsSectionBoxActive { get; set; }

        public static View3D CreateIsometric(Document document) => new View3D(document);
    }

    public class ViewSchedule : View
    {
        private ViewSchedule(Document document, ElementId categoryId) : base(document)
        {
            CategoryId = categoryId;
        }

        internal ElementId CategoryId { get; }

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId) =>
            new ViewSchedule(document, categoryId);
    }

    public abstract class ElementFilter
    {
        public abstract bool PassesFilter(Element element);
    }

    public class ExclusionFilter : ElementFilter
    {
        private readonly HashSet<ElementId> ids;

        public ExclusionFilter(ICollection<ElementId> idsToExclude)
        {
            ids = new HashSet<ElementId>(idsToExclude);
        }

        public ICollection<ElementId> GetIdsToExclude() => ids.ToList();
        public override bool PassesFilter(Element element) => !ids.Contains(element.Id);
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<ElementId> categoryIds;

        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds)
        {
            this.categoryIds = new HashSet<ElementId>(categoryIds);
        }

        public override bool PassesFilter(Element element) =>
            element.Category != null && categoryIds.Contains(element.Category.Id);
    }

    public abstract class ElementLogicalFilter : ElementFilter
    {
        protected ElementLogicalFilter(IList<ElementFilter> filters)
        {
            Filters = filters.ToList();
        }

        protected List<ElementFilter> Filters { get; }
    }

    public class LogicalOrFilter : ElementLogicalFilter
    {
        public LogicalOrFilter(IList<ElementFilter> filters) : base(filters)
        {
        }

        public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) : base(new[] {filter1, filter2})
        {
        }

        public override bool PassesFilter(Element element) => Filters.Any(t => t.PassesFilter(element));
    }

    public abstract class BoundingBoxFilter : ElementFilter
    {
        protected BoundingBoxFilter(Outline outline, double tolerance)
        {
            Outline = outline;
            Tolerance = tolerance;
        }

        protected Outline Outline { get; }
        protected double Tolerance { get; }

        // every coordinate of low is at most the one of high, within the tolerance
        protected bool Below(XYZ low, XYZ high) =>
            low.X <= high.X + Tolerance && low.Y <= high.Y + Tolerance && low.Z <= high.Z + Tolerance;
    }

    public class BoundingBoxIsInsideFilter : BoundingBoxFilter
    {
        public BoundingBoxIsInsideFilter(Outline outline, double tolerance) : base(outline, tolerance)
        {
        }

        public override bool PassesFilter(Element element)
        {
            var box = element.get_BoundingBox(null);
            return box != null && Below(Outline.MinimumPoint, box.Min) && Below(box.Max, Outline.MaximumPoint);
        }
    }

    public class BoundingBoxIntersectsFilter : BoundingBoxFilter
    {
        public BoundingBoxIntersectsFilter(Outline outline, double tolerance) : base(outline, tolerance)
        {
        }

        public override bool PassesFilter(Element element)
        {
            var box = element.get_BoundingBox(null);
            return box != null && Below(Outline.MinimumPoint, box.Max) && Below(box.Min, Outline.MaximumPoint);
        }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document document;
        private readonly List<Func<Element, bool>> tests = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document)
        {
            this.document = document;
        }

        // a schedule lists the elements of its category
        public FilteredElementCollector(Document document, ElementId viewId) : this(document)
        {
            // For a view that is not a schedule, categoryId is null and no element passes, unlike
            // Revit, which collects the elements visible in that view.
            var categoryId = (document.GetElement(viewId) as ViewSchedule)?.CategoryId;
            tests.Add(t => t.Category != null && t.Category.Id == categoryId);
        }

        // the stand-in's models hold no element types
        public FilteredElementCollector WhereElementIsNotElementType() => this;

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            tests.Add(filter.PassesFilter);
            return this;
        }

        public FilteredElementCollector OfClass(Type type)
        {
            tests.Add(type.IsInstanceOfType);
            return this;
        }

        public IEnumerator<Element> GetEnumerator() =>
            document.Elements.ToList().Where(t => tests.All(test => test(t))).GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
