/*
 * Wraps the plug-in's Revit document work: loading one or many .rfa files, placing an instance,
 * opening a project, auditing loaded families against a catalog, and deleting, exporting or
 * selecting families by name. Each method reports its outcome as a bool plus an out error message
 * taken from Resources2.Messages, and it turns exceptions into false with the exception text
 * appended. AuditFamilies is the exception to that pattern, because it returns whatever it
 * gathered. Families are matched by name ignoring case, and a file name without its extension
 * stands in for a family name. PlaceFamilyInstance reuses LoadFamilyFromFile when the family is
 * not yet in the project. Methods that change the document open and commit their own Transaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalroLix.FamilyManager.Models;

namespace App.FamilyAnalysis
{
    /// <summary>
    /// Handles native Revit actions: Load Family, Place Family, Load All Non-System Families, Open Project.
    /// </summary>
    public class FamilyService
    {
        // ==================================================================================
        // LOAD FAMILY INTO ACTIVE PROJECT
        // ==================================================================================

        /// <summary>
        /// Loads an .rfa family file into the currently active Revit project document.
        /// </summary>
        public bool LoadFamilyFromFile(Document doc, string filePath, out Family loadedFamily, out string error)
        {
            // Both outs are set before any check, so every early return leaves them defined, with
            // loadedFamily null.
            loadedFamily = null;
            error = null;

            // A null document is rejected before the path is checked, so it gets its own message.
            if (doc == null)
            {
                error = Resources2.Messages.jhe();
                return false;
            }

            // Null, empty or nonexistent paths are rejected before a transaction is opened, so no
            // transaction starts for a bad path.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                error = Resources2.Messages.jhf();
                return false;
            }

            try
            {
                // LoadFamily changes the document and so needs an open transaction. If LoadFamily
                // throws before Commit, disposing the uncommitted transaction in the using block
                // rolls it back.
                using (Transaction trans = new Transaction(doc, Resources2.Messages.jhg()))
                {
                    trans.Start();

                    // LoadFamily receives this FamilyLoadOptions instance and consults it when a
                    // family of the same name is already in the project.
                    FamilyLoadOptions loadOptions = new FamilyLoadOptions();
                    bool success = doc.LoadFamily(filePath, loadOptions, out loadedFamily);

                    // Commit runs whether or not LoadFamily reported success, and the result is
                    // judged only after that.
                    trans.Commit();

                    // Only false with no family returned counts as a failure. A true result, or
                    // false with a family returned, falls through to return true.
                    if (!success && loadedFamily == null)
                    {
                        // Check if it was already loaded but not returned (Revit sometimes returns false if family is already in project and we don't overwrite)
                        string fileName = Path.GetFileNameWithoutExtension(filePath);
                        // Looks for a loaded family whose name equals the file name without
                        // extension, ignoring case. For example, Door-Single.rfa matches a family
                        // named door-single, but a family renamed after loading is not found.
                        Family existingFamily = new FilteredElementCollector(doc)
                            .OfClass(typeof(Family))
                            .Cast<Family>()
                            .FirstOrDefault(f => string.Equals(f.Name, fileName, StringComparison.OrdinalIgnoreCase));

                        if (existingFamily != null)
                        {
                            // Already exists in project, treat as success
                            loadedFamily = existingFamily;
                            return true;
                        }

                        // Neither the load nor the name lookup produced a family, so this case is
                        // reported as a failure.
                        error = Resources2.Messages.jhh();
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                // The exception text is appended to a fixed prefix, so callers see Revit's own
                // error message.
                error = Resources2.Messages.jhi() + ex.Message;
                return false;
            }
        }

        // ==================================================================================
        // PLACE FAMILY (FamilySymbol) IN VIEWPORT
        // ==================================================================================

        /// <summary>
        /// Loads the family (if not already present) and activates prompt to place instance in viewport.
        /// </summary>
        public bool PlaceFamilyInstance(UIDocument uiDoc, string filePath, string targetTypeName, out string error)
        {
            error = null;

            // A null UIDocument is rejected before its Document is read.
            if (uiDoc == null)
            {
                error = Resources2.Messages.jhj();
                return false;
            }

            Document doc = uiDoc.Document;
            // The family name is taken as the file name without extension. For a null path no
            // family matches, and LoadFamilyFromFile then rejects the path and supplies the error.
            string fileName = Path.GetFileNameWithoutExtension(filePath);

            // 1. Check if family already exists in project, else load it
            Family family = new FilteredElementCollector(doc)
                .OfClass(typeof(Family))
                .Cast<Family>()
                .FirstOrDefault(f => string.Equals(f.Name, fileName, StringComparison.OrdinalIgnoreCase));

            // The file is read only when no family of that name is loaded. An already loaded
            // family is reused as it is, so a changed file on disk is not reloaded here.
            if (family == null)
            {
                // error is filled by LoadFamilyFromFile and passed straight out. The extra null
                // check covers a true result that comes back without a family.
                if (!LoadFamilyFromFile(doc, filePath, out family, out error) || family == null)
                {
                    return false;
                }
            }

            // 2. Find target symbol (Type) inside family
            try
            {
                FamilySymbol symbol = null;
                var symbolIds = family.GetFamilySymbolIds();

                // A family with no type ids cannot be placed, so this is an error rather than a
                // fallback.
                if (symbolIds == null || symbolIds.Count == 0)
                {
                    error = Resources2.Messages.jhk();
                    return false;
                }

                foreach (ElementId id in symbolIds)
                {
                    Element elem = doc.GetElement(id);
                    if (elem is FamilySymbol fs)
                    {
                        // A null or empty targetTypeName takes the first FamilySymbol found.
                        // Otherwise type names are compared ignoring case, and the loop stops at
                        // the first match.
                        if (string.IsNullOrEmpty(targetTypeName) || string.Equals(fs.Name, targetTypeName, StringComparison.OrdinalIgnoreCase))
                        {
                            symbol = fs;
                            break;
                        }
                    }
                }

                // Fallback to first symbol if specified type not found
                if (symbol == null)
                {
                    // When no type matches, the first id is used, so an unknown targetTypeName
                    // still places some type instead of failing. If that element is not a
                    // FamilySymbol, symbol stays null and the method reaches the final return
                    // false.
                    symbol = doc.GetElement(symbolIds.First()) as FamilySymbol;
                }

                if (symbol != null)
                {
                    // Activate symbol if not active (required for placement in some families)
                    using (Transaction trans = new Transaction(doc, Resources2.Messages.jhl()))
                    {
                        // Activate and Regenerate change the document, so they run in their own
                        // short transaction. That transaction is committed before the placement
                        // prompt, which needs no transaction to be open.
                        trans.Start();
                        // An inactive type is activated and the document regenerated before it is
                        // placed. An already active type leaves this transaction with nothing to
                        // change.
                        if (!symbol.IsActive)
                        {
                            symbol.Activate();
                            doc.Regenerate();
                        }
                        trans.Commit();
                    }

                    // 3. Prompt user to place instance directly in Floor Plan / Viewport
                    uiDoc.PromptForFamilyInstancePlacement(symbol);
                    // True means the prompt was shown, not that an instance was placed. Pressing
                    // Esc raises OperationCanceledException, which the handler below also maps to
                    // true.
                    return true;
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // User canceled prompt
                return true;
            }
            catch (Exception ex)
            {
                // Any other failure, from activation or from the prompt, becomes false with the
                // exception text appended.
                error = Resources2.Messages.jhm() + ex.Message;
                return false;
            }

            // Reached only when no FamilySymbol could be resolved from the family's type ids.
            return false;
        }

        // ==================================================================================
        // LOAD ALL NON-SYSTEM FAMILIES
        // ==================================================================================

        /// <summary>
        /// Batch loads all provided family files into the currently active project document.
        /// </summary>
        public bool LoadFamilies(Document doc, IEnumerable<string> filePaths, out int loadedCount, out string error)
        {
            loadedCount = 0;
            error = null;

            if (doc == null)
            {
                error = Resources2.Messages.jhe();
                return false;
            }

            // An empty sequence is an error. A non-empty one whose paths are all invalid still
            // opens and commits an empty transaction and returns false.
            if (filePaths == null || !filePaths.Any())
            {
                error = Resources2.Messages.jhn();
                return false;
            }

            try
            {
                // One options instance and one transaction cover the whole batch, so all the loads
                // form a single undo step.
                FamilyLoadOptions loadOptions = new FamilyLoadOptions();
                using (Transaction trans = new Transaction(doc, Resources2.Messages.jho()))
                {
                    trans.Start();
                    foreach (string path in filePaths)
                    {
                        // Null, empty or missing paths are skipped silently and do not set error.
                        if (!string.IsNullOrEmpty(path) && File.Exists(path))
                        {
                            Family fam;
                            bool res = doc.LoadFamily(path, loadOptions, out fam);
                            // Only loads that LoadFamily reports as true are counted. For example,
                            // five paths with two missing and one returning false give loadedCount
                            // 2.
                            if (res) loadedCount++;
                        }
                    }
                    trans.Commit();
                }

                // Success means at least one file loaded. With a count of 0 the method returns
                // false and error stays null.
                return loadedCount > 0;
            }
            catch (Exception ex)
            {
                // A throw from any file leaves the transaction uncommitted, so disposing it rolls
                // back the whole batch, while loadedCount keeps the number counted before the
                // throw.
                error = Resources2.Messages.jhp() + ex.Message;
                return false;
            }
        }

        // ==================================================================================
        // OPEN PROJECT FILE
        // ==================================================================================

        /// <summary>
        /// Opens a .rvt project document in Revit UI.
        /// </summary>
        public bool OpenDocument(UIApplication uiApp, string filePath, out string error)
        {
            error = null;

            // A null application is rejected before the path is looked at.
            if (uiApp == null)
            {
                error = Resources2.Messages.jhq();
                return false;
            }

            try
            {
                // File.Exists is false for a null or empty path, so such input is reported as a
                // missing file instead of throwing.
                if (File.Exists(filePath))
                {
                    // The UIDocument that OpenAndActivateDocument returns is not used. The opened
                    // project becomes the active one.
                    uiApp.OpenAndActivateDocument(filePath);
                    return true;
                }
                else
                {
                    error = Resources2.Messages.jhr();
                    return false;
                }
            }
            catch (Exception ex)
            {
                error = Resources2.Messages.jhs() + ex.Message;
                return false;
            }
        }

        // ==================================================================================
        // PROJECT AUDIT COMPARISON : PROJECT USAGE vs LIBRARY CATALOG
        // ==================================================================================

        /// <summary>
        /// Compares Revit project loaded families against the library catalog of families.
        /// Returns a list of ProjectAuditItem detailing missing families or orphan duplicates.
        /// </summary>
        public List<ProjectAuditItem> AuditFamilies(Document doc, List<FamilyItem> libraryItems)
        {
            var auditItems = new List<ProjectAuditItem>();
            // A null document gives an empty list. A null libraryItems is allowed and reports
            // every family as having no library match.
            if (doc == null) return auditItems;

            try
            {
                // Collect loaded user families in Revit document
                var loadedRevitFamilies = new FilteredElementCollector(doc)
                    .OfClass(typeof(Family))
                    .Cast<Family>()
                    .Where(f => !f.IsInPlace && f.IsEditable)
                    .ToList();

                // Collect all placed family instances in the project
                var placedInstances = new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilyInstance))
                    .Cast<FamilyInstance>()
                    .ToList();

                // All placed instances are collected once above. For each family the whole
                // instance list is then scanned, and only editable, non-in-place families are
                // audited.
                foreach (Family rFam in loadedRevitFamilies)
                {
                    // A family with no category gets a fallback label from Resources2.Messages.
                    string category = rFam.FamilyCategory?.Name ?? Resources2.Messages.jez();
                    int typeCount = rFam.GetFamilySymbolIds().Count;
                    // Instances are tied to a family by element id, not by name. Instances whose
                    // Symbol or Symbol.Family is null are skipped.
                    int instanceCount = placedInstances.Count(fi => fi.Symbol != null && fi.Symbol.Family != null && fi.Symbol.Family.Id == rFam.Id);

                    // Find if this family name exists in our library catalog
                    FamilyItem matchedLibItem = libraryItems != null
                        ? libraryItems.FirstOrDefault(f => string.Equals(f.FamilyName, rFam.Name, StringComparison.OrdinalIgnoreCase) ||
                                                           string.Equals(Path.GetFileNameWithoutExtension(f.FileName), rFam.Name, StringComparison.OrdinalIgnoreCase))
                        : null;

                    // A catalog item matches when its FamilyName, or its FileName without
                    // extension, equals the family name ignoring case, and the first match wins.
                    // Status starts at the default message. No match sets one status, and a match
                    // with HealthScore below 70 sets another, so a score of 69 is flagged while 70
                    // keeps the default.
                    string status = Resources2.Messages.jht();
                    if (matchedLibItem == null)
                    {
                        status = Resources2.Messages.jhu();
                    }
                    else if (matchedLibItem.HealthScore < 70)
                    {
                        status = Resources2.Messages.jhv();
                    }

                    // Without a match, MatchedLibraryPath is null and LibraryVersion takes a
                    // fallback message. The same fallback applies when the matched RevitVersion is
                    // null.
                    auditItems.Add(new ProjectAuditItem
                    {
                        FamilyName = rFam.Name,
                        Category = category,
                        LoadedTypeCount = typeCount,
                        PlacedInstances = instanceCount,
                        ExistsInLibrary = matchedLibItem != null,
                        MatchedLibraryPath = matchedLibItem?.FilePath,
                        LibraryVersion = matchedLibItem?.RevitVersion ?? Resources2.Messages.jhw(),
                        Status = status
                    });
                }
            }
            catch
            {
                // Fallback safe empty
            }

            // An exception anywhere ends the loop early, and the items added before it are still
            // returned.
            return auditItems;
        }

        // ==================================================================================
        // BATCH CLEANUP ORPHAN FAMILIES (Removes family definition safely)
        // ==================================================================================

        /// <summary>
        /// Deletes unused, editable orphan family definitions from the project to free up memory.
        /// </summary>
        public bool DeleteFamilies(Document doc, IEnumerable<string> orphanFamilyNames, out int deletedCount, out string error)
        {
            deletedCount = 0;
            error = null;

            // The null-document message here is a different Resources2.Messages entry from the one
            // the load methods use.
            if (doc == null)
            {
                error = Resources2.Messages.jhx();
                return false;
            }

            // A null or empty name list is rejected before the document is queried.
            if (orphanFamilyNames == null || !orphanFamilyNames.Any())
            {
                error = Resources2.Messages.jhy();
                return false;
            }

            try
            {
                // The set ignores case, so duplicate names collapse into one and "door" selects a
                // family named Door.
                var allowedNames = new HashSet<string>(orphanFamilyNames, StringComparer.OrdinalIgnoreCase);
                var targetFamilies = new FilteredElementCollector(doc)
                    .OfClass(typeof(Family))
                    .Cast<Family>()
                    .Where(f => !f.IsInPlace && f.IsEditable && allowedNames.Contains(f.Name))
                    .ToList();

                // No editable, non-in-place family with a listed name is an error, and no
                // transaction is started.
                if (targetFamilies.Count == 0)
                {
                    error = Resources2.Messages.jhz();
                    return false;
                }

                // All deletions share one transaction, so they are undone together.
                using (Transaction trans = new Transaction(doc, Resources2.Messages.jia()))
                {
                    trans.Start();
                    foreach (Family fam in targetFamilies)
                    {
                        try
                        {
                            // Delete returns every id it removed, which can include dependent
                            // elements. A non-empty result counts as one deleted family. A family
                            // whose deletion throws is skipped by the inner catch, and the rest
                            // continue.
                            var deletedIds = doc.Delete(fam.Id);
                            if (deletedIds != null && deletedIds.Count > 0)
                            {
                                deletedCount++;
                            }
                        }
                        catch
                        {
                            // Skip families not safely deletable
                        }
                    }
                    trans.Commit();
                }

                // True when at least one family was removed. The count is of families, not of
                // removed element ids.
                return deletedCount > 0;
            }
            catch (Exception ex)
            {
                error = Resources2.Messages.jib() + ex.Message;
                return false;
            }
        }

        // ==================================================================================
        // EXPORT INACTIVE FAMILIES (Saves offline RFA copies)
        // ==================================================================================

        /// <summary>
        /// Exports the named editable project families as RFA files to the target directory.
        /// </summary>
        public bool ExportFamilies(Document doc, IEnumerable<string> inactiveNames, string outputDir, out int exportedCount, out string error)
        {
            exportedCount = 0;
            error = null;

            if (doc == null)
            {
                error = Resources2.Messages.jhx();
                return false;
            }

            // The output folder must already exist; it is never created here.
            if (string.IsNullOrEmpty(outputDir) || !Directory.Exists(outputDir))
            {
                error = Resources2.Messages.jic();
                return false;
            }

            try
            {
                // inactiveNames is not checked before this point. A null value makes the HashSet
                // constructor throw, and the outer catch reports that as a failure.
                var exportNames = new HashSet<string>(inactiveNames, StringComparer.OrdinalIgnoreCase);
                var targetFamilies = new FilteredElementCollector(doc)
                    .OfClass(typeof(Family))
                    .Cast<Family>()
                    .Where(f => !f.IsInPlace && f.IsEditable && exportNames.Contains(f.Name))
                    .ToList();

                // No transaction is opened around this loop, because EditFamily cannot be called
                // while the project has an open transaction.
                foreach (Family tFam in targetFamilies)
                {
                    try
                    {
                        // Family editor allows loading and saving family docs cleanly
                        Document famDoc = doc.EditFamily(tFam);
                        // EditFamily opens a separate family document. It is saved to the output
                        // path and closed, which leaves the project unchanged.
                        if (famDoc != null)
                        {
                            string safeName = tFam.Name;
                            // Each character that is invalid in file names is replaced with an
                            // underscore. For example, A/B:C becomes A_B_C, so two families whose
                            // names differ only in such characters write to the same path.
                            foreach (char c in Path.GetInvalidFileNameChars())
                            {
                                safeName = safeName.Replace(c, '_');
                            }

                            // The suffix comes from Resources2.Messages. Because
                            // OverwriteExistingFile is true, an existing file at this path is
                            // replaced.
                            string outputPath = Path.Combine(outputDir, safeName + Resources2.Messages.jid());
                            SaveAsOptions saveOptions = new SaveAsOptions { OverwriteExistingFile = true };
                            try
                            {
                                famDoc.SaveAs(outputPath, saveOptions);
                            }
                            finally
                            {
                                // Close(false) discards the family document without a further
                                // save, whether or not SaveAs succeeded.
                                famDoc.Close(false);
                            }

                            // A family is counted only after both save and close succeed. One that
                            // throws is skipped by the catch below and not counted.
                            exportedCount++;
                        }
                    }
                    catch
                    {
                        // Skip locked/shared families
                    }
                }

                return exportedCount > 0;
            }
            catch (Exception ex)
            {
                error = Resources2.Messages.jie() + ex.Message;
                return false;
            }
        }

        // ==================================================================================
        // ISOLATE & SELECT INSTANCES IN ACTIVE VIEW
        // ==================================================================================

        /// <summary>
        /// Selects all FamilyInstance placed in the active view and zooms to fit.
        /// </summary>
        public bool SelectFamilyInstances(UIDocument uiDoc, string familyName, out int selectedCount, out string error)
        {
            selectedCount = 0;
            error = null;

            // Both the UIDocument and its Document must be present before the active view is read.
            if (uiDoc == null || uiDoc.Document == null)
            {
                error = Resources2.Messages.jif();
                return false;
            }

            try
            {
                Document doc = uiDoc.Document;
                // A collector given the active view's id returns only elements visible in that
                // view. Family names are compared ignoring case.
                var placedInViewIds = new FilteredElementCollector(doc, uiDoc.ActiveView.Id)
                    .OfClass(typeof(FamilyInstance))
                    .Cast<FamilyInstance>()
                    .Where(fi => fi.Symbol != null && fi.Symbol.Family != null && string.Equals(fi.Symbol.Family.Name, familyName, StringComparison.OrdinalIgnoreCase))
                    .Select(fi => fi.Id)
                    .ToList();

                // When the active view has none, the whole project is searched, so the selected
                // ids may lie outside the active view.
                if (placedInViewIds.Count == 0)
                {
                    // Fallback search whole project if none in active view
                    placedInViewIds = new FilteredElementCollector(doc)
                        .OfClass(typeof(FamilyInstance))
                        .Cast<FamilyInstance>()
                        .Where(fi => fi.Symbol != null && fi.Symbol.Family != null && string.Equals(fi.Symbol.Family.Name, familyName, StringComparison.OrdinalIgnoreCase))
                        .Select(fi => fi.Id)
                        .ToList();
                }

                if (placedInViewIds.Count > 0)
                {
                    // Select and show them in current view
                    uiDoc.Selection.SetElementIds(placedInViewIds);
                    uiDoc.ShowElements(placedInViewIds);
                    // The count is the number of instances found, whichever of the two searches
                    // found them.
                    selectedCount = placedInViewIds.Count;
                    return true;
                }
                else
                {
                    // The family name is placed between two message parts from
                    // Resources2.Messages.
                    error = Resources2.Messages.jig() + familyName + Resources2.Messages.jih();
                    return false;
                }
            }
            catch (Exception ex)
            {
                error = Resources2.Messages.jii() + ex.Message;
                return false;
            }
        }
    }
}
