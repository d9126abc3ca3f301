using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Autodesk.Revit.DB;

namespace ZoneApp
{
    /// <summary>
    /// Settings of a zone division, kept in "model name.zones.xml" beside the model file
    /// </summary>
    public class ZoneStorageEx
    {
        /// <summary>
        /// Id of the ParameterFilterElement or ViewSchedule that gives the elements
        /// </summary>
        public string ElementFilter { get; set; }

        public ZoneHeight SpatialHeight { get; set; }

        /// <summary>
        /// Zone parameters, paired by index with the TargetParameters
        /// </summary>
        public List<ParameterItem> SourceParameters { get; set; } = new List<ParameterItem>();

        /// <summary>
        /// Element parameters
        /// </summary>
        public List<ParameterItem> TargetParameters { get; set; } = new List<ParameterItem>();

        public static ZoneStorageEx Load(Document doc)
        {
            var path = Path.ChangeExtension(doc.PathName, ".zones.xml");
            if (!File.Exists(path))
            {
                return new ZoneStorageEx();
            }

            using (var stream = File.OpenRead(path))
            {
                return (ZoneStorageEx) new XmlSerializer(typeof(ZoneStorageEx)).Deserialize(stream);
            }
        }
    }

    public class ParameterItem
    {
        /// <summary>
        /// Below -1: a BuiltInParameter; positive: id of a ParameterElement; -1: do not assign
        /// </summary>
        public long ParameterKey { get; set; } = -1;

        [XmlIgnore]
        public object Value { get; set; }
    }
}
