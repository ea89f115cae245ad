/*
 * Builds a curtain wall on a straight wall inside one Revit transaction and reports what it made.
 * CreateCurtainWall either converts an existing wall to a curtain type or creates a new one from
 * metre coordinates. It then splits the wall with vertical and horizontal grid lines, adds
 * mullions on every grid line, and swaps selected panels to a glass type according to a named
 * pattern. All inputs arrive in metres and are divided by 0.3048 to get Revit's internal feet. Any
 * early exit or exception rolls the whole transaction back, so a partly built wall is never left
 * in the model. FindFamilySymbol is a separate lookup that picks and activates a family type by
 * preferred name, then by keywords, then by first match.
 */
using Autodesk.Revit.DB;
using RalroLix.MCP.Models;
using System.Linq;
using System;

namespace ScheduleExport
{
    public static partial class CurtainWallBuilder
    {
        /// <summary>
        /// Returns a result object in every case instead of throwing. Success is true only after
        /// the transaction commits, and each count holds only the operations that did not throw.
        /// </summary>
        public static RalroLix.MCP.Models.McpCurtainWallResult CreateCurtainWall(
            Autodesk.Revit.DB.Document doc,
            Autodesk.Revit.UI.UIDocument uiDoc,
            long? hostWallId,
            double startX,
            double startY,
            double endX,
            double endY,
            double height,
            long? levelId,
            System.Collections.Generic.List<double> verticalSpacings,
            System.Collections.Generic.List<double> horizontalHeights,
            string mullionTypeName,
            string pattern,
            System.Collections.Generic.List<System.Collections.Generic.List<string>> explicitPanels
        )
        {
            // A null document returns before any transaction is opened, so there is nothing to
            // roll back.
            if (doc == null) return new RalroLix.MCP.Models.McpCurtainWallResult { Success = false, Message = "쿼리를 실행할 활성 문서(Document)를 찾을 수 없습니다." };

            // The result starts as a failure and is filled in step by step, so the catch block can
            // still return whatever counts were set before an exception.
            var result = new RalroLix.MCP.Models.McpCurtainWallResult { Success = false };

            // Every exit path inside this block calls RollBack or Commit before returning, and the
            // using statement disposes the transaction afterwards.
            using (var transaction = new Autodesk.Revit.DB.Transaction(doc, "MCP_CreateParametricCurtainWall"))
            {
                transaction.Start();
                try
                {
                    Autodesk.Revit.DB.Wall wall = null;
                    Autodesk.Revit.DB.Line line = null;

                    // 1. 호스트 벽 획득 또는 생성
                    if (hostWallId.HasValue && hostWallId.Value > 0)
                    {
                        // A positive hostWallId selects the existing-wall path, and the start and
                        // end coordinates are then ignored. Zero or a negative id falls through to
                        // creating a new wall.
                        wall = doc.GetElement(ToElementId(hostWallId.Value)) as Autodesk.Revit.DB.Wall;
                        if (wall == null)
                        {
                            transaction.RollBack();
                            return new RalroLix.MCP.Models.McpCurtainWallResult { Success = false, Message = $"지정한 ID({hostWallId.Value})의 호스트 벽을 찾을 수 없습니다." };
                        }

                        // Only a wall whose location is a straight Line is accepted, because the
                        // later grid and panel maths measures offsets along line.Direction from
                        // one end point.
                        var curve = (wall.Location as Autodesk.Revit.DB.LocationCurve)?.Curve;
                        line = curve as Autodesk.Revit.DB.Line;
                        if (line == null)
                        {
                            transaction.RollBack();
                            return new RalroLix.MCP.Models.McpCurtainWallResult { Success = false, Message = "호스트 벽은 직선(직교 직선 유닛 벽) 형태여야 합니다." };
                        }

                        // 커튼월 전용 벽 타입으로 강제 변환
                        var currentType = doc.GetElement(wall.GetTypeId()) as Autodesk.Revit.DB.WallType;
                        // A wall that already has a curtain type is left unchanged. Otherwise the
                        // first type whose Kind is Curtain is used, then any type whose name
                        // contains "Curtain" or the Korean keyword.
                        if (currentType == null || currentType.Kind != Autodesk.Revit.DB.WallKind.Curtain)
                        {
                            var curtainType = (from ct in new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.WallType)).Cast<Autodesk.Revit.DB.WallType>()
                                   where ct.Kind == Autodesk.Revit.DB.WallKind.Curtain
                                   select ct).FirstOrDefault();
                            if (curtainType == null)
                            {
                                curtainType = (from ct in new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.WallType)).Cast<Autodesk.Revit.DB.WallType>()
                                       where ct.Name.Contains("Curtain", System.StringComparison.OrdinalIgnoreCase) || ct.Name.Contains("커튼", System.StringComparison.OrdinalIgnoreCase)
                                       select ct).FirstOrDefault();
                            }
                            // If no curtain type is found, the wall keeps its type, and the
                            // CurtainGrid check further down decides whether to abort. Regenerate
                            // after the type change lets the wall expose its curtain grid.
                            if (curtainType != null)
                            {
                                wall.ChangeTypeId(curtainType.Id);
                                doc.Regenerate();
                            }
                        }
                    }
                    else
                    {
                        // 신규 벽 직접 생성 (m -> feet 변환)
                        var startPoint = new Autodesk.Revit.DB.XYZ(startX / FeetToMeters, startY / FeetToMeters, 0.0);
                        // Points are placed at Z = 0 after the metre-to-feet division, and the line
                        // is moved to the level's elevation once the level is known. Later
                        // heights are measured from this line's Z.
                        var endPoint = new Autodesk.Revit.DB.XYZ(endX / FeetToMeters, endY / FeetToMeters, 0.0);
                        // The 0.3 threshold is compared in feet because both points are already
                        // converted, so it is about 0.09 m.
                        if (startPoint.DistanceTo(endPoint) < 0.3)
                        {
                            transaction.RollBack();
                            return new RalroLix.MCP.Models.McpCurtainWallResult { Success = false, Message = "시작점과 끝점의 거리가 너무 짧아 커튼월을 생성할 수 없습니다." };
                        }
                        line = Autodesk.Revit.DB.Line.CreateBound(startPoint, endPoint);

                        Autodesk.Revit.DB.Level level = null;
                        if (levelId.HasValue && levelId.Value > 0)
                        {
                            level = doc.GetElement(ToElementId(levelId.Value)) as Autodesk.Revit.DB.Level;
                        }
                        if (level == null)
                        {
                            // If no usable level id is given, the active view's level is used.
                            // Failing that, the level with the lowest elevation is used.
                            level = doc.ActiveView?.GenLevel ?? new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Level)).Cast<Autodesk.Revit.DB.Level>().OrderBy(lvl => lvl.Elevation).FirstOrDefault();
                        }
                        if (level == null)
                        {
                            transaction.RollBack();
                            return new RalroLix.MCP.Models.McpCurtainWallResult { Success = false, Message = "벽을 생성할 기준(Level) 레벨을 찾을 수 없습니다." };
                        }
                        line = Autodesk.Revit.DB.Line.CreateBound(new Autodesk.Revit.DB.XYZ(startPoint.X, startPoint.Y, level.Elevation), new Autodesk.Revit.DB.XYZ(endPoint.X, endPoint.Y, level.Elevation));

                        // The same two-step type search as the host-wall path: first by Kind
                        // Curtain, then by name keyword.
                        var wallType = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.WallType)).Cast<Autodesk.Revit.DB.WallType>().FirstOrDefault(ct => ct.Kind == Autodesk.Revit.DB.WallKind.Curtain);
                        if (wallType == null)
                        {
                            wallType = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.WallType)).Cast<Autodesk.Revit.DB.WallType>().FirstOrDefault(ct => ct.Name.Contains("Curtain", System.StringComparison.OrdinalIgnoreCase) || ct.Name.Contains("커튼", System.StringComparison.OrdinalIgnoreCase));
                        }
                        if (wallType == null)
                        {
                            transaction.RollBack();
                            return new RalroLix.MCP.Models.McpCurtainWallResult { Success = false, Message = "벽 생성을 위한 커튼월 종류(Wall Type)를 찾을 수 없습니다." };
                        }

                        // Heights of 0.5 m or less fall back to 4 m. For example, height 0 gives 4
                        // / 0.3048 ≈ 13.12 ft.
                        var wallHeight = (height > 0.5 ? height : 4.0) / FeetToMeters; // m -> feet (기본 높이 4m)
                        // The arguments are base offset 0, not flipped and not structural.
                        // Regenerate is needed so the new wall's CurtainGrid is available below.
                        wall = Autodesk.Revit.DB.Wall.Create(doc, line, wallType.Id, level.Id, wallHeight, 0.0, false, false);
                        doc.Regenerate();
                    }

                    result.WallId = Licensing.ElementIdConverter.ToLong(wall.Id);
                    // The line length is in feet. For example, a 19.685 ft line reports 6.0 m.
                    var lengthMeters = line.Length * FeetToMeters; // feet -> m
                    result.WallLengthMeters = System.Math.Round(lengthMeters, 2);

                    // 2. 커튼 그리드 활성화
                    Autodesk.Revit.DB.CurtainGrid grid = wall.CurtainGrid;
                    // One extra Regenerate is tried before giving up, in case the grid appears
                    // only after the type change or creation is processed.
                    if (grid == null)
                    {
                        doc.Regenerate();
                        grid = wall.CurtainGrid;
                    }
                    if (grid == null)
                    {
                        transaction.RollBack();
                        return new RalroLix.MCP.Models.McpCurtainWallResult { Success = false, Message = "벽에서 CurtainGrid를 성공적으로 활성화할 수 없습니다." };
                    }

                    // Direction and origin define the wall's own axis. Every grid point and panel
                    // position below is expressed as a distance along this axis from end point 0.
                    var direction = line.Direction.Normalize();
                    var origin = line.GetEndPoint(0);
                    double lengthFeet = line.Length;
                    // The height used for horizontal lines starts at 4 m. It is replaced by the
                    // WALL_USER_HEIGHT_PARAM value when that exceeds 0.5 ft, or else by the height input
                    // when it exceeds 0.5 m.
                    double heightFeet = 4.0 / FeetToMeters; // 실제 계산에 사용되는 feet 높이

                    var heightParam = wall.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                    if (heightParam != null && heightParam.HasValue && heightParam.AsDouble() > 0.5)
                    {
                        heightFeet = heightParam.AsDouble();
                    }
                    else if (height > 0.5)
                    {
                        heightFeet = height / FeetToMeters;
                    }

                    // This rounded metre value is also the reference for the upper_windows
                    // pattern's top band.
                    result.WallHeightMeters = System.Math.Round(heightFeet * FeetToMeters, 2);

                    // 3. 수직/수평 분할선 생성
                    int verticalCount = 0;
                    // Spacings at or below Revit's short-curve tolerance are dropped. Every
                    // spacing left is therefore positive, which guarantees the offset grows on
                    // each pass.
                    double minSpacingFeet = doc.Application.ShortCurveTolerance;
                    var spacings = (verticalSpacings != null && verticalSpacings.Count > 0) ? verticalSpacings.Select(val => val / FeetToMeters).Where(val => val > minSpacingFeet).ToList() : new System.Collections.Generic.List<double>();
                    if (spacings.Count == 0)
                    {
                        // With no usable spacings, a single 1.2 m spacing is repeated along the
                        // whole wall.
                        spacings = new System.Collections.Generic.List<double> { 1.2 / FeetToMeters };
                    }
                    double offset = 0.0;
                    int index = 0;
                    while (true)
                    {
                        // Spacings are used in rotation. For example, [1 m, 2 m] on a 5 m wall
                        // gives lines at 1, 3 and 4 m, and the next offset of 6 m stops the loop.
                        double spacing = spacings[index % spacings.Count];
                        offset += spacing;
                        index++;
                        // No line is placed within 0.15 m of the far end. On a 6 m wall with 1.2 m
                        // spacing, lines go at 1.2, 2.4, 3.6 and 4.8 m, and 6.0 m ≥ 5.85 m ends
                        // the loop.
                        if (offset >= lengthFeet - (0.15 / FeetToMeters)) break;

                        var point = origin + (direction * offset);
                        try
                        {
                            // The first argument selects the grid direction; false is used for
                            // points stepped along the wall. The last argument, false, requests a
                            // full-length line rather than one segment. A failed line is skipped
                            // silently and not counted.
                            grid.AddGridLine(false, point, false);
                            verticalCount++;
                        }
                        catch { }
                    }
                    result.VerticalGridsCount = verticalCount;

                    int horizontalCount = 0;
                    // Heights are absolute elevations above the wall's base line, not spacings.
                    // With no input, lines go at 0.9, 2.7 and 3.6 m.
                    var heights = (horizontalHeights != null && horizontalHeights.Count > 0) ? horizontalHeights.Select(val => val / FeetToMeters).ToList() : new System.Collections.Generic.List<double> { 0.9 / FeetToMeters, 2.7 / FeetToMeters, 3.6 / FeetToMeters };
                    foreach (var elevation in heights)
                    {
                        // Heights within 0.15 m of the top are skipped. On a 3 m wall the default
                        // 3.6 m line is dropped, while 2.7 m < 2.85 m is kept.
                        if (elevation >= heightFeet - (0.15 / FeetToMeters)) continue;
                        var gridPoint = origin + (Autodesk.Revit.DB.XYZ.BasisZ * elevation);
                        try
                        {
                            grid.AddGridLine(true, gridPoint, false);
                            horizontalCount++;
                        }
                        catch { }
                    }
                    result.HorizontalGridsCount = horizontalCount;

                    // Regenerate so that GetUGridLineIds and GetVGridLineIds include the lines
                    // just added.
                    doc.Regenerate();

                    // 4. 멀리온 분배
                    int mullionCount = 0;
                    Autodesk.Revit.DB.MullionType mullionType = null;
                    // A mullion type whose name contains mullionTypeName is preferred. Otherwise
                    // the search falls back to a name containing "Curtain" or the Korean keyword,
                    // then to any mullion type at all.
                    if (!string.IsNullOrEmpty(mullionTypeName))
                    {
                        mullionType = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.MullionType)).Cast<Autodesk.Revit.DB.MullionType>().FirstOrDefault(mt => mt.Name.Contains(mullionTypeName, System.StringComparison.OrdinalIgnoreCase));
                    }
                    if (mullionType == null)
                    {
                        mullionType = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.MullionType)).Cast<Autodesk.Revit.DB.MullionType>().FirstOrDefault(mt => mt.Name.Contains("Curtain", System.StringComparison.OrdinalIgnoreCase) || mt.Name.Contains("커튼", System.StringComparison.OrdinalIgnoreCase)) ?? new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.MullionType)).Cast<Autodesk.Revit.DB.MullionType>().FirstOrDefault();
                    }

                    // Without any mullion type in the document, no mullions are placed and the
                    // count stays 0, but the build continues.
                    if (mullionType != null)
                    {
                        var uLineIds = grid.GetUGridLineIds();
                        var vLineIds = grid.GetVGridLineIds();
                        // Both grid directions are walked together, so each grid line, vertical or
                        // horizontal, gets mullions along its full curve.
                        foreach (var lineId in uLineIds.Concat(vLineIds))
                        {
                            var gridLine = doc.GetElement(lineId) as Autodesk.Revit.DB.CurtainGridLine;
                            if (gridLine != null)
                            {
                                try
                                {
                                    var mullions = gridLine.AddMullions(gridLine.FullCurve, mullionType, false);
                                    // AddMullions returns a collection, and its Size is added so
                                    // that the count reflects the mullion segments actually
                                    // created.
                                    mullionCount += mullions != null ? mullions.Size : 0;
                                }
                                catch { }
                            }
                        }
                    }
                    result.MullionsCreatedCount = mullionCount;

                    // Regenerate so that GetPanelIds returns the panels split by the new grid
                    // lines.
                    doc.Regenerate();

                    // 5. 패널 범위 판정 및 문/창 배치
                    int panelCount = 0;
                    // A missing pattern means "all". The name is trimmed and lower-cased, so
                    // "Upper_Windows " matches upper_windows. An unknown name changes no panels.
                    string patternName = string.IsNullOrEmpty(pattern) ? "all" : pattern.Trim().ToLowerInvariant();
                    result.PatternUsed = patternName;

                    // Only a panel type whose name contains "Glass" or the Korean keyword is used.
                    // If none exists, the pattern step is skipped and PanelsModifiedCount is 0.
                    var panelType = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_CurtainWallPanels).WhereElementIsElementType().Cast<Autodesk.Revit.DB.ElementType>().ToList().FirstOrDefault(et => et.Name.Contains("Glass", System.StringComparison.OrdinalIgnoreCase) || et.Name.Contains("유리", System.StringComparison.OrdinalIgnoreCase));

                    if (panelType != null)
                    {
                        foreach (var panelId in grid.GetPanelIds())
                        {
                            var panel = doc.GetElement(panelId) as Autodesk.Revit.DB.Panel;
                            if (panel != null)
                            {
                                // The model bounding box centre stands for the panel's position.
                                // Panels without a box are skipped.
                                var box = panel.get_BoundingBox(null);
                                if (box != null)
                                {
                                    var center = (box.Min + box.Max) * 0.5;
                                    // Both measures are in metres relative to the wall's start
                                    // point. The height uses Z, and the along-wall distance
                                    // projects the centre onto the wall direction.
                                    double heightMeters = (center.Z - origin.Z) * FeetToMeters; // m
                                    double alongMeters = ((center - origin).DotProduct(direction) * FeetToMeters); // m along length

                                    bool change = false;

                                    // Only panels whose centre lies below 1.05 m are swapped,
                                    // which is the lowest band when the default 0.9 m line exists.
                                    if (patternName == "all" || patternName == "all_doors")
                                    {
                                        change = heightMeters < 1.05;
                                    }
                                    else if (patternName == "upper_windows")
                                    {
                                        // On a 4 m wall, panels centred below 1.05 m or above 3.3
                                        // m are swapped.
                                        change = (heightMeters < 1.05 || heightMeters > (result.WallHeightMeters - 0.7));
                                    }
                                    else if (patternName == "checkerboard_on_floor")
                                    {
                                        // Cells are 1.2 m square in wall coordinates. A centre at
                                        // 1.8 m along and 0.45 m high gives column 1, row 0, whose
                                        // sum is odd, so the panel is unchanged.
                                        int column = (int)System.Math.Floor(alongMeters / 1.2);
                                        int row = (int)System.Math.Floor(heightMeters / 1.2);
                                        change = ((column + row) % 2 == 0);
                                    }
                                    else if (patternName == "random_cluster" || patternName == "scattered" || patternName == "mix")
                                    {
                                        // A deterministic selection from the centre position. For
                                        // example, 2.0 m along and 0.5 m high gives 26 + 18.5 =
                                        // 44.5, truncated to 44; since 44 % 5 = 4, the panel is
                                        // unchanged.
                                        change = (System.Math.Abs((int)(alongMeters * 13.0 + heightMeters * 37.0)) % 5 == 0);
                                    }
                                    else if (patternName == "columns" || patternName == "strip_column")
                                    {
                                        // Every other 1.2 m column is swapped. A centre at 1.8 m
                                        // gives floor(1.5) = 1, which is odd, so the panel
                                        // changes.
                                        change = (int)System.Math.Floor(alongMeters / 1.2) % 2 == 1;
                                    }

                                    if (change)
                                    {
                                        try
                                        {
                                            // The panel is unpinned before its type changes. A
                                            // failure here is swallowed and the panel is not
                                            // counted.
                                            if (panel.Pinned) panel.Pinned = false;
                                            panel.ChangeTypeId(panelType.Id);
                                            panelCount++;
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                    }
                    result.PanelsModifiedCount = panelCount;

                    // Commit comes before Success is set, so a throwing Commit lands in the catch
                    // block with Success still false.
                    if (transaction.Commit() != Autodesk.Revit.DB.TransactionStatus.Committed)
                    {
                        result.Success = false;
                        result.Message = "커튼월 생성 트랜잭션이 커밋되지 않았습니다.";
                        return result;
                    }
                    result.Success = true;

                    result.Message = $"커튼월 생성 및 패턴 설정 완료.Wid: {Licensing.ElementIdConverter.ToLong(wall.Id)}, " +
                                    $"수직 분할: {verticalCount}줄, 수평 분할: {horizontalCount}줄, " +
                                    $"멀리온 생성: {mullionCount}개, " +
                                    $"패널 변경 수: {panelCount} (패턴: {patternName})";
                }
                catch (System.Exception ex)
                {
                    // Any exception not caught by the inner per-item handlers undoes everything in
                    // the transaction, including a newly created wall, and reports the exception
                    // message.
                    transaction.RollBack();
                    result.Success = false;
                    result.Message = $"커튼월 생성 중 오류 발생: {ex.Message}";
                }
            }

            return result;
        }

        // [내부 헬퍼] 카테고리 기반 패밀리 심볼 조회 및 Activate 적용
        private static Autodesk.Revit.DB.FamilySymbol FindFamilySymbol(
            Autodesk.Revit.DB.Document doc,
            Autodesk.Revit.DB.BuiltInCategory category,
            string[] keywords,
            string preferredName = null)
        {
            // All element types in the given category, taken as family symbols. With none, the
            // method returns null.
            var symbols = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfCategory(category).WhereElementIsElementType().Cast<Autodesk.Revit.DB.FamilySymbol>().ToList();
            if (symbols.Count == 0) return null;

            if (!string.IsNullOrEmpty(preferredName))
            {
                // The preferred name matches either exactly or as a substring, case-insensitively,
                // and the first symbol in collector order wins.
                var preferred = symbols.FirstOrDefault(fs => fs.Name.Equals(preferredName, System.StringComparison.OrdinalIgnoreCase) || fs.Name.Contains(preferredName, System.StringComparison.OrdinalIgnoreCase));
                if (preferred != null)
                {
                    if (!preferred.IsActive)
                    {
                        // An inactive symbol is activated and the document regenerated before it
                        // is returned. Activate changes the document, so callers need an open
                        // transaction.
                        preferred.Activate();
                        doc.Regenerate();
                    }
                    return preferred;
                }
            }

            // Keywords are tried in array order, so an earlier keyword outranks a later one even
            // if the later one matches a symbol first in the list.
            foreach (var keyword in keywords)
            {
                var match = symbols.FirstOrDefault(fs => fs.Name.Contains(keyword, System.StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    if (!match.IsActive)
                    {
                        match.Activate();
                        doc.Regenerate();
                    }
                    return match;
                }
            }

            // When neither the preferred name nor any keyword matches, the first symbol collected
            // is returned.
            var first = symbols.First();
            if (!first.IsActive)
            {
                first.Activate();
                doc.Regenerate();
            }
            return first;
        }
    }
}
