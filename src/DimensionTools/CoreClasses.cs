/*
 * Shared plumbing for the dimensioning add-in: unit settings that scale values to and from Revit
 * feet, a result object that collects warnings and errors, lookups of linear dimension styles, a
 * duplicate-and-overlap test for proposed dimensions, ribbon setup for two buttons, a WPF control
 * whose button closes its host window, and an external event handler. A modeless window fills in
 * the handler's settings, callbacks and CurrentAction, then raises the event. Revit later calls
 * Execute in API context, which runs the interior or exterior analysis or creation and passes the
 * result to the matching callback. Execute resets the action to None after each run, so the action
 * must be set again before every raise. The lookup and overlap helpers catch exceptions and return
 * empty, null or false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalroLix.Dimensions.Exterior.Models;
using RalroLix.Dimensions.Interior.Models;

namespace DimensionTools
{
    /// <summary>
    /// Common unit and placement settings for dimensioning runs
    /// </summary>
    public abstract class DimensionUnitSettings
    {
        /// <summary>
        /// The default comes from a resource string and is only a label; it does not change the
        /// conversion factors below.
        /// </summary>
        public string UnitSymbol { get; set; } = Resources2.Messages.UnitSymbolDefault;

        /// <summary>
        /// Multiplier from the user's unit to Revit's internal feet; the default is 1/304.8, so 300
        /// mm becomes about 0.984 ft. It is not tied to FactorFromFeet, so changing one without the
        /// other breaks round trips.
        /// </summary>
        public double FactorToFeet { get; set; } = 0.0032808398950131233;

        /// <summary>
        /// Inverse multiplier: with the defaults, 1 ft times 304.8 gives 304.8 mm.
        /// </summary>
        public double FactorFromFeet { get; set; } = 304.8;

        /// <summary>
        /// Plain multiplication with no rounding or validation; zero stays zero and negative values
        /// stay negative.
        /// </summary>
        public double ConvertToFeet(double value)
        {
            return value * FactorToFeet;
        }

        public double ConvertFromFeet(double value)
        {
            return value * FactorFromFeet;
        }

        /// <summary>
        /// Null until a style is chosen; FindDimensionTypeByName turns it into a DimensionType and
        /// returns null for a null or empty name.
        /// </summary>
        public string SelectedDimensionTypeName { get; set; }

        /// <summary>
        /// Held in the user's unit, not feet; with the defaults, 300 passes through ConvertToFeet
        /// to about 0.984 ft.
        /// </summary>
        public double FirstOffsetValue { get; set; } = 300d;

        public bool AutoAvoidOverlap { get; set; } = true;

        public bool AvoidDuplicateDimensions { get; set; } = true;

        public bool IgnoreFinishes { get; set; }

        /// <summary>
        /// Protected, so only subclasses such as the interior and exterior settings can be
        /// instantiated.
        /// </summary>
        protected DimensionUnitSettings()
        {
        }
    }

    /// <summary>
    /// Outcome of a dimensioning run with its warnings, errors and log
    /// </summary>
    public class OperationResult
    {
        /// <summary>
        /// Starts true and is changed only by AddError; warnings never clear it.
        /// </summary>
        public bool Success { get; set; } = true;

        /// <summary>
        /// Stays in step with Warnings only through AddWarning; adding to the list directly leaves
        /// this count stale.
        /// </summary>
        public int WarningCount { get; set; }

        public List<string> Warnings { get; set; } = new List<string>();

        public List<string> Errors { get; set; } = new List<string>();

        public List<string> LogMessages { get; set; } = new List<string>();

        public void AddWarning(string message)
        {
            Warnings.Add(message);
            WarningCount = Warnings.Count;
        }

        /// <summary>
        /// A single error marks the whole run as failed, and nothing on this class sets Success
        /// back to true.
        /// </summary>
        public void AddError(string message)
        {
            Errors.Add(message);
            Success = false;
        }
    }

    /// <summary>
    /// Looks up linear dimension types in a document
    /// </summary>
    public static class DimensionTypeFinder
    {
        /// <summary>
        /// Returns linear style names sorted alphabetically, without duplicates or empty names. A
        /// null document or any collector exception gives an empty list instead of an exception.
        /// </summary>
        public static List<string> GetDimensionTypeNames(Document doc)
        {
            if (doc == null)
                return new List<string>();

            try
            {
                return new FilteredElementCollector(doc)
                    .OfClass(typeof(DimensionType))
                    .Cast<DimensionType>()
                    .Where(t => t.StyleType == DimensionStyleType.Linear)
                    .Select(t => t.Name)
                    .Where(n => !string.IsNullOrEmpty(n))
                    .Distinct()
                    .OrderBy(n => n)
                    .ToList();
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Matches the name exactly and with case sensitivity among linear styles; if several share
        /// a name, the first one the collector yields wins. Returns null for missing input, no
        /// match or an exception.
        /// </summary>
        public static DimensionType FindDimensionTypeByName(Document doc, string name)
        {
            if (doc == null || string.IsNullOrEmpty(name))
                return null;

            try
            {
                return new FilteredElementCollector(doc)
                    .OfClass(typeof(DimensionType))
                    .Cast<DimensionType>()
                    .FirstOrDefault(t => t.StyleType == DimensionStyleType.Linear && t.Name == name);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Used when no style was chosen; "first" follows collector order, not name order.
        /// </summary>
        public static DimensionType FindFirstLinearDimensionType(Document doc)
        {
            if (doc == null)
                return null;

            try
            {
                return new FilteredElementCollector(doc)
                    .OfClass(typeof(DimensionType))
                    .Cast<DimensionType>()
                    .FirstOrDefault(t => t.StyleType == DimensionStyleType.Linear);
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Checks reference sets and detects dimensions that already exist in a view
    /// </summary>
    public static class DimensionOverlapChecker
    {
        /// <summary>
        /// Both tolerances are in the units of the values passed in; for Revit geometry that is
        /// feet, so 0.05 is about 15 mm.
        /// </summary>
        private const double SumTolerance = 0.01;
        private const double OverlapTolerance = 0.05;

        /// <summary>
        /// Example: values 1.0, 2.0 and 3.005 against an expected 6.0 give a sum of 6.005 and a
        /// difference of 0.005, which is within 0.01, so the result is true. An empty list sums to
        /// 0.
        /// </summary>
        public static bool IsSumWithinTolerance(List<double> values, double expected, out double sum, out double difference)
        {
            sum = values.Sum();
            difference = Math.Abs(sum - expected);
            return difference <= SumTolerance;
        }

        /// <summary>
        /// A dimension needs at least two references; error is set only on failure and stays null
        /// otherwise.
        /// </summary>
        public static bool TryValidateReferences(ReferenceArray references, out string error)
        {
            error = null;
            if (references == null || references.Size < 2)
            {
                error = Resources2.Messages.DimRefsTooFew;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true when a linear dimension already in the view has exactly the same set of
        /// references. If a bound line is given, that dimension must also be parallel, lie on the
        /// same line within tolerance and overlap along its length. Any failure returns false, so
        /// the caller goes on and creates the dimension.
        /// </summary>
        public static bool HasOverlappingDimension(Document doc, View view, ReferenceArray references, Line line)
        {
            if (doc == null || view == null || references == null || references.Size < 2)
                return false;

            try
            {
                List<Dimension> existingDimensions = new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(Dimension))
                    .Cast<Dimension>()
                    .Where(d => d.DimensionShape == DimensionShape.Linear)
                    .ToList();

                // References are compared through their stable string form because Reference
                // objects from separate queries are not the same instances.
                var newKeys = new HashSet<string>();
                foreach (Reference reference in references)
                {
                    if (reference == null)
                        continue;
                    string key = reference.ConvertToStableRepresentation(doc);
                    if (!string.IsNullOrEmpty(key))
                        newKeys.Add(key);
                }

                // Null or unconvertible references can leave fewer than two keys, and then there
                // is nothing meaningful to match.
                if (newKeys.Count < 2)
                    return false;

                foreach (Dimension dimension in existingDimensions)
                {
                    // A failure while reading one existing dimension only skips that dimension;
                    // the loop goes on with the rest.
                    try
                    {
                        ReferenceArray existingReferences = dimension.References;
                        // The cheap count check runs before the costly key conversion; both sizes
                        // include any null entries.
                        if (existingReferences == null || existingReferences.Size != references.Size)
                            continue;

                        var existingKeys = new HashSet<string>();
                        foreach (Reference reference in existingReferences)
                        {
                            if (reference == null)
                                continue;
                            string key = reference.ConvertToStableRepresentation(doc);
                            if (!string.IsNullOrEmpty(key))
                                existingKeys.Add(key);
                        }

                        // Set equality ignores order, so a chain picked left to right matches the
                        // same chain picked right to left.
                        if (!newKeys.SetEquals(existingKeys))
                            continue;

                        // Same references and no line to compare against: treat as duplicate
                        if (line == null || !line.IsBound)
                            return true;

                        // An existing dimension without a bound line is skipped, not treated as a
                        // duplicate.
                        Line existingLine = DimensionGeometry.GetDimensionLine(dimension, doc.ActiveView);
                        if (existingLine == null || !existingLine.IsBound)
                            continue;

                        XYZ direction = line.Direction.Normalize();
                        XYZ existingDirection = existingLine.Direction.Normalize();
                        // A dot product magnitude of at least 0.999 means the lines are within
                        // about 2.6 degrees of parallel; because of Math.Abs, opposite directions
                        // also pass.
                        if (Math.Abs(direction.DotProduct(existingDirection)) < 0.999)
                            continue;

                        // The in-plane perpendicular to the new line is built from X and Y only,
                        // so any Z offset between the lines is ignored.
                        XYZ normal = new XYZ(-direction.Y, direction.X, 0d).Normalize();
                        XYZ start = line.GetEndPoint(0);
                        XYZ end = line.GetEndPoint(1);
                        XYZ existingStart = existingLine.GetEndPoint(0);
                        XYZ existingEnd = existingLine.GetEndPoint(1);

                        XYZ midpoint = (start + end) * 0.5;
                        XYZ existingMidpoint = (existingStart + existingEnd) * 0.5;
                        // This is the midpoint offset across the line direction. Dimensions more
                        // than 0.05 apart sit on different lines, as staggered chains do.
                        if (Math.Abs((existingMidpoint - midpoint).DotProduct(normal)) > OverlapTolerance)
                            continue;

                        // Both lines are projected onto the new line's direction to get
                        // one-dimensional intervals. Example: the new line spans 0 to 10 and the
                        // existing one 9.9 to 20; the overlap is 10 − 9.9 = 0.1, which exceeds
                        // 0.05, so it counts. Ends that only touch give 0 and do not count.
                        double min = Math.Min(start.DotProduct(direction), end.DotProduct(direction));
                        double max = Math.Max(start.DotProduct(direction), end.DotProduct(direction));
                        double existingMin = Math.Min(existingStart.DotProduct(direction), existingEnd.DotProduct(direction));
                        double existingMax = Math.Max(existingStart.DotProduct(direction), existingEnd.DotProduct(direction));

                        if (Math.Min(max, existingMax) - Math.Max(min, existingMin) > OverlapTolerance)
                            return true;
                    }
                    catch
                    {
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike TryValidateReferences, this also rejects an array that holds a null entry; an
        /// empty array returns false.
        /// </summary>
        public static bool AreReferencesValid(ReferenceArray references)
        {
            if (references == null)
                return false;

            foreach (object item in references)
            {
                if ((Reference)item == null)
                    return false;
            }

            return references.Size >= 2;
        }
    }

    /// <summary>
    /// Revit ribbon panel helper for the dimensioning buttons
    /// Creates exactly two push buttons
    /// </summary>
    public static class RibbonPanelBuilder
    {
        #region Ribbon Panel Creation

        /// <summary>
        /// Creates (or reuses) the ribbon panel and adds two push buttons to it
        /// </summary>
        /// <param name="application">Revit UI controlled application</param>
        /// <param name="tabName">Name of the Revit tab to create the panel in</param>
        /// <param name="assemblyPath">Path to the executing assembly</param>
        /// <returns>The created ribbon panel or null if failed</returns>
        public static RibbonPanel AddRibbonButtons(UIControlledApplication application, string tabName, string assemblyPath)
        {
            // Returning null lets startup go on without the panel.
            if (application == null)
                return null;

            RibbonPanel panel = null;
            // If creation throws, for example because the panel already exists, the panel with the
            // same resource name is reused; if none matches, the method returns null.
            try
            {
                // Create the ribbon panel
                panel = application.CreateRibbonPanel(tabName, Resources2.Messages.Lib_RB_Tab01);
            }
            catch
            {
                // Panel might already exist, try to find it
                var panels = application.GetRibbonPanels(tabName);
                foreach (var p in panels)
                {
                    if (p.Name == Resources2.Messages.Lib_RB_Tab01)
                    {
                        panel = p;
                        break;
                    }
                }
            }

            if (panel == null)
                return null;

            // The fourth argument is the full class name of the command that Revit loads from
            // assemblyPath when the button is clicked, so it must name an IExternalCommand in that
            // assembly.
            var interiorButtonData = new PushButtonData(
                Resources2.Messages.Lib_RB_Btn01N,
                Resources2.Messages.Lib_RB_Btn01T,
                assemblyPath,
                Resources2.Messages.Lib_RB_Btn01C
            )
            {
                ToolTip = Resources2.Messages.Lib_RB_Btn01H,
                LargeImage = LoadBitmapSource(Resources2.Messages.Lib_RB_Btn01P),
                Image = LoadBitmapSource(Resources2.Messages.Lib_RB_Btn01S)
            };
            // The interior button is added first, so it appears before the exterior one on the
            // panel.
            panel.AddItem(interiorButtonData);

            // Built the same way as the interior button from the second set of resource strings.
            // If LoadBitmapSource returns null, the button simply has no image for that size.
            var exteriorButtonData = new PushButtonData(
                Resources2.Messages.Lib_RB_Btn02N,
                Resources2.Messages.Lib_RB_Btn02T,
                assemblyPath,
                Resources2.Messages.Lib_RB_Btn02C
            )
            {
                ToolTip = Resources2.Messages.Lib_RB_Btn02H,
                LargeImage = LoadBitmapSource(Resources2.Messages.Lib_RB_Btn02P),
                Image = LoadBitmapSource(Resources2.Messages.Lib_RB_Btn02S)
            };
            panel.AddItem(exteriorButtonData);

            return panel;
        }

        #endregion

        #region Image Loading

        /// <summary>
        /// Loads a PNG image from embedded resources for ribbon buttons
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapImage LoadBitmapSource(string resourcePath)
        {
            try
            {
                // The argument must be the full manifest name of a resource embedded in this
                // assembly; a wrong name gives a null stream and a null image.
                using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePath))
                {
                    if (stream == null) return null;
                    
                    var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                    bitmap.BeginInit();
                    bitmap.StreamSource = stream;
                    // OnLoad decodes the whole image during EndInit, which is why the stream can
                    // be disposed when the using block ends.
                    bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    return bitmap;
                }
            }
            catch
            {
                return null;
            }
        }

        #endregion
    }
}

namespace RalroLix.Dimensions.Interior
{
    using RalroLix.Dimensions.Interior.Models;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Media.Imaging;
    using System.Windows.Shapes;
    using System.Windows.Controls.Primitives;
    using System.Windows;

    /// <summary>
    /// Interaction logic for InteriorDimensionsView.xaml
    /// </summary>
    public partial class InteriorDimensionsView : UserControl
    {
        /// <summary>
        /// InitializeComponent loads the XAML and connects the button's Click to BtnCancel_Click.
        /// </summary>
        public InteriorDimensionsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Constructor with ViewModel
        /// </summary>
        public InteriorDimensionsView(InteriorDimensionsViewModel vm) : this()
        {
            // The XAML bindings resolve against this view model.
            DataContext = vm;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Close the parent window
            Window window = Window.GetWindow(this);
            // GetWindow gives null when the control is not hosted in a window, so the close is
            // null-conditional.
            window?.Close();
        }
    }
}

namespace DimensionTools
{
    /// <summary>
    /// External event handler for executing commands from modeless windows
    /// </summary>
    public class DimensionAnalysisHandler : IExternalEventHandler
    {
        /// <summary>
        /// The window sets these settings and callbacks before raising the external event; Execute
        /// reads them later on Revit's API thread.
        /// </summary>
        private RalroLix.Dimensions.Interior.Models.InteriorDimensionSettings _interiorSettings;
        private RalroLix.Dimensions.Exterior.Models.ExteriorDimensionSettings _exteriorSettings;
        private Action<RalroLix.Dimensions.Interior.Models.InteriorAnalysisResult> _onInteriorResult;
        private Action<RalroLix.Dimensions.Exterior.Models.ExteriorAnalysisResult> _onExteriorResult;

        /// <summary>
        /// Chooses the work for the next Execute. It is reset to None after each run, and None
        /// matches no case, so Execute then does only the license check.
        /// </summary>
        public AnalysisAction CurrentAction { get; set; }
        public RalroLix.Dimensions.Interior.Models.InteriorDimensionSettings InteriorSettings
        {
            get => _interiorSettings;
            set => _interiorSettings = value;
        }

        public RalroLix.Dimensions.Exterior.Models.ExteriorDimensionSettings ExteriorSettings
        {
            get => _exteriorSettings;
            set => _exteriorSettings = value;
        }

        public Action<RalroLix.Dimensions.Interior.Models.InteriorAnalysisResult> OnInteriorResult
        {
            get => _onInteriorResult;
            set => _onInteriorResult = value;
        }

        public Action<RalroLix.Dimensions.Exterior.Models.ExteriorAnalysisResult> OnExteriorResult
        {
            get => _onExteriorResult;
            set => _onExteriorResult = value;
        }

        /// <summary>
        /// Runs in Revit's API context, where model changes are allowed. With no active document it
        /// returns before the try, so CurrentAction keeps its value.
        /// </summary>
        public void Execute(UIApplication app)
        {
            if (app == null || app.ActiveUIDocument == null)
                return;

            UIDocument uiDoc = app.ActiveUIDocument;
            Document doc = uiDoc.Document;

            try
            {
                // Runs before any action; if it throws, the error box is shown and no analysis or
                // creation takes place.
                Licensing.LicenseGuard2.EnsureLicensed();

                switch (CurrentAction)
                {
                    case AnalysisAction.RunInterior:
                        // Analysis and creation share one result type, so the window gets both
                        // through OnInteriorResult; if the callback is null, the result is
                        // dropped.
                        var result = DimensionAnalyzer.AnalyzeInterior(doc, uiDoc, InteriorSettings);
                        OnInteriorResult?.Invoke(result);
                        break;

                    // The Staggered actions call CreateDimensions instead of an analysis method.
                    case AnalysisAction.RunInteriorStaggered:
                        var resultStaggered = DimensionAnalyzer.CreateDimensions(doc, uiDoc, InteriorSettings);
                        OnInteriorResult?.Invoke(resultStaggered);
                        break;

                    case AnalysisAction.RunExterior:
                        var extResult = ExteriorDimensionService.AnalyzeExterior(doc, uiDoc, ExteriorSettings);
                        OnExteriorResult?.Invoke(extResult);
                        break;

                    case AnalysisAction.RunExteriorStaggered:
                        var extResultStaggered = ExteriorDimensionService.CreateDimensions(doc, uiDoc, ExteriorSettings);
                        OnExteriorResult?.Invoke(extResultStaggered);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Errors go to a message box instead of the callbacks, so the window receives no
                // result when a run fails.
                System.Windows.MessageBox.Show(string.Format(Resources2.Messages.ExtHanWinError, ex.Message), Resources2.Messages.ExtHanWinTitle, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                // Runs after both success and failure, so an old action cannot repeat on the next
                // raise.
                CurrentAction = AnalysisAction.None;
            }
        }

        public string GetName()
        {
            // Revit uses this name to identify the handler; it comes from resources.
            return Resources2.Messages.ExtHanWinN;
        }
    }
}
