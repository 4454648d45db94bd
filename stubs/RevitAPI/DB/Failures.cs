// Stand-in for Revit's failure API (Revit cannot be had here): failures posted during a transaction are handed
// to the transaction's IFailuresPreprocessor when it commits; unresolved errors roll the transaction back.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum FailureProcessingResult { Continue = 0, ProceedWithRollBack = 1, ProceedWithCommit = 2, WaitForUserInput = 3 }
    public enum FailureSeverity { None = 0, Warning = 1, Error = 2, DocumentCorruption = 3 }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public class FailureDefinitionId : IEquatable<FailureDefinitionId>
    {
        public FailureDefinitionId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
        public bool Equals(FailureDefinitionId other) => other != null && other.Guid == Guid;
        public override bool Equals(object obj) => Equals(obj as FailureDefinitionId);
        public override int GetHashCode() => Guid.GetHashCode();
        public static bool operator ==(FailureDefinitionId a, FailureDefinitionId b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        public static bool operator !=(FailureDefinitionId a, FailureDefinitionId b) => !(a == b);
    }

    public static class BuiltInFailures
    {
        public static class JoinElementsFailures
        {
            public static FailureDefinitionId JoiningDisjoint { get; } = new FailureDefinitionId(new Guid("0e0c5c8a-0001-4b8c-9a52-000000000001"));
            public static FailureDefinitionId JoiningDisjointWarn { get; } = new FailureDefinitionId(new Guid("0e0c5c8a-0001-4b8c-9a52-000000000002"));
        }

        public static class GeneralFailures
        {
            public static FailureDefinitionId DuplicateValue { get; } = new FailureDefinitionId(new Guid("0e0c5c8a-0002-4b8c-9a52-000000000001"));
        }
    }

    public class FailureMessage
    {
        public FailureMessage(FailureDefinitionId id) { Id = id; }
        internal FailureDefinitionId Id;
        internal FailureSeverity Severity = FailureSeverity.Warning;
        internal string Description = "";
        internal List<ElementId> Elements = new List<ElementId>();

        public FailureMessage SetFailingElements(ICollection<ElementId> ids) { Elements = ids.ToList(); return this; }
        public FailureMessage SetFailingElement(ElementId id) { Elements = new List<ElementId> { id }; return this; }
        internal FailureMessage With(FailureSeverity severity, string description) { Severity = severity; Description = description; return this; }
    }

    public class FailureMessageAccessor
    {
        internal readonly FailureMessage message;
        internal FailureMessageAccessor(FailureMessage m) { message = m; }
        public FailureSeverity GetSeverity() => message.Severity;
        public FailureDefinitionId GetFailureDefinitionId() => message.Id;
        public string GetDescriptionText() => message.Description;
        public ICollection<ElementId> GetFailingElementIds() => message.Elements.ToList();
        /// <summary>
        /// Always false in this stub, so no failure ever offers a resolution; Revit reports whether
        /// the failure has any.
        /// </summary>
        public bool HasResolutions() => false;
    }

    public class FailuresAccessor
    {
        private readonly Document document;
        private readonly List<FailureMessage> messages;

        internal FailuresAccessor(Document document, List<FailureMessage> messages)
        {
            this.document = document;
            this.messages = messages;
        }

        public Document GetDocument() => document;
        public IList<FailureMessageAccessor> GetFailureMessages() => messages.Select(m => new FailureMessageAccessor(m)).ToList();
        public IList<FailureMessageAccessor> GetFailureMessages(FailureSeverity severity) => messages.Where(m => m.Severity == severity).Select(m => new FailureMessageAccessor(m)).ToList();
        public FailureSeverity GetSeverity() => messages.Count == 0 ? FailureSeverity.None : messages.Max(m => m.Severity);
        public void DeleteWarning(FailureMessageAccessor m)
        {
            if (m.message.Severity != FailureSeverity.Warning) throw new Autodesk.Revit.Exceptions.ArgumentException("Only warnings can be deleted.");
            messages.Remove(m.message);
        }
        public void DeleteAllWarnings() => messages.RemoveAll(m => m.Severity == FailureSeverity.Warning);
        /// <summary>
        /// Only drops the message, where Revit applies the failure's current resolution.
        /// </summary>
        public void ResolveFailure(FailureMessageAccessor m) => messages.Remove(m.message);
        internal bool HasUnresolvedErrors() => messages.Any(m => m.Severity >= FailureSeverity.Error);
    }
}
