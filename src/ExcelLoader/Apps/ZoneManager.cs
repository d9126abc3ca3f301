using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Linq;
using System.Windows.Forms;
using Application = Autodesk.Revit.ApplicationServices.Application;
using Excel = Microsoft.Office.Interop.Excel;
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

}
