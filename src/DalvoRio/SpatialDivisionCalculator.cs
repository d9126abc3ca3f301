/*
 * Writes values read from zone elements onto parameters of the model elements that lie inside each
 * zone, and can also draw the zones as mass shapes. Init checks the settings and builds the
 * candidate query from either a parameter filter or a schedule; it must run before Execute or
 * Visualize. Execute runs ExecuteZone up to three times with a widening boundary offset, then
 * resets target parameters on candidates that no zone claimed. GetZoneData turns each zone into
 * boundary loops, a height, a bounding box and an outline. ExecuteZone tests candidates against
 * those loops, copies source values, and grows ExclusionFilter so claimed elements drop out of
 * later zones and passes.
 */
#region Namespaces

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

// Autodesk
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using XLoader;

// shortcuts
using CurveLoop = Autodesk.Revit.DB.CurveLoop;

#endregion

namespace ZoneApp
{
    /// <summary>
    /// Holds the document, settings and filters shared by all methods; ExclusionFilter is the one
    /// piece of state that changes during a run, being replaced after every zone that writes
    /// values.
    /// </summary>
    internal class SpatialDivisionCalculatorNew
    {
        private Document Doc { get; set; }
        private UIApplication m_app { get; set; }

        /// <summary>
        /// Supplies SourceParameters and TargetParameters, which are paired by index, plus the
        /// element source id in ElementFilter and the SpatialHeight mode.
        /// </summary>
        private ZoneStorageEx ZoneSettings { get; set; }

        /// <summary>
        /// Set by Init to either a ParameterFilterElement or a ViewSchedule; ExecuteZone chooses
        /// its collector by testing which of the two it is.
        /// </summary>
        private Element ElemSource { get; set; }

        /// <summary>
        /// Starts from the zone ids and is rebuilt by UpdateExclusionFilter with every element id
        /// written so far; every candidate collector passes through it.
        /// </summary>
        private ExclusionFilter ExclusionFilter { get; set; }
        private IList<Element> Zones { get; set; }

        /// <summary>
        /// ElemLogicFilter is only set for a parameter filter source, while CategoryTargetFilter is
        /// set for both kinds of source.
        /// </summary>
        private ElementMulticategoryFilter CategoryTargetFilter { get; set; }
        private ElementLogicalFilter ElemLogicFilter { get; set; }
        /// <summary>
        /// The full candidate set built in Init; ExecuteZone subtracts the updated ids from it to
        /// find the elements that lie outside every zone.
        /// </summary>
        private FilteredElementCollector AllElemsInFilter { get; set; }

        /// <summary>
        /// Performs the 2D polygon test in IsContained on XY coordinates only.
        /// </summary>
        private PointInPoly pointInPoly = new PointInPoly();

        /// <summary>
        /// Categories dropped from the category list derived from a schedule's elements, so those
        /// elements never become candidates.
        /// </summary>
        internal List<ElementId> InapplicableCategories = new List<ElementId>
        {
            new ElementId((BuiltInCategory)(-2001001)),
            new ElementId(BuiltInCategory.OST_DuctSystem),
            new ElementId(BuiltInCategory.OST_PipingSystem),
            new ElementId(BuiltInCategory.OST_ElectricalCircuit),
            new ElementId(BuiltInCategory.OST_RasterImages)
        };

        /// <summary>
        /// Only stores its inputs, taking the document from the active UI document; all validation
        /// is left to Init.
        /// </summary>
        public SpatialDivisionCalculatorNew(UIApplication uiapp, ZoneStorageEx zoneSettings,
            IList<Element> zones)
        {
            m_app = uiapp;
            Doc = uiapp.ActiveUIDocument.Document;
            ZoneSettings = zoneSettings;
            Zones = zones;
        }

        /// <summary>
        /// Checks run in a fixed order: zones, source parameters, target parameters, element
        /// source, and finally a non-empty candidate set. Each failure shows a dialog and returns
        /// false, leaving later fields unset, so Execute must not be called after a false result.
        /// </summary>
        public bool Init()
        {
            var zones = Zones.Select(t => t.Id).ToList();
            if (zones.Count == 0)
            {
                TaskDialog.Show("Info", "No valid zones defined in filter");
                return false;
            }

            ExclusionFilter = new ExclusionFilter(zones);

            if (ZoneSettings.SourceParameters.Count == 0)
            {
                TaskDialog.Show("Error", "Zone parameters not selected");
                return false;
            }

            if (ZoneSettings.TargetParameters.Count == 0)
            {
                TaskDialog.Show("Error", "Element parameters not selected");
                return false;
            }

            // ElementFilter holds an element id that is converted to int here; the element it
            // resolves to decides which branch below builds the candidate query.
            ElemSource = Doc.GetElement(new ElementId(Convert.ToInt32(ZoneSettings.ElementFilter)));
            if (ElemSource is ParameterFilterElement filter)
            {
                // Only a logical (and/or) filter is accepted; a filter whose GetElementFilter
                // result is some other kind gives null through the as-cast and fails here.
                ElemLogicFilter = filter.GetElementFilter() as ElementLogicalFilter;
                if (ElemLogicFilter == null)
                {
                    TaskDialog.Show("Error", "The element filter contains no filter");
                    return false;
                }

                // The filter's own categories are stacked with the exclusion and logical filters,
                // so a candidate must pass all three.
                var catIds = filter.GetCategories();
                CategoryTargetFilter = new ElementMulticategoryFilter(catIds);

                AllElemsInFilter = new FilteredElementCollector(Doc).WhereElementIsNotElementType()
                    .WherePasses(ExclusionFilter)
                    .WherePasses(ElemLogicFilter)
                    .WherePasses(CategoryTargetFilter);
            }
            else if (ElemSource is ViewSchedule schedule)
            {
                // The view-scoped collector returns only elements shown in the schedule; their
                // categories are kept only if they are model categories visible in the UI and not
                // listed in InapplicableCategories.
                var catIds = new FilteredElementCollector(Doc, schedule.Id).WhereElementIsNotElementType()
                    .Where(t => t.Category != null)
                    .Where(t => t.Category.CategoryType == CategoryType.Model)
                    .Where(t => t.Category.IsVisibleInUI)
                    .Select(t => t.Category.Id)
                    .Except(InapplicableCategories)
                    .ToList();

                // No usable category is left, so the schedule source cannot produce candidates.
                if (catIds.Any() == false)
                {
                    TaskDialog.Show("Error", "The schedule contains valid categories");
                    return false;
                }

                CategoryTargetFilter = new ElementMulticategoryFilter(catIds);

                // Candidates are again limited to the schedule's elements, rather than the whole
                // document as in the parameter filter branch.
                AllElemsInFilter = new FilteredElementCollector(Doc, ElemSource.Id)
                    .WhereElementIsNotElementType()
                    .WherePasses(ExclusionFilter)
                    .WherePasses(CategoryTargetFilter);
            }
            else
            {
                TaskDialog.Show("Error", "Unsupported element source");
                return false;
            }

            // Count enumerates the whole collector once, purely to reject a setup that has nothing
            // to assign.
            var numElements = AllElemsInFilter.Count();
            if (numElements == 0)
            {
                TaskDialog.Show("Info", "No valid elements defined");
                return false;
            }

            return true;
        }

