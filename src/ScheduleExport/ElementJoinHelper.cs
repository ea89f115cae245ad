/*
 * Joins a lintel's geometry to its host wall through JoinGeometryUtils and leaves existing joins
 * untouched.
 */
using System;
using Autodesk.Revit.DB;

namespace ScheduleExport
{
    public static class ElementJoinHelper
    {
        /// <summary>
        /// Attempts to join the geometry of the two given elements, e.g. a generated lintel and its host wall.
        /// </summary>
        public static bool TryJoinElements(Document doc, Element lintel, Element host)
        {
            if (doc == null || lintel == null || host == null)
                return false;

            try
            {
                // Check if already joined to avoid redundant/overlapping joins
                if (!JoinGeometryUtils.AreElementsJoined(doc, lintel, host))
                {
                    JoinGeometryUtils.JoinGeometry(doc, lintel, host);
                    // True only when a new join was made. An existing join, null input or a thrown
                    // exception all return false.
                    return true;
                }
            }
            catch (Exception)
            {
                // Fall back quietly to avoid disrupting overall placement if elements are 
                // incompatible, hidden, or otherwise cannot join.
                return false;
            }

            return false;
        }
    }
}
