/*
 * How FaceMaterialHelpers.GetMatchingFaces picks the faces of an element for a batch paint:
 * faces facing the reference direction, the exterior faces of a wall, or every face.
 */
namespace RalroLix.Modify.SmartMatch.Models
{
    public enum BatchFaceStrategy
    {
        Orientation,
        Exterior,
        AllFaces
    }
}