        /// <summary>
        /// link_transform is applied to every zone boundary by GetZoneData, placing the zone loops
        /// in the coordinates used for the candidate queries. The report is shown only when no
        /// exception occurred.
        /// </summary>
        public void Execute(Transform link_transform)
        {
            var reportData = new List<string>();
            
            // Holds the outside ids from the last pass that ran, and these are the ids reset
            // afterwards.
            var outsideIds = new List<ElementId>();
            using (var progressDialog =
                   new ProgressDialog("3D Zone Division", "Analyze 3D Zones", 0, 1, Zones.Count, false, true))
            {
                progressDialog.RunDialog();
                var stopWatch = new Stopwatch();
                stopWatch.Start();
                // Passed by ref into every pass, so it accumulates ids across passes and may hold
                // duplicates until the Distinct below.
                var updatedIds = new List<ElementId>();
                try
                {
                    var offset = 0d;
                    // Up to three passes with offsets 0, 250 mm and 500 mm. A pass that leaves no
                    // outside element, or that is cancelled (which also returns an empty list),
                    // stops the loop. Elements claimed in an earlier pass are already in
                    // ExclusionFilter, so a later pass with a larger offset can only reach the
                    // leftovers.
                    for (var i = 0; i < 3; i++)
                    {
                        outsideIds = ExecuteZone(progressDialog, offset, link_transform, 
                            reportData, ref updatedIds);
                        if (outsideIds.Any() == false)
                        {
                            break;
                        }

                        //if we have missed something
                        offset += UnitUtils.ConvertToInternalUnits(250, UnitTypeId.Millimeters);
                    }

                    // Runs after the passes in its own transaction, so it resets only elements
                    // still unclaimed after the last pass; elements another user holds are
                    // reported with their owner and skipped.
                    using (var transaction = new Transaction(Doc, "Reset"))
                    {
                        transaction.Start();
                        foreach (var idElem in outsideIds)
                        {
                            var element = Doc.GetElement(idElem);

                            if (!element.ElementIsAvailable(out var owner))
                            {
                                reportData.Add($"Element {element.Id} is occupied by {owner}");
                                continue;
                            }

                            // Every target parameter that resolves on the element has
                            // ReSetParameter called on it with "NoValue"; keys that do not resolve
                            // are skipped silently.
                            for (var i = 0; i < ZoneSettings.TargetParameters.Count; i++)
                            {
                                var targetPara = ZoneSettings.TargetParameters[i];
                                if (GetParameter(element, targetPara.ParameterKey, out var tPara))
                                {
                                    tPara.ReSetParameter("NoValue");
                                }
                            }
                        }

                        transaction.Commit();
                    }

                    // Duplicates come from several passes or zones adding the same id, so the
                    // counts are taken after Distinct.
                    updatedIds = updatedIds.Distinct().ToList();
                    outsideIds = outsideIds.Distinct().ToList();

                    reportData.Add($"{updatedIds.Count()} element(s) inside zones was updated");
                    reportData.Add($"{outsideIds.Count()} element(s) outside zones was reset");
                }
                catch (Exception e)
                {
                    // On an error only this dialog appears; the return leaves before the timing
                    // and report steps run.
                    TaskDialog.Show("Error", e.Message + Environment.NewLine);
                    progressDialog?.CloseIt();
                    return;
                }
                finally
                {
                    progressDialog?.CloseIt();
                }

                stopWatch.Stop();

                var processTime = stopWatch.Elapsed.Seconds + " seconds to process";
                reportData.Add(processTime);
            }

            // Shown after the progress dialog has been disposed, with the pass counts, any lock
            // messages and the elapsed time.
            var report = new Report(reportData);
            report.ShowDialog();
        }

