// Stand-in for Revit's ElementType (Revit cannot be had here): a type other elements take properties from.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ElementType : Element
    {
        internal string familyName = "";

        protected internal ElementType(Document d) : base(d)
        {
            DeclareComputed<ElementType>(BuiltInParameter.SYMBOL_NAME_PARAM, StorageType.String, t => t.name);
            DeclareComputed<ElementType>(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM, StorageType.String, t => t.FamilyName);
            DeclareStored(BuiltInParameter.ALL_MODEL_TYPE_MARK, StorageType.String, "");
            DeclareStored(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS, StorageType.String, "");
            DeclareStored(BuiltInParameter.ALL_MODEL_DESCRIPTION, StorageType.String, "");
        }

        public virtual string FamilyName => familyName;
        /// <summary>
        /// These three properties always give true in this stub, while in Revit each depends on the
        /// type, and some types report false.
        /// </summary>
        public bool CanBeDeleted => true;
        public bool CanBeRenamed => true;
        public bool CanBeCopied => true;

        public override string Name
        {
            get => name;
            set
            {
                if (Document.AllElements.OfType<ElementType>().Any(t => t != this && t.GetType() == GetType() && t.FamilyName == FamilyName && t.name == value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The name is already in use by another type.");
                base.Name = value;
            }
        }

        /// <summary>A new type of the same kind and family with this type's parameter values.</summary>
        public virtual ElementType Duplicate(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The name is empty.");
            if (Document.AllElements.OfType<ElementType>().Any(t => t.GetType() == GetType() && t.FamilyName == FamilyName && t.name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name is already in use by another type.");
            ElementType copy = (ElementType)CaptureState();
            copy.deleted = false;
            copy.entities = new Dictionary<System.Guid, ExtensibleStorage.Entity>();
            copy.name = name;
            return Document.AddElement(copy);
        }

        /// <summary>
        /// This stub gives the ids of every element of the same runtime class, across all families,
        /// while Revit gives only the types this one can be swapped for.
        /// </summary>
        public ICollection<ElementId> GetSimilarTypes() => Document.AllElements.Where(e => e.GetType() == GetType()).Select(e => e.Id).ToList();
    }
}
