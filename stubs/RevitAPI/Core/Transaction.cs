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

        public Transaction(Document document, string name)
        {
            _document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
            Name = name;
        }

        public string Name { get; private set; }
        public bool IsValidObject { get; private set; } = true;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;
        public string GetName() => Name;
        public void SetName(string name) => Name = name;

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

    public partial class FailureHandlingOptions
    {
        /// <summary>
        /// Only the preprocessor is kept. Revit's options also hold other settings, such as
        /// clearing failures after a rollback and forced modal handling, which this stub has no
        /// place for.
        /// </summary>
        internal IFailuresPreprocessor Preprocessor { get; private set; }
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
    }

    public partial interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public partial class FailureDefinitionId
    {
    }

    /// <summary>A warning or error posted to the document.</summary>
    public partial class FailureMessage
    {
        /// <summary>
        /// Id has no setter and is never assigned, so it is always null here. In Revit a
        /// FailureMessage is built from a FailureDefinitionId and reports that id.
        /// </summary>
        public FailureDefinitionId Id { get; }
        public FailureSeverity Severity { get; set; } = FailureSeverity.Warning;
        public string Description { get; set; } = string.Empty;
    }

    public partial class FailureMessageAccessor
    {
        internal FailureMessageAccessor(FailureMessage message) { Message = message; }
        internal FailureMessage Message { get; }
        public FailureSeverity GetSeverity() => Message.Severity;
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
        public IList<FailureMessageAccessor> GetFailureMessages() => _failures.Select(f => new FailureMessageAccessor(f)).ToList();
        public void DeleteWarning(FailureMessageAccessor message) { if (message.GetSeverity() == FailureSeverity.Warning) _failures.Remove(message.Message); }
    }

    public partial class Document
    {
        private readonly List<FailureMessage> _posted = new List<FailureMessage>();

        internal List<FailureMessage> TakePostedFailures()
        {
            var list = _posted.ToList();
            _posted.Clear();
            return list;
        }
    }
}
