// Stand-in for Revit's API (RevitAPI.dll), written here from the add-in's calls: not Revit.
// Transactions track their status. RollBack does NOT undo the changes made to the stand-in model.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Transaction : IDisposable
    {
        private readonly Document _document;
        private FailureHandlingOptions _options = new FailureHandlingOptions();

        public Transaction(Document document) : this(document, null) { }
        public Transaction(Document document, string name)
        {
            _document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
            Name = name;
        }

        public string Name { get; private set; }
        public bool IsValidObject { get; private set; } = true;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;
        public string GetName() => Name;
        public void SetName(string name) => Name = name;

        public TransactionStatus Start(string name) { Name = name; return Start(); }

        public TransactionStatus Start()
        {
            if (_status != TransactionStatus.Uninitialized)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has already been started.");
            if (_document.OpenTransaction != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Another transaction is already open in the document.");
            if (_document.IsReadOnly || _document.IsLinked)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is read-only or linked: it cannot be modified.");
            _document.OpenTransaction = this;
            _status = TransactionStatus.Started;
            return _status;
        }

        /// <summary>Ends the transaction; the failures preprocessor (if any) sees the failures posted meanwhile.</summary>
        public TransactionStatus Commit() => Commit(_options);

        public TransactionStatus Commit(FailureHandlingOptions options)
        {
            if (_status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            var failures = _document.TakePostedFailures();
            var pre = options?.Preprocessor;
            if (pre != null)
            {
                var accessor = new FailuresAccessor(_document, this, failures);
                var r = pre.PreprocessFailures(accessor);
                failures = accessor.Remaining;
                if (r == FailureProcessingResult.ProceedWithRollBack) return End(TransactionStatus.RolledBack);
            }
            if (failures.Any(f => f.Severity == FailureSeverity.Error)) return End(TransactionStatus.RolledBack);
            _document.IsModified = true;
            return End(TransactionStatus.Committed);
        }

        /// <summary>Marks the transaction rolled back. The stand-in does not undo model changes.</summary>
        public TransactionStatus RollBack() => RollBack(_options);

        public TransactionStatus RollBack(FailureHandlingOptions options)
        {
            if (_status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            _document.TakePostedFailures();
            return End(TransactionStatus.RolledBack);
        }

        private TransactionStatus End(TransactionStatus s)
        {
            _status = s;
            if (_document.OpenTransaction == this) _document.OpenTransaction = null;
            return s;
        }

        public FailureHandlingOptions GetFailureHandlingOptions() => _options;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options ?? new FailureHandlingOptions();

        /// <summary>Disposing a started transaction rolls it back, as in Revit.</summary>
        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
            IsValidObject = false;
        }
    }

    public partial class SubTransaction : IDisposable
    {
        private readonly Document _document;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        public SubTransaction(Document document) { _document = document; }
        public bool IsValidObject => true;
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;

        public TransactionStatus Start()
        {
            if (_document.OpenTransaction == null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction needs an open transaction.");
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => _status = TransactionStatus.Committed;
        /// <summary>Marks the sub-transaction rolled back; the stand-in does not undo model changes.</summary>
        public TransactionStatus RollBack() => _status = TransactionStatus.RolledBack;
        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }

    public partial class TransactionGroup : IDisposable
    {
        private readonly Document _document;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        public TransactionGroup(Document document) : this(document, null) { }
        public TransactionGroup(Document document, string name) { _document = document; Name = name; }
        public string Name { get; private set; }
        public bool IsValidObject => true;
        public bool IsFailureHandlingForcedModal { get; set; }
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;
        public TransactionStatus Start(string name) { Name = name; return Start(); }

        public TransactionStatus Start()
        {
            if (_document.OpenTransaction != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction is open in the document.");
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => EndGroup(TransactionStatus.Committed);
        public TransactionStatus Assimilate() => EndGroup(TransactionStatus.Committed);
        /// <summary>Marks the group rolled back; the stand-in does not undo model changes.</summary>
        public TransactionStatus RollBack() => EndGroup(TransactionStatus.RolledBack);

        private TransactionStatus EndGroup(TransactionStatus s)
        {
            if (_status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction group has not been started.");
            if (_document.OpenTransaction != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction inside the group is still open.");
            return _status = s;
        }

        public void Dispose() { if (_status == TransactionStatus.Started && _document.OpenTransaction == null) RollBack(); }
    }

    public partial class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor { get; private set; }
        public bool ClearAfterRollback { get; private set; }
        public bool DelayedMiniWarnings { get; private set; }
        public bool ForcedModalHandling { get; private set; } = true;
        public IFailuresPreprocessor GetFailuresPreprocessor() => Preprocessor;
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
        public FailureHandlingOptions SetClearAfterRollback(bool value) { ClearAfterRollback = value; return this; }
        public FailureHandlingOptions SetDelayedMiniWarnings(bool value) { DelayedMiniWarnings = value; return this; }
        public FailureHandlingOptions SetForcedModalHandling(bool value) { ForcedModalHandling = value; return this; }
        public FailureHandlingOptions SetTransactionFinalizer(object finalizer) => this;
    }

    public partial interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public partial class FailureDefinitionId
    {
        public FailureDefinitionId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
    }

    /// <summary>A warning or error posted to the document (see Document.PostFailure).</summary>
    public partial class FailureMessage
    {
        public FailureMessage(FailureDefinitionId id) { Id = id; }
        public FailureDefinitionId Id { get; }
        public FailureSeverity Severity { get; set; } = FailureSeverity.Warning;
        public string Description { get; set; } = string.Empty;
        private List<ElementId> _failing = new List<ElementId>();
        public FailureMessage SetFailingElements(ICollection<ElementId> ids) { _failing = ids.ToList(); return this; }
        public FailureMessage SetFailingElement(ElementId id) { _failing = new List<ElementId> { id }; return this; }
        internal ICollection<ElementId> FailingElements => _failing;
    }

    public partial class FailureMessageAccessor
    {
        internal FailureMessageAccessor(FailureMessage message) { Message = message; }
        internal FailureMessage Message { get; }
        public FailureSeverity GetSeverity() => Message.Severity;
        public string GetDescriptionText() => Message.Description;
        public FailureDefinitionId GetFailureDefinitionId() => Message.Id;
        public ICollection<ElementId> GetFailingElementIds() => Message.FailingElements.ToList();
        public ICollection<ElementId> GetAdditionalElementIds() => new List<ElementId>();
        public bool HasResolutions() => false;
        public FailureResolutionType GetCurrentResolutionType() => FailureResolutionType.Invalid;
        public void SetCurrentResolutionType(FailureResolutionType type) { }
    }

    public partial class FailuresAccessor
    {
        private readonly Document _document;
        private readonly Transaction _transaction;
        private readonly List<FailureMessage> _failures;

        internal FailuresAccessor(Document document, Transaction transaction, List<FailureMessage> failures)
        {
            _document = document; _transaction = transaction; _failures = failures;
        }

        internal List<FailureMessage> Remaining => _failures;
        public Document GetDocument() => _document;
        public string GetTransactionName() => _transaction?.Name;
        public bool IsValidObject => true;
        public IList<FailureMessageAccessor> GetFailureMessages() => _failures.Select(f => new FailureMessageAccessor(f)).ToList();
        public IList<FailureMessageAccessor> GetFailureMessages(FailureSeverity severity) => _failures.Where(f => f.Severity == severity).Select(f => new FailureMessageAccessor(f)).ToList();
        public FailureSeverity GetSeverity() => _failures.Count == 0 ? FailureSeverity.None : _failures.Max(f => f.Severity);
        public void DeleteWarning(FailureMessageAccessor message) { if (message.GetSeverity() == FailureSeverity.Warning) _failures.Remove(message.Message); }
        public void DeleteAllWarnings() => _failures.RemoveAll(f => f.Severity == FailureSeverity.Warning);
        /// <summary>Resolving an error removes it here.</summary>
        public void ResolveFailure(FailureMessageAccessor message) => _failures.Remove(message.Message);
        public void ResolveFailures(IList<FailureMessageAccessor> messages) { foreach (var m in messages) _failures.Remove(m.Message); }
        public void DeleteElements(IList<ElementId> ids) => _document.Delete(ids.ToList());
        public FailureHandlingOptions GetFailureHandlingOptions() => _transaction?.GetFailureHandlingOptions() ?? new FailureHandlingOptions();
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _transaction?.SetFailureHandlingOptions(options);
    }

    public partial class Document
    {
        private readonly List<FailureMessage> _posted = new List<FailureMessage>();

        /// <summary>Posts a warning/error for the open transaction to handle at commit (an error that nobody
        /// resolves rolls the transaction back).</summary>
        public FailureMessageKey PostFailure(FailureMessage failure) { _posted.Add(failure); return new FailureMessageKey(); }

        internal List<FailureMessage> TakePostedFailures()
        {
            var list = _posted.ToList();
            _posted.Clear();
            return list;
        }
    }

    public partial class FailureMessageKey { }
}
