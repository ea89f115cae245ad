/*
 * Joins the geometry of neighbouring walls in the model and reports the outcome as text.
 * BuildReport reads the mode flags set by the constructor and picks one action: list wall types,
 * clear colour overrides, or join walls taken from the selection, the whole model or the active
 * view, optionally split into two groups by type-name filters. For joining, JoinWalls finds
 * candidate neighbours with FindNearbyWallIds and calls the join utilities. ColorizeResults then
 * marks the walls in the active view, inside the same transaction. Every change to the document
 * happens inside a transaction opened in BuildReport, so the helpers that join or recolour walls
 * must only be called from there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.FamilyAnalysis;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Licensing
{
    /// <summary>
    /// 墙体连接 - 查找相邻墙体并执行几何连接
    /// </summary>
    public class WallJoinReporter
    {
        /// <summary>
        /// Document and active-view owner used by every helper; the colour overrides always go to
        /// the active view of this UI document, not to a chosen view.
        /// </summary>
        private Document document;
        private UIDocument uiDocument;
        /// <summary>
        /// Comma-separated text pieces matched against wall type names; grouping happens only when
        /// both this and secondFilter are non-empty.
        /// </summary>
        private string firstFilter;
        private string secondFilter;
        /// <summary>
        /// Mode flags are tested in BuildReport in a fixed order (list types, clear colours,
        /// selection, all walls, view walls), so the first true flag wins and the rest are ignored.
        /// </summary>
        private bool listTypes;
        private bool joinAllWalls;
        private bool joinViewWalls;
        private bool joinSelectedWalls;
        private bool clearColors;
        /// <summary>
        /// Horizontal margin added on each side of a wall's bounding box when looking for
        /// neighbours; the constructor keeps it at or above the value from GetMillimeterFactor.
        /// </summary>
        private double tolerance;

        /// <summary>
        /// 构造函数 - 初始化碰撞检测参数
        /// </summary>
        public WallJoinReporter(Document document, UIDocument uiDocument, string firstFilter, string secondFilter, bool listTypes, bool joinAllWalls, bool joinViewWalls, bool joinSelectedWalls, bool clearColors, double tolerance)
        {
            this.document = document;
            this.uiDocument = uiDocument;
            this.firstFilter = firstFilter;
            this.secondFilter = secondFilter;
            this.listTypes = listTypes;
            this.joinAllWalls = joinAllWalls;
            this.joinViewWalls = joinViewWalls;
            this.joinSelectedWalls = joinSelectedWalls;
            this.clearColors = clearColors;
            // The license check runs before the tolerance is stored, so a failing check stops
            // construction with no usable instance.
            LicenseGuard2.EnsureLicensed();
            double minimumTolerance = ConversionKeyGuard.GetMillimeterFactor();
            // A caller tolerance below the floor is raised to it; for example a tolerance of 0
            // becomes exactly the value returned by GetMillimeterFactor.
            this.tolerance = Math.Max(tolerance, minimumTolerance);
        }

        /// <summary>
        /// 从WallType安全地获取墙板名称
        /// </summary>
        private string GetWallTypeName(Wall wall)
        {
            // Any failure while reading the type, or a type id that does not resolve to a
            // WallType, gives the same fallback text, so such walls are all grouped and counted
            // under one name.
            try
            {
                WallType wallType = document.GetElement(wall.GetTypeId()) as WallType;
                return (wallType != null ? wallType.Name : Resources2.Messages.fft());
            }
            catch
            {
                return Resources2.Messages.fft();
            }
        }

        /// <summary>
        /// 在当前视图中以指定RGB颜色显示墙板高亮
        /// </summary>
        private void ApplyColor(Element element, byte red, byte green, byte blue)
        {
            // Overrides the surface pattern colour and projection line colour in the active view;
            // any exception, such as a view that does not accept overrides, is swallowed and the
            // wall keeps its look.
            try
            {
                View view = uiDocument.ActiveView;
                Color color = new Color(red, green, blue);
                OverrideGraphicSettings settings = new OverrideGraphicSettings();
                settings.SetSurfaceForegroundPatternColor(color);
                settings.SetSurfaceForegroundPatternVisible(true);
                settings.SetProjectionLineColor(color);
                // The solid-looking fill comes from a drafting fill pattern looked up by name; if
                // none is found only the colours are set, and the pattern keeps its current id.
                FillPatternElement pattern = FillPatternElement.GetFillPatternElementByName(document, FillPatternTarget.Drafting, Resources2.Messages.fty());
                if (pattern != null)
                {
                    settings.SetSurfaceForegroundPatternId(pattern.Id);
                }
                // Setting overrides modifies the document, so this must run inside an open
                // transaction, which BuildReport supplies.
                view.SetElementOverrides(element.Id, settings);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 清除元素的颜色覆盖，恢复默认外观
        /// </summary>
        private void ClearColor(Element element)
        {
            try
            {
                // Applying a freshly constructed OverrideGraphicSettings replaces all overrides on
                // the element in the active view, removing any colour set by ApplyColor.
                View view = uiDocument.ActiveView;
                OverrideGraphicSettings settings = new OverrideGraphicSettings();
                view.SetElementOverrides(element.Id, settings);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 查找墙体附近可能碰撞的元素
        /// </summary>
        private ICollection<ElementId> FindNearbyWallIds(Wall wall)
        {
            // A null view argument asks for the model bounding box; walls without one get an empty
            // result and are never joined or counted as failed.
            BoundingBoxXYZ box = wall.get_BoundingBox(null);
            ICollection<ElementId> result;
            if (box == null)
            {
                List<ElementId> empty = new List<ElementId>();
                result = empty;
            }
            else
            {
                // The box grows by the tolerance in X and Y but by a fixed 0.1 in Z, so walls
                // stacked just above or below still intersect while horizontal reach follows the
                // tolerance.
                XYZ min = new XYZ(box.Min.X - tolerance, box.Min.Y - tolerance, box.Min.Z - 0.1);
                XYZ max = new XYZ(box.Max.X + tolerance, box.Max.Y + tolerance, box.Max.Z + 0.1);
                BoundingBoxIntersectsFilter filter = new BoundingBoxIntersectsFilter(new Outline(min, max));
                // The result is only a candidate set from box overlap, and it always includes the
                // wall itself; JoinWalls filters out that self match and lets the join call decide
                // real contact.
                result = new FilteredElementCollector(document).OfClass(typeof(Wall)).WherePasses(filter).ToElementIds();
            }
            return result;
        }

        /// <summary>
        /// 执行墙体连接并统计结果，返回 (成功数, 已连接数, 失败数, 连接墙体列表, 被连接墙体列表, 失败列表)
        /// </summary>
        private (int joined, int alreadyJoined, int failed, List<Wall> firstWalls, List<Wall> secondWalls, List<Wall> failedWalls) JoinWalls(List<Wall> sources, List<Wall> targets)
        {
            int joined = 0;
            int alreadyJoined = 0;
            int failed = 0;
            List<Wall> firstWalls = new List<Wall>();
            List<Wall> secondWalls = new List<Wall>();
            List<Wall> failedWalls = new List<Wall>();
            // Targets are indexed by id, dropping nulls and keeping the first wall for each
            // duplicate id, so lookups for the nearby ids are constant-time and a duplicated
            // target is not joined twice per source.
            Dictionary<ElementId, Wall> targetsById = (from w in targets
                                                       where w != null
                                                       group w by w.Id into g
                                                       select g).ToDictionary(g => g.Key, g => g.First());
            // Each source is paired with every target whose expanded box overlaps it; when sources
            // and targets are the same list, a pair A,B is visited twice, so a new join of A to B
            // is followed by B to A being counted as already joined.
            foreach (Wall source in sources)
            {
                foreach (ElementId nearbyId in FindNearbyWallIds(source))
                {
                    if (targetsById.ContainsKey(nearbyId))
                    {
                        Wall target = targetsById[nearbyId];
                        // A wall is never joined to itself, even when it is in both groups.
                        if (!(target.Id == source.Id))
                        {
                            try
                            {
                                // Already joined pairs are counted and skipped, so running the
                                // command again adds to alreadyJoined instead of failing.
                                if (JoinGeometryUtils.AreElementsJoined(document, source, target))
                                {
                                    alreadyJoined++;
                                    continue;
                                }
                                JoinGeometryUtils.JoinGeometry(document, source, target);
                                joined++;
                                // firstWalls and secondWalls grow in step, one entry per
                                // successful join, so the same wall can appear many times when it
                                // joins several neighbours.
                                firstWalls.Add(source);
                                secondWalls.Add(target);
                            }
                            catch
                            {
                                // Only the source wall is recorded as failed, so the target of a
                                // failed join is not marked red unless it fails as a source
                                // itself.
                                failed++;
                                failedWalls.Add(source);
                            }
                        }
                    }
                }
            }
            return (joined, alreadyJoined, failed, firstWalls, secondWalls, failedWalls);
        }

        /// <summary>
        /// 颜色显示连接结果 - 分组时蓝=连接墙体 绿=被连接墙体，未分组时均为绿，红=连接失败
        /// </summary>
        private void ColorizeResults(List<Wall> firstWalls, List<Wall> secondWalls, List<Wall> failedWalls, bool grouped)
        {
            if (grouped)
            {
                // Distinct drops repeated entries so each wall is recoloured once per list even
                // after several joins.
                foreach (Wall wall in firstWalls.Distinct<Wall>())
                {
                    ApplyColor(wall, 0, 100, 255);
                }
                // A wall that joined as a source and was also joined as a target ends up green,
                // because this loop runs after the blue one.
                foreach (Wall wall in secondWalls.Distinct<Wall>())
                {
                    ApplyColor(wall, 0, 200, 100);
                }
            }
            else
            {
                // Without groups both roles get the same green, so source and target are not told
                // apart.
                foreach (Wall wall in firstWalls.Concat(secondWalls).Distinct<Wall>())
                {
                    ApplyColor(wall, 0, 200, 100);
                }
            }
            // Failure colouring runs last, so a wall that both joined and failed shows red.
            foreach (Wall wall in failedWalls.Distinct<Wall>())
            {
                ApplyColor(wall, 255, 0, 0);
            }
        }

        /// <summary>
        /// 格式化连接处理结果（含类型统计）
        /// </summary>
        private string FormatResult(string title, int firstCount, int secondCount, int joined, int alreadyJoined, int failed, bool grouped)
        {
            string legend;
            // The legend line differs with grouping to match the colours chosen in
            // ColorizeResults.
            if (grouped)
            {
                legend = Resources2.Messages.fut();
            }
            else
            {
                legend = Resources2.Messages.fus();
            }
            // Eight lines joined by the shared separator: title, a fixed line, the two group
            // sizes, joined, already joined, failed, then the legend.
            string[] lines = new string[8];
            lines[0] = title + Resources2.Messages.fuu();
            lines[1] = Resources2.Messages.fua();
            lines[2] = Resources2.Messages.fuv() + firstCount.ToString();
            lines[3] = Resources2.Messages.fuw() + secondCount.ToString();
            lines[4] = Resources2.Messages.fux() + joined.ToString();
            lines[5] = Resources2.Messages.fuy() + alreadyJoined.ToString();
            lines[6] = Resources2.Messages.fuz() + failed.ToString();
            lines[7] = legend;
            return string.Join(Resources2.Messages.fhc(), lines);
        }

        /// <summary>
        /// 执行墙体碰撞检测和类型连接操作，返回结果描述
        /// </summary>
        public string BuildReport()
        {
            // The license is checked again on each run, not only at construction.
            LicenseGuard2.EnsureLicensed();
            View activeView = uiDocument.ActiveView;
            bool hasFirstFilter = !string.IsNullOrEmpty(firstFilter);
            bool hasSecondFilter = !string.IsNullOrEmpty(secondFilter);
            // Grouping needs both filters; with only one filter given, the all-wall and view-wall
            // modes join every wall to every other, and the fallback branch shows the usage text.
            bool useFilters = hasFirstFilter & hasSecondFilter;
            List<Wall> allWalls = (from Wall w in new FilteredElementCollector(document).OfClass(typeof(Wall))
                                   select w).ToList<Wall>();
            // The view-scoped collector returns only walls visible in the active view, used by the
            // view-wall mode.
            List<Wall> viewWalls = (from Wall w in new FilteredElementCollector(document, activeView.Id).OfClass(typeof(Wall))
                                    select w).ToList<Wall>();
            if (listTypes)
            {
                // Distinct type names sorted by string order; each is then counted by a full pass
                // over allWalls, so the work grows with types times walls.
                List<string> typeNames = (from name in (from w in allWalls
                                                        select this.GetWallTypeText(w)).Distinct()
                                          orderby name
                                          select name).ToList<string>();
                List<string> lines = new List<string>();
                lines.Add(Resources2.Messages.fva());
                lines.Add(Resources2.Messages.fvb());
                int index = 1;
                foreach (string typeName in typeNames)
                {
                    int count = allWalls.Count((Wall w) => GetWallTypeName(w) == typeName);
                    string[] parts = new string[5];
                    // Numbering starts at 1 and the post-increment moves it on for the next type;
                    // a line reads index, separator, count, separator, type name.
                    parts[0] = index++.ToString();
                    parts[1] = Resources2.Messages.fvc();
                    parts[2] = count.ToString();
                    parts[3] = Resources2.Messages.fvd();
                    parts[4] = typeName;
                    lines.Add(string.Concat(parts));
                }
                lines.Add(Resources2.Messages.fvb());
                lines.Add(Resources2.Messages.fve() + allWalls.Count.ToString());
                return string.Join(Resources2.Messages.fhc(), lines);
            }
            if (clearColors)
            {
                // Clearing overrides changes the view, so it needs its own transaction even though
                // no geometry is touched.
                using (Transaction transaction = new Transaction(document, Resources2.Messages.fvf()))
                {
                    transaction.Start();
                    // Every wall in the model is reset in the active view, including walls not
                    // shown there, and the reported count is the total of all walls.
                    foreach (Wall wall in allWalls)
                    {
                        ClearColor(wall);
                    }
                    transaction.Commit();
                }
                return Resources2.Messages.fue() + allWalls.Count.ToString();
            }
            string result;
            if (joinSelectedWalls)
            {
                ICollection<ElementId> selectedIds = uiDocument.Selection.GetElementIds();
                // An empty selection and a selection with no walls return different messages,
                // before any transaction is opened.
                if (selectedIds.Count == 0)
                {
                    return Resources2.Messages.fvg();
                }
                List<Wall> selectedWalls = (from id in selectedIds
                                            select this.GetElement(id)).OfType<Wall>().ToList<Wall>();
                if (selectedWalls.Count == 0)
                {
                    return Resources2.Messages.fvh();
                }
                using (Transaction transaction = new Transaction(document, Resources2.Messages.fvi()))
                {
                    transaction.Start();
                    (int joined, int alreadyJoined, int failed, List<Wall> firstWalls, List<Wall> secondWalls, List<Wall> failedWalls) = JoinWalls(selectedWalls, selectedWalls);
                    ColorizeResults(firstWalls, secondWalls, failedWalls, false);
                    transaction.Commit();
                    string[] lines = new string[7];
                    lines[0] = Resources2.Messages.fvj();
                    lines[1] = Resources2.Messages.fua();
                    lines[2] = Resources2.Messages.fvk() + selectedWalls.Count.ToString();
                    lines[3] = Resources2.Messages.fux() + joined.ToString();
                    lines[4] = Resources2.Messages.fuy() + alreadyJoined.ToString();
                    lines[5] = Resources2.Messages.fuz() + failed.ToString();
                    lines[6] = Resources2.Messages.fvl();
                    result = string.Join(Resources2.Messages.fhc(), lines);
                }
            }
            else if (joinAllWalls)
            {
                List<Wall> firstGroup;
                List<Wall> secondGroup;
                string title;
                if (useFilters)
                {
                    // Each filter is split on commas, trimmed and lowercased, so "Brick, Concrete"
                    // becomes brick and concrete; an empty piece, as from a trailing comma,
                    // matches every type name.
                    List<string> typeFilters = (from t in firstFilter.Split(',')
                                                select t.Trim().ToLower()).ToList<string>();
                    List<string> nameFilters = (from t in secondFilter.Split(',')
                                                select t.Trim().ToLower()).ToList<string>();
                    // A wall enters a group when its lowercased type name contains any piece, for
                    // example a type named Exterior Brick matches brick; a wall can land in both
                    // groups.
                    firstGroup = (from w in allWalls
                                  where (from k in typeFilters
                                         where GetWallTypeName(w).ToLower().Contains(k)
                                         select k).Any<string>()
                                  select w).ToList<Wall>();
                    secondGroup = (from w in allWalls
                                   where (from k in nameFilters
                                          where GetWallTypeName(w).ToLower().Contains(k)
                                          select k).Any<string>()
                                   select w).ToList<Wall>();
                    title = Resources2.Messages.fvm();
                }
                else
                {
                    // Without filters both groups are the same list, which makes JoinWalls compare
                    // every model wall with its neighbours.
                    firstGroup = allWalls;
                    secondGroup = allWalls;
                    title = Resources2.Messages.fvn();
                }
                using (Transaction transaction = new Transaction(document, Resources2.Messages.fvo()))
                {
                    transaction.Start();
                    (int joined, int alreadyJoined, int failed, List<Wall> firstWalls, List<Wall> secondWalls, List<Wall> failedWalls) = JoinWalls(firstGroup, secondGroup);
                    // Colouring happens inside the transaction before Commit, so joins and colours
                    // are committed together.
                    ColorizeResults(firstWalls, secondWalls, failedWalls, useFilters);
                    transaction.Commit();
                    result = FormatResult(title, firstGroup.Count, secondGroup.Count, joined, alreadyJoined, failed, useFilters);
                }
            }
            else if (joinViewWalls)
            {
                List<Wall> firstGroup;
                List<Wall> secondGroup;
                string title;
                if (useFilters)
                {
                    // The same pieces-and-substring matching as the all-wall mode, applied only to
                    // walls visible in the active view.
                    List<string> nameFilters = (from t in firstFilter.Split(',')
                                                select t.Trim().ToLower()).ToList<string>();
                    List<string> typeFilters = (from t in secondFilter.Split(',')
                                                select t.Trim().ToLower()).ToList<string>();
                    // firstGroup is filled from the pieces of firstFilter and secondGroup from
                    // secondFilter, the same order as the all-wall mode.
                    firstGroup = (from w in viewWalls
                                  where (from k in nameFilters
                                         where GetWallTypeName(w).ToLower().Contains(k)
                                         select k).Any<string>()
                                  select w).ToList<Wall>();
                    secondGroup = (from w in viewWalls
                                   where (from k in typeFilters
                                          where GetWallTypeName(w).ToLower().Contains(k)
                                          select k).Any<string>()
                                   select w).ToList<Wall>();
                    title = Resources2.Messages.fvp();
                }
                else
                {
                    // Without filters every view wall is tried against its view neighbours; walls
                    // outside the view are never joined here.
                    firstGroup = viewWalls;
                    secondGroup = viewWalls;
                    title = Resources2.Messages.fvq();
                }
                using (Transaction transaction = new Transaction(document, Resources2.Messages.fvr()))
                {
                    transaction.Start();
                    (int joined, int alreadyJoined, int failed, List<Wall> firstWalls, List<Wall> secondWalls, List<Wall> failedWalls) = JoinWalls(firstGroup, secondGroup);
                    ColorizeResults(firstWalls, secondWalls, failedWalls, useFilters);
                    transaction.Commit();
                    result = FormatResult(title, firstGroup.Count, secondGroup.Count, joined, alreadyJoined, failed, useFilters);
                }
            }
            else
            {
                // With no mode flag set and no complete filter pair, no transaction is opened and
                // only the fixed usage lines are returned.
                if (!useFilters)
                {
                    return string.Join(Resources2.Messages.fhc(), new string[]
                    {
                        Resources2.Messages.ftz(),
                        Resources2.Messages.fua(),
                        Resources2.Messages.fvy(),
                        Resources2.Messages.fvz(),
                        Resources2.Messages.fwa(),
                        Resources2.Messages.fwb(),
                        Resources2.Messages.fwc()
                    });
                }
                List<string> typeFilters = (from t in firstFilter.Split(',')
                                            select t.Trim().ToLower()).ToList<string>();
                List<string> nameFilters = (from t in secondFilter.Split(',')
                                            select t.Trim().ToLower()).ToList<string>();
                // Groups are taken from the whole model with the same matching as the all-wall
                // mode, so a bare pair of filters acts as a grouped whole-model join.
                List<Wall> firstGroup = (from w in allWalls
                                         where (from k in typeFilters
                                                where GetWallTypeName(w).ToLower().Contains(k)
                                                select k).Any<string>()
                                         select w).ToList<Wall>();
                List<Wall> secondGroup = (from w in allWalls
                                          where (from k in nameFilters
                                                 where GetWallTypeName(w).ToLower().Contains(k)
                                                 select k).Any<string>()
                                          select w).ToList<Wall>();
                using (Transaction transaction = new Transaction(document, Resources2.Messages.fvs()))
                {
                    transaction.Start();
                    (int joined, int alreadyJoined, int failed, List<Wall> firstWalls, List<Wall> secondWalls, List<Wall> failedWalls) = JoinWalls(firstGroup, secondGroup);
                    // Grouped colouring is always used here, since this branch is reached only
                    // with both filters present.
                    ColorizeResults(firstWalls, secondWalls, failedWalls, true);
                    transaction.Commit();
                    string[] lines = new string[8];
                    lines[0] = Resources2.Messages.fvt();
                    lines[1] = Resources2.Messages.fua();
                    // The group line shows the raw filter text as typed, not the trimmed lowercase
                    // pieces, followed by the number of matching walls.
                    lines[2] = string.Concat(new string[]
                    {
                        Resources2.Messages.fvu(),
                        firstFilter,
                        Resources2.Messages.fvc(),
                        firstGroup.Count.ToString(),
                        Resources2.Messages.fvv()
                    });
                    lines[3] = string.Concat(new string[]
                    {
                        Resources2.Messages.fvw(),
                        secondFilter,
                        Resources2.Messages.fvc(),
                        secondGroup.Count.ToString(),
                        Resources2.Messages.fvv()
                    });
                    lines[4] = Resources2.Messages.fux() + joined.ToString();
                    lines[5] = Resources2.Messages.fuy() + alreadyJoined.ToString();
                    lines[6] = Resources2.Messages.fuz() + failed.ToString();
                    // The closing line is a fixed text, not the legend chosen by FormatResult.
                    lines[7] = Resources2.Messages.fvx();
                    result = string.Join(Resources2.Messages.fhc(), lines);
                }
            }
            return result;
        }

        /// <summary>
        /// 获取墙板类型名称文本
        /// </summary>
        private string GetWallTypeText(Wall wall)
        {
            // Used by the type listing so names are read through the same fallback as the counts,
            // keeping each listed name and its count in step.
            return this.GetWallTypeName(wall);
        }

        /// <summary>
        /// 获取元素
        /// </summary>
        private Element GetElement(ElementId id)
        {
            // Returns null for ids that do not resolve; OfType in the selection branch drops those
            // nulls together with non-wall elements.
            return document.GetElement(id);
        }
    }
}
