/*
 * Collects the editable parameters of a source element into ranked, preselected match items, then
 * writes the selected items onto one target element and summarises the outcome.
 * CollectParameterMatches stores each value by storage type, so writing needs no further reads of
 * the source. ApplyParameterMatches sorts the selected items into write tiers, finds each target
 * parameter through ParameterHelpers, writes it and counts successes and failures. Every result
 * ends either Success or Skipped. Writes go through Parameter.Set, so the caller must have a
 * transaction open on the document.
 */
using Autodesk.Revit.DB;
using RalroLix.Modify.SmartMatch.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ScheduleExport
{
    /// <summary>
    /// 智能参数匹配核心算法工具类。
    /// </summary>
    public static class ParameterMatcher
    {
        /// <summary>
        /// 枚举并读取构件的参数。
        /// </summary>
        public static List<ParameterMatchItem> CollectParameterMatches(Document doc, Element element)
        {
            List<ParameterMatchItem> items = new List<ParameterMatchItem>();
            // A null document or element yields an empty list rather than an exception.
            if (doc == null || element == null) return items;

            // 枚举参数
            foreach (Parameter param in element.Parameters)
            {
                // Read-only, valueless, id-like and ignored built-in parameters never become
                // items, so every item has a stored value to copy.
                if (!ParameterHelpers.IsParameterEditable(param)) continue;

                // 取分组名称
                string groupName = ParameterHelpers.GetParameterGroup(param);
                // 判断推荐
                bool isRecommended = ParameterHelpers.IsCoreParameter(param);

                // INVALID stays when the definition is not an InternalDefinition, and
                // FindMatchingParameter then skips its built-in lookup stage.
                BuiltInParameter bip = BuiltInParameter.INVALID;
                if (param.Definition is InternalDefinition internalDef)
                {
                    bip = internalDef.BuiltInParameter;
                }

                // Guid.Empty marks a non-shared parameter and turns off the GUID lookup stage
                // later.
                Guid sharedGuid = Guid.Empty;
                if (param.IsShared)
                {
                    sharedGuid = param.GUID;
                }

                // The value is boxed by storage type: double in internal units, int, string or
                // ElementId. Any other storage type leaves it null, and the write step then counts
                // that item as failed.
                object raw = null;
                switch (param.StorageType)
                {
                    case StorageType.Double: raw = param.AsDouble(); break;
                    case StorageType.Integer: raw = param.AsInteger(); break;
                    case StorageType.String: raw = param.AsString(); break;
                    case StorageType.ElementId: raw = param.AsElementId(); break;
                }

                // Recommended items start selected, so by default the selection is exactly the
                // core parameters.
                ParameterMatchItem item = new ParameterMatchItem
                {
                    Name = param.Definition.Name,
                    GroupName = groupName,
                    StorageType = param.StorageType,
                    BuiltInParam = bip,
                    SharedParamGuid = sharedGuid,
                    IsRecommended = isRecommended,
                    IsSelected = isRecommended,
                    RawValue = raw,
                    DisplayValue = ParameterHelpers.GetParameterDisplayValue(doc, param)
                };
                items.Add(item);
            }

            // Recommended items come first, because true sorts before false in descending order,
            // then group name, then parameter name.
            return items
                .OrderByDescending(a => a.IsRecommended)
                .ThenBy(a => a.GroupName)
                .ThenBy(a => a.Name)
                .ToList();
        }

        /// <summary>
        /// 将源构件参数值写入目标构件。
        /// </summary>
        public static MatchTargetResult ApplyParameterMatches(Document doc, Element source, Element target, List<ParameterMatchItem> selectedParams)
        {
            // Success and Skipped both start false, and every return path below sets exactly one
            // of them.
            MatchTargetResult result = new MatchTargetResult
            {
                ElementId = target.Id,
                ElementName = target.Name,
                CategoryName = target.Category?.Name ?? "未知分类",
                Success = false,
                Skipped = false
            };

            // 校验选中参数
            if (selectedParams == null || selectedParams.Count == 0)
            {
                result.Skipped = true;
                result.Reason = "未装配任何参数";
                return result;
            }

            // 校验目标构件是否可写
            string writeError;
            // Null, deleted and pinned targets are refused, and the helper's message becomes the
            // reason.
            if (!ParameterHelpers.ValidateElement(target, out writeError))
            {
                result.Skipped = true;
                result.Reason = writeError;
                return result;
            }

            // Only IsSelected items are written, so the full collected list can be passed in.
            // OrderBy is stable, so for example priorities 100, 20, 100, 10 are written as 10, 20,
            // then both 100s in their incoming order.
            var orderedParams = selectedParams.Where(a => a.IsSelected)
                .OrderBy(GetWritePriority)
                .ToList();
            if (orderedParams.Count == 0)
            {
                result.Skipped = true;
                result.Reason = "无已选中的匹配项";
                return result;
            }

            int successCount = 0;
            int failCount = 0;
            List<string> errors = new List<string>();

            foreach (var item in orderedParams)
            {
                // FindMatchingParameter already returns null for read-only or type-mismatched
                // parameters; either way the item counts as one failure.
                Parameter targetParam = ParameterHelpers.FindMatchingParameter(target, item);
                if (targetParam == null || targetParam.IsReadOnly)
                {
                    failCount++;
                    errors.Add($"参数找不到或被锁定: [{item.Name}]");
                    continue;
                }

                try
                {
                    bool writeSuccess = false;

                    switch (item.StorageType)
                    {
                        case StorageType.Double:
                            // A null or differently typed RawValue leaves writeSuccess false, so
                            // it counts as a failure instead of throwing.
                            if (item.RawValue is double dVal)
                            {
                                writeSuccess = targetParam.Set(dVal);
                            }
                            break;
                        case StorageType.Integer:
                            if (item.RawValue is int iVal)
                            {
                                writeSuccess = targetParam.Set(iVal);
                            }
                            break;
                        case StorageType.String:
                            // A null string is written as empty, which clears the target value
                            // rather than failing.
                            string sVal = item.RawValue as string ?? string.Empty;
                            writeSuccess = targetParam.Set(sVal);
                            break;
                        case StorageType.ElementId:
                            // Null or invalid ids pass validation and are written as they are. An
                            // id that no longer resolves records its reason here and is then also
                            // counted as a failed write below, so it leaves two error entries.
                            ElementId eid = item.RawValue as ElementId;
                            if (ParameterHelpers.ValidateElementId(doc, eid, out string ridError))
                            {
                                writeSuccess = targetParam.Set(eid);
                            }
                            else
                            {
                                errors.Add($"跳过引用类参数 [{item.Name}]: {ridError}");
                            }
                            break;
                    }

                    if (writeSuccess)
                    {
                        successCount++;
                    }
                    else
                    {
                        failCount++;
                        errors.Add($"写入失败: [{item.Name}]");
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are counted per item, so one bad parameter does not stop the
                    // remaining writes.
                    failCount++;
                    errors.Add($"写入异常 [{item.Name}]: {ex.Message}");
                }
            }

            // Only the first two error messages go into the reason. For example, 5 selected items
            // with 3 written and 2 failed give Success, the counts 3 and 2, and those two
            // messages.
            if (successCount > 0)
            {
                result.Success = true;
                result.Reason = failCount > 0
                    ? $"匹配完成: {successCount} 参数已覆盖, {failCount} 参数跳过或失败 ({string.Join("; ", errors.Take(2))}...)"
                    : $"匹配成功: 已成功覆盖 {successCount} 个参数";
            }
            else
            {
                // When nothing was written the target is marked skipped, even if every attempt
                // threw.
                result.Skipped = true;
                result.Reason = errors.Count > 0 ? string.Join("; ", errors.Take(2)) : "未产生任何修改";
            }

            return result;
        }

        /// <summary>
        /// 参数写入优先级，数值越小越先写入。
        /// </summary>
        private static int GetWritePriority(ParameterMatchItem item)
        {
            // Fixed tiers: two built-in ids each get 10, 20, 30 and 40, one id gets 50, and every
            // other parameter gets 100. On the same target, lower tiers are set before higher
            // ones.
            if (item.BuiltInParam == (BuiltInParameter)(-1001107) ||
                item.BuiltInParam == (BuiltInParameter)(-1001350))
            {
                return 10;
            }

            if (item.BuiltInParam == (BuiltInParameter)(-1001108) ||
                item.BuiltInParam == (BuiltInParameter)(-1001357))
            {
                return 20;
            }

            if (item.BuiltInParam == (BuiltInParameter)(-1001103) ||
                item.BuiltInParam == (BuiltInParameter)(-1001351))
            {
                return 30;
            }

            if (item.BuiltInParam == (BuiltInParameter)(-1001109) ||
                item.BuiltInParam == (BuiltInParameter)(-1001358))
            {
                return 40;
            }

            if (item.BuiltInParam == (BuiltInParameter)(-1001105))
            {
                return 50;
            }

            return 100;
        }
    }
}
