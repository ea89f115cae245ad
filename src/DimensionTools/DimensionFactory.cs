/*
 * Creates one linear dimension in a view inside the caller's open transaction, and the failure
 * preprocessor those transactions use. CreateDimension never throws: a failure gives null and the
 * reason in error. The preprocessor deletes warnings (for example about dimensions that Revit
 * finds odd) so that they do not stop the commit; errors are left for Revit to handle.
 */
using System;
using Autodesk.Revit.DB;

namespace DimensionTools
{
    public static class DimensionFactory
    {
        /// <summary>
        /// With a null dimensionType the document's default linear style is used.
        /// </summary>
        public static Dimension CreateDimension(Document doc, View view, Line line, ReferenceArray references, DimensionType dimensionType, out string error)
        {
            error = null;
            if (doc == null || view == null || line == null)
            {
                error = "No document, view or dimension line.";
                return null;
            }

            if (!DimensionOverlapChecker.TryValidateReferences(references, out error))
                return null;

            try
            {
                Dimension dimension = dimensionType != null
                    ? doc.Create.NewDimension(view, line, references, dimensionType)
                    : doc.Create.NewDimension(view, line, references);
                if (dimension == null)
                    error = "Revit created no dimension.";
                return dimension;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }
    }

    /// <summary>
    /// Deletes every warning of the transaction and lets it go on, as the lintel transactions do.
    /// </summary>
    public class FailureWarningPreprocessor : App.FamilyAnalysis.WarningRemover
    {
    }
}
