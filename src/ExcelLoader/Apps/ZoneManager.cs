using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Linq;
using System.Windows.Forms;
using Application = Autodesk.Revit.ApplicationServices.Application;
using System.Windows;
using Autodesk.Revit.Attributes;

namespace ZoneApp
{
    public enum ZoneHeight
    {
        /// <summary>
        /// Vertical distance between lower and upper boundary
        /// </summary>
        ActualHeight,

        /// <summary>
        /// Vertical distance from lower boundary to bottom of floor that is on top of the zone.
        /// </summary>
        NextBuildingStorey
    }

    /// <summary>
    /// Divides the model by the selected zones, as the settings beside the model say
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ZoneManager : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var calculator = Create(commandData.Application);
            // A failed Init ends the command as Cancelled before any division runs, so Execute
            // only ever works on an initialised calculator.
            if (!calculator.Init())
            {
                return Result.Cancelled;
            }

            // The identity transform runs the division in the model's own coordinates, with no
            // offset or rotation.
            calculator.Execute(Transform.Identity);
            return Result.Succeeded;
        }

        /// <summary>
        /// Both commands build the calculator here, so settings are reloaded from the document on
        /// each run and the zones are whatever is selected at that moment, possibly none.
        /// </summary>
        internal static SpatialDivisionCalculatorNew Create(UIApplication uiapp)
        {
            var uidoc = uiapp.ActiveUIDocument;
            var zones = uidoc.Selection.GetElementIds().Select(t => uidoc.Document.GetElement(t)).ToList();
            return new SpatialDivisionCalculatorNew(uiapp, ZoneStorageEx.Load(uidoc.Document), zones);
        }
    }

    /// <summary>
    /// Draws the selected zones as masses
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ZoneVisualizer : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The visualizer skips Init and always reports Succeeded.
            ZoneManager.Create(commandData.Application).Visualize(Transform.Identity);
            return Result.Succeeded;
        }
    }
}
