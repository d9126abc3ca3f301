// Stand-in for Autodesk Revit's API (Revit is a CAD program and is not rebuilt here): rooms and
// spaces, the application, the add-in attributes and the UI that an external command is handed.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        private Room(Level level, IList<CurveLoop> boundary, double height)
            : base(level, boundary, height, BuiltInCategory.OST_Rooms)
        {
            new Parameter(this, new Definition("Name", SpecTypeId.String.Text, BuiltInParameter.ROOM_NAME),
                StorageType.String);
        }

        public override string Name
        {
            get => get_Parameter(BuiltInParameter.ROOM_NAME).AsString();
            set => get_Parameter(BuiltInParameter.ROOM_NAME).Set(value);
        }

        public GeometryElement ClosedShell => get_Geometry(new Options());

        public static Room Create(Level level, IList<CurveLoop> boundary, double height) =>
            new Room(level, boundary, height);
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class Space : SpatialElement
    {
        private Space(Level level, IList<CurveLoop> boundary, double height)
            : base(level, boundary, height, BuiltInCategory.OST_MEPSpaces)
        {
        }

        public GeometryElement ClosedShell => get_Geometry(new Options());
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public double ShortCurveTolerance => 1.0 / 256;
        public string Username => Environment.UserName;
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        Manual,
        ReadOnly
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode)
        {
            Mode = mode;
        }

        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public class UIApplication
    {
        public UIApplication(UIDocument activeUIDocument)
        {
            ActiveUIDocument = activeUIDocument;
        }

        public UIDocument ActiveUIDocument { get; }
    }

    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
        public Selection.Selection Selection { get; } = new Selection.Selection();
    }

    public static class TaskDialog
    {
        /// <summary>
        /// In this stub, the title and instruction are written to the console and nothing is
        /// returned; Revit's TaskDialog.Show opens a modal dialog, waits for the user to close it,
        /// and returns a TaskDialogResult.
        /// </summary>
        public static void Show(string title, string mainInstruction) =>
            Console.WriteLine(title + ": " + mainInstruction);
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private List<ElementId> ids = new List<ElementId>();

        public ICollection<ElementId> GetElementIds() => ids.ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) => ids = elementIds.ToList();
    }
}
