/*
 * Static command handlers that run a pick-source, pick-targets, apply workflow against the active
 * Revit document, keeping what they read on SmartMatchViewModel and reporting through its
 * StatusMessage and DisplaySummary. PickSourceFromSelection reads the source according to
 * SelectedMode: a face material, instance parameters, an element type with its parameters, or the
 * element's graphic overrides in the active view. ApplyMatch, PickSourceThenApply and
 * ApplyToSameCategoryInView call it first when no source is held. ApplyMatch then branches on
 * IsMulti: the single path loops over one-at-a-time picks with one transaction per target until
 * Esc, while the multi path takes one box selection and applies it in one transaction.
 * ApplyToSameCategoryInView gathers unpinned, validated, same-category elements in the active view
 * and applies to them after a confirmation dialog. Edits to element types, which reach every
 * instance of a type, go through a Yes/No dialog that defaults to No.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RalroLix.Modify.SmartMatch.Models;
using RalroLix.Modify.SmartMatch.ViewModels;

namespace ScheduleExport
{
    /// <summary>
    /// 智能匹配 — 拾取源元素并将材质、参数、类型或图形设置应用到目标。
    /// </summary>
    public static class SmartMatchCommands
    {
        /// <summary>
        /// 拾取源元素并只读提取材质、实例或类型参数、图形设置。
        /// 取消或异常时仅更新状态栏。
        /// </summary>
        public static void PickSourceFromSelection(UIApplication uiApp, SmartMatchViewModel viewModel)
        {
            // Null arguments return silently, since without a view model there is nowhere to
            // report a status.
            if (uiApp == null || viewModel == null)
                return;

            UIDocument uiDoc = uiApp.ActiveUIDocument;
            // With no active document the conditional access yields null and the method returns
            // before any pick starts.
            Document document = uiDoc?.Document;

            if (document == null)
                return;

            // One try wraps all four picks, so Esc in any mode lands in the cancel handler below;
            // no Update call has run by then, so a previously stored source stays in the view
            // model.
            try
            {
                // Set before PickObject blocks, so this prompt is visible during the pick; each
                // successful branch overwrites it with the result text.
                viewModel.StatusMessage = "请在视图中选择源元素...";

                // A SelectedMode value not listed here leaves only the prompt status set and
                // stores no source.
                switch (viewModel.SelectedMode)
                {
                    case SmartMatchMode.Material:
                        // Material mode picks a face rather than a whole element because the
                        // material is read from the specific face the user clicks.
                        Reference materialRef = uiDoc.Selection.PickObject(
                            ObjectType.Face,
                            "选择包含材质的模型面");

                        if (materialRef != null)
                        {
                            Element element = document.GetElement(materialRef.ElementId);
                            // GetGeometryObjectFromReference resolves the reference to geometry;
                            // the as-cast gives null for non-face geometry, and the check below
                            // then drops the pick without changing the status.
                            var face = element?.GetGeometryObjectFromReference(materialRef) as Face;

                            if (element != null && face != null)
                            {
                                // The MaterialInfo built here later supplies MaterialId for
                                // painting and SourceFaceNormal for choosing faces in the
                                // box-selection path.
                                MaterialInfo materialInfo = FaceMaterialHelpers.BuildFaceMaterialInfo(document, element, face);

                                viewModel.UpdateSourceMaterial(materialInfo, materialRef);
                                viewModel.StatusMessage = $"✓ 已读取材质：{materialInfo.MaterialName}";
                            }
                        }
                        break;

                    case SmartMatchMode.Instance:
                        Reference instanceRef = uiDoc.Selection.PickObject(
                            ObjectType.Element,
                            "选择源实例元素");

                        if (instanceRef != null)
                        {
                            Element instanceElement = document.GetElement(instanceRef.ElementId);
                            if (instanceElement != null)
                            {
                                // The parameter list is collected once here and handed to the view
                                // model; the apply paths later pass InstanceParameters back to
                                // ParameterMatcher instead of re-reading the source element.
                                List<ParameterMatchItem> parameters = ParameterMatcher.CollectParameterMatches(document, instanceElement);
                                viewModel.UpdateSourceElement(instanceElement, parameters);
                                // Category can be null, so "?" stands in for the category name in
                                // the status text.
                                viewModel.StatusMessage = $"✓ 已读取实例：{instanceElement.Category?.Name ?? "?"} - {instanceElement.Name}";
                            }
                        }
                        break;

                    case SmartMatchMode.Type:
                        // Type mode picks an instance and derives its type through
                        // TypeMatchHelper.GetElementType; the prompt asks for any instance of the
                        // wanted type.
                        Reference typeRef = uiDoc.Selection.PickObject(
                            ObjectType.Element,
                            "选择源类型的任意实例（前端获取类型和类型参数）");

                        if (typeRef != null)
                        {
                            Element typeInstance = document.GetElement(typeRef.ElementId);
                            ElementType elementType = TypeMatchHelper.GetElementType(document, typeInstance);
                            
                            // Both the picked instance and its type must exist; an element without
                            // a type is dropped without a status change.
                            if (typeInstance != null && elementType != null)
                            {
                                // Type parameters are read from the ElementType itself, not from
                                // the picked instance, so they describe values shared by every
                                // instance of that type.
                                List<TypeParameterMatchItem> typeParams = TypeMatchHelper.GetTypeParameterItems(document, elementType);
                                viewModel.UpdateSourceType(typeInstance, elementType, typeParams);
                                viewModel.StatusMessage = $"✓ 已读取类型：{elementType.Name}";
                            }
                        }
                        break;

                    case SmartMatchMode.Override:
                        Reference overrideRef = uiDoc.Selection.PickObject(
                            ObjectType.Element,
                            "选择要读取图形设置的元素");

                        if (overrideRef != null)
                        {
                            Element overrideCandidate = document.GetElement(overrideRef.ElementId);
                            if (overrideCandidate != null)
                            {
                                // Graphic overrides belong to a view, so both the readable summary
                                // and the raw settings come from the view that is active at pick
                                // time.
                                View activeView = document.ActiveView;
                                OverrideMatchInfo overrideInfo = OverrideMatcher.ReadCurrentOverrides(document, activeView, overrideCandidate);
                                // GetElementOverrides returns the element's
                                // OverrideGraphicSettings in that view; this raw snapshot goes to
                                // UpdateSourceOverride together with the readable
                                // OverrideMatchInfo.
                                var sourceSettings = activeView.GetElementOverrides(overrideCandidate.Id);

                                viewModel.UpdateSourceOverride(overrideCandidate, sourceSettings, overrideInfo);
                                // When HasOverrides is false a placeholder replaces SummaryText,
                                // so a source with no overrides still counts as read.
                                viewModel.StatusMessage = $"✓ 已读取图形设置：{overrideInfo.SourceElementTitle} - {(overrideInfo.HasOverrides ? overrideInfo.SummaryText : "(无覆盖)")}";
                            }
                        }
                        break;
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // PickObject throws OperationCanceledException when the user presses Esc; only the
                // status text changes.
                viewModel.StatusMessage = "拾取已取消";
            }
            catch (Exception ex)
            {
                // Other exceptions are shown as status text and not rethrown, so callers learn of
                // a failed pick only through HasSource.
                viewModel.StatusMessage = $"拾取失败: {ex.Message}";
            }
        }

        // ============================================================
        // 执行应用
        // ============================================================

        /// <summary>
        /// 根据用户选择执行单选或多选匹配。
        /// 尚未读取源时先拾取源。
        /// </summary>
        public static void ApplyMatch(UIApplication uiApp, SmartMatchViewModel viewModel)
        {
            // Same null guard as the pick entry point; nothing is reported when it returns here.
            if (uiApp == null || viewModel == null)
                return;

            UIDocument uiDoc = uiApp.ActiveUIDocument;
            Document document = uiDoc?.Document;

            if (document == null)
                return;

            // 确保已读取到源
            if (!viewModel.HasSource)
            {
                /*
                 * 允许用户先拾取源，再拾取目标。
                 * 单选与多选复用同一个拾取源入口，避免两种流程读取参数路径分叉。
                 */
                PickSourceFromSelection(uiApp, viewModel);
                // HasSource is the only signal coming back from PickSourceFromSelection: a cancel,
                // a dropped pick or an exception all leave it false when no source was held
                // before.
                if (!viewModel.HasSource)
                {
                    // Overwrites the cancel or failure text the pick step may have set, so the
                    // user sees why no apply followed.
                    viewModel.StatusMessage = "未获取到源元素，已取消操作";
                    return;
                }
            }

            // IsMulti chooses between the loop of single picks, with a transaction per target, and
            // one box selection applied in a single transaction.
            if (viewModel.IsMulti)
            {
                ExecuteMultipleCore(uiApp, document, uiDoc, viewModel);
            }
            else
            {
                ExecuteSingleCore(uiApp, document, uiDoc, viewModel);
            }
        }

        /// <summary>
        /// 一键应用：先拾取源，成功读取后进入应用流程。
        /// </summary>
        public static void PickSourceThenApply(UIApplication uiApp, SmartMatchViewModel viewModel)
        {
            // Unlike ApplyMatch, this always re-picks the source; the HasSource check afterwards
            // reads the state after the pick, so a cancelled pick does not by itself stop the
            // apply when HasSource was already true.
            if (uiApp == null || viewModel == null)
                return;

            // 1. 拾取源
            PickSourceFromSelection(uiApp, viewModel);

            // 2. 成功读取源后执行应用
            if (viewModel.HasSource)
                ApplyMatch(uiApp, viewModel);
        }

        // ============================================================
        // 内部执行逻辑
        // ============================================================

        /// <summary>
        /// 单个目标循环拾取与匹配
        /// </summary>
        private static void ExecuteSingleCore(
            UIApplication uiApp,
            Document document,
            UIDocument uiDoc,
            SmartMatchViewModel viewModel)
        {
            /*
             * 连续拾取工作流：
             * - Esc 退出循环；
             * - 每个目标只记录单个跳过原因，结束后汇总显示。
             */
            viewModel.StatusMessage = "正在拾取目标...";

            // Counts are kept only for this loop; TotalTargets is derived from them when the loop
            // ends.
            var summary = new MatchSummary();

            // The try covers the whole loop, so an exception from a helper ends picking and skips
            // the summary.
            try
            {
                // The scope is held for the whole pick loop and disposed when the loop breaks or
                // an exception leaves it; its second argument is false here and true in the
                // box-selection path.
                using (var _ = new WindowOwnerScope(uiApp.MainWindowHandle, false))
                {
                    // The loop ends only by break, on Esc or a null reference, or by an exception;
                    // every continue goes back to a new pick.
                    while (true)
                    {

                        // Every mode branch has the same shape: pick, break on Esc, resolve the
                        // element, then one transaction per target that commits on success and
                        // rolls back on failure.
                        if (viewModel.SelectedMode == SmartMatchMode.Material)
                        {
                            Reference targetRef = null;

                            try
                            {
                                // The prompt number is SuccessCount + 1, so after 2 successes and
                                // 1 skip the next prompt reads #3; skips do not advance it.
                                targetRef = uiDoc.Selection.PickObject(
                                    ObjectType.Face,
                                    $"单选应用 (#{summary.SuccessCount + 1})\n选择目标面执行材质应用: '{viewModel.SourceMaterialInfo?.MaterialName}'");
                            }
                            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                            {
                                // Catching the cancel here turns Esc into a normal loop exit, so
                                // the summary below is still shown.
                                break; // pressed ESC
                            }

                            if (targetRef == null)
                                break;

                            Element targetElem = document.GetElement(targetRef.ElementId);
                            Face targetFace = targetElem?.GetGeometryObjectFromReference(targetRef) as Face;

                            // Picks dropped here, and by the face and material checks below, go
                            // back to picking without being counted as skipped, so they never
                            // appear in the summary.
                            if (targetElem == null)
                                continue;

                            if (targetFace == null)
                            {
                                continue;
                            }

                            // The source material id is checked on every pick; with no id, each
                            // pick is discarded and the loop keeps asking for targets until Esc.
                            if (viewModel.SourceMaterialInfo?.MaterialId == null)
                            {
                                continue;
                            }

                            // A transaction per target gives each successful paint its own undo
                            // step and lets a failed paint roll back without touching earlier
                            // targets.
                            using (var t = new Transaction(document, "BrasaLin 材质单点应用"))
                            {
                                t.Start();

                                string reason;
                                bool success = FaceMaterialHelpers.TryPaintFace(
                                    document,
                                    targetElem,
                                    targetFace,
                                    viewModel.SourceMaterialInfo.MaterialId,
                                    out reason);
                                // TryPaintFace's boolean alone decides commit or rollback; its out
                                // reason is shown only on failure.
                                if (success)
                                {
                                    t.Commit();
                                    summary.SuccessCount++;
                                    // 单选仍保持连续拾取，成功后只更新实时计数，避免频繁弹窗中断反复替换流程。
                                    viewModel.StatusMessage = $"✓ 成功应用至: '{targetElem.Name}'，当前成功 {summary.SuccessCount}";
                                }
                                else
                                {
                                    t.RollBack();
                                    summary.SkippedCount++;
                                    viewModel.StatusMessage = $"单个跳过：{reason}";
                                }
                            }
                        }
                        else if (viewModel.SelectedMode == SmartMatchMode.Instance)
                        {
                            Reference targetRef = null;

                            try
                            {
                                targetRef = uiDoc.Selection.PickObject(
                                    ObjectType.Element,
                                    $"单选应用 (#{summary.SuccessCount + 1})\n选择继续应用参数的目标图元");
                            }
                            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                            {
                                break; // pressed ESC
                            }

                            if (targetRef == null)
                                break;

                            Element targetElem = document.GetElement(targetRef.ElementId);
                            if (targetElem == null)
                                continue;

                            // Picking the source element again only shows a warning; nothing is
                            // counted and the loop asks for another target.
                            if (targetElem.Id == viewModel.SourceElementId)
                            {
                                viewModel.StatusMessage = "⚠ 源元素不能作为目标，请选择其他的元素";
                                continue;
                            }

                            // The type switch and the parameter writes share this transaction, so
                            // a rollback undoes both together.
                            using (var t = new Transaction(document, "单选应用"))
                            {
                                t.Start();
                                bool typeSuccess = false;
                                // With IncludeType the target first takes the source element's
                                // type, so the parameter writes below act on a target already
                                // carrying that type; a failed switch is not reported and
                                // parameters are still attempted.
                                if (viewModel.IncludeType && viewModel.SourceElement != null)
                                {
                                    var typeResult = TypeMatchHelper.ApplyTypeToElement(document, viewModel.SourceElement, targetElem);
                                    if (typeResult.Success)
                                        typeSuccess = true;
                                }

                                // ToList passes a copy of the whole InstanceParameters collection
                                // as it stands at this pick.
                                MatchTargetResult res = ParameterMatcher.ApplyParameterMatches(
                                    document, viewModel.SourceElement, targetElem, viewModel.InstanceParameters.ToList());

                                // A successful type switch turns a failed parameter step into
                                // success, so the transaction commits and the type change is kept
                                // instead of being rolled back.
                                if (typeSuccess && !res.Success)
                                {
                                    res.Success = true;
                                    res.Skipped = false;
                                    res.Reason = "目标图元类型匹配成功 (参数可能已存在)";
                                }

                                if (res.Success)
                                {
                                    t.Commit();
                                    summary.SuccessCount++;
                                    viewModel.StatusMessage = $"✓ 参数已应用至: '{targetElem.Name}'，当前成功 {summary.SuccessCount}";
                                }
                                else
                                {
                                    t.RollBack();
                                    summary.SkippedCount++;
                                    viewModel.StatusMessage = $"单个跳过：{res.Reason}";
                                }
                            }
                        }
                        else if (viewModel.SelectedMode == SmartMatchMode.Type)
                        {
                            Reference targetRef = null;

                            try
                            {
                                targetRef = uiDoc.Selection.PickObject(
                                    ObjectType.Element,
                                    $"单选应用 (#{summary.SuccessCount + 1})\n选择任意图元以应用类型");
                            }
                            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                            {
                                break; // pressed ESC
                            }

                            if (targetRef == null)
                                break;

                            Element targetElem = document.GetElement(targetRef.ElementId);
                            if (targetElem != null)
                            {
                                if (targetElem.Id == viewModel.SourceElementId)
                                {
                                    viewModel.StatusMessage = "⚠ 源元素不能作为目标，请选择其他的元素";
                                    continue;
                                }

                                // SwitchType changes only the picked target's type; the other
                                // action writes parameters onto the target's type, which affects
                                // every instance of that type.
                                if (viewModel.SelectedTypeAction == TypeMatchAction.SwitchType)
                                {
                                    using (var t = new Transaction(document, "切换类型"))
                                    {
                                        t.Start();
                                        // ApplyTypeToElement is given the source element, not
                                        // SourceElementType, in both the single and the batch
                                        // switch paths.
                                        var res = TypeMatchHelper.ApplyTypeToElement(document, viewModel.SourceElement, targetElem);
                                        if (res.Success)
                                        {
                                            t.Commit();
                                            summary.SuccessCount++;
                                            viewModel.StatusMessage = $"✓ 类型已切换至 '{targetElem.Name}'，当前成功 {summary.SuccessCount}";
                                        }
                                        else
                                        {
                                            t.RollBack();
                                            summary.SkippedCount++;
                                            viewModel.StatusMessage = $"单个跳过：{res.Reason}";
                                        }
                                    }
                                }
                                else
                                {
                                    // The parameters are written onto the picked target's own
                                    // type, not onto the target instance.
                                    ElementType targetType = TypeMatchHelper.GetElementType(document, targetElem);
                                    if (targetType != null)
                                    {
                                        // Both types must exist; otherwise the pick is ignored
                                        // with no status update and no count, and the loop asks
                                        // for the next target.
                                        if (viewModel.SourceElementType != null)
                                        {
                                            // The instance count is only for the warning text; it
                                            // shows how far a change to this type reaches.
                                            int typeUsedCount = TypeMatchHelper.CountInstancesOfType(document, targetType.Id);
                                            // DefaultButton is No, so pressing Enter on this
                                            // warning declines the type change.
                                            var dialog = new TaskDialog("参数应用风险确认")
                                            {
                                                MainInstruction = $"将要应用参数的类型【{targetType.Name}】",
                                                MainContent = $"这样将同时影响 {typeUsedCount} 个实例的参数值，参数来源类型为【{viewModel.SourceElementType.Name}】",
                                                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                                                DefaultButton = TaskDialogResult.No
                                            };

                                            // A declined dialog updates the status only; it is not
                                            // counted as skipped and opens no transaction.
                                            if (dialog.Show() == TaskDialogResult.Yes)
                                            {
                                                using (var t = new Transaction(document, "参数应用风险确认"))
                                                {
                                                    t.Start();
                                                    // Values go from the source type to the target type
                                                    // using a copy of the TypeParameters list taken at
                                                    // this pick.
                                                    var res = TypeMatchHelper.ApplyTypeParameters(
                                                        document, viewModel.SourceElementType, targetType, viewModel.TypeParameters.ToList());
                                                    if (res.Success)
                                                    {
                                                        t.Commit();
                                                        summary.SuccessCount++;
                                                        viewModel.StatusMessage = $"✓ 类型参数已应用至 '{targetType.Name}'，当前成功 {summary.SuccessCount}";
                                                    }
                                                    else
                                                    {
                                                        t.RollBack();
                                                        summary.SkippedCount++;
                                                        viewModel.StatusMessage = $"单个跳过：{res.Reason}";
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                viewModel.StatusMessage = "单个跳过：已取消类型参数应用";
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else if (viewModel.SelectedMode == SmartMatchMode.Override)
                        {
                            Reference targetRef = null;

                            try
                            {
                                targetRef = uiDoc.Selection.PickObject(
                                    ObjectType.Element,
                                    $"单选应用 (#{summary.SuccessCount + 1})\n选择目标图元以应用图形设置");
                            }
                            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                            {
                                break; // pressed ESC
                            }

                            if (targetRef == null)
                                break;

                            Element targetElem = document.GetElement(targetRef.ElementId);
                            if (targetElem != null)
                            {
                                if (targetElem.Id == viewModel.SourceElementId)
                                {
                                    viewModel.StatusMessage = "⚠ 源元素不能作为目标，请选择其他的元素";
                                    continue;
                                }
                                // The active view is read on every pick, so the overrides land in
                                // whichever view is active when that target is picked.
                                var View = document.ActiveView;
                                using (var t = new Transaction(document, "应用图形设置"))
                                {
                                    t.Start();

                                    // snapshot整体应用，不做切分过滤：SourceOverrides由ViewModel在拾取源时
                                    // 完整构建并存储，此处直接传入。
                                    MatchTargetResult res = OverrideMatcher.ApplyOverrides(document, View, viewModel.SourceOverrides, targetElem, viewModel.OverrideOptions);

                                    // The result of ApplyOverrides alone decides commit or
                                    // rollback; its Reason is shown only on failure.
                                    if (res.Success)
                                    {
                                        t.Commit();
                                        summary.SuccessCount++;
                                        viewModel.StatusMessage = $"✓ 图形覆盖已应用至 '{targetElem.Name}'，当前成功 {summary.SuccessCount}";
                                    }
                                    else
                                    {
                                        t.RollBack();
                                        summary.SkippedCount++;
                                        viewModel.StatusMessage = $"单个跳过：{res.Reason}";
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Outer catch as fallback
            }
            catch (Exception ex)
            {
                // Returning here skips DisplaySummary, so counts gathered before the exception are
                // not shown; transactions already committed stay in the model.
                viewModel.StatusMessage = $"单选应用时发生严重异常：{ex.Message}";
                return;
            }

            // TotalTargets is success plus skipped: 3 successes and 2 skips give 5. Ignored picks
            // (the source picked again, unresolved elements, declined dialogs) are not part of it,
            // and FailedCount is always 0 here.
            var finalSummary = new MatchSummary
            {
                TotalTargets = summary.SuccessCount + summary.SkippedCount,
                SuccessCount = summary.SuccessCount,
                SkippedCount = summary.SkippedCount,
                FailedCount = 0
            };
            viewModel.DisplaySummary(finalSummary);
        }

        /// <summary>
        /// 批量框选并匹配
        /// </summary>
        private static void ExecuteMultipleCore(
            UIApplication uiApp,
            Document document,
            UIDocument uiDoc,
            SmartMatchViewModel viewModel)
        {
            // The instruction is set before PickObjects blocks, so it shows while the user draws
            // the box.
            viewModel.StatusMessage = "进入框选模式，请在 Revit 中用鼠标框选，完成后按 Esc 或右键退出";

            IList<Reference> targetRefs = null;

            try
            {
                // The scope is held only while the box pick runs and is disposed before any
                // transaction starts.
                using (new WindowOwnerScope(uiApp.MainWindowHandle, true))
                {
                    // PickObjects returns every reference once the user finishes; Esc throws the
                    // cancel exception handled below.
                    targetRefs = uiDoc.Selection.PickObjects(
                        ObjectType.Element,
                        "吸管工具 - 框选目标元素后按Enter完成或右键菜单完成");
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                viewModel.StatusMessage = "框选已取消";
                return;
            }

            // An empty or null selection ends with a status message and no summary.
            if (targetRefs == null || targetRefs.Count == 0)
            {
                viewModel.StatusMessage = "未选中任何目标元素";
                return;
            }

            // TotalTargets is the number of picked references, including the source element and
            // any that fail to resolve.
            var summary = new MatchSummary
            {
                TotalTargets = targetRefs.Count
            };

            if (viewModel.SelectedMode == SmartMatchMode.Material)
            {
                // Both an invalid id and a missing material stop the batch before any transaction
                // is opened.
                if (viewModel.SourceMaterialInfo?.MaterialId == ElementId.InvalidElementId ||
                    viewModel.SourceMaterialInfo?.MaterialId == null)
                {
                    viewModel.StatusMessage = "源材质无效，无法执行批量操作";
                    return;
                }

                // All targets share one transaction, giving a single undo step that commits even
                // when some targets were skipped; an exception from a helper leaves this method,
                // and disposing the uncommitted transaction rolls back every target.
                using (var t = new Transaction(document, "BrasaLin OpenClaw 材质批量吸管"))
                {
                    t.Start();

                    foreach (var targetRef in targetRefs)
                    {
                        // A box selection can include the source element; it is recorded as
                        // skipped under a placeholder name instead of being painted.
                        if (targetRef.ElementId == viewModel.SourceElementId)
                        {
                            summary.SkippedCount++;
                            summary.TargetResults.Add(new MatchTargetResult
                            {
                                ElementId = targetRef.ElementId,
                                ElementName = "[源图元]",
                                Skipped = true,
                                Reason = "跳过自身（源图元）"
                            });
                            continue;
                        }

                        Element targetElem = document.GetElement(targetRef.ElementId);
                        // Unresolved elements are counted as skipped but get no TargetResults
                        // entry, so that list can be shorter than TotalTargets.
                        if (targetElem == null)
                        {
                            summary.SkippedCount++;
                            continue;
                        }

                        // 获取并过滤应用的面
                        List<Face> targetFaces = FaceMaterialHelpers.GetMatchingFaces(
                            document,
                            targetElem,
                            viewModel.SelectedBatchFaceStrategy,
                            viewModel.SourceMaterialInfo.SourceFaceNormal);

                        // GetMatchingFaces chooses faces by SelectedBatchFaceStrategy and the
                        // normal of the face picked as the source; an empty result skips the
                        // target with a reason.
                        if (targetFaces.Count == 0)
                        {
                            summary.SkippedCount++;
                            summary.TargetResults.Add(new MatchTargetResult
                            {
                                ElementId = targetElem.Id,
                                ElementName = targetElem.Name,
                                Skipped = true,
                                Reason = "没有符合条件的被点击面"
                            });
                            continue;
                        }

                        // A target succeeds when any face paints: 3 faces with 2 painted and 1
                        // failing count as one success, and that failure's reason is dropped.
                        bool appliedAtLeastOneFace = false;
                        // Each failing face overwrites this value, so only the last failure's
                        // reason is kept; it is reported only when no face painted.
                        string lastReason = string.Empty;

                        foreach (Face face in targetFaces)
                        {
                            string reason;
                            bool success = FaceMaterialHelpers.TryPaintFace(
                                document,
                                targetElem,
                                face,
                                viewModel.SourceMaterialInfo.MaterialId,
                                out reason);

                            if (success)
                            {
                                appliedAtLeastOneFace = true;
                            }
                            else
                            {
                                lastReason = reason;
                            }
                        }

                        // The success reason states targetFaces.Count, the number of faces that
                        // matched the strategy.
                        if (appliedAtLeastOneFace)
                        {
                            summary.SuccessCount++;
                            summary.TargetResults.Add(new MatchTargetResult
                            {
                                ElementId = targetElem.Id,
                                ElementName = targetElem.Name,
                                Success = true,
                                Reason = $"已应用 {targetFaces.Count} 个目标面"
                            });
                        }
                        else
                        {
                            summary.SkippedCount++;
                            summary.TargetResults.Add(new MatchTargetResult
                            {
                                ElementId = targetElem.Id,
                                ElementName = targetElem.Name,
                                Skipped = true,
                                Reason = lastReason
                            });
                        }
                    }

                    // The single commit after the loop keeps every successful paint from the
                    // batch.
                    t.Commit();
                }
            }
            else if (viewModel.SelectedMode == SmartMatchMode.Instance)
            {
                // Same single-transaction batch shape as the material branch, with one commit
                // after the loop.
                using (var t = new Transaction(document, "BrasaLin OpenClaw 批量参数匹配"))
                {
                    t.Start();

                    foreach (var targetRef in targetRefs)
                    {
                        if (targetRef.ElementId == viewModel.SourceElementId)
                        {
                            summary.SkippedCount++;
                            summary.TargetResults.Add(new MatchTargetResult
                            {
                                ElementId = targetRef.ElementId,
                                ElementName = "[源图元]",
                                Skipped = true,
                                Reason = "跳过自身（源图元）"
                            });
                            continue;
                        }

                        Element targetElem = document.GetElement(targetRef.ElementId);
                        if (targetElem == null)
                        {
                            summary.SkippedCount++;
                            continue;
                        }

                        // The per-target logic matches the single-pick path: type switch first,
                        // then parameters, with a successful switch turning a failed parameter
                        // result into success.
                        bool typeSuccess = false;
                        if (viewModel.IncludeType && viewModel.SourceElement != null)
                        {
                            var typeResult = TypeMatchHelper.ApplyTypeToElement(document, viewModel.SourceElement, targetElem);
                            if (typeResult.Success)
                                typeSuccess = true;
                        }

                        MatchTargetResult result = ParameterMatcher.ApplyParameterMatches(
                            document,
                            viewModel.SourceElement,
                            targetElem,
                            viewModel.InstanceParameters.ToList());

                        if (typeSuccess && !result.Success)
                        {
                            result.Success = true;
                            result.Skipped = false;
                            result.Reason = "目标图元类型匹配成功 (参数可能已存在)";
                        }

                        // The helper's own result object is stored as it is, so its ElementId,
                        // name and reason come from ParameterMatcher.
                        summary.TargetResults.Add(result);
                        if (result.Success)
                            summary.SuccessCount++;
                        else
                            summary.SkippedCount++;
                    }

                    t.Commit();
                }
            }
            else if (viewModel.SelectedMode == SmartMatchMode.Type)
            {
                if (viewModel.SelectedTypeAction == TypeMatchAction.SwitchType)
                {
                    using (var t = new Transaction(document, "BrasaLin OpenClaw 批量类型切换"))
                    {
                        t.Start();

                        foreach (var targetRef in targetRefs)
                        {
                            // In this branch the source element is counted as skipped without a
                            // TargetResults entry.
                            if (targetRef.ElementId == viewModel.SourceElementId)
                            {
                                summary.SkippedCount++;
                                continue;
                            }

                            Element targetElem = document.GetElement(targetRef.ElementId);
                            if (targetElem == null)
                            {
                                summary.SkippedCount++;
                                continue;
                            }

                            // Each target gets its own type switch inside the shared transaction;
                            // the result is recorded as returned.
                            var res = TypeMatchHelper.ApplyTypeToElement(document, viewModel.SourceElement, targetElem);
                            summary.TargetResults.Add(res);
                            if (res.Success)
                                summary.SuccessCount++;
                            else
                                summary.SkippedCount++;
                        }

                        t.Commit();
                    }
                }
                else
                {
                    // 统计受影响的类型
                    var affectedTypes = new Dictionary<ElementId, ElementType>();
                    // This first pass only collects distinct target types and changes nothing
                    // before the dialog; 6 walls spread over 2 types give 2 entries, so each type
                    // is written once.
                    foreach (var targetRef in targetRefs)
                    {
                        if (targetRef.ElementId == viewModel.SourceElementId)
                            continue;

                        Element targetElem = document.GetElement(targetRef.ElementId);
                        ElementType targetType = TypeMatchHelper.GetElementType(document, targetElem);

                        // 排除当前源类型和不存在的类型
                        if (targetType != null && targetType.Id != viewModel.SourceElementType?.Id)
                        {
                            // The first element of each type fills the entry; targets whose type
                            // equals the source type were already left out.
                            if (!affectedTypes.ContainsKey(targetType.Id))
                            {
                                affectedTypes.Add(targetType.Id, targetType);
                            }
                        }
                    }

                    // Reached when every target has no type or shares the source type, so there is
                    // nothing to confirm or write.
                    if (affectedTypes.Count == 0)
                    {
                        viewModel.StatusMessage = "选中的目标均未具备有效类型参数，或与源类型属同一类型，已取消操作";
                        return;
                    }

                    // 弹窗确认提示
                    string typeNamesSample = string.Join(", ", affectedTypes.Values.Take(5).Select(t => t.Name));
                    // The dialog lists at most five names: with 8 types, five names are shown and
                    // a suffix names the other 3.
                    if (affectedTypes.Count > 5) typeNamesSample += $", 及其他 {affectedTypes.Count - 5} 种类型";

                    // DefaultButton is No, because confirming changes every instance of each
                    // listed type.
                    var dialog = new TaskDialog("同类型参数修改警告")
                    {
                        MainInstruction = $"即将对选中的目标图元所在的 {affectedTypes.Count} 种类型应用参数。",
                        MainContent = "涉及类型：" + typeNamesSample + "\n\n这将会对这些类型下的所有实例产生全局修改，是否继续？\n\n如果不应该修改全局类型而应修改单个实例，请取消并使用另外的操作。",
                        CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                        DefaultButton = TaskDialogResult.No
                    };

                    // Declining returns before any transaction, leaving the model unchanged.
                    if (dialog.Show() != TaskDialogResult.Yes)
                    {
                        viewModel.StatusMessage = "已取消操作";
                        return;
                    }

                    using (var t = new Transaction(document, "BrasaLin OpenClaw 类型参数批量应用"))
                    {
                        t.Start();

                        // Counts here are per distinct type while TotalTargets stays the number of
                        // picked references: 10 targets over 3 types give at most 3 in success
                        // plus skipped.
                        foreach (var targetType in affectedTypes.Values)
                        {
                            var result = TypeMatchHelper.ApplyTypeParameters(
                                document,
                                viewModel.SourceElementType,
                                targetType,
                                viewModel.TypeParameters.ToList());

                            summary.TargetResults.Add(result);
                            if (result.Success)
                                summary.SuccessCount++;
                            else
                                summary.SkippedCount++;
                        }

                        t.Commit();
                    }
                }
            }
            else if (viewModel.SelectedMode == SmartMatchMode.Override)
            {
                // The view is captured once, so every target's overrides land in the same view.
                View activeView = document.ActiveView;
                using (var t = new Transaction(document, "BrasaLin OpenClaw 批量图形匹配"))
                {
                    t.Start();

                    foreach (var targetRef in targetRefs)
                    {
                        if (targetRef.ElementId == viewModel.SourceElementId)
                        {
                            summary.SkippedCount++;
                            summary.TargetResults.Add(new MatchTargetResult
                            {
                                ElementId = targetRef.ElementId,
                                ElementName = "[源图元]",
                                Skipped = true,
                                Reason = "跳过自身（源图元）"
                            });
                            continue;
                        }

                        Element targetElem = document.GetElement(targetRef.ElementId);
                        if (targetElem == null)
                        {
                            summary.SkippedCount++;
                            continue;
                        }

                        // snapshot整体应用，保持选项过滤与采集侧一致
                        MatchTargetResult result = OverrideMatcher.ApplyOverrides(document, activeView, viewModel.SourceOverrides, 
                            targetElem,
                            viewModel.OverrideOptions);

                        summary.TargetResults.Add(result);
                        if (result.Success)
                            summary.SuccessCount++;
                        else
                            summary.SkippedCount++;
                    }

                    // One commit covers every target; each result records its own success or skip.
                    t.Commit();
                }
            }

            // Shown after any mode branch completes; the early returns above end the method
            // without a summary.
            viewModel.DisplaySummary(summary);
        }

        /// <summary>
        /// 一键视图匹配：将源应用到当前视图中同类别的全部图元
        ///
        ///   1. 收集当前视图中同类别的可匹配图元
        ///   2. 确认后在一个事务中批量应用
        ///   3. 完成后显示汇总
        /// </summary>
        public static void ApplyToSameCategoryInView(UIApplication uiApp, SmartMatchViewModel viewModel)
        {
            // Same null guard as the other entry points.
            if (uiApp == null || viewModel == null)
                return;

            Document document = uiApp.ActiveUIDocument?.Document;
            if (document == null)
                return;

            // 1. 确保已拾取源
            if (!viewModel.HasSource || viewModel.SourceElement == null)
            {
                // This path also needs SourceElement, since the category filter and the
                // self-exclusion both come from it.
                PickSourceFromSelection(uiApp, viewModel);

                if (!viewModel.HasSource || viewModel.SourceElement == null)
                {
                    viewModel.StatusMessage = "未选择源元素，已取消 One-click view match";
                    return;
                }
            }

            View activeView = document.ActiveView;

            // Schedules and sheets are rejected up front, before the category is read or the
            // collector is built.
            if (activeView == null ||
                activeView.ViewType == ViewType.Schedule ||
                activeView.ViewType == ViewType.DrawingSheet)
            {
                viewModel.StatusMessage = "当前视图不支持一键视图匹配";
                return;
            }

            // The target category is taken from the source element, so only elements of that
            // category are collected.
            var sourceCategory = viewModel.SourceElement.Category;
            if (sourceCategory == null)
            {
                viewModel.StatusMessage = "源图元没有有效类别，无法按类别一键视图匹配";
                return;
            }

            // The try covers collection, dialogs and transactions; an exception becomes status
            // text, and a transaction disposed without commit is rolled back by the Revit API.
            try
            {
                // A collector bound to the view id returns only elements visible in that view; the
                // category filter and WhereElementIsNotElementType keep same-category instances
                // and leave types out.
                var collector = new FilteredElementCollector(
                        document,
                        activeView.Id)
                    .WherePasses(new ElementCategoryFilter(sourceCategory.Id))
                    .WhereElementIsNotElementType();

                // 收集候选目标（排除源自身、已锁定及不可匹配的图元）
                var categoryElements = new List<Element>();
                foreach (Element e in collector)
                {
                    // Excludes the source by SourceElement.Id rather than SourceElementId, which
                    // the other apply paths use.
                    if (e.Id == viewModel.SourceElement.Id) continue;
                    // Pinned elements are left out and never reach the dialog count.
                    if (e.Pinned) continue;
                    // Elements that ParameterHelpers.ValidateElement rejects are dropped; its
                    // reason is discarded.
                    if (!ParameterHelpers.ValidateElement(e, out _)) continue;
                    categoryElements.Add(e);
                }

                // Reached when the view holds only the source or elements filtered out above; the
                // category name is shown to explain the empty result.
                if (categoryElements.Count == 0)
                {
                    viewModel.StatusMessage = $"当前视图没有找到同类别的可匹配元素 ({sourceCategory.Name})";
                    return;
                }

                // 2. 弹出确认提示
                if (viewModel.SelectedMode == SmartMatchMode.Override)
                {
                    // Unlike the type warnings this dialog defaults to Yes; a line about replacing
                    // existing overrides is added only when ResetMode is set.
                    var dialogOver = new TaskDialog("一键视图匹配确认")
                    {
                        MainInstruction = $"将把视图覆盖 {categoryElements.Count} 个同类别（{sourceCategory.Name}）的实例。",
                        MainContent = $"源图元：{sourceCategory.Name} - {viewModel.SourceElement.Name}\n" +
                                     $"目标元素数：{categoryElements.Count}{(viewModel.OverrideOptions.ResetMode ? "\n操作：替换现有图形覆盖" : "")}\n\n" +
                                     $"继续执行吗？",
                        CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                        DefaultButton = TaskDialogResult.Yes
                    };
                    
                    if (dialogOver.Show() != TaskDialogResult.Yes)
                    {
                        viewModel.StatusMessage = "已取消一键视图匹配";
                        return;
                    }

                    // Local counters only; per-target results are not kept in this path.
                    int successOver = 0;
                    int skippedOver = 0;
                    using (var t = new Transaction(document, "BrasaLin OpenClaw 一键视图匹配 (图形覆盖)"))
                    {
                        t.Start();

                        // Every candidate is counted as either success or skipped, so the two
                        // counts always add up to categoryElements.Count.
                        foreach (Element target in categoryElements)
                        {
                            // Apply the SourceOverrides snapshot with the current options
                            MatchTargetResult res = OverrideMatcher.ApplyOverrides(document, activeView, viewModel.SourceOverrides, target, viewModel.OverrideOptions);
                            
                            if (res.Success) successOver++;
                            else skippedOver++;
                        }

                        // One commit for the whole view gives a single undo step.
                        t.Commit();
                    }

                    var summaryOver = new MatchSummary
                    {
                        TotalTargets = categoryElements.Count,
                        SuccessCount = successOver,
                        SkippedCount = skippedOver,
                        FailedCount = 0
                    };

                    viewModel.DisplaySummary(summaryOver);
                    return;
                }

                // The type line appears in the dialog only when IncludeType is set and a source
                // type was read.
                string typeSummary = viewModel.IncludeType && viewModel.SourceElementType != null
                    ? $"\n附带类型：{viewModel.SourceElementType.Name}"
                    : "";
                // Only IsSelected parameters are counted for the dialog text; the whole list is
                // still passed to ParameterMatcher below.
                int selectedParams = viewModel.InstanceParameters.Count(p => p.IsSelected);

                // Defaults to Yes like the override dialog, since this path edits instances rather
                // than shared types.
                var dialog = new TaskDialog("一键视图匹配确认")
                {
                    MainInstruction = $"将匹配视图中 {categoryElements.Count} 个同类别（{sourceCategory.Name}）的实例。",
                    MainContent = $"源图元：{sourceCategory.Name} - {viewModel.SourceElement.Name}\n" +
                                 $"目标元素数：{categoryElements.Count}{typeSummary}\n" +
                                 $"勾选实例参数：{selectedParams} 个\n\n" +
                                 $"继续执行吗？",
                    CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                    DefaultButton = TaskDialogResult.Yes
                };

                if (dialog.Show() != TaskDialogResult.Yes)
                {
                    viewModel.StatusMessage = "已取消一键视图匹配";
                    return;
                }

                // 3. 批量应用
                int success = 0;
                int skipped = 0;

                // All targets share one transaction, committed after the loop whatever the
                // per-target results.
                using (var t = new Transaction(document, "BrasaLin OpenClaw 一键视图匹配"))
                {
                    t.Start();

                    foreach (Element target in categoryElements)
                    {
                        // The result of the type switch is not used here; only the parameter
                        // result decides success or skip.
                        if (viewModel.IncludeType && viewModel.SourceElement != null)
                        {
                            TypeMatchHelper.ApplyTypeToElement(document, viewModel.SourceElement, target);
                        }

                        // ToList copies InstanceParameters for each target, passing the whole
                        // collection every time.
                        MatchTargetResult res = ParameterMatcher.ApplyParameterMatches(
                            document,
                            viewModel.SourceElement,
                            target,
                            viewModel.InstanceParameters.ToList());

                        if (res.Success)
                            success++;
                        else
                            skipped++;
                    }

                    // The commit keeps both the type switches and the parameter writes for every
                    // target.
                    t.Commit();
                }

                // 4. 匹配完成后统一显示汇总报告
                var summary = new MatchSummary
                {
                    TotalTargets = categoryElements.Count,
                    SuccessCount = success,
                    SkippedCount = skipped,
                    FailedCount = 0
                };

                viewModel.DisplaySummary(summary);
            }
            catch (Exception ex)
            {
                // Reports any exception from collection, dialogs or apply; no summary is shown in
                // that case.
                viewModel.StatusMessage = $"一键视图匹配失败：{ex.Message}";
            }
        }
    }
}