        /// <summary>
        /// Returns the candidates not yet updated by any pass. Non-level zones are sorted by outer
        /// loop area so that smaller zones go first. Because each zone's written elements join
        /// ExclusionFilter, an element inside nested zones takes the smallest zone's values: a 20
        /// m² room inside a 200 m² area is processed first, and the element is then excluded when
        /// the area's turn comes.
        /// </summary>
        internal List<ElementId> ExecuteZone(ProgressDialog progressDialog, double offset, 
            Transform link_transform, List<string> reportData, ref List<ElementId> updatedIds)
        {
            var zoneData = GetZoneData(Doc, progressDialog, ZoneSettings, Zones, link_transform,
                offset, reportData);

            if (zoneData.Count == 0)
            {
                return new List<ElementId>();
            }

            // Only the first zone's type is checked; level zones keep the order in which
            // GetZoneData produced them.
            if (zoneData[0].Zone is Level == false)
            {
                zoneData = zoneData.OrderBy(t => t.ZoneBoundaries.ElementAt(0).Area()).ToList();
            }

            reportData = reportData.Distinct().ToList();
            if (zoneData.Count == 0)
            {
                TaskDialog.Show("ZoneDivision",
                    "Could not get valid zones. This might be due to invalid geometry or no zone value");

                return new List<ElementId>();
            }

            using (var transaction = new Transaction(Doc, "Calculate Zone Divisions"))
            {
                transaction.Start();

                // Passed to GetParameterValue so that a Workset parameter can be read as a workset
                // name.
                var wsTable = Doc.GetWorksetTable();

                for (var i = 0; i < zoneData.Count; i++)
                {
                    // Cancelling rolls back every write made in this pass and returns an empty
                    // list, which also makes Execute stop looping.
                    if (progressDialog.CancelPending)
                    {
                        progressDialog.CloseIt();
                        transaction.RollBack();
                        return new List<ElementId>();
                    }

                    progressDialog.ProgressIncrement(1, true);
                    
                    // The outline comes from GetZoneData, already shifted down for spatial and
                    // level zones; this is only a coarse pre-filter before the polygon test.
                    var filter_inside = new BoundingBoxIsInsideFilter(zoneData[i].Outline, Doc.Application.ShortCurveTolerance);
                    var filter_intersect = new BoundingBoxIntersectsFilter(zoneData[i].Outline, Doc.Application.ShortCurveTolerance);
                    // zones can be smaller than collecting elements (walls for example)
                    var bbLogicFilter = new LogicalOrFilter(filter_inside, filter_intersect);

                    var elemsInFilter = new List<Element>();

                    // The two branches mirror the collectors built in Init, with the zone's
                    // bounding box filter added.
                    if (ElemSource is ParameterFilterElement)
                    {
                        elemsInFilter = new FilteredElementCollector(Doc)
                            .WhereElementIsNotElementType()
                            .WherePasses(ExclusionFilter)
                            .WherePasses(CategoryTargetFilter)
                            .WherePasses(ElemLogicFilter)
                            .WherePasses(bbLogicFilter)
                            .ToList();
                    }
                    else if (ElemSource is ViewSchedule)
                    {
                        elemsInFilter = new FilteredElementCollector(Doc, ElemSource.Id)
                            .WhereElementIsNotElementType()
                            .WherePasses(ExclusionFilter)
                            .WherePasses(CategoryTargetFilter)
                            .WherePasses(bbLogicFilter)
                            .ToList();
                    }

                    if (elemsInFilter.Any())
                    {
                        var elementsData = new List<ElementData>();
                        foreach (var elem in elemsInFilter)
                        {
                            // ZoneBoundaries[0] is treated as the outer loop and any further loops
                            // as holes. The test uses only the XY centre of the element's bounding
                            // box, so an element is counted when its centre lies inside, even if
                            // part of it sticks out.
                            if (IsContained(elem, zoneData[i].ZoneBoundaries.ElementAt(0), out var intPoint))
                            {
                                if (zoneData[i].ZoneBoundaries.Count == 1)
                                {
                                    // The centre is raised by ShortCurveTolerance before the
                                    // strict Z test below, so a centre lying exactly on the box
                                    // bottom still passes: if Min.Z equals the centre Z, then
                                    // Min.Z < Z + tolerance is true.
                                    var pointFilter = intPoint.Add(new XYZ(0, 0, Doc.Application.ShortCurveTolerance));
                                    elementsData.Add(new ElementData(elem, pointFilter));
                                }
                                else
                                {
                                    // An element whose centre falls inside any hole loop is
                                    // skipped for this zone and can still be claimed by another
                                    // zone or pass.
                                    var isInHole = false;
                                    for (var j = 1; j < zoneData[i].ZoneBoundaries.Count; j++)
                                    {
                                        var loop = zoneData[i].ZoneBoundaries.ElementAt(j);
                                        if (IsContained(elem, loop, out _))
                                        {
                                            isInHole = true;
                                            break;
                                        }
                                    }

                                    if (!isInHole)
                                    {
                                        var pointFilter = intPoint.Add(new XYZ(0, 0, Doc.Application.ShortCurveTolerance));
                                        elementsData.Add(new ElementData(elem, pointFilter));
                                    }
                                }
                            }
                        }

                        if (elementsData.Any())
                        {
                            //For each pair
                            for (var p = 0; p < ZoneSettings.SourceParameters.Count; p++)
                            {
                                var sourceItem = ZoneSettings.SourceParameters[p];
                                if (GetParameter(zoneData[i].Zone, sourceItem.ParameterKey, out var sPara))
                                {
                                    GetParameterValue(Doc, sPara, wsTable, out var value);
                                    sourceItem.Value = value;
                                }

                                // A pair is added for every source entry, even when the zone lacks
                                // that parameter, so pair indexes stay aligned with
                                // SourceParameters.
                                zoneData[i].ParameterPair.Add(new ParameterPair(sourceItem, null));
                            }

                            var boundingBox = zoneData[i].BoundingBox; 
                            for (var j = 0; j < elementsData.Count; j++)
                            {
                                var elem = elementsData.ElementAt(j).Element;
                                // Strict comparison against the zone's box in Z; an element whose
                                // raised centre lies above the zone height or below its floor is
                                // left for other zones.
                                if ((boundingBox.Min.Z < elementsData.ElementAt(j).Point.Z) &&
                                    (elementsData.ElementAt(j).Point.Z < boundingBox.Max.Z))
                                {
                                    // The id is recorded before SetParameters runs, so the element
                                    // counts as updated even if every write is then skipped.
                                    updatedIds.Add(elem.Id);
                                    //can be many parameters
                                    for (var p = 0; p < ZoneSettings.TargetParameters.Count; p++)
                                    {
                                        if (zoneData[i].ParameterPair.Count <= p)
                                        {
                                            break;
                                        }

                                        zoneData[i].ParameterPair[p].Target = ZoneSettings.TargetParameters[p];               
                                    }
                                    SetParameters(zoneData, i, elem);
                                }
                            }

                            // Called once per zone after its writes, so elements claimed here are
                            // filtered out for every later zone and pass.
                            UpdateExclusionFilter(zoneData);
                        }
                    }
                }

                transaction.Commit();
            }

            // updatedIds spans all passes, so ids claimed in earlier passes are not reported as
            // outside again.
            return AllElemsInFilter.Select(t => t.Id).Except(updatedIds).Distinct().ToList();
        }
        
