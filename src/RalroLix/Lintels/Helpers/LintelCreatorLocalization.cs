/*
 * Texts of the lintel tool. The tool passes its English texts and format strings through GetText,
 * which returns them as they are (English is the only language here).
 */
namespace RalroLix.Lintels.Helpers
{
    public static class LintelCreatorLocalization
    {
        public static string GetText(string text) => text;

        public static string NoActiveDocument => "No active document.";
        public static string DoorLower => "door";
        public static string WindowLower => "window";
        /// <summary>Found in the comment LintelMarking writes ("OpeningId=..."), so marked lintels are recognised.</summary>
        public static string OpeningLower => "opening";
        public static string OpeningUpper => "Opening";
    }
}
