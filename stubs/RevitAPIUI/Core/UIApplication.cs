// Stand-in for Revit's API (RevitAPIUI.dll), written here from the add-in's calls: not Revit.
// The running application as the host (tests/example) sets it up: active document, picks, posted commands.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace Autodesk.Revit.UI
{
    public partial interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public partial class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; set; }
        public View View { get => Application?.ActiveUIDocument?.ActiveView; }
    }

    public partial class UIApplication
    {
        private UIDocument _active;

        public UIApplication(Application application) { Application = application; }

        /// <summary>Host helper: an application whose active document is <paramref name="document"/>.</summary>
        public UIApplication(Document document) : this(document.Application) { ActiveUIDocument = new UIDocument(document); }

        public Application Application { get; }
        public IntPtr MainWindowHandle { get; set; } = IntPtr.Zero;

        /// <summary>The active document's UI (settable by the host).</summary>
        public UIDocument ActiveUIDocument
        {
            get => _active;
            set { _active = value; if (value != null) value.Application = this; }
        }

        /// <summary>Commands posted so far (the last one is what Revit would run next).</summary>
        public IList<RevitCommandId> PostedCommands { get; } = new List<RevitCommandId>();
        public RevitCommandId LastPostedCommand => PostedCommands.LastOrDefault();

        public void PostCommand(RevitCommandId commandId)
        {
            if (commandId == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(commandId));
            if (!CanPostCommand(commandId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The command cannot be posted.");
            PostedCommands.Add(commandId);
        }

        public bool CanPostCommand(RevitCommandId commandId) => commandId != null && commandId.CanHaveBinding;

        public event EventHandler<Autodesk.Revit.UI.Events.ViewActivatedEventArgs> ViewActivated;

        /// <summary>Host helper: fires ViewActivated.</summary>
        public void RaiseViewActivated(View previous, View current) =>
            ViewActivated?.Invoke(this, new Autodesk.Revit.UI.Events.ViewActivatedEventArgs(current?.Document, previous, current));
    }

    public partial class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
            Selection = new Autodesk.Revit.UI.Selection.Selection(document);
        }

        public Document Document { get; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; }
        public UIApplication Application { get; internal set; }
        public bool IsValidObject => Document.IsValidObject;

        /// <summary>The document's active view (setting it activates another view, as in Revit).</summary>
        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(value));
                if (Document.IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The active view cannot be changed while a transaction is open.");
                var previous = Document.ActiveView;
                Document.ActiveView = value;
                Application?.RaiseViewActivated(previous, value);
            }
        }

        /// <summary>Elements last zoomed to by ShowElements.</summary>
        public ICollection<ElementId> ShownElementIds { get; private set; } = new List<ElementId>();
        public void ShowElements(ICollection<ElementId> elementIds) => ShownElementIds = elementIds.ToList();
    }

    // ---------------- posted commands ----------------

    /// <summary>Postable built-in commands. Only Undo and Redo are named by the add-in; others arrive as casts.</summary>
    public enum PostableCommand { Undo = 33001, Redo = 33002 }

    public partial class RevitCommandId
    {
        private RevitCommandId(int id, string name) { Id = id; Name = name; }
        public int Id { get; }
        public string Name { get; }
        public bool CanHaveBinding => true;
        public static RevitCommandId LookupPostableCommandId(PostableCommand postableCommand) =>
            new RevitCommandId((int)postableCommand, "ID_" + (Enum.IsDefined(typeof(PostableCommand), postableCommand) ? postableCommand.ToString().ToUpperInvariant() : ((int)postableCommand).ToString()));
        public override string ToString() => Name;
    }

    // ---------------- external events ----------------

    public partial interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted = 0, Pending = 1, Denied = 2 }

    /// <summary>Raise() runs the handler on <see cref="HostApplication"/> at once; with <see cref="Deferred"/>
    /// set it waits until the host calls <see cref="RunPending"/> (as Revit runs it when idle).</summary>
    public partial class ExternalEvent : IDisposable
    {
        private static readonly List<ExternalEvent> _pending = new List<ExternalEvent>();
        private readonly IExternalEventHandler _handler;
        private bool _disposed;

        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        /// <summary>The running application handlers get (set by the host: tests/example).</summary>
        public static UIApplication HostApplication { get; set; }
        /// <summary>When true, raised events wait for RunPending.</summary>
        public static bool Deferred { get; set; }
        /// <summary>The last exception a handler threw (Revit reports it instead of passing it to the raiser).</summary>
        public static Exception LastHandlerException { get; private set; }

        public static ExternalEvent Create(IExternalEventHandler handler)
        {
            if (handler == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(handler));
            return new ExternalEvent(handler);
        }

        public ExternalEventRequest Raise()
        {
            if (_disposed) return ExternalEventRequest.Denied;
            lock (_pending)
            {
                if (_pending.Contains(this)) return ExternalEventRequest.Pending;
                _pending.Add(this);
            }
            if (!Deferred && HostApplication != null) RunPending();
            return ExternalEventRequest.Accepted;
        }

        /// <summary>Runs every raised event's handler on the host application; returns how many ran.</summary>
        public static int RunPending()
        {
            int ran = 0;
            while (true)
            {
                ExternalEvent next;
                lock (_pending)
                {
                    if (_pending.Count == 0 || HostApplication == null) return ran;
                    next = _pending[0];
                    _pending.RemoveAt(0);
                }
                try { next._handler.Execute(HostApplication); }
                catch (Exception ex) { LastHandlerException = ex; Console.Error.WriteLine("External event handler " + next._handler.GetName() + " failed: " + ex.Message); }
                ran++;
            }
        }

        public void Dispose()
        {
            _disposed = true;
            lock (_pending) _pending.Remove(this);
        }
    }

    // ---------------- task dialogs ----------------

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }
    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8 }

    /// <summary>Writes each dialog to the console. The answer is the first offered of Ok, Yes, Close,
    /// Cancel, No, Retry.</summary>
    public partial class TaskDialog
    {
        public TaskDialog(string title) { Title = title; }
        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.None;
        public TaskDialogResult DefaultButton { get; set; } = TaskDialogResult.None;

        /// <summary>Every dialog shown so far: title and text.</summary>
        public static IList<(string Title, string Text)> ShownDialogs { get; } = new List<(string, string)>();

        public TaskDialogResult Show()
        {
            string text = MainInstruction + (string.IsNullOrEmpty(MainContent) ? "" : Environment.NewLine + MainContent);
            var offered = new List<TaskDialogResult>();
            foreach (TaskDialogCommonButtons b in new[] { TaskDialogCommonButtons.Ok, TaskDialogCommonButtons.Yes, TaskDialogCommonButtons.Close, TaskDialogCommonButtons.Cancel, TaskDialogCommonButtons.No, TaskDialogCommonButtons.Retry })
                if ((CommonButtons & b) != 0) offered.Add((TaskDialogResult)Enum.Parse(typeof(TaskDialogResult), b.ToString()));
            if (offered.Count == 0) offered.Add(TaskDialogResult.Close);
            return Record(Title, text, offered);
        }

        public static TaskDialogResult Show(string title, string mainInstruction) =>
            Record(title, mainInstruction, new List<TaskDialogResult> { TaskDialogResult.Close });

        private static TaskDialogResult Record(string title, string text, IList<TaskDialogResult> offered)
        {
            lock (ShownDialogs) ShownDialogs.Add((title, text));
            Console.WriteLine("[TaskDialog] " + title + ": " + text);
            return offered[0];
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing = 0, Element = 1, Face = 4 }
    public enum ObjectSnapTypes { None = 0 }

    public partial interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    /// <summary>The current selection, and the picks the user would make: the host queues references
    /// (<see cref="QueuePick(Reference[])"/>) and points; with nothing queued a pick throws
    /// OperationCanceledException, as when the user presses Esc.</summary>
    public partial class Selection
    {
        private readonly Document _document;
        private List<ElementId> _selected = new List<ElementId>();
        private readonly List<Reference> _picks = new List<Reference>();
        private readonly Queue<XYZ> _points = new Queue<XYZ>();

        internal Selection(Document document) { _document = document; }

        public ICollection<ElementId> GetElementIds() => _selected.ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) => _selected = elementIds?.ToList() ?? new List<ElementId>();

        /// <summary>Host helper: references the user will pick (in order).</summary>
        public void QueuePick(params Reference[] references) => _picks.AddRange(references);
        /// <summary>Host helper: elements the user will pick (in order).</summary>
        public void QueuePick(params Element[] elements) => _picks.AddRange(elements.Select(e => new Reference(e)));
        /// <summary>Host helper: points the user will click (in order).</summary>
        public void QueuePoint(params XYZ[] points) { foreach (var p in points) _points.Enqueue(p); }

        private bool Allowed(Reference r, ObjectType type, ISelectionFilter filter)
        {
            var e = _document.GetElement(r.ElementId);
            if (e == null) return false;
            if (filter != null && !filter.AllowElement(e)) return false;
            if (type != ObjectType.Element && filter != null && !filter.AllowReference(r, r.GlobalPoint)) return false;
            return true;
        }

        public Reference PickObject(ObjectType objectType) => PickObject(objectType, null, null);
        public Reference PickObject(ObjectType objectType, string statusPrompt) => PickObject(objectType, null, statusPrompt);
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter) => PickObject(objectType, selectionFilter, null);

        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            // Revit ignores clicks the filter refuses; the first allowed queued pick is taken.
            while (_picks.Count > 0)
            {
                var r = _picks[0];
                _picks.RemoveAt(0);
                if (Allowed(r, objectType, selectionFilter)) return r;
            }
            throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");
        }

        public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt) => PickObjects(objectType, null, statusPrompt);

        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            if (_picks.Count == 0) throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");
            var result = _picks.Where(r => Allowed(r, objectType, selectionFilter)).ToList();
            _picks.Clear();
            return result;
        }

        public XYZ PickPoint() => PickPoint(ObjectSnapTypes.None, null);
        public XYZ PickPoint(string statusPrompt) => PickPoint(ObjectSnapTypes.None, statusPrompt);
        public XYZ PickPoint(ObjectSnapTypes snapSettings) => PickPoint(snapSettings, null);

        public XYZ PickPoint(ObjectSnapTypes snapSettings, string statusPrompt)
        {
            if (_points.Count == 0) throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");
            return _points.Dequeue();
        }
    }
}