        /// <summary>
        /// Uses offset 0 and no progress dialog; zones are sorted by outer loop area, and each one
        /// becomes a mass DirectShape named after the zone, with failures collected per zone for
        /// the final report.
        /// </summary>
        public void Visualize(Transform transform)
        {
            var reportData = new List<string>();
            var zoneData = GetZoneData(Doc, null, ZoneSettings, Zones, transform, 0, reportData);
            if (zoneData.Count == 0)
            {
                TaskDialog.Show("ZoneDivision",
                    "Could not get any valid zones. This might be due to invalid geometry or no zone value");

                return;
            }

            zoneData = zoneData.OrderBy(s => s.ZoneBoundaries.ElementAt(0).Area()).ToList();

            var counter = 0;
            var report = new List<string>();
            using (var transaction = new Transaction(Doc, "Visualize Zones"))
            {
                transaction.Start();
                for (var i = 0; i < zoneData.Count; i++)
                {
                    if (zoneData[i].Height == 0.0)
                    {
                        continue;
                    }

                    try
                    {
                        var solidOptions = GetSolidOptions();
                        var solidList = new List<Solid>();
                        try
                        {
                            // Extruding all loops together yields a single solid in which the
                            // inner loops form holes.
                            var solid = GeometryCreationUtilities.CreateExtrusionGeometry(zoneData[i].ZoneBoundaries,
                                XYZ.BasisZ, zoneData[i].Height, solidOptions);
                            solidList.Add(solid);
                        }
                        catch
                        {
                            // In some cases CreateExtrusionGeometry can fail if the planar curveloop isn't actually planar.
                            if (GetSpatialSolid(zoneData[i].Zone as SpatialElement, zoneData[i].Height, out solidList) == false)
                            {
                                continue;
                            }
                        }

                        // Sorted by volume, largest first, so the outer extrusion is the base. For
                        // example, with a 100 m² outer loop and a 10 m² inner loop of the same
                        // height, the result is the outer solid minus the inner one. A failed
                        // difference keeps the last good result.
                        solidList = solidList.OrderBy(t => t.Volume).Reverse().ToList();
                        // Subtract the remaining solids from the largest one
                        var solidData = solidList[0];
                        try
                        {
                            for (var j = 1; j < solidList.Count; j++)
                            {
                                var toSolid = solidList.ElementAt(j);
                                solidData = BooleanOperationsUtils.ExecuteBooleanOperation(solidData, toSolid,
                                    BooleanOperationsType.Difference);
                            }
                        }
                        catch
                        {
                        }

                        if (solidData == null || solidData.Volume == 0.0)
                        {
                            continue;
                        }

                        // Shapes go into the Mass category, which is why the report reminds the
                        // user to turn that category on.
                        var categoryId = new ElementId(BuiltInCategory.OST_Mass);
                        var value = zoneData[i].Zone.Name;
                        if (CreateVisualZone(Doc, solidData, categoryId, value, out _))
                        {
                            counter++;
                        }
                    }
                    catch (Exception e)
                    {
                        // A zone whose shape building throws is reported by id, and the remaining
                        // zones still run.
                        var message = zoneData[i].Zone.Id + ": " + e.Message;
                        report.Add(message);
                    }
                }

                transaction.Commit();
            }

            // Both inserts go to index 0, so the visibility hint ends up first and the count
            // second.
            report.Insert(0, counter + " zones created");
            report.Insert(0, "Turn on the Mass category in Visibility/Graphics settings");

            var reportDialog = new Report(report);
            reportDialog.ShowDialog();
        }

        /// <summary>
        /// A null or empty name becomes "X", giving "VisualZone X". The DirectShape is created
        /// before SetShape, so when SetShape throws, false is returned while the shapeless element
        /// stays in the caller's transaction and is still returned through the out parameter.
        /// </summary>
        internal bool CreateVisualZone(Document doc, Solid solid, ElementId categoryId, string value,
            out DirectShape directShape)
        {
            directShape = null;
            if (string.IsNullOrEmpty(value))
            {
                value = "X";
            }

            const string prefix = "VisualZone ";

            directShape = DirectShape.CreateElement(doc, categoryId);
            directShape.Name = prefix + value;

            try
            {
                directShape.SetShape(new GeometryObject[] {solid});
                return true;
            }
            catch (Exception)
            {
                // ignored
            }

            return false;
        }

        /// <summary>
        /// Gets or creates the "SpatialZone" subcategory under Mass through XDebugUtils and uses
        /// its material and graphics style for every extruded solid.
        /// </summary>
        private SolidOptions GetSolidOptions()
        {
            var subcategory = XDebugUtils.GetOrCreateSubcategory(Doc, "SpatialZone",
                new ElementId(BuiltInCategory.OST_Mass), out var graphicsStyle);

            return new SolidOptions(subcategory.Material.Id, graphicsStyle.Id);
        }

