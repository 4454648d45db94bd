// Stand-in for Revit's Transaction, SubTransaction and TransactionGroup (Revit cannot be had here): they open
// a frame on the document that keeps what changes, commit it or roll it back. A commit hands any posted
// failures to the failures preprocessor first.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3, Pending = 4, Error = 5, Proceed = 6 }

    public class Transaction : IDisposable
    {
        private readonly Document document;
        private TransactionStatus status = TransactionStatus.Uninitialized;
        private FailureHandlingOptions options = new FailureHandlingOptions();
        private string name;

        public Transaction(Document document) : this(document, "Transaction") { }
        public Transaction(Document document, string name) { this.document = document; this.name = name; }

        /// <summary>
        /// IsValidObject is always true here; in Revit it turns false once the object is disposed.
        /// </summary>
        public bool IsValidObject => true;
        public string GetName() => name;
        public void SetName(string value) { name = value; }
        public TransactionStatus GetStatus() => status;
        public bool HasStarted() => status == TransactionStatus.Started;
        public bool HasEnded() => status == TransactionStatus.Committed || status == TransactionStatus.RolledBack;

        public TransactionStatus Start()
        {
            if (status == TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has already been started.");
            document.OpenFrame(this);
            document.pendingFailures.Clear();
            status = TransactionStatus.Started;
            return status;
        }

        public TransactionStatus Start(string transactionName) { name = transactionName; return Start(); }

        public TransactionStatus Commit() => Commit(options);

        public TransactionStatus Commit(FailureHandlingOptions failureOptions)
        {
            if (status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            if (document.pendingFailures.Count > 0)
            {
                FailuresAccessor accessor = new FailuresAccessor(document, document.pendingFailures);
                FailureProcessingResult r = FailureProcessingResult.Continue;
                if (failureOptions.Preprocessor != null) r = failureOptions.Preprocessor.PreprocessFailures(accessor);
                if (r == FailureProcessingResult.Continue && document.Application != null) r = document.Application.RaiseFailuresProcessing(accessor);
                bool errors = accessor.HasUnresolvedErrors();
                document.pendingFailures.Clear();
                if (r == FailureProcessingResult.ProceedWithRollBack || errors)
                {
                    document.CloseFrame(this, false);
                    status = TransactionStatus.RolledBack;
                    return status;
                }
            }
            document.CloseFrame(this, true);
            status = TransactionStatus.Committed;
            return status;
        }

        public TransactionStatus RollBack() => RollBack(options);

        /// <summary>
        /// The options argument is ignored here. Revit applies it to failure handling during the
        /// rollback.
        /// </summary>
        public TransactionStatus RollBack(FailureHandlingOptions failureOptions)
        {
            if (status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            document.pendingFailures.Clear();
            document.CloseFrame(this, false);
            status = TransactionStatus.RolledBack;
            return status;
        }

        public FailureHandlingOptions GetFailureHandlingOptions() => options.Copy();
        public void SetFailureHandlingOptions(FailureHandlingOptions value) { options = value.Copy(); }

        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }
    }

    public class SubTransaction : IDisposable
    {
        private readonly Document document;
        private TransactionStatus status = TransactionStatus.Uninitialized;

        public SubTransaction(Document document) { this.document = document; }

        public bool IsValidObject => true;
        public TransactionStatus GetStatus() => status;
        public bool HasStarted() => status == TransactionStatus.Started;
        public bool HasEnded() => status == TransactionStatus.Committed || status == TransactionStatus.RolledBack;

        /// <summary>
        /// Unlike Transaction.Start, this does not itself refuse a sub-transaction that has already
        /// started; Revit throws in that case.
        /// </summary>
        public TransactionStatus Start()
        {
            document.OpenFrame(this);
            status = TransactionStatus.Started;
            return status;
        }

        public TransactionStatus Commit()
        {
            if (status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction has not been started.");
            document.CloseFrame(this, true);
            status = TransactionStatus.Committed;
            return status;
        }

        public TransactionStatus RollBack()
        {
            if (status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction has not been started.");
            document.CloseFrame(this, false);
            status = TransactionStatus.RolledBack;
            return status;
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }
    }

    public class TransactionGroup : IDisposable
    {
        private readonly Document document;
        private TransactionStatus status = TransactionStatus.Uninitialized;
        private string name;

        public TransactionGroup(Document document) : this(document, "Group") { }
        public TransactionGroup(Document document, string name) { this.document = document; this.name = name; }

        public bool IsValidObject => true;
        /// <summary>
        /// This flag is stored but has no effect in this stub. In Revit it makes failure handling
        /// for the group modal.
        /// </summary>
        public bool IsFailureHandlingForcedModal { get; set; }
        public string GetName() => name;
        public void SetName(string value) { name = value; }
        public TransactionStatus GetStatus() => status;
        public bool HasStarted() => status == TransactionStatus.Started;
        public bool HasEnded() => status == TransactionStatus.Committed || status == TransactionStatus.RolledBack;

        public TransactionStatus Start()
        {
            document.OpenFrame(this);
            status = TransactionStatus.Started;
            return status;
        }

        public TransactionStatus Start(string groupName) { name = groupName; return Start(); }

        public TransactionStatus Commit() => End(true);
        /// <summary>
        /// Assimilate is the same as Commit here. In Revit, Assimilate merges the group's
        /// transactions into one undo step named after the group, while Commit keeps them as
        /// separate steps.
        /// </summary>
        public TransactionStatus Assimilate() => End(true);
        public TransactionStatus RollBack() => End(false);

        private TransactionStatus End(bool commit)
        {
            if (status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction group has not been started.");
            document.CloseFrame(this, commit);
            status = commit ? TransactionStatus.Committed : TransactionStatus.RolledBack;
            return status;
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }
    }

    public class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor;
        /// <summary>
        /// Commit here consults only the preprocessor, so this flag and the two below are kept but
        /// change nothing. Revit uses them for how failures are shown and cleared.
        /// </summary>
        internal bool ClearAfterRollback;
        internal bool DelayedMiniWarnings;
        internal bool ForcedModalHandling = true;

        internal FailureHandlingOptions Copy() => (FailureHandlingOptions)MemberwiseClone();

        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
        public IFailuresPreprocessor GetFailuresPreprocessor() => Preprocessor;
        public FailureHandlingOptions SetClearAfterRollback(bool value) { ClearAfterRollback = value; return this; }
        public FailureHandlingOptions SetDelayedMiniWarnings(bool value) { DelayedMiniWarnings = value; return this; }
        public FailureHandlingOptions SetForcedModalHandling(bool value) { ForcedModalHandling = value; return this; }
    }
}
