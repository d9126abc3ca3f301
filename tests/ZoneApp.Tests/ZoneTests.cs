/*
 * Runs the ZoneApp commands end to end against the host program's small model and checks what they
 * write into the furniture's shared "Zone" parameter. Each test gets a new instance, and so a new
 * model, whose settings file is written beside it before Run loads the command named in
 * ZoneApp.addin with the chosen zones selected. Results are read from two places: console output,
 * redirected into dialogs, and the text of each modal report form, which Run's timer collects into
 * report. The expected arrays of Zones follow the order in which the furniture is created:
 * kitchen, office, beside both, Level 2 above the kitchen, then any that a test adds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Xunit;
using static RevitHost.Program;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZoneApp.Tests
{
    /// <summary>
    /// Each test starts from the example's model: Kitchen and Office on Level 1, furniture in each,
    /// beside them and on Level 2 above the kitchen
    /// </summary>
    public class ZoneTests
    {
        private const string Divide = "ZoneApp.ZoneManager";
        private const string Visualize = "ZoneApp.ZoneVisualizer";
        /// <summary>
        /// A built-in parameter id is negative, so as a settings key it falls in ParameterItem's
        /// "below -1" range.
        /// </summary>
        private const long RoomName = (long) BuiltInParameter.ROOM_NAME;
        /// <summary>
        /// The Guid path gives every test its own "&lt;guid&gt;.zones.xml", so no settings file
        /// from an earlier test is found; the "no settings file" case depends on this.
        /// </summary>
        private readonly Document doc = CreateModel(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".rvt"));
        private readonly StringWriter dialogs = new StringWriter();
        private readonly List<string> report = new List<string>();

        public ZoneTests()
        {
            // Console.SetOut is process-wide, which is why the assembly attribute turns off
            // parallel tests.
            Console.SetOut(dialogs);
        }

        private List<Room> Rooms => new FilteredElementCollector(doc).OfClass(typeof(Room)).Cast<Room>().ToList();
        private List<Element> Furniture => OfCategory(doc, BuiltInCategory.OST_Furniture).ToList();
        private Level LevelAt(int index) => new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ElementAt(index);
        private ElementId RuleFilter => new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)).First().Id;
        /// <summary>
        /// Key of the shared "Zone" text parameter; as a target it receives the zone's name.
        /// </summary>
        private long ZoneKey => Shared(doc, "Zone").Id.IntegerValue;
        private string[] Zones => Furniture.Select(t => t.LookupParameter("Zone").AsString()).ToArray();

        /// <summary>
        /// A null zones argument selects every room; an empty array selects nothing.
        /// </summary>
        private Result Run(string command, IEnumerable<Element> zones = null) =>
            RevitHost.Program.Run(doc, (zones ?? Rooms).Select(t => t.Id).ToList(), command, report);

        /// <summary>
        /// Pairs room name (source) with Zone (target), so each piece of furniture should get the
        /// name of the room holding it.
        /// </summary>
        private void Settings(ElementId source, string height = "ActualHeight") =>
            WriteSettings(doc, source, height, new[] {RoomName}, new[] {ZoneKey});

        [Fact]
        public void DivisionCopiesEachPairIntoTheElementsInsideAndResetsTheOthers()
        {
            var ceiling = ParameterElement.Create(doc, new Definition("Ceiling", SpecTypeId.Length));
            foreach (var element in Rooms.Concat(Furniture))
            {
                // Kitchen gets 2.5 and Office 2.7; every piece of furniture starts at 1.0, so a
                // reset is visible as the drop to 0.
                new Parameter(element, ceiling.GetDefinition(), StorageType.Double,
                    element.Name == "Kitchen" ? 2.5 : element.Name == "Office" ? 2.7 : 1.0);
            }

            WriteSettings(doc, RuleFilter, "ActualHeight", new[] {RoomName, ceiling.Id.IntegerValue},
                new[] {ZoneKey, ceiling.Id.IntegerValue});

            Assert.Equal(Result.Succeeded, Run(Divide));
            // The third piece of furniture stands beside both rooms and the fourth stands on Level
            // 2, so both are outside and get "NoValue".
            Assert.Equal(new[] {"Kitchen", "Office", "NoValue", "NoValue"}, Zones);
            Assert.Equal(new[] {2.5, 2.7, 0, 0}, Furniture.Select(t => t.LookupParameter("Ceiling").AsDouble()));
            Assert.Equal(new[] {"2 element(s) inside zones was updated", "2 element(s) outside zones was reset"},
                report.Take(2));
        }

        [Fact]
        public void DivisionTakesTheElementsOfAScheduleAsSource()
        {
            // A furniture schedule as the element source must select the same furniture as the
            // rule filter.
            Settings(ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_Furniture)).Id);

            Assert.Equal(Result.Succeeded, Run(Divide));
            Assert.Equal(new[] {"Kitchen", "Office", "NoValue", "NoValue"}, Zones);
        }

        [Fact]
        public void VisualizationDrawsEachZoneAsAMass()
        {
            Assert.Equal(Result.Succeeded, Run(Visualize));

            var masses = OfCategory(doc, BuiltInCategory.OST_Mass).ToList();
            Assert.Equal(new[] {"VisualZone Kitchen", "VisualZone Office"}, masses.Select(t => t.Name));
            // Each mass is one solid of 5 m x 4 m x 3 m; Meters converts to internal units, so the
            // product is a volume in those units, compared to 6 decimal places.
            Assert.All(masses, t => Assert.Equal(Meters(5) * Meters(4) * Meters(3),
                t.get_Geometry(new Options()).OfType<Solid>().Single().Volume, 6));
            Assert.Contains("2 zones created", report);
        }

        [Theory]
        [InlineData("nothing selected", "Info: No valid zones defined in filter")]
        [InlineData("no settings file", "Error: Zone parameters not selected")]
        [InlineData("no element parameters", "Error: Element parameters not selected")]
        [InlineData("a level as source", "Error: Unsupported element source")]
        [InlineData("a filter without rules", "Error: The element filter contains no filter")]
        [InlineData("a schedule without elements", "Error: The schedule contains valid categories")]
        [InlineData("a filter that no element passes", "Info: No valid elements defined")]
        public void DivisionRefusesWhatItCannotDoAndLeavesTheModelAlone(string setup, string message)
        {
            var mass = new[] {new ElementId(BuiltInCategory.OST_Mass)};
            var furniture = new[] {new ElementId(BuiltInCategory.OST_Furniture)};
            // All four sources are created in every case; setups not in the dictionary fall back
            // to the "Furniture" filter.
            var sources = new Dictionary<string, ElementId>
            {
                ["a level as source"] = LevelAt(0).Id,
                ["a filter without rules"] = ParameterFilterElement.Create(doc, "No rules", furniture,
                    new ElementMulticategoryFilter(furniture)).Id,
                ["a schedule without elements"] = ViewSchedule.CreateSchedule(doc, mass[0]).Id,
                ["a filter that no element passes"] = ParameterFilterElement.Create(doc, "Masses", furniture,
                    new LogicalOrFilter(new List<ElementFilter> {new ElementMulticategoryFilter(mass)})).Id
            };
            if (setup != "no settings file")
            {
                // The level case gives an element that is neither a filter nor a schedule; the
                // "Masses" filter is limited to furniture but its rule passes only masses, so no
                // element passes it.
                WriteSettings(doc, sources.TryGetValue(setup, out var source) ? source : RuleFilter, "ActualHeight",
                    new[] {RoomName}, setup == "no element parameters" ? new long[0] : new[] {ZoneKey});
            }

            Assert.Equal(Result.Cancelled, Run(Divide, setup == "nothing selected" ? new Element[0] : null));
            Assert.Contains(message, dialogs.ToString());
            // The Zone parameter was created without a value, so null shows that nothing was
            // written.
            Assert.All(Zones, Assert.Null);
            Assert.Empty(report);
        }

        [Theory]
        [InlineData("NextBuildingStorey", false, new[] {"Kitchen", "Office", "NoValue", "NoValue", "Kitchen"})]
        [InlineData("ActualHeight", true, new[] {"Kitchen", "Office", "NoValue", "Kitchen", "Kitchen"})]
        public void ZoneHeightDecidesWhichStoreyIsIn(string height, bool override5Meters, string[] expected)
        {
            // A fifth piece of furniture at 3.2 m stands above the 3 m rooms but below Level 2 at
            // 4 m.
            AddFurniture(doc, 2.5, 2, 3.2);
            if (override5Meters)
            {
                // Rooms[0] is the kitchen; with ActualHeight its 5 m override reaches both the 3.2
                // m and the 4 m furniture, while NextBuildingStorey ends the kitchen at Level 2,
                // which leaves the 4 m one outside.
                new Parameter(Rooms[0], new Definition("ZoneHeightOverride", SpecTypeId.Length), StorageType.Double,
                    Meters(5));
            }

            Settings(RuleFilter, height);

            Run(Divide);
            Assert.Equal(expected, Zones);
        }

        [Theory]
        [InlineData("NextBuildingStorey", false, null)]
        [InlineData("ActualHeight", false, "is not valid for Levels")]
        [InlineData("NextBuildingStorey", true, "Could not find suitable 3D view")]
        public void LevelsAsZonesNeedAUsable3DViewAndTheNextStorey(string height, bool levelsHidden, string refusal)
        {
            // Hiding the Levels category in the only 3D view is what leads to the "no suitable 3D
            // view" refusal.
            View3D.CreateIsometric(doc).SetCategoryHidden(new ElementId(BuiltInCategory.OST_Levels), levelsHidden);
            Level.Create(doc, Meters(8));
            // Level 3 at 8 m is not selected, so the furniture at 8.2 m should stay outside every
            // zone.
            AddFurniture(doc, 2.5, 2, 8.2);
            var levels = new[] {LevelAt(0), LevelAt(1)};
            foreach (var level in levels)
            {
                // Each level carries its own name in Zone, so Zone is both source and target here.
                new Parameter(level, Shared(doc, "Zone").GetDefinition(), StorageType.String, level.Name);
            }

            WriteSettings(doc, RuleFilter, height, new[] {ZoneKey}, new[] {ZoneKey});

            Run(Divide, levels);
            // With NextBuildingStorey, Level 1 reaches up to Level 2 and has no horizontal bounds,
            // so the furniture beside the rooms is counted as well; that gives the 4 updated
            // elements.
            Assert.Equal(refusal == null ? new[] {"Level 1", "Level 1", "Level 1", "Level 2", "NoValue"} : new string[5], Zones);
            Assert.Contains(refusal ?? "4 element(s) inside zones was updated", dialogs + string.Join("\n", report));
        }

        [Fact]
        public void BoundariesLeaveHolesOutLetTheSmallerZoneWinAndTakeNearMissesInTheNextPass()
        {
            var level = LevelAt(0);
            // The second loop cuts a 2 m x 2 m hole out of the Atrium; Booth, 4 m², lies inside
            // the Atrium, which is 96 m².
            Room.Create(level, new[] {Rectangle(20, 0, 30, 10, 0), Rectangle(24, 4, 26, 6, 0)}, Meters(3)).Name = "Atrium";
            Room.Create(level, new[] {Rectangle(21, 1, 23, 3, 0)}, Meters(3)).Name = "Booth";
            // Placed in the hole, so it should get "NoValue".
            AddFurniture(doc, 25, 5, 0);
            // Placed inside both Booth and Atrium, so the smaller Booth should win.
            AddFurniture(doc, 22, 2, 0);
            AddFurniture(doc, 22, 8, 0);
            // Its centre is 0.1 m outside the kitchen's x = 0 edge, but the 0.5 m cube spans -0.35
            // to 0.15 m, so it reaches into the kitchen.
            AddFurniture(doc, -0.1, 2, 0);
            Settings(RuleFilter);

            Run(Divide);
            Assert.Equal(new[] {"Kitchen", "Office", "NoValue", "NoValue", "NoValue", "Booth", "Atrium", "Kitchen"},
                Zones);
        }

        [Fact]
        public void ElementsHeldByAnotherUserAreLeftAsTheyAre()
        {
            doc.IsWorkshared = true;
            // Alice holds furniture 0 and 2, and the current user holds furniture 3; only the
            // elements held by Alice must stay unset.
            var owners = new[] {"Alice", null, "Alice", Environment.UserName};
            for (var i = 0; i < owners.Length; i++)
            {
                new Parameter(Furniture[i], new Definition("Edited by", SpecTypeId.String.Text, BuiltInParameter.EDITED_BY),
                    StorageType.String, owners[i]);
            }

            Settings(RuleFilter);

            Run(Divide);
            Assert.Equal(new[] {null, "Office", null, "NoValue"}, Zones);
            Assert.Contains($"Element {Furniture[2].Id} is occupied by Alice", report);
        }

        [Fact]
        public void IfcNameOverridesTheZoneName()
        {
            new Parameter(Rooms[0], new Definition("IfcName", SpecTypeId.String.Text), StorageType.String, "KIT-01");
            // An empty IfcName must fall back to the room name, as the expected "Office" shows.
            new Parameter(Rooms[1], new Definition("IfcName", SpecTypeId.String.Text), StorageType.String, "");
            Settings(RuleFilter);

            Run(Divide);
            Assert.Equal(new[] {"KIT-01", "Office"}, Zones.Take(2));
        }
    }
}
