/*
 * Type side of Smart Match: finds an element's type, lists the type's parameters, gives a target
 * the source element's type, counts a type's instances and copies parameters from one type to
 * another. Writes change the document, so the caller holds a transaction open.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalroLix.Modify.SmartMatch.Models;

namespace ScheduleExport
{
    public static class TypeMatchHelper
    {
        /// <summary>
        /// The element's type, or null when the element is null or has none.
        /// </summary>
        public static ElementType GetElementType(Document doc, Element element)
        {
            if (doc == null || element == null) return null;
            ElementId typeId = element.GetTypeId();
            if (typeId == null || typeId == ElementId.InvalidElementId) return null;
            return doc.GetElement(typeId) as ElementType;
        }

        /// <summary>
        /// The type's editable parameters, read, ranked and preselected as instance parameters are.
        /// </summary>
        public static List<TypeParameterMatchItem> GetTypeParameterItems(Document doc, ElementType type)
        {
            return ParameterMatcher.CollectParameterMatches(doc, type)
                .Select(p => new TypeParameterMatchItem
                {
                    Name = p.Name,
                    GroupName = p.GroupName,
                    DisplayValue = p.DisplayValue,
                    StorageType = p.StorageType,
                    BuiltInParam = p.BuiltInParam,
                    SharedParamGuid = p.SharedParamGuid,
                    IsRecommended = p.IsRecommended,
                    IsSelected = p.IsSelected,
                    RawValue = p.RawValue
                })
                .ToList();
        }

        /// <summary>
        /// Gives the target the source element's type. A target that already has it, is pinned, or
        /// cannot take it is skipped with the reason.
        /// </summary>
        public static MatchTargetResult ApplyTypeToElement(Document doc, Element source, Element target)
        {
            MatchTargetResult result = new MatchTargetResult
            {
                ElementId = target?.Id,
                ElementName = target?.Name,
                CategoryName = target?.Category?.Name
            };

            ElementId sourceTypeId = source?.GetTypeId();
            if (sourceTypeId == null || sourceTypeId == ElementId.InvalidElementId)
            {
                result.Skipped = true;
                result.Reason = "The source element has no type.";
                return result;
            }

            if (!ParameterHelpers.ValidateElement(target, out string error))
            {
                result.Skipped = true;
                result.Reason = error;
                return result;
            }

            if (target.GetTypeId() == sourceTypeId)
            {
                result.Skipped = true;
                result.Reason = "The target already has the source type.";
                return result;
            }

            if (!target.IsValidType(sourceTypeId))
            {
                result.Skipped = true;
                result.Reason = "The target cannot take the source type.";
                return result;
            }

            target.ChangeTypeId(sourceTypeId);
            result.Success = true;
            result.Reason = "Type changed.";
            return result;
        }

        /// <summary>
        /// Number of elements in the document whose type is the given one.
        /// </summary>
        public static int CountInstancesOfType(Document doc, ElementId typeId)
        {
            if (doc == null || typeId == null) return 0;
            return new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .Count(e => e.GetTypeId() == typeId);
        }

        /// <summary>
        /// Writes the selected parameters of the source type onto the target type.
        /// </summary>
        public static MatchTargetResult ApplyTypeParameters(Document doc, ElementType source, ElementType target, List<TypeParameterMatchItem> items)
        {
            return ParameterMatcher.ApplyParameterMatches(doc, source, target, items?.Cast<ParameterMatchItem>().ToList());
        }
    }
}
