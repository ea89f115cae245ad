// Stand-in for Revit's API (RevitAPIUI.dll), written here from the add-in's calls: not Revit.
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
        /// <summary>Opens a document file and makes it the active one.</summary>
        public UIDocument OpenAndActivateDocument(string fileName)
        {
            if (!File.Exists(fileName)) throw new Autodesk.Revit.Exceptions.FileNotFoundException("The file does not exist: " + fileName);
            var document = new Document(Application)
            {
                PathName = fileName,
                Title = Path.GetFileNameWithoutExtension(fileName),
                IsFamilyDocument = string.Equals(Path.GetExtension(fileName), ".rfa", System.StringComparison.OrdinalIgnoreCase)
            };
            Application?.OpenDocuments.Add(document);
            ActiveUIDocument = new UIDocument(document);
            return ActiveUIDocument;
        }
    }

    public partial class UIDocument
    {
        /// <summary>The symbols the user was asked to place, in order.</summary>
        public IList<FamilySymbol> PromptedPlacements { get; } = new List<FamilySymbol>();

        /// <summary>
        /// The user places instances of the symbol at the points the host queued
        /// (Selection.QueuePoint), then finishes. Not allowed while a transaction is open.
        /// </summary>
        public void PromptForFamilyInstancePlacement(FamilySymbol familySymbol)
        {
            if (Document.IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Placement cannot start while a transaction is open.");
            if (familySymbol == null || !familySymbol.IsActive) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The symbol is not active.");
            PromptedPlacements.Add(familySymbol);
            using (var t = new Transaction(Document, "Place " + familySymbol.Name))
            {
                t.Start();
                while (true)
                {
                    XYZ point;
                    try { point = Selection.PickPoint(); }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { break; }
                    Document.Create.NewFamilyInstance(point, familySymbol, StructuralType.NonStructural);
                }
                t.Commit();
            }
        }
    }
}
