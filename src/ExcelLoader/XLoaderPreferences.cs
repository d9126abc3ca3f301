using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.CodeDom;
using Autodesk.Revit.ApplicationServices;
using Exception = System.Exception;
using Application = Autodesk.Revit.ApplicationServices.Application;
using Path = System.IO.Path;
using Parameter = Autodesk.Revit.DB.Parameter;
using Autodesk.Revit.Attributes;
using System.Xml.Serialization;

namespace XLoader
{
    /// <summary>
    /// BodyOnly is value 0, so an unset DataScope exports container contents only.
    /// </summary>
    public enum DataScope
    {
        /// <summary>
        /// Contents of the containers
        /// </summary>
        BodyOnly,

        /// <summary>
        /// As organized in the containers
        /// </summary>
        AsDisplayed
    }

    /// <summary>
    /// InProject is value 0 and is what an unset FileStatus holds.
    /// </summary>
    internal enum FileStatus
    {
        /// <summary>
        /// The file is configured for the project
        /// </summary>

        InProject, 

        /// <summary>
        /// The file is configured for the shared parameters file.
        /// </summary>

        InSharedFile
    }

    /// <summary>
    /// NewOverwrite is value 0, so an unset ExportMode erases previously stored data.
    /// </summary>
    public enum ExportMode
    {
        ///Every time you run the command, anything previously stored is erased and the last command modifies the file.

        NewOverwrite,

        /// If the file does not exist, Excel creates it.
        /// On each subsequent run, it archives the old data and creates a new sheet in the existing file.
        ExistingUpdate,
    }

    /// <summary>
    /// With CommonFile, columns come from shared parameter names, so renaming a shared parameter
    /// changes its column.
    /// </summary>
    public enum ExportTarget
    { 
        /// <summary>
        /// Export for a single project. Columns are created for each of the available parameters
        /// </summary>
        SingleFile,

        /// <summary>
        /// Export to external file for traffic matrix. Column names are based on shared parameter names.
        /// </summary>
        CommonFile
    }
    
}
