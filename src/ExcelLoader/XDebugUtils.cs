using Autodesk.Revit.DB;

namespace XLoader
{
    public static class XDebugUtils
    {
        /// <summary>
        /// Finds or makes the subcategory, with a material of its own, and gives its projection style
        /// </summary>
        public static Category GetOrCreateSubcategory(Document doc, string name, ElementId parentCategoryId,
            out GraphicsStyle graphicsStyle)
        {
            var parent = Category.GetCategory(doc, parentCategoryId);
            var subcategory = parent.SubCategories.Contains(name)
                ? parent.SubCategories.get_Item(name)
                : doc.Settings.Categories.NewSubcategory(parent, name);
            if (subcategory.Material == null)
            {
                subcategory.Material = doc.GetElement(Material.Create(doc, name)) as Material;
            }

            graphicsStyle = subcategory.GetGraphicsStyle(GraphicsStyleType.Projection);
            return subcategory;
        }
    }
}
