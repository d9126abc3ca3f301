/*
 * Plain data holders: ZoneData gathers a zone element with its boundary loops, height, box,
 * outline, parameter pairs and element ids; ParameterPair joins a source and a target
 * ParameterItem; ElementData couples an element with a point.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ZoneApp
{
    public class ZoneData
    {
        public Element Zone { get; set; }

        /// <summary>
        /// Outer boundary first, holes after
        /// </summary>
        public IList<CurveLoop> ZoneBoundaries { get; set; }

        public double Height { get; set; }
        public BoundingBoxXYZ BoundingBox { get; set; }
        public Outline Outline { get; set; }
        /// <summary>
        /// XUtils.SetParameterItem reads this list by index and writes the Source value into the
        /// Target parameter, so any index given there must be below Count.
        /// </summary>
        public List<ParameterPair> ParameterPair { get; } = new List<ParameterPair>();
        public List<ElementId> ElementsInZone { get; } = new List<ElementId>();
    }

    public class ParameterPair
    {
        public ParameterPair(ParameterItem source, ParameterItem target)
        {
            Source = source;
            Target = target;
        }

        public ParameterItem Source { get; set; }
        public ParameterItem Target { get; set; }
    }

    public class ElementData
    {
        public ElementData(Element element, XYZ point)
        {
            Element = element;
            Point = point;
        }

        public Element Element { get; }
        public XYZ Point { get; }
    }
}