        /// <summary>
        /// Rooms and spaces use their closed shell, and other spatial elements use their default
        /// geometry. The bottom face of the smallest positive-volume solid is split into loops, and
        /// each loop is extruded on its own. The method returns true even when every extrusion
        /// fails; in that case Visualize's solidList[0] throws and the zone lands in its report.
        /// </summary>
        internal bool GetSpatialSolid(SpatialElement se, double height, out List<Solid> valid_solids)
        {
            valid_solids = new List<Solid>();

            GeometryElement geomElem = null;
            if (se == null) return false;
            
            if (se is Room room)
            {
                geomElem = room.ClosedShell;
            }
            else if (se is Space space)
            {
                geomElem = space.ClosedShell;
            }
            else
            {
                geomElem = se.get_Geometry(new Options());                       
            }

            // A better approach is to select the solid with the lowest elevation
            // Some spaces might have more than one solid, where one is elevated.
            if (geomElem == null) return false;
             var solids = geomElem.Where(t => t is Solid).Cast<Solid>().Where(t => t.Volume > 0.0);
            // Falls back to instance geometry when there is no top-level solid; each instance
            // reassigns solids, so only the last instance's solids remain.
            if (!solids.Any())
            {
                foreach (var instance in geomElem.Where(t => t is GeometryInstance).Cast<GeometryInstance>())
                {
                    solids = instance.GetInstanceGeometry().Where(t => t is Solid).Cast<Solid>().Where(t => t.Volume > 0.0);
                }
            }

            if (solids == null || solids.Any() == false) return false;
            solids = solids.OrderBy(t => t.Volume);

          
            // Loops are ordered by area, smallest first; Visualize re-sorts the solids by volume
            // afterwards.
            var allLoop = solids.First().GetBottomFace().GetEdgesAsCurveLoops().OrderBy(t => t.Area()).ToList();           

            var options = GetSolidOptions();

            try
            {
                foreach (var curveLoopList in allLoop)
                {
                    try
                    {
                        var solid = GeometryCreationUtilities.CreateExtrusionGeometry(
                                               new List<CurveLoop> { curveLoopList},  XYZ.BasisZ, height, options);
                        valid_solids.Add(solid);
                    }
                    catch (Exception)
                    {

                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Converts a zone parameter into the object stored as the source value. Doubles stay in
        /// internal units and are null when unset; ElementIds become their integer value; strings
        /// are returned as is; parameters with no storage give an empty string.
        /// </summary>
        private void GetParameterValue(Document doc, Parameter para, WorksetTable wsTable, out object retValue )
        {
            retValue = null;
            switch (para.StorageType)
            {
                case StorageType.Double:
                    if (!para.HasValue)
                    {
                        retValue = null;
                    }
                    else
                    {
                        retValue = para.AsDouble();
                    }
                    break;
                case StorageType.ElementId:
                    retValue = para.AsElementId().IntegerValue;
                    break;
                case StorageType.Integer:

                    // Yes/No parameters are reduced to 0 or 1, so any non-zero integer reads as 1.
                    if (SpecTypeId.Boolean.YesNo == para.Definition.GetDataType())
                    {
                        if (para.AsInteger() == 0)
                        {
                            retValue = 0;
                        }
                        else
                        {
                            retValue = 1;
                        }
                        break;
                    }

                    // In a workshared document, a parameter named "Workset" yields the name of the
                    // owning element's workset rather than its integer; when the workset is not
                    // found, the generic integer handling below applies.
                    if (para.Definition.Name == "Workset" && doc.IsWorkshared)
                    {
                        WorksetId workset_id = doc.GetWorksetId(para.Element.Id);
                        Workset workset = wsTable.GetWorkset(workset_id);
                        if (workset != null)
                        {
                            retValue = workset.Name;
                            break;
                        }             
                    }

                    // An integer whose display text is not numeric, such as an enumerated value,
                    // is kept as that text; numeric text such as "3" keeps the raw integer. A null
                    // display string fails TryParse and so gives null.
                    if (!Double.TryParse(para.AsValueString(), out _))
                    {
                        retValue = para.AsValueString(); //try as string
                    }
                    else
                    {
                        retValue = para.AsInteger();
                    }                  
                    break;
                case StorageType.String:
                    retValue = para.AsString();
                    // For the "Name" parameter, an override found by LevelUtil.GetNameOverride
                    // under "IfcName" replaces the stored string.
                    if (para.Definition.Name == "Name")
                    {
                        if (LevelUtil.GetNameOverride(para.Element, "IfcName", out var nameOverride))
                        {
                            retValue = nameOverride;
                        }
                    }
                    break;
                case StorageType.None:
                    retValue = string.Empty;
                    break;
            }
        }

        /// <summary>
        /// Resolves a stored parameter key: -1 means the pair is not assigned, other negative keys
        /// are BuiltInParameter values, and positive keys are ids of ParameterElements whose
        /// definition is looked up on the element. Convert.ToInt32 throws for keys outside the int
        /// range.
        /// </summary>
        private bool GetParameter(Element element, long parameterKey, out Parameter parameter)
        {
            parameter = null;
            if (parameterKey == -1) //do not assign
            {
                return false;
            }

            if (element == null)
            {
                return false;
            }

            if (parameterKey < 0)
            {
                var bip = (BuiltInParameter) parameterKey;
                parameter = element.get_Parameter(bip);
            }
            else
            {
                if (element.Document.GetElement(new ElementId(Convert.ToInt32(parameterKey))) is ParameterElement
                    paraElem)
                {
                    parameter = element.get_Parameter(paraElem.GetDefinition());
                }
            }

            return parameter != null;
        }

        /// <summary>
        /// Returns one ZoneData per zone that has geometry. A zone without curve loops is only
        /// noted in reportData, but a level setup failure, a missing bounding box under
        /// ActualHeight or any height of zero or less returns an empty list for all zones. With a
        /// non-null progress dialog, cancelling closes it and also returns an empty list.
        /// </summary>
        private List<ZoneData> GetZoneData(Document doc, ProgressDialog progress, ZoneStorageEx zone_settings, IList<Element> zones,
            Transform transform, double offset, List<string> reportData)
        {
            var zoneData = new List<ZoneData>();
            var options = new Options {DetailLevel = ViewDetailLevel.Fine};
            if (zones.Count == 0)
            {
                return new List<ZoneData>();
            }

            var levelsInZone = new List<Level>();
            var isLevel = zones[0] is Autodesk.Revit.DB.Level;
            View3D view = null;
            var lowestLevelId = ElementId.InvalidElementId;
            if (isLevel)
            {
                // Levels have no extent of their own, so ActualHeight is rejected before any
                // geometry is read.
                if (zone_settings.SpatialHeight == ZoneHeight.ActualHeight)
                {
                    TaskDialog.Show("Zone Height",
                    $"{ZoneHeight.ActualHeight}\" is not valid for Levels. Use  \"{ZoneHeight.NextBuildingStorey}\" or a parameter on Levels called \"ZoneHeight\"");
                    return zoneData;
                }

                // Sorted by elevation so that the lowest level can be singled out later under
                // NextBuildingStorey.
                levelsInZone = zones.Cast<Level>().OrderBy(t => t.ProjectElevation).ToList();
                lowestLevelId = levelsInZone[0].Id;
                // Level geometry is read in a 3D view where all the levels are visible, and every
                // level must yield a solid there, otherwise the whole call fails.
                if (!GetValid3DView(doc, levelsInZone, out var retView))
                {
                    TaskDialog.Show("Error", "Could not find suitable 3D view for Level geometry.");
                    return zoneData;
                }

                view = retView;
                foreach (var level in levelsInZone)
                {
                    var geometryElement = level.get_Geometry(new Options {View = retView, IncludeNonVisibleObjects = true});
                    if (geometryElement == null)
                    {
                        TaskDialog.Show("Error", "Could not get geometry for " + level.Name + ".");
                        return zoneData;
                    }
                    if (geometryElement.Where(t => t is Solid).Cast<Solid>().FirstOrDefault() == null)
                    {
                        TaskDialog.Show("Error", "Could not get solid from " + level.Name + ".");
                        return zoneData;
                    }
                }
            }

            for (var i = 0; i < zones.Count; i++)
            {
                if (progress != null)
                {
                    if (progress.CancelPending)
                    {
                        progress.CloseIt();
                        return new List<ZoneData>();
                    }

                    progress.ProgressIncrement(1, true);
                }

                IList<CurveLoop> boundaries = new List<CurveLoop>();
                try
                {
                    // view stays null for non-level zones, so only levels read their loops through
                    // the chosen 3D view.
                    if (XUtils.GetCurveLoops(view, zones[i], options, out var curveLoops) == false)
                    {
                        reportData.Add("Could not create zone geometry: " + zones[i].Id);
                        continue;
                    }


                    // On retry passes the largest loop is replaced by an offset copy placed first,
                    // followed by the other loops; if the offset throws, the original loops are
                    // used unchanged.
                    if (offset > 0)
                    {
                        //largest will be last
                        var cl = curveLoops.OrderBy(t => t.Area()).Last();
                        try
                        {
                            var offsetCl = CurveLoop.CreateViaOffset(cl, offset, XYZ.BasisZ);
                            boundaries.Add(offsetCl);
                            curveLoops.Where(t => t != cl).ToList().ForEach(boundaries.Add);
                        }
                        catch
                        {
                            boundaries = curveLoops;
                        }
                    }
                    else
                    {
                        boundaries = curveLoops;
                    }

                    // Transforms the loops in place, so the same transform is never applied twice
                    // to a loop.
                    for (var c = 0; c < boundaries.Count; c++)
                    {
                        boundaries.ElementAt(c).Transform(transform);
                    }
                }
                catch
                {
                    reportData.Add("Could not create zone geometry: " + zones[i].Id);
                    continue;
                }

                if (boundaries == null)
                {
                    continue;
                }

                if (boundaries.Count == 0)
                {
                    continue;
                }

                double height = 0.0;
                // A positive ZoneHeightOverride length takes priority over the SpatialHeight mode;
                // a mode other than the two handled here leaves height at 0, which is rejected
                // below.
                if (GetZoneHeightOverride(zones[i], out var overrideHeight))
                {
                    height = overrideHeight;
                }
                else if (zone_settings.SpatialHeight == ZoneHeight.ActualHeight)
                {
                    var boundingBox = zones[i].get_BoundingBox(null);
                    if (boundingBox != null)
                    {
                        height = boundingBox.Max.Z - boundingBox.Min.Z;
                    }
                    else
                    {
                        TaskDialog.Show("Zone height", "Zone has no BoundingBox/Height");
                        return new List<ZoneData>();
                    }
                }
                else if (zone_settings.SpatialHeight == ZoneHeight.NextBuildingStorey)
                {
                    // The first loop's centre elevation is the starting point from which LevelUtil
                    // finds the next building storey.
                    var pointOnSurface = boundaries.ElementAt(0).Center();

                    var topElevation = LevelUtil.GetElevationOfNextBuildingStorey(
                        doc, transform, pointOnSurface.Z, levelsInZone, isLevel);

                    height = topElevation;

                    //Assume we should create a level below (the current level)
                    if (zones[i].Id == lowestLevelId)
                    {
                        var cl = boundaries.ElementAt(0);
                        var t = Transform.CreateTranslation(new XYZ(0, 0, -UnitUtils.ConvertToInternalUnits(10.0, UnitTypeId.Meters)));
                        var newCurveLoop = CurveLoop.CreateViaTransform(cl, t);
                        pointOnSurface = newCurveLoop.Center();
                        height = topElevation - pointOnSurface.Z;
                        boundaries.Clear();
                        boundaries.Add(newCurveLoop);
                    }
                }

                if (height <= 0.0)
                {
                    TaskDialog.Show("Zone height", "Invalid zone height");
                    return new List<ZoneData>();
                }

                // The box is derived from the first loop only, extended by the zone height, and is
                // used both for the Z test in ExecuteZone and for the outline.
                var bb = boundaries.ElementAt(0).GetCurveLoopBounds(height);
                var min = bb.Min;
                var max = bb.Max;

                //We need to move the zones below the current floor
                if (IsSpatialCategory(zones[i].Category.Id) || isLevel)
                {
                    min = new XYZ(min.X, min.Y,
                        min.Z - UnitUtils.ConvertToInternalUnits(100, UnitTypeId.Millimeters));
                    max = new XYZ(max.X, max.Y,
                        max.Z - UnitUtils.ConvertToInternalUnits(100, UnitTypeId.Millimeters));
                    bb.Min = min;
                    bb.Max = max;
                    
                    //loop below
                    var t = Transform.CreateTranslation(new XYZ(0, 0, -UnitUtils.ConvertToInternalUnits(100, UnitTypeId.Millimeters)));
                    for (int c = 0; c < boundaries.Count; c++)
                    {
                        boundaries.ElementAt(c).Transform(t);
                    }
                }

                var outline = new Outline(min, max);

                var z = new ZoneData
                {
                    Zone = zones[i],
                    ZoneBoundaries = boundaries,
                    Height = height,
                    BoundingBox = bb,
                    Outline = outline
                };

                zoneData.Add(z);
            }

            return zoneData;
        }

        /// <summary>
        /// Picks the first usable 3D view, in collector order, in which none of the given levels is
        /// hidden; returns false when no view qualifies.
        /// </summary>
        internal bool GetValid3DView(Document doc, List<Level> levels, out View3D view3D)
        {
            view3D = null;
            var view3dList = new FilteredElementCollector(doc)
                .OfClass(typeof(View3D))
                .Cast<View3D>();

            var view3dValid = new List<View3D>();
            foreach (var view in view3dList)
            {
                if (IsInvalidView(view))
                {
                    continue;
                }

                view3dValid.Add(view);
            }

            if (view3dValid.Any() == false)
            {
                return false;
            }

            //Find the first that are visible
            foreach (var view in view3dValid)
            {
                var anyHidden = levels.Where(t => t.IsHidden(view)).Any();
                if (anyHidden == false)
                {
                    view3D = view;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A view is rejected when any of these holds, since level geometry is read through it.
        /// </summary>
        internal bool IsInvalidView(View3D view)
        {
            if (view.AreAnnotationCategoriesHidden)
            {
                return true;
            }

            if (view.IsTemplate)
            {
                return true;
            }

            if (view.IsSectionBoxActive)
            {
                return true;
            }

            if (view.DisplayStyle == DisplayStyle.Wireframe)
            {
                return true;
            }

            return view.GetCategoryHidden(new ElementId(BuiltInCategory.OST_Levels));
        }

        /// <summary>
        /// Reads "ZoneHeightOverride" only when it is a Length or Distance parameter; an unset or
        /// zero value returns false, so the height mode applies instead.
        /// </summary>
        private bool GetZoneHeightOverride(Element e, out double height)
        {
            height = 0.0;
            var overrideHeight = e.LookupParameter("ZoneHeightOverride");
            if (overrideHeight == null)
            {
                return false;
            }

            var unitID = overrideHeight.Definition.GetDataType();
            if (unitID != SpecTypeId.Length && unitID != SpecTypeId.Distance)
            {
                return false;
            }

            if (overrideHeight.HasValue)
            {
                height = overrideHeight.AsDouble();
            }

            return height > 0.0;
        }

        /// <summary>
        /// Spatial zones are the ones that receive the 100 mm downward shift in GetZoneData.
        /// </summary>
        private bool IsSpatialCategory(ElementId idCategory)
        {
            return idCategory == new ElementId(BuiltInCategory.OST_MEPSpaces) ||
                   idCategory == new ElementId(BuiltInCategory.OST_Rooms) ||
                   idCategory == new ElementId(BuiltInCategory.OST_Areas);
        }

 
        /// <summary>
        /// Writes each parameter pair of zone i through XUtils.SetParameterItem, skipping elements
        /// another user holds. The id is added to ElementsInZone once for every successful pair, so
        /// it can repeat; UpdateExclusionFilter removes the duplicates.
        /// </summary>
        private void SetParameters(List<ZoneData> zoneData, int i, Element element)
        {
            for (var j = 0; j < zoneData[i].ParameterPair.Count; j++)
            {
                if (element.ElementIsAvailable(out _) == false) continue;

                if (XUtils.SetParameterItem(element, zoneData[i], j))
                {
                    zoneData[i].ElementsInZone.Add(element.Id);
                }
            }
        }
        

        /// <summary>
        /// Builds a new filter from the previous excluded ids plus every id written by any zone so
        /// far, with duplicates removed.
        /// </summary>
        private void UpdateExclusionFilter(List<ZoneData> zoneData)
        {
            var excludedIds = ExclusionFilter.GetIdsToExclude();
            var idsInZones = zoneData.SelectMany(x => x.ElementsInZone);
            var finalList = new List<ElementId>();
            finalList.AddRange(idsInZones);
            finalList.AddRange(excludedIds);
            finalList = finalList.Distinct().ToList();
            ExclusionFilter = new ExclusionFilter(finalList);
        }

        /// <summary>
        /// point is still filled in when the polygon test fails, but callers use it only after a
        /// true result.
        /// </summary>
        private bool IsContained(Element element, CurveLoop loop, out XYZ point)
        {
            var points = loop.ToUVPoints();
            if (!GetTestPoint(element, out var testPoint, out point))
            {
                return false;
            }

            return pointInPoly.PolygonContains(points, testPoint);
        }

        /// <summary>
        /// Elements without a bounding box never count as contained, so they stay outside every
        /// zone and are reset by Execute.
        /// </summary>
        private bool GetTestPoint(Element element, out UV testPoint, out XYZ point)
        {
            testPoint = null;
            point = null;
            var bb = element.get_BoundingBox(null);
            if (bb == null)
            {
                return false;
            }

            bb = bb.BoundingBoxInModelCoordinate();
            point = bb.Center();
            testPoint = new UV(point.X, point.Y);

            return true;
        }

        /// <summary>
        /// Applies only to instances hosted in an exterior, non-curtain wall. A line from the
        /// instance's box centre, dropped to the elevation of the wall curve's midpoint and running
        /// along FacingOrientation, is intersected with the wall curve offset sideways; the first
        /// hit becomes the point.
        /// </summary>
        private bool GetPointAtInsideOfExteriorWall(FamilyInstance fi, out XYZ point)
        {
            point = null;
            if (!(fi.Host is Wall wall))
            {
                return false;
            }

            if (wall.WallType.Function != WallFunction.Exterior)
            {
                return false;
            }

            if (wall.WallType.FamilyName == "Curtain Wall")
            {
                return false;
            }

            var curve = GetOffsetCurveAtInsideOfWall(wall);
            var bbBottom = fi.get_BoundingBox(null).Center();
            bbBottom = new XYZ(bbBottom.X, bbBottom.Y, curve.Evaluate(0.5, true).Z);
            var line = XUtils.CreateIntersectLine(bbBottom, fi.FacingOrientation);
            if (curve.Intersect(line, out var insts) == SetComparisonResult.Overlap)
            {
                var inst = insts[0];
                point = inst.XYZPoint;
                return true;
            }

            return false;
        }

        private bool GetPointAtInsideOfExteriorWall(Wall wall, out XYZ point)
        {
            point = null;
            if (wall.WallType.Function == WallFunction.Exterior)
            {
                return false;
            }

            var offsetCurve = GetOffsetCurveAtInsideOfWall(wall);
            point = offsetCurve.Evaluate(0.5, true);
            return false;
        }

        /// <summary>
        /// Offsets the wall's location curve by half the type width plus a margin. For example, a
        /// 300 mm wall gives 150 + 50 = 200 mm, and a curtain wall adds 500 mm instead of 50 mm.
        /// The side is set by the curve direction relative to BasisZ.
        /// </summary>
        private Curve GetOffsetCurveAtInsideOfWall(Wall wall)
        {
            var curve = (wall.Location as LocationCurve);
            var width = wall.WallType.Width / 2.0;
            if (wall.WallType.Kind == WallKind.Curtain)
            {
                width += UnitUtils.ConvertToInternalUnits(0.5, UnitTypeId.Meters);
            }
            else
            {
                width += UnitUtils.ConvertToInternalUnits(0.05, UnitTypeId.Meters);
            }

            return curve.Curve.CreateOffset(width, XYZ.BasisZ);
        }

        /// <summary>
        /// A single solid is returned as is; otherwise the first two are united into a new solid,
        /// and the rest are merged into that result in place, which leaves the input solids
        /// unchanged.
        /// </summary>
        private Solid UniteSolids(List<Solid> solidsToMerge)
        {
            if (solidsToMerge.Count == 1)
            {
                return solidsToMerge[0];
            }

            var mergedSolid = BooleanOperation_Union(solidsToMerge[0], solidsToMerge[1]);

            if (solidsToMerge.Count > 2)
            {
                for (var i = 2; i < solidsToMerge.Count; i++)
                {
                    BooleanOperation_Union(ref mergedSolid, solidsToMerge[i]);
                }
            }

            return mergedSolid;
        }

        private Solid BooleanOperation_Union(Solid solid1, Solid solid2)
        {
            return
                BooleanOperationsUtils.ExecuteBooleanOperation(solid1, solid2,
                    BooleanOperationsType.Union);
        }

        /// <summary>
        /// Modifies solid1 itself; the ref only marks the intent, since the reference is never
        /// reassigned.
        /// </summary>
        private void BooleanOperation_Union(ref Solid solid1, Solid solid2)
        {
            BooleanOperationsUtils.ExecuteBooleanOperationModifyingOriginalSolid(solid1, solid2,
                BooleanOperationsType.Union);
        }

        /// <summary>
        /// Collects every solid with non-zero volume, both from top-level geometry and from
        /// instance symbol geometry placed by each instance's transform.
        /// </summary>
        private List<Solid> GetElementSolids(GeometryElement geomElem)
        {
            var solids = new List<Solid>();

            foreach (var geomObj in geomElem)
            {
                if (geomObj is GeometryInstance geomInst)
                {
                    geomElem = geomElem.GetTransformed(Transform.Identity);
                    foreach (var instObj in geomInst.GetSymbolGeometry(geomInst.Transform))
                    {
                        var solid = instObj as Solid;

                        if (solid == null || solid.Volume.IsZero())
                        {
                            continue;
                        }

                        solids.Add(solid);
                    }
                }
                else
                {
                    var solid = geomObj as Solid;

                    if (solid == null || solid.Volume.IsZero())
                    {
                        continue;
                    }

                    solids.Add(solid);
                }
            }

            return solids;
        }

    }
}
