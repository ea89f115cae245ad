// Stand-in for Revit's API (RevitAPI.dll), written here from the add-in's calls: not Revit.
// View/Sheet Sets: a ViewSheetSet is a saved, named set of views in the document; PrintManager.ViewSheetSetting edits the current set and saves it.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        private PrintManager _printManager;
        public PrintManager PrintManager => _printManager ??= new PrintManager(this);
    }

    /// <summary>What ViewSheetSetting.CurrentViewSheetSet holds: a saved set or the in-session one.</summary>
    public partial interface IViewSheetSet
    {
        ViewSet Views { get; set; }
    }

    public partial class InSessionViewSheetSet : IViewSheetSet
    {
        public ViewSet Views { get; set; } = new ViewSet();
    }

    public partial class ViewSheetSet : Element, IViewSheetSet
    {
        public ViewSet Views { get; set; } = new ViewSet();
    }

    public partial class PrintManager
    {
        internal PrintManager(Document document)
        {
            Document = document;
            ViewSheetSetting = new ViewSheetSetting(document);
        }
        internal Document Document { get; }
        public ViewSheetSetting ViewSheetSetting { get; }
    }

    public partial class ViewSheetSetting
    {
        private readonly Document _document;
        private readonly InSessionViewSheetSet _inSession = new InSessionViewSheetSet();
        internal ViewSheetSetting(Document document) { _document = document; CurrentViewSheetSet = _inSession; }

        public IViewSheetSet CurrentViewSheetSet { get; set; }

        /// <summary>Keeps the edits made to the current saved set (in a transaction).</summary>
        public bool Save()
        {
            RequireTransaction();
            return CurrentViewSheetSet is ViewSheetSet;
        }

        /// <summary>Stores the current set's views as a new saved set named <paramref name="newName"/>, which becomes current.</summary>
        public bool SaveAs(string newName)
        {
            RequireTransaction();
            if (string.IsNullOrEmpty(newName) || _document.Elements.OfType<ViewSheetSet>().Any(s => s.Name == newName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name is empty or already used by another View/Sheet Set.");
            var views = new ViewSet();
            foreach (View v in CurrentViewSheetSet.Views) views.Insert(v);
            var set = _document.AddElement(new ViewSheetSet { Name = newName, Views = views });
            _inSession.Views = new ViewSet();
            CurrentViewSheetSet = set;
            return true;
        }

        private void RequireTransaction()
        {
            if (!_document.IsModifiable)
                throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException("Saving a View/Sheet Set needs an open transaction.");
        }
    }
}
