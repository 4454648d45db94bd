/*
 * Reads the locally tagged element of an IndependentTag and turns every failure into an invalid id
 * or null. GetTaggedLocalElement tries the tag's own lookup first. If that throws, it resolves the
 * id through GetTaggedLocalElementId and fetches the element from the document.
 */
using Autodesk.Revit.DB;

namespace RevitAIPlugin.Shared
{
    public static class GalroLiaIndependentTagCompat
    {
        public static ElementId GetTaggedLocalElementId(IndependentTag tag)
        {
            if (tag == null)
                return ElementId.InvalidElementId;
            try
            {
                return tag.TaggedLocalElementId;
            }
            catch
            {
                return ElementId.InvalidElementId;
            }
        }

        public static Element GetTaggedLocalElement(Document doc, IndependentTag tag)
        {
            if (tag == null)
                return null;
            try
            {
                return tag.GetTaggedLocalElement();
            }
            catch
            {
            }

            // The document is needed only on the fallback path, so a null document matters only
            // when the direct lookup failed.
            if (doc == null)
                return null;

            ElementId id = GetTaggedLocalElementId(tag);
            if (id == null || id == ElementId.InvalidElementId)
                return null;

            try
            {
                return doc.GetElement(id);
            }
            catch
            {
                return null;
            }
        }
    }
}
