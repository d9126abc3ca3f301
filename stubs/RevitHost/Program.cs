// Example that plays Revit's part for the ZoneApp add-in (Revit itself is not rebuilt): makes a small
// model, writes the settings file beside it, selects the zones, loads each command that ZoneApp.addin
// names by its Assembly and FullClassName, runs it, and prints what the commands changed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace RevitHost
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var doc = CreateModel(Path.Combine(Path.GetTempPath(), "ZoneExample.rvt"));
            var rooms = new FilteredElementCollector(doc).OfClass(typeof(Room)).Select(t => t.Id).ToList();
            var filter = new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)).First();
            WriteSettings(doc, filter.Id, "ActualHeight", new[] {(long) BuiltInParameter.ROOM_NAME},
                new long[] {Shared(doc, "Zone").Id.IntegerValue});
            foreach (var command in new[] {"ZoneApp.ZoneManager", "ZoneApp.ZoneVisualizer"})
            {
                var report = new List<string>();
                Console.WriteLine(command + ": " + Run(doc, rooms, command, report));
                report.ForEach(t => Console.WriteLine("  report: " + t));
            }

            foreach (var element in OfCategory(doc, BuiltInCategory.OST_Furniture))
            {
                var box = element.get_BoundingBox(null);
                Console.WriteLine($"Furniture {element.Id} at ({ToMeters(box.Min.X + box.Max.X) / 2:0.##}, " +
                                  $"{ToMeters(box.Min.Y + box.Max.Y) / 2:0.##}, {ToMeters(box.Min.Z):0.##}) m: " +
                                  $"Zone = {element.LookupParameter("Zone").AsString()}");
            }

            foreach (var mass in OfCategory(doc, BuiltInCategory.OST_Mass))
            {
                var volume = mass.get_Geometry(new Options()).OfType<Solid>().Sum(t => t.Volume);
                Console.WriteLine($"DirectShape {mass.Name}: " +
                                  $"{UnitUtils.ConvertFromInternalUnits(volume, UnitTypeId.CubicMeters):0.##} m3");
            }
        }

        /// <summary>
        /// Level 1 (0 m) and Level 2 (4 m); on Level 1 the rooms Kitchen and Office, 5 m x 4 m and 3 m high,
        /// side by side; furniture with a shared text parameter "Zone" in each room, beside them and on
        /// Level 2 above the kitchen; the rule-based filter "Furniture"
        /// </summary>
        public static Document CreateModel(string path)
        {
            var doc = new Document(path);
            var level1 = Level.Create(doc, 0);
            level1.Name = "Level 1";
            Level.Create(doc, Meters(4)).Name = "Level 2";
            Room.Create(level1, new[] {Rectangle(0, 0, 5, 4, 0)}, Meters(3)).Name = "Kitchen";
            Room.Create(level1, new[] {Rectangle(5, 0, 10, 4, 0)}, Meters(3)).Name = "Office";
            ParameterElement.Create(doc, new Definition("Zone", SpecTypeId.String.Text));
            AddFurniture(doc, 2.5, 2, 0);
            AddFurniture(doc, 7.5, 2, 0);
            AddFurniture(doc, 12.5, 2, 0);
            AddFurniture(doc, 2.5, 2, 4);
            var furniture = new[] {new ElementId(BuiltInCategory.OST_Furniture)};
            ParameterFilterElement.Create(doc, "Furniture", furniture,
                new LogicalOrFilter(new List<ElementFilter> {new ElementMulticategoryFilter(furniture)}));
            return doc;
        }

        /// <summary>
        /// A 0.5 m cube standing at (x, y, z) m with the shared parameter "Zone"
        /// </summary>
        public static Element AddFurniture(Document doc, double x, double y, double z)
        {
            var furniture = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_Furniture));
            furniture.SetShape(new GeometryObject[]
            {
                GeometryCreationUtilities.CreateExtrusionGeometry(
                    new[] {Rectangle(x - 0.25, y - 0.25, x + 0.25, y + 0.25, z)}, XYZ.BasisZ, Meters(0.5))
            });
            new Parameter(furniture, Shared(doc, "Zone").GetDefinition(), StorageType.String);
            return furniture;
        }

        public static ParameterElement Shared(Document doc, string name) =>
            new FilteredElementCollector(doc).OfClass(typeof(ParameterElement)).Cast<ParameterElement>()
                .First(t => t.GetDefinition().Name == name);

        public static IEnumerable<Element> OfCategory(Document doc, BuiltInCategory category) =>
            new FilteredElementCollector(doc).WherePasses(new ElementMulticategoryFilter(new[] {new ElementId(category)}));

        public static double Meters(double value) => UnitUtils.ConvertToInternalUnits(value, UnitTypeId.Meters);
        public static double ToMeters(double value) => UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.Meters);

        /// <summary>
        /// Counter-clockwise rectangle, in metres
        /// </summary>
        public static CurveLoop Rectangle(double x0, double y0, double x1, double y1, double z)
        {
            var corners = new[] {new XYZ(x0, y0, z), new XYZ(x1, y0, z), new XYZ(x1, y1, z), new XYZ(x0, y1, z)}
                .Select(t => t.Multiply(Meters(1))).ToList();
            return CurveLoop.Create(corners.Select((t, i) => (Curve) Line.CreateBound(t, corners[(i + 1) % 4])).ToList());
        }

        /// <summary>
        /// The settings file beside the model; source and target parameters are paired by order
        /// </summary>
        public static void WriteSettings(Document doc, ElementId elementFilter, string spatialHeight,
            long[] sourceKeys, long[] targetKeys)
        {
            string Items(long[] keys) => string.Concat(keys.Select(t =>
                $"<ParameterItem><ParameterKey>{t}</ParameterKey></ParameterItem>"));
            File.WriteAllText(Path.ChangeExtension(doc.PathName, ".zones.xml"),
                $"<ZoneStorageEx><ElementFilter>{elementFilter}</ElementFilter>" +
                $"<SpatialHeight>{spatialHeight}</SpatialHeight>" +
                $"<SourceParameters>{Items(sourceKeys)}</SourceParameters>" +
                $"<TargetParameters>{Items(targetKeys)}</TargetParameters></ZoneStorageEx>");
        }

        /// <summary>
        /// Runs the command with the zones selected; each report dialog is read into report and closed,
        /// as a user does after reading it
        /// </summary>
        public static Result Run(Document doc, ICollection<ElementId> zones, string fullClassName, List<string> report)
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            var addIn = XDocument.Load(Path.Combine(folder, "ZoneApp.addin")).Descendants("AddIn")
                .First(t => (string) t.Element("FullClassName") == fullClassName);
            var command = (IExternalCommand) Assembly.LoadFrom(Path.Combine(folder, (string) addIn.Element("Assembly")))
                .CreateInstance(fullClassName);
            var uidoc = new UIDocument(doc);
            uidoc.Selection.SetElementIds(zones);
            using (var timer = new Timer {Interval = 500, Enabled = true})
            {
                timer.Tick += (sender, e) =>
                {
                    foreach (var form in Application.OpenForms.Cast<Form>().Where(t => t.Modal).ToList())
                    {
                        report.AddRange(form.Controls.OfType<TextBox>().SelectMany(t => t.Lines));
                        form.Close();
                    }
                };
                var message = "";
                return command.Execute(new ExternalCommandData {Application = new UIApplication(uidoc)}, ref message,
                    new ElementSet());
            }
        }
    }
}
