/*
 * Sets up a fresh document for the lintel tests and exposes its key elements as properties, so
 * assertions can refer to them by id. Each test creates its own instance, so lintels made in one
 * test never appear in another. Settings() gives the default lintel options, and Lintels() returns
 * only instances of the lintel type.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RalroLix.Lintels.Models;

namespace RalroLix.Tests.Lintels
{
    /// <summary>
    /// A 30 ft wall along X (0.8 ft thick) holding a 3 ft door at x 5 (head 7 ft), a 4 ft window at
    /// x 12 (head 7 ft) with a framing beam already over it, and a rectangular wall opening from x 20
    /// to 22 (head 6 ft); a curtain wall holds another door. Framing type "Lintel Concrete : 200x250"
    /// is not yet active.
    /// </summary>
    internal sealed class LintelModel
    {
        /// <summary>
        /// Feet per millimetre, because the model works in feet; for example, 200 mm becomes 200 *
        /// Mm ≈ 0.656 ft.
        /// </summary>
        public const double Mm = 1 / 304.8;

        public Document Doc { get; } = new Document();
        public UIApplication UiApp { get; }
        public UIDocument UiDoc => UiApp.ActiveUIDocument;
        public Level Level0 { get; }
        public Wall Wall { get; }
        public FamilyInstance Door { get; }
        public FamilyInstance Window { get; }
        public Opening Opening { get; }
        public FamilyInstance ExistingBeam { get; }
        public FamilySymbol LintelSymbol { get; }

        public LintelModel()
        {
            // The level and the active plan view are added before the UIApplication is built from
            // the document. UiDoc reads ActiveUIDocument through it on every access.
            Level0 = Doc.AddElement(new Level { Name = "Level 0", Elevation = 0 });
            Doc.ActiveView = Doc.AddElement(new ViewPlan { Name = "Plan 0" });
            UiApp = new UIApplication(Doc);

            var basic = Doc.AddElement(new WallType { Name = "Wall 250", Kind = WallKind.Basic, Width = 0.8 });
            var curtain = Doc.AddElement(new WallType { Name = "Curtain", Kind = WallKind.Curtain });
            // The wall runs from x 0 to 30 along the X axis at y 0 and is 10 ft high. The lintel
            // end points are checked against this axis.
            Wall = Wall.Create(Doc, Line.CreateBound(XYZ.Zero, new XYZ(30, 0, 0)), basic.Id, Level0.Id, 10, 0, false, false);
            Wall curtainWall = Wall.Create(Doc, Line.CreateBound(new XYZ(0, 10, 0), new XYZ(10, 10, 0)), curtain.Id, Level0.Id, 10, 0, false, false);

            FamilySymbol doorSymbol = AddSymbol("Door", "900x2100", BuiltInCategory.OST_Doors, true);
            // Widths are set on the types in feet, so around their placement points the door spans
            // x 3.5 to 6.5 and the window spans x 10 to 14.
            doorSymbol.SetParameter(BuiltInParameter.DOOR_WIDTH, 3.0);
            FamilySymbol windowSymbol = AddSymbol("Window", "1200x1200", BuiltInCategory.OST_Windows, true);
            windowSymbol.SetParameter(BuiltInParameter.WINDOW_WIDTH, 4.0);

            Door = Doc.Create.NewFamilyInstance(new XYZ(5, 0, 0), doorSymbol, Wall, Level0, StructuralType.NonStructural);
            Door.SetParameter(BuiltInParameter.INSTANCE_HEAD_HEIGHT_PARAM, 7.0);
            // The window's point sits 3 ft up the wall; its head height is set separately, to 7
            // ft.
            Window = Doc.Create.NewFamilyInstance(new XYZ(12, 0, 3), windowSymbol, Wall, Level0, StructuralType.NonStructural);
            Window.SetParameter(BuiltInParameter.INSTANCE_HEAD_HEIGHT_PARAM, 7.0);
            // The corners give a span 2 ft wide, centred at x 21, with its top at 6 ft, which is
            // where the test expects its lintel.
            Opening = Doc.Create.NewOpening(Wall, new XYZ(20, 0, 2), new XYZ(22, 0, 6));
            // This door uses the same symbol and head height as the main door but is hosted on the
            // curtain wall.
            Doc.Create.NewFamilyInstance(new XYZ(5, 10, 0), doorSymbol, curtainWall, Level0, StructuralType.NonStructural)
                .SetParameter(BuiltInParameter.INSTANCE_HEAD_HEIGHT_PARAM, 7.0);

            FamilySymbol plainBeam = AddSymbol("Steel Beam", "IPE200", BuiltInCategory.OST_StructuralFraming, true);
            // The beam runs from x 10 to 14 at 7.2 ft, matching the window's width just above its
            // 7 ft head. Its type is not the lintel type, so Lintels() leaves it out.
            ExistingBeam = Doc.Create.NewFamilyInstance(Line.CreateBound(new XYZ(10, 0, 7.2), new XYZ(14, 0, 7.2)), plainBeam, Level0, StructuralType.Beam);
            // The box is set explicitly: it spans the wall's 0.8 ft thickness and reaches down to
            // 6.5 ft, overlapping the zone over the window.
            ExistingBeam.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(10, -0.4, 6.5), Max = new XYZ(14, 0.4, 7.2) };
            // The type is created inactive so a test can check that creating lintels activates it.
            LintelSymbol = AddSymbol("Lintel Concrete", "200x250", BuiltInCategory.OST_StructuralFraming, false);
        }

        /// <summary>
        /// Adds a new family and one named symbol of the given category; active sets the symbol's
        /// IsActive flag.
        /// </summary>
        private FamilySymbol AddSymbol(string family, string name, BuiltInCategory category, bool active)
        {
            var fam = Doc.AddElement(new Family { Name = family });
            var symbol = Doc.AddElement(new FamilySymbol { Name = name, Family = fam, IsActive = active });
            symbol.SetCategory(category);
            return symbol;
        }

        /// <summary>The settings the lintels window starts from, in millimetres.</summary>
        public static LintelSettingsModel Settings() => new LintelSettingsModel
        {
            Scope = LintelScope.EntireProject,
            SelectedBeamType = "Lintel Concrete : 200x250",
            BearingLengthMm = 200,
            VerticalOffsetMm = 100
        };

        /// <summary>
        /// Matching by symbol id excludes the existing steel beam, which is also structural
        /// framing.
        /// </summary>
        public List<FamilyInstance> Lintels() => new FilteredElementCollector(Doc)
            .OfCategory(BuiltInCategory.OST_StructuralFraming).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
            .Where(f => f.Symbol.Id == LintelSymbol.Id).ToList();
    }
}
