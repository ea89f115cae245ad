/*
 * Builds the list of wall-hosted door, window and opening elements to process. It turns the
 * settings toggles into a category list, gathers candidates for the chosen scope (current
 * selection, active view or whole project), then keeps only elements whose host is a Wall of
 * neither curtain nor stacked kind. An exception while gathering stops collection but keeps what
 * was already found. IsWallHostedOpening is the shared final filter and is public, so it can also
 * check single elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Licensing;
using RalroLix.Lintels.Models;

namespace App.FamilyAnalysis
{
    /// <summary>
    /// Nástroj pro sběr rodin dveří, oken a otvorů pro nadrazí v závislosti na zvoleném rozsahu.
    /// </summary>
    public static class OpeningCollector
    {
        /// <summary>
        /// Shromáždí prvky otvorů ve stěnách podle aktuálního nastavení rozsahu a přepínačů.
        /// </summary>
        public static List<Element> CollectOpenings(Document doc, UIDocument? uiDoc, LintelSettingsModel settings)
        {
            var collected = new List<Element>();
            // A null document or null settings give an empty list.
            if (doc == null || settings == null)
                return collected;

            var openingCategories = new List<BuiltInCategory>();
            if (settings.IncludeDoors)
                openingCategories.Add(BuiltInCategory.OST_Doors);
            if (settings.IncludeWindows)
                openingCategories.Add(BuiltInCategory.OST_Windows);
            if (settings.IncludeWallOpenings)
            {
                // The wall-openings toggle adds both the rectangular wall-opening category and
                // Generic Model. Generic model family instances are therefore collected and kept
                // only if the final filter finds a wall host.
                openingCategories.Add(BuiltInCategory.OST_SWallRectOpening);
                openingCategories.Add(BuiltInCategory.OST_GenericModel);
            }

            List<Element> targetElements = new List<Element>();

            try
            {
                LintelScope scope = settings.Scope;
                switch (scope)
                {
                    case LintelScope.CurrentSelection:
                        if (uiDoc != null && uiDoc.Selection != null)
                        {
                            // In the selection scope, family instances must belong to an enabled
                            // category. Native Opening objects are accepted only when wall
                            // openings are enabled and the host is a Wall. Anything else in the
                            // selection is skipped without a message.
                            var selectedIds = uiDoc.Selection.GetElementIds();
                            if (selectedIds != null)
                            {
                                foreach (var id in selectedIds)
                                {
                                    if (id == null || id == ElementId.InvalidElementId)
                                        continue;

                                    Element element = doc.GetElement(id);
                                    if (element == null || !element.IsValidObject)
                                        continue;

                                    // Pokud je to rodina (dvere/okno) je to FamilyInstance
                                    if (element is FamilyInstance fi)
                                    {
                                        if (IsOpeningFamilyCategory(fi, openingCategories))
                                        {
                                            targetElements.Add(fi);
                                        }
                                    }
                                    // Pokud je to nativni wall opening
                                    else if (settings.IncludeWallOpenings && element is Opening op)
                                    {
                                        if (op.Host is Wall)
                                        {
                                            targetElements.Add(op);
                                        }
                                    }
                                }
                            }
                        }
                        break;

                    case LintelScope.CurrentView:
                        if (doc.ActiveView != null)
                        {
                            foreach (var category in openingCategories)
                            {
                                // The view-scoped collector returns only elements visible in the
                                // active view. OfClass(FamilyInstance) excludes family types from
                                // the category match.
                                var collector = new FilteredElementCollector(doc, doc.ActiveView.Id)
                                                .OfCategory(category)
                                                .OfClass(typeof(FamilyInstance));

                                foreach (FamilyInstance fi in collector.Cast<FamilyInstance>())
                                {
                                    if (fi != null && fi.IsValidObject)
                                    {
                                        targetElements.Add(fi);
                                    }
                                }
                            }

                            if (settings.IncludeWallOpenings)
                            {
                                // Native openings are gathered by class, not category, and only
                                // those hosted in a Wall are kept.
                                var openCollector = new FilteredElementCollector(doc, doc.ActiveView.Id)
                                                    .OfClass(typeof(Opening));

                                foreach (Opening op in openCollector.Cast<Opening>())
                                {
                                    if (op != null && op.IsValidObject && op.Host is Wall)
                                    {
                                        targetElements.Add(op);
                                    }
                                }
                            }
                        }
                        break;

                    case LintelScope.EntireProject:
                        foreach (var category in openingCategories)
                        {
                            // Without a view id, the collector covers every instance in the
                            // document.
                            var collector = new FilteredElementCollector(doc)
                                            .OfCategory(category)
                                            .OfClass(typeof(FamilyInstance));

                            foreach (FamilyInstance fi in collector.Cast<FamilyInstance>())
                            {
                                if (fi != null && fi.IsValidObject)
                                {
                                    targetElements.Add(fi);
                                }
                            }
                        }

                        if (settings.IncludeWallOpenings)
                        {
                            var openCollector = new FilteredElementCollector(doc)
                                                .OfClass(typeof(Opening));

                            foreach (Opening op in openCollector.Cast<Opening>())
                            {
                                if (op != null && op.IsValidObject && op.Host is Wall)
                                {
                                    targetElements.Add(op);
                                }
                            }
                        }
                        break;
                }
            }
            catch
            {
                // Ignorovat kolektor chyby, muzeme pokracovat s nalezenymi prvky
            }

            // Odfiltrovani otvoru obsazenych v obvodovych plastich nebo vrstvenych stenach
            foreach (var element in targetElements)
            {
                // An exception while checking one element only drops that element.
                try
                {
                    if (IsWallHostedOpening(element))
                    {
                        collected.Add(element);
                    }
                }
                catch { }
            }

            return collected;
        }

        /// <summary>
        /// Overi, zda rodina patri do pozadovanych OST kategorii.
        /// </summary>
        private static bool IsOpeningFamilyCategory(FamilyInstance fi, List<BuiltInCategory> allowedCategories)
        {
            // Elements without a category are rejected before conversion.
            if (fi == null || !fi.IsValidObject || fi.Category == null || fi.Category.Id == null)
                return false;

            try
            {
                // The category id is converted to its BuiltInCategory value, so only categories in
                // the enabled list match. A failed conversion returns false.
                var builtIn = (BuiltInCategory)ElementIdConverter.GetValue(fi.Category.Id);
                return allowedCategories.Contains(builtIn);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Podminka: prvek musi byt hostovan ve stene, ktera neni obvodovym plastem ani vrstvenou stenou.
        /// Jinak vraci false a prvek se preskoci.
        /// </summary>
        public static bool IsWallHostedOpening(Element element)
        {
            // Returns true only for a FamilyInstance or Opening whose host is a valid Wall whose
            // type kind is not Curtain or Stacked. A wall with no WallType also passes, and any
            // exception returns false.
            if (element == null || !element.IsValidObject)
                return false;

            try
            {
                Wall? hostWall = null;

                if (element is FamilyInstance fi)
                {
                    hostWall = fi.Host as Wall;
                }
                else if (element is Opening op)
                {
                    hostWall = op.Host as Wall;
                }

                if (hostWall == null || !hostWall.IsValidObject)
                    return false;

                // Obvodove plaste a vrstvene steny se preskakuji.
                if (hostWall.WallType != null)
                {
                    if (hostWall.WallType.Kind == WallKind.Curtain)
                        return false;

                    if (hostWall.WallType.Kind == WallKind.Stacked)
                        return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
