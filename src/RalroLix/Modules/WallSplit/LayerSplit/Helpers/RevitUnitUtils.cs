/*
 * Fixed unit conversions for layer thicknesses (Revit keeps lengths in feet).
 */
namespace RalroLix.Modules.WallSplit.LayerSplit.Helpers
{
    public static class RevitUnitUtils
    {
        private const double MmPerFoot = 304.8;

        public static double FeetToMm(double feet) => feet * MmPerFoot;
    }
}
