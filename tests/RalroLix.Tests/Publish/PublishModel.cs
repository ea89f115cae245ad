/*
 * Builds a small project for publish tests: project information, three sheets with title blocks of
 * set sizes, five further views, and one View/Sheet Set named "Issue 1". The constructor does all
 * the work, calling Sheet for each sheet before adding the views and the set. Tests read the
 * public fields to find the elements they select or expect.
 */
using Autodesk.Revit.DB;

namespace RalroLix.Tests.Publish
{
    /// <summary>
    /// A small project to publish: sheets with title blocks of known sizes, printable and
    /// non-printable views, a View/Sheet Set, sheet parameters and project information.
    /// </summary>
    internal sealed class PublishModel
    {
        /// <summary>
        /// The title and the project information are both "Tower", so naming rules that use either
        /// one give the same text.
        /// </summary>
        public readonly Document Doc = new Document { Title = "Tower" };
        /// <summary>
        /// These are assigned in the constructor in the order A102, A101, A103, so sheet creation
        /// order is not sheet-number order.
        /// </summary>
        public readonly ViewSheet A101, A102, A103;
        public readonly ViewPlan Level1;
        public readonly View3D Model3D;

        public PublishModel()
        {
            Doc.ProjectInformation.Name = "Tower";
            Doc.ProjectInformation.Number = "P-7";

            // Sheet converts millimetres to feet at 304.8 mm per foot. For example, 297 x 420
            // gives a title block about 0.974 x 1.378 ft.
            A102 = Sheet("A102", "Sections", 297, 420);     // A3 portrait
            A101 = Sheet("A101", "Ground Floor", 841, 594); // A1 landscape
            A103 = Sheet("A103", "Details", 1000, 700);     // no standard size
            // Only A101 gets this parameter, so a rule that reads it finds a value on A101 alone.
            A101.SetParameter("Drawn By", "JD");

            // Level 1 and the shaded 3D view are the views that can be printed. The next three are
            // a template, a schedule and a view marked as not printable.
            Level1 = Doc.AddElement(new ViewPlan { Name = "Level 1" });
            Model3D = Doc.AddElement(new View3D { Name = "{3D}", DisplayStyle = DisplayStyle.Shading });
            Doc.AddElement(new ViewPlan { Name = "Plan Template", IsTemplate = true });
            Doc.AddElement(new ViewSchedule { Name = "Door Schedule" });
            Doc.AddElement(new ViewPlan { Name = "Browser", CanBePrinted = false });

            // The set holds one sheet and one plan. The selection test expects exactly these two
            // items to be checked.
            var issue = new ViewSet();
            issue.Insert(A101);
            issue.Insert(Level1);
            Doc.AddElement(new ViewSheetSet { Name = "Issue 1", Views = issue });
        }

        /// <summary>
        /// Adds a sheet with a "Current Revision" of "B" and a title-block instance owned by that
        /// sheet. The block's bounding box starts at (1, 1) ft and measures widthMm x heightMm
        /// converted to feet.
        /// </summary>
        private ViewSheet Sheet(string number, string name, double widthMm, double heightMm)
        {
            var sheet = Doc.AddElement(new ViewSheet { SheetNumber = number, Name = name });
            sheet.AddParameter(BuiltInParameter.SHEET_CURRENT_REVISION, StorageType.String, "B", name: "Current Revision");
            var titleBlock = new FamilyInstance { OwnerViewId = sheet.Id };
            Doc.AddElement(titleBlock);
            // The category is set after AddElement, so the document already holds the instance
            // when it becomes a title block.
            titleBlock.SetCategory(BuiltInCategory.OST_TitleBlocks);
            titleBlock.SetBoundingBox(sheet, new BoundingBoxXYZ(new XYZ(1, 1, 0), new XYZ(1 + widthMm / 304.8, 1 + heightMm / 304.8, 0)));
            return sheet;
        }
    }
}
