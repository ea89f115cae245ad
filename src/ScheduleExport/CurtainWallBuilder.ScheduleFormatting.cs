/*
 * Formats a schedule view of the open model and passes user code on to a script runner.
 * ApplyScheduleFormatting first finds the target schedule by id, then by name, then from the
 * active view. Only after that does it open one transaction, in which it relabels and aligns
 * headings, reorders fields and merges header cells under titles. The field index built while
 * renaming is reused for reordering, but merging rebuilds its column map after the reorder so that
 * positions match the new order. Any exception outside a single merge group rolls back the whole
 * transaction, so either every step is kept or none is.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using View = Autodesk.Revit.DB.View;
using Models = RalroLix.MCP.Models;

namespace ScheduleExport
{
    // 执行自定义代码的方法集合
    public static partial class CurtainWallBuilder
    {
        #region ApplyScheduleFormatting (P2-1)

        /// <summary>
        /// Schedule 表头格式化：批量重命名字段列标题、重排列序、合并表头区域。
        /// 设计目标：一次调用完成整张明细表的标准化排版，避免 LLM 反复试错。
        /// </summary>
        /// <param name="doc">活动文档</param>
        /// <param name="uiDoc">UI 文档（用于 fallback 取活动明细表）</param>
        /// <param name="scheduleName">明细表名称（为空则取活动视图）</param>
        /// <param name="scheduleId">明细表 ElementId（优先于名称）</param>
        /// <param name="renameMap">字段名 → 新表头标签映射</param>
        /// <param name="fieldOrder">字段名列表（新顺序）</param>
        /// <param name="headerAlignment">表头水平对齐方式："Left"/"Center"/"Right"（可选，默认 Center）</param>
        /// <param name="merges">合并表头组列表（可选）</param>
        public static Models.McpFormatScheduleResult ApplyScheduleFormatting(
            Autodesk.Revit.DB.Document doc,
            Autodesk.Revit.UI.UIDocument uiDoc,
            string scheduleName,
            long? scheduleId,
            Dictionary<string, string> renameMap,
            List<string> fieldOrder,
            string headerAlignment,
            List<Models.McpMergedHeaderGroup> merges)
        {
            // The document is checked before anything else so that no collector or transaction is
            // created with nothing to act on.
            if (doc == null)
            {
                return new Models.McpFormatScheduleResult
                {
                    Success = false,
                    Message = "No active document"
                };
            }

            // Success stays false until the transaction commits, so every early return reports
            // failure.
            var result = new Models.McpFormatScheduleResult { Success = false };

            // 1. 找 ViewSchedule
            ViewSchedule targetSchedule = null;
            // A positive id takes priority over the name. If the id does not resolve to a
            // schedule, the name is tried before falling through to the active view.
            if (scheduleId.HasValue && scheduleId.Value > 0)
            {
                targetSchedule = doc.GetElement(ToElementId(scheduleId.Value)) as ViewSchedule;
            }
            if (targetSchedule == null && !string.IsNullOrEmpty(scheduleName))
            {
                // An exact match, ignoring case, wins. Only if there is none does a substring
                // match run, and it returns the first schedule that contains the text, so "Door"
                // could pick "Door Schedule" when no schedule is named exactly "Door".
                targetSchedule = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSchedule))
                    .Cast<ViewSchedule>()
                    .FirstOrDefault(v => string.Equals(v.Name, scheduleName, StringComparison.OrdinalIgnoreCase))
                    ?? new FilteredElementCollector(doc)
                        .OfClass(typeof(ViewSchedule))
                        .Cast<ViewSchedule>()
                        .FirstOrDefault(v => v.Name != null && v.Name.IndexOf(scheduleName, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            // Reached when neither id nor name was given, or when they resolved to nothing; an
            // active view that is not a schedule leaves the target null.
            if (targetSchedule == null)
            {
                // fallback: 活动视图
                var activeView = uiDoc?.ActiveView;
                if (activeView is ViewSchedule av)
                {
                    targetSchedule = av;
                }
            }

            if (targetSchedule == null)
            {
                // The message shows the name if one was given, else the id, else a placeholder.
                result.Message = "Schedule not found: " + (scheduleName ?? scheduleId?.ToString() ?? "(unspecified)")
                               + ". Please activate a schedule or specify scheduleName/scheduleId.";
                return result;
            }

            // The identity is recorded before the transaction so that it appears in the result
            // even if formatting later fails.
            result.ScheduleId = Licensing.ElementIdConverter.ElementIdToLong(targetSchedule.Id);
            result.ScheduleName = targetSchedule.Name;

            using (var transaction = new Transaction(doc, "Format Schedule"))
            {
                transaction.Start();
                try
                {
                    var definition = targetSchedule.Definition;
                    // The count is read once; the loops below and the later reorder check both
                    // compare against this same value.
                    int fieldCount = definition.GetFieldCount();

                    // 2. 建立 字段名 → ScheduleField 索引
                    var fieldByName = new Dictionary<string, ScheduleField>(StringComparer.OrdinalIgnoreCase);

                    // 3. 对齐枚举解析
                    ScheduleHorizontalAlignment alignmentEnum = ScheduleHorizontalAlignment.Center;
                    // Only "Left" and "Right" are recognised, ignoring case; anything else,
                    // including misspellings, leaves Center.
                    if (!string.IsNullOrEmpty(headerAlignment))
                    {
                        if (headerAlignment.Equals("Left", StringComparison.OrdinalIgnoreCase))
                            alignmentEnum = ScheduleHorizontalAlignment.Left;
                        else if (headerAlignment.Equals("Right", StringComparison.OrdinalIgnoreCase))
                            alignmentEnum = ScheduleHorizontalAlignment.Right;
                    }

                    // 4. 批量重命名 + 对齐
                    int renamed = 0;
                    // Each field is indexed and, if matched, relabelled in the same pass.
                    // Alignment is applied only to renamed fields, so headings without a rename
                    // entry keep their current alignment.
                    for (int i = 0; i < fieldCount; i++)
                    {
                        var field = definition.GetField(i);
                        string fieldName = field.GetName();
                        // If two fields share a name when case is ignored, the later one replaces
                        // the earlier one in the index.
                        fieldByName[fieldName] = field;

                        if (renameMap != null)
                        {
                            // FirstOrDefault yields a pair with a null key when nothing matches,
                            // and the emptiness check below treats that as no rename. An entry
                            // whose key is empty is likewise never applied, and only the first
                            // matching entry counts.
                            var kv = renameMap.FirstOrDefault(kvp => IsIdMatch(kvp.Key, fieldName));
                            if (!string.IsNullOrEmpty(kv.Key))
                            {
                                field.ColumnHeading = kv.Value;
                                field.HorizontalAlignment = alignmentEnum;
                                renamed++;
                            }
                        }
                    }
                    result.FieldsRenamed = renamed;

                    // 5. 重排字段列序
                    int reordered = 0;
                    if (fieldOrder != null && fieldOrder.Count > 0)
                    {
                        var orderedIds = new List<ScheduleFieldId>();
                        foreach (var name in fieldOrder)
                        {
                            // Names that match no field produce a pair with a null value and are
                            // dropped without notice.
                            var kv = fieldByName.FirstOrDefault(kvp => IsIdMatch(name, kvp.Key));
                            if (kv.Value != null)
                                orderedIds.Add(kv.Value.FieldId);
                        }
                        // 未在 fieldOrder 中列出的字段，追加到末尾保留原顺序
                        for (int i = 0; i < fieldCount; i++)
                        {
                            var f = definition.GetField(i);
                            if (!orderedIds.Contains(f.FieldId))
                                orderedIds.Add(f.FieldId);
                        }
                        // Fields not listed are appended in their present order. For fields A, B,
                        // C and an order of [C, A], the list becomes C, A, B; its count equals
                        // three, so the order is applied. If a name appears twice, as in [A, A],
                        // the list grows to four entries, the order is left unchanged and zero is
                        // reported.
                        if (orderedIds.Count == fieldCount)
                        {
                            definition.SetFieldOrder(orderedIds);
                            reordered = orderedIds.Count;
                        }
                    }
                    result.FieldsReordered = reordered;

                    // 6. 合并表头区域（table cell merge）
                    int merged = 0;
                    // Regenerating first makes the table data reflect the renames and the new
                    // order made earlier in this transaction.
                    if (merges != null && merges.Count > 0)
                    {
                        // 先强制 regenerate 确保 table data 可用
                        doc.Regenerate();
                        var tableData = targetSchedule.GetTableData();
                        var header = tableData?.GetSectionData(SectionType.Header);
                        if (header != null)
                        {
                            // 构建 fieldName → column index 映射（排序后的位置）
                            var colIndexByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                            // This map is built after reordering and skips hidden fields, so a
                            // field's index here is its current column position.
                            int visibleCol = 0;
                            for (int i = 0; i < definition.GetFieldCount(); i++)
                            {
                                var f = definition.GetField(i);
                                if (f.IsHidden)
                                    continue;
                                colIndexByName[f.GetName()] = visibleCol++;
                            }

                            foreach (var merge in merges)
                            {
                                // A row of zero or less becomes row 1.
                                int targetRow = (merge.Row > 0) ? merge.Row : 1;

                                // 确保目标行存在；若行不足则插入新行
                                while (header.NumberOfRows <= targetRow)
                                {
                                    // Rows are appended until the target index exists. If the
                                    // section refuses an insert, the loop stops with fewer rows
                                    // than requested.
                                    if (!header.CanInsertRow(header.NumberOfRows))
                                        break;
                                    header.InsertRow(header.NumberOfRows);
                                }

                                // 解析起止列
                                int startCol = -1;
                                int endCol = -1;
                                // Explicit start and end columns take precedence; field names are
                                // used only when either bound is missing.
                                if (merge.StartColumn.HasValue && merge.EndColumn.HasValue)
                                {
                                    startCol = merge.StartColumn.Value;
                                    endCol = merge.EndColumn.Value;
                                }
                                else if (merge.Fields != null && merge.Fields.Count > 0)
                                {
                                    var positions = new List<int>();
                                    foreach (var name in merge.Fields)
                                    {
                                        var kv = colIndexByName.FirstOrDefault(kvp => IsIdMatch(name, kvp.Key));
                                        if (kv.Key != null) positions.Add(kv.Value);
                                    }
                                    // The span runs from the smallest to the largest matched
                                    // position. Fields at columns 2 and 4 merge columns 2 through
                                    // 4, taking in column 3 even though it was not listed.
                                    // Unmatched names are skipped.
                                    if (positions.Count > 0)
                                    {
                                        startCol = positions.Min();
                                        endCol = positions.Max();
                                    }
                                }

                                // Groups with no resolvable columns, a reversed range or an end
                                // beyond the header width are skipped and not counted.
                                if (startCol >= 0 && endCol >= startCol && endCol < header.NumberOfColumns)
                                {
                                    // A failure inside this block drops only this group; other
                                    // groups and the earlier steps are kept.
                                    try
                                    {
                                        // A single-column group needs no merge and only gets its
                                        // title text.
                                        if (endCol > startCol)
                                            header.MergeCells(new TableMergedCell(targetRow, startCol, targetRow, endCol));
                                        // The title is written to the leftmost cell of the span; a
                                        // null title writes an empty string.
                                        header.SetCellText(targetRow, startCol, merge.Title ?? "");
                                        merged++;
                                    }
                                    catch
                                    {
                                        // API 不支持或列索引非法时静默跳过单组
                                    }
                                }
                            }
                        }
                    }
                    result.HeadersMerged = merged;

                    // Commit happens only after all three steps, so success and the counts are
                    // reported together.
                    transaction.Commit();
                    result.Success = true;
                    result.Message = $"Schedule '{result.ScheduleName}' formatted: renamed {result.FieldsRenamed}, reordered {result.FieldsReordered}, merged {result.HeadersMerged} header group(s)";
                }
                catch (Exception ex)
                {
                    // Rolling back also undoes the renames and reordering, so a failure leaves the
                    // schedule unchanged. Counts already set in the result stay there even though
                    // Success is false.
                    transaction.RollBack();
                    result.Success = false;
                    result.Message = "Format failed: " + ex.Message;
                }
            }

            return result;
        }

        #endregion

        #region 执行代码 (P2-2)

        /// <summary>
        /// 执行用户代码（复用 ScriptRunner.RunScript）
        /// </summary>
        /// <param name="doc">Revit 文档</param>
        /// <param name="uiDoc">UI 文档</param>
        /// <param name="codeToExecute">要执行的代码</param>
        /// <returns>执行结果</returns>
        public static Models.McpScriptExecutionResult ExecuteScheduleScript(Autodesk.Revit.DB.Document doc, UIDocument uiDoc, string codeToExecute, string messageToken = null)
        {
            // Both documents are required here, whereas the formatting method can work without a
            // UI document. The code and token are passed to ScriptRunner.RunScript, and its result
            // is returned directly.
            if (doc == null || uiDoc == null)
            {
                return new Models.McpScriptExecutionResult
                {
                    Success = false,
                    Message = "No active document"
                };
            }

            // 调用 ScriptRunner 的方法
            return ScriptRunner.RunScript(doc, uiDoc, codeToExecute, messageToken);
        }

        #endregion
    }
}
