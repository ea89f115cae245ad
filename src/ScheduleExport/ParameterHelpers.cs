/*
 * Supplies the checks and conversions ParameterMatcher relies on. They decide which source
 * parameters may be collected, and how those are grouped, preselected and shown. They also decide
 * whether a target element and a referenced id may be written, and how a collected item is found
 * again on another element. Target lookup tries the built-in id, then the shared GUID, then the
 * name. Any hit must also be writable and have the same storage type. Null parameters and elements
 * are answered with false, null or placeholder text rather than exceptions.
 */
using Autodesk.Revit.DB;
using Licensing;
using RalroLix.Modify.SmartMatch.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ScheduleExport
{
    /// <summary>
    /// 智能参数匹配的底层转换与校验工具。
    /// </summary>
    public static class ParameterHelpers
    {
        /// <summary>
        /// Built-in ids that IsParameterEditable always rejects, whatever their read-only state;
        /// the set gives a constant-time test per parameter.
        /// </summary>
        private static readonly HashSet<BuiltInParameter> IgnoreBuiltInParams = new HashSet<BuiltInParameter>
        {
            (BuiltInParameter)(-1140362),
            (BuiltInParameter)(-1140363),
            (BuiltInParameter)(-1002051),
            (BuiltInParameter)(-1002052),
            (BuiltInParameter)(-1002050),
            (BuiltInParameter)(-1002100),
            (BuiltInParameter)(-1002053),
            (BuiltInParameter)(-1002067)
        };

        /// <summary>
        /// 判断元素是否可以安全写入
        /// </summary>
        public static bool ValidateElement(Element el, out string error)
        {
            // Checks run in the order null, deleted (IsValidObject false), pinned, and the first
            // failure sets the message. On success the message is empty rather than null.
            if (el == null)
            {
                error = "元素为空。";
                return false;
            }

            if (!el.IsValidObject)
            {
                error = "元素已失效。";
                return false;
            }

            // Pinned elements are refused rather than unpinned, so they are skipped in a batch.
            if (el.Pinned)
            {
                error = $"元素 [id:{ElementIdConverter.AsLong(el.Id)}] 已固定，禁止批量修改。";
                return false;
            }

            error = string.Empty;
            return true;
        }

        /// <summary>
        /// 判读单个参数是否允许被提取
        /// </summary>
        public static bool IsParameterEditable(Parameter param)
        {
            // The parameter must be writable and hold a value, so blank source parameters are
            // never offered for copying.
            if (param == null || param.IsReadOnly || !param.HasValue)
            {
                return false;
            }

            if (param.Definition == null) return false;

            // 屏蔽系统 ID、文本、不可见参数
            InternalDefinition internalDef = param.Definition as InternalDefinition;
            if (internalDef != null)
            {
                BuiltInParameter bip = internalDef.BuiltInParameter;
                if (IgnoreBuiltInParams.Contains(bip))
                {
                    return false;
                }
            }

            // This is an exact, case-insensitive match against fixed names: "Element ID" is
            // rejected but "Element ID Ref" is kept.
            string pName = param.Definition.Name ?? string.Empty;
            if (pName.Equals("Id", StringComparison.OrdinalIgnoreCase) ||
                pName.Equals("ElementId", StringComparison.OrdinalIgnoreCase) ||
                pName.Equals("元素ID", StringComparison.OrdinalIgnoreCase) ||
                pName.Equals("图元ID", StringComparison.OrdinalIgnoreCase) ||
                pName.Equals("Element ID", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 采用三重匹配策略在目标构件中寻找完全匹配的参数
        /// </summary>
        public static Parameter FindMatchingParameter(Element target, ParameterMatchItem item)
        {
            if (target == null || item == null)
            {
                return null;
            }

            // 策略 1: 固化 BuiltInParameter
            Parameter targetParam = null;
            // -1 is BuiltInParameter.INVALID, the value CollectParameterMatches stores for
            // parameters without a built-in id.
            if ((long)item.BuiltInParam != -1)
            {
                // Each stage swallows exceptions and leaves targetParam null, so a failing stage
                // falls through to the next.
                try { targetParam = target.get_Parameter(item.BuiltInParam); } catch { }
            }

            // 策略 2: 共享参数 GUID
            if (targetParam == null && item.IsShared && item.SharedParamGuid != Guid.Empty)
            {
                // This stage runs only when stage one found nothing and the item reports IsShared
                // with a non-empty GUID.
                try { targetParam = target.get_Parameter(item.SharedParamGuid); } catch { }
            }

            // 策略 3: 参数名称查找
            if (targetParam == null && !string.IsNullOrEmpty(item.Name))
            {
                // With duplicate parameter names on the target, LookupParameter takes whichever
                // one it finds first.
                try { targetParam = target.LookupParameter(item.Name); } catch { }
            }

            // A hit on a read-only parameter ends the search with null; later stages are not tried
            // in its place.
            if (targetParam == null || targetParam.IsReadOnly)
            {
                return null;
            }

            // 类型校验
            if (targetParam.StorageType != item.StorageType)
            {
                // Storage types must match exactly, so a source Double never writes into an
                // Integer or String parameter of the same name.
                return null;
            }

            return targetParam;
        }

        /// <summary>
        /// ElementId 引用参数的存在性校验。
        /// </summary>
        public static bool ValidateElementId(Document doc, ElementId id, out string reason)
        {
            // Null and InvalidElementId count as valid, so clearing a reference is allowed. Only a
            // non-null id that doc.GetElement cannot resolve fails, and that lookup needs a
            // non-null doc.
            reason = string.Empty;
            if (id == null || id == ElementId.InvalidElementId)
            {
                return true;
            }

            // 校验元素是否在文档中物理存在
            Element refEl = doc.GetElement(id);
            if (refEl == null)
            {
                reason = $"引用的元素已不存在, [id:{ElementIdConverter.AsLong(id)}]";
                return false;
            }

            return true;
        }

        /// <summary>
        /// 根据参数名称推断参数分组名称。
        /// </summary>
        public static string GetParameterGroup(Parameter param)
        {
            // Groups by substrings of the name, tested in order with the first hit winning:
            // classification terms, mark terms, Cost, then comments. For example, "Keynote Mark"
            // is filed as classification because that test runs first. A null parameter, an
            // exception or no hit gives the other group.
            if (param == null) return "其他参数";

            try
            {
                string name = param.Definition?.Name ?? string.Empty;

                if (name.IndexOf("Keynote", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("分类", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("Omniclass", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("类别", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return "分类代码参数";
                }

                if (name.IndexOf("Mark", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("标记", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("号", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return "标识数据参数";
                }

                if (name.IndexOf("Cost", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return "成本统计参数";
                }

                if (name.IndexOf("Comments", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("备注", StringComparison.OrdinalIgnoreCase) >= 0)
                    return "文本备注参数";
            }
            catch { }

            return "其他参数";
        }

        /// <summary>
        /// 判断是否为推荐自动勾选的核心参数传递参数。
        /// </summary>
        public static bool IsCoreParameter(Parameter param)
        {
            // A parameter is core when its built-in id is in the list, which includes all nine ids
            // that GetWritePriority ranks.
            if (param == null) return false;

            InternalDefinition internalDef = param.Definition as InternalDefinition;
            if (internalDef != null)
            {
                BuiltInParameter bip = internalDef.BuiltInParameter;
                if (bip == (BuiltInParameter)(-1010106) ||
                    bip == (BuiltInParameter)(-1001364) ||
                    bip == (BuiltInParameter)(-1001362) ||
                    bip == (BuiltInParameter)(-1001361) ||
                    bip == (BuiltInParameter)(-1001358) ||
                    bip == (BuiltInParameter)(-1001357) ||
                    bip == (BuiltInParameter)(-1001351) ||
                    bip == (BuiltInParameter)(-1001350) ||
                    bip == (BuiltInParameter)(-1001109) ||
                    bip == (BuiltInParameter)(-1001108) ||
                    bip == (BuiltInParameter)(-1001107) ||
                    bip == (BuiltInParameter)(-1001105) ||
                    bip == (BuiltInParameter)(-1001103) ||
                    bip == (BuiltInParameter)(-1001007))
                {
                    return true;
                }
            }

            // The name match is whole-name, unlike GetParameterGroup's substring test: "Keynote"
            // is recommended but "Keynote Text" is not.
            string pName = param.Definition?.Name ?? string.Empty;
            // 匹配国内外常用分类代码，如 Keynote, Omniclass, 标记, 成本, 注释
            if (pName.Equals("Keynote", StringComparison.OrdinalIgnoreCase) ||
                pName.Equals("Omniclass", StringComparison.OrdinalIgnoreCase) ||
                pName.Equals("标记", StringComparison.OrdinalIgnoreCase) ||
                pName.Equals("成本", StringComparison.OrdinalIgnoreCase) ||
                pName.Equals("注释", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 将参数 Value 安全序列化为具有 Revit 原生格式的显示文本。
        /// </summary>
        public static string GetParameterDisplayValue(Document doc, Parameter param)
        {
            // Numbers use Revit's formatted text with units when it exists, otherwise the raw
            // number. A storage type outside the four cases, or any exception, yields the fixed
            // wrapper text.
            if (param == null || !param.HasValue) return "(未填写)";

            try
            {
                switch (param.StorageType)
                {
                    case StorageType.Double:
                        string dsp = param.AsValueString();
                        // An unformattable double 3.28084 shows as "3.2808", in internal units and
                        // with the current culture's decimal separator.
                        return dsp ?? param.AsDouble().ToString("F4");
                    case StorageType.Integer:
                        string isp = param.AsValueString();
                        return isp ?? param.AsInteger().ToString();
                    case StorageType.String:
                        return param.AsString() ?? string.Empty;
                    case StorageType.ElementId:
                        ElementId eid = param.AsElementId();
                        if (eid == null || eid == ElementId.InvalidElementId)
                            return "(空)";
                        // With a null doc the reference is reported as missing, along with its id.
                        Element e = doc?.GetElement(eid);
                        return e != null ? e.Name ?? "未知构件" : $"(引用缺失 [id:{ElementIdConverter.AsLong(eid)}";
                }
            }
            catch { }
            return "(包装器异常)";
        }
    }
}
