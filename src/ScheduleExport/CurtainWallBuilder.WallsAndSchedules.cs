/*
 * Most operations here return a result object whose Success and Message report the outcome, rather
 * than throwing for expected failures. Wall creation converts metre coordinates to feet and
 * resolves a level and a wall type through fallback chains, then uses one transaction. Schedule
 * creation resolves a category, builds the view, gives it a unique name, matches the requested
 * field names against the schedulable fields, and applies totals and sorting in a single
 * transaction that is rolled back on any exception. Field listing builds a throwaway schedule
 * inside a transaction that is always rolled back, and data reading only reads an existing
 * schedule, so neither changes the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Licensing;
using RalroLix.MCP.Models;

namespace ScheduleExport
{
    /// <summary>
    /// Revit 패밀리 타입 조회/배치/변경 + 일정표 생성 작업을 담당.
    /// </summary>
    public static partial class CurtainWallBuilder
    {
        // ---- 벽 스케치 ----
        // 좌표는 meter 입력 -> Revit internal feet 변환.
        public static McpActionResult CreateWall(
            Document doc,
            UIDocument uiDoc,
            double x1m, double y1m,
            double x2m, double y2m,
            double heightM,
            long? levelId,
            long? wallTypeId,
            string wallTypeName = null,
            bool isStructural = false)
        {
            // Each early exit returns Success false with a message, so a missing document, a
            // too-short wall or a missing level never surfaces as an exception.
            var result = new McpActionResult();
            if (doc == null)
            {
                result.Success = false;
                result.Message = "열린 Revit 문서가 없습니다.";
                return result;
            }

            // Length is measured on the plan in metres, before any conversion. For example, (0,0)
            // to (0.03,0.04) gives exactly 0.05 and passes, while anything shorter is refused
            // before a transaction opens.
            double length = Math.Sqrt(Math.Pow(x2m - x1m, 2) + Math.Pow(y2m - y1m, 2));
            if (length < 0.05)
            {
                result.Success = false;
                result.Message = "벽 길이가 0m에 가까워 생성할 수 없습니다.";
                return result;
            }

            // ---- 레벨 결정 ----
            Level level = null;
            // The level is chosen in priority order: a positive id that resolves to a Level, else
            // the active view's generating level, else the first Level the collector returns. An
            // id of zero or below, or one that names a non-Level element, falls through to the
            // next choice.
            if (levelId.HasValue && levelId.Value > 0)
                level = doc.GetElement(ToElementId(levelId.Value)) as Level;
            if (level == null)
                level = uiDoc?.ActiveView?.GenLevel ?? new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault();

            if (level == null)
            {
                result.Success = false;
                result.Message = "레벨을 찾을 수 없습니다. 기준 레벨을 직접 지정하거나 뷰를 레벨 뷰로 바꿔주세요.";
                return result;
            }

            // ---- 벽 타입 결정 ----
            WallType wallType = null;
            // The wall type follows the same kind of chain: a positive id, then a case-insensitive
            // name match, then the first type of kind Basic. Curtain and stacked types are
            // therefore reached only by id or by name.
            if (wallTypeId.HasValue && wallTypeId.Value > 0)
                wallType = doc.GetElement(ToElementId(wallTypeId.Value)) as WallType;

            if (wallType == null && !string.IsNullOrWhiteSpace(wallTypeName))
                wallType = new FilteredElementCollector(doc).OfClass(typeof(WallType))
                    .Cast<WallType>()
                    .FirstOrDefault(wt => string.Equals(wt.Name, wallTypeName, StringComparison.OrdinalIgnoreCase));

            if (wallType == null)
                wallType = new FilteredElementCollector(doc).OfClass(typeof(WallType))
                    .Cast<WallType>()
                    .FirstOrDefault(wt => wt.Kind == WallKind.Basic);

            if (wallType == null)
            {
                result.Success = false;
                result.Message = "벽 타입을 찾을 수 없습니다. 벽 타입을 직접 지정해주세요.";
                return result;
            }

            // ---- 벽 생성 ----
            using (var t = new Transaction(doc, "AI Wall 스케치 생성"))
            {
                t.Start();

                // Dividing by 0.3048 turns metres into internal feet, so x1m = 3 gives about
                // 9.8425. The z value is the level elevation, which puts the line on the base
                // level.
                var p1 = new XYZ(x1m / FeetToMeters, y1m / FeetToMeters, level.Elevation);
                var p2 = new XYZ(x2m / FeetToMeters, y2m / FeetToMeters, level.Elevation);
                var line = Line.CreateBound(p1, p2);

                // A height of zero or below becomes 10 internal feet (about 3.05 m) instead of
                // being converted. For example, heightM = 2.7 gives about 8.858 ft.
                double heightFt = heightM > 0 ? heightM / FeetToMeters : 10.0;

                // The arguments after the height are an offset of 0 and flip false, so the wall
                // stands directly on the chosen level.
                Wall wall = Wall.Create(doc, line, wallType.Id, level.Id, heightFt, 0, false, isStructural);

                t.Commit();

                // The result counts one updated element and carries the new wall's id so the
                // caller can refer to it later.
                result.Success = true;
                result.UpdatedCount = 1;
                result.AffectedIds.Add(wall.Id.GetIdValue());
                result.Message = $"{wallType.Name} 타입으로 벽(스케치)을 생성했습니다. ({x1m:F2}, {y1m:F2}) -> ({x2m:F2}, {y2m:F2}), 기준 레벨: {level.Name}, ElementId {wall.Id.GetIdValue()}";
            }

            return result;
        }

        // ---- 패밀리 타입 목록 ----

        public static List<McpFamilyTypeInfo> ListFamilyTypes(Document doc, string category = null)
        {
            // A null document yields an empty list rather than an error.
            var list = new List<McpFamilyTypeInfo>();
            if (doc == null) return list;

            var allSymbols = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList();
            // If the filter parses to a built-in category, symbols are matched by category id.
            // Otherwise a non-blank filter is a case-insensitive substring test on the category
            // name, and a blank filter keeps every symbol.
            var targetCat = ParseBuiltInCategory(category);

            foreach (var sym in allSymbols)
            {
                if (targetCat != null)
                {
                    // The built-in value is cast to long and compared with the category id. A
                    // symbol with no category compares as null and is skipped.
                    if (sym.Category?.Id.GetIdValue() != (long)targetCat.Value) continue;
                }
                else if (!string.IsNullOrWhiteSpace(category))
                {
                    if ((sym.Category?.Name ?? "").IndexOf(category, StringComparison.OrdinalIgnoreCase) < 0) continue;
                }

                list.Add(new McpFamilyTypeInfo
                {
                    Id = sym.Id.GetIdValue(),
                    FamilyName = sym.FamilyName ?? "",
                    TypeName = sym.Name ?? "",
                    Category = sym.Category?.Name ?? "Unknown"
                });
            }

            // System types are not FamilySymbol elements, so each kind is appended separately when
            // the filter is blank or contains its Korean word. These appends ignore the built-in
            // category parse, so a filter written only in English adds no system types.
            if (string.IsNullOrWhiteSpace(category) || category.IndexOf("벽", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                foreach (var wt in new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>())
                {
                    // FamilyName holds the wall kind, such as Basic or Curtain, because wall types
                    // are listed here without a family name.
                    list.Add(new McpFamilyTypeInfo { Id = wt.Id.GetIdValue(), FamilyName = wt.Kind.ToString(), TypeName = wt.Name, Category = "벽" });
                }
            }
            if (string.IsNullOrWhiteSpace(category) || category.IndexOf("바닥", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                foreach (var ft in new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>())
                {
                    list.Add(new McpFamilyTypeInfo { Id = ft.Id.GetIdValue(), FamilyName = "바닥 타입", TypeName = ft.Name, Category = "바닥" });
                }
            }
            if (string.IsNullOrWhiteSpace(category) || category.IndexOf("지붕", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                foreach (var rt in new FilteredElementCollector(doc).OfClass(typeof(RoofType)).Cast<RoofType>())
                {
                    list.Add(new McpFamilyTypeInfo { Id = rt.Id.GetIdValue(), FamilyName = "지붕 타입", TypeName = rt.Name, Category = "지붕" });
                }
            }
            if (string.IsNullOrWhiteSpace(category) || category.IndexOf("천장", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                foreach (var ct in new FilteredElementCollector(doc).OfClass(typeof(CeilingType)).Cast<CeilingType>())
                {
                    list.Add(new McpFamilyTypeInfo { Id = ct.Id.GetIdValue(), FamilyName = "천장 타입", TypeName = ct.Name, Category = "천장" });
                }
            }

            // The final order is category, then family, then type name, so system and loadable
            // types of the same category are sorted together.
            return list.OrderBy(x => x.Category).ThenBy(x => x.FamilyName).ThenBy(x => x.TypeName).ToList();
        }

        // ---- 일정표 생성 ----

        public static McpScheduleResult CreateSchedule(
            Document doc, UIDocument uiDoc,
            string category,
            string name = null,
            List<string> fields = null,
            bool isMaterialTakeoff = false,
            bool itemize = true,
            bool showGrandTotal = true,
            string sortByField = null)
        {
            // The result carries the requested category and the takeoff flag even on failure, so
            // the caller can tell which request failed.
            var result = new McpScheduleResult
            {
                Category = category ?? "Unknown",
                IsMaterialTakeoff = isMaterialTakeoff
            };
            if (doc == null)
            {
                result.Success = false;
                result.Message = "열린 Revit 문서가 없습니다.";
                return result;
            }

            // 카테고리 결정
            ElementId catId = ElementId.InvalidElementId;
            // catName starts as the raw input. It becomes the label used for the default schedule
            // name and for choosing the default fields.
            string catName = category ?? "기타";
            // A blank input or either of the two whole-takeoff keywords leaves catId as
            // InvalidElementId, which the Revit schedule factories take as a multi-category
            // schedule or takeoff.
            if (!string.IsNullOrWhiteSpace(category) &&
                !string.Equals(category, "자재명세서(전체)", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(category, "material_takeoff", StringComparison.OrdinalIgnoreCase))
            {
                var bic = ParseBuiltInCategory(category);
                if (bic != null)
                {
                    catId = ToElementId((long)bic.Value);
                    // Stripping the OST_ prefix gives a plain label: OST_Walls becomes "Walls",
                    // whose lowercase form later selects the wall default fields.
                    catName = bic.Value.ToString().Replace("OST_", "");
                }
                else
                {
                    // If parsing fails, the name is looked up case-insensitively among the
                    // document's categories. An exception during enumeration is swallowed and
                    // treated as not found.
                    try
                    {
                        foreach (Category c in doc.Settings.Categories)
                        {
                            if (string.Equals(c.Name, category, StringComparison.OrdinalIgnoreCase))
                            {
                                catId = c.Id;
                                catName = c.Name;
                                break;
                            }
                        }
                    }
                    catch { }
                    // An unknown name fails here, before any transaction starts, so nothing is
                    // written to the model.
                    if (catId == ElementId.InvalidElementId)
                    {
                        result.Success = false;
                        result.Message = $"지원하지 않는 카테고리 이름입니다: {category}";
                        return result;
                    }
                }
            }

            // Every step from creating the view to sorting runs in this one transaction. Any
            // exception in the try block rolls it back, so no partly configured schedule remains.
            using (var t = new Transaction(doc, "AI 일정표 생성"))
            {
                t.Start();
                ViewSchedule schedule;
                try
                {
                    if (isMaterialTakeoff)
                    {
                        // 자재명세서 전용 API
                        schedule = ViewSchedule.CreateMaterialTakeoff(doc, catId);
                    }
                    else
                    {
                        schedule = ViewSchedule.CreateSchedule(doc, catId);
                    }

                    if (schedule == null)
                    {
                        t.RollBack();
                        result.Success = false;
                        result.Message = "Revit 일정표 생성 API 호출에 실패했습니다.";
                        return result;
                    }

                    // The default name appends a suffix for the kind of schedule to catName, for
                    // example "Walls 일정표(MCP)". A name that is supplied is only trimmed.
                    string baseName = string.IsNullOrWhiteSpace(name)
                        ? (isMaterialTakeoff ? catName + " 자재명세서(MCP)" : catName + " 일정표(MCP)")
                        : name.Trim();

                    // Existing schedule names are gathered case-insensitively, so "walls 일정표(mcp)"
                    // counts as taken when "Walls 일정표(MCP)" is requested.
                    var existingNames = new HashSet<string>(
                        new FilteredElementCollector(doc)
                            .OfClass(typeof(ViewSchedule))
                            .Cast<ViewSchedule>()
                            .Select(x => x.Name),
                        StringComparer.OrdinalIgnoreCase);

                    string finalName = baseName;
                    int dup = 1;
                    // Suffixes start at 2. If "Doors 일정표(MCP)" and "Doors 일정표(MCP) (2)" both
                    // exist, the loop tries (2) and then settles on "Doors 일정표(MCP) (3)".
                    while (existingNames.Contains(finalName))
                    {
                        dup++;
                        finalName = $"{baseName} ({dup})";
                    }

                    schedule.Name = finalName;
                    result.Name = finalName;
                    result.ScheduleId = schedule.Id.GetIdValue();

                    var def = schedule.Definition;
                    var schedulableFields = def.GetSchedulableFields();

                    // 추가할 필드 (fields가 비어있으면 기본 필드 셋 자동 선택)
                    var wantedFields = fields;
                    // A null or empty list falls back to the defaults for catName. Defaults the
                    // category lacks end up in MissingFields rather than causing a failure.
                    if (wantedFields == null || wantedFields.Count == 0)
                        wantedFields = GetDefaultScheduleFields(catName, isMaterialTakeoff);

                    // Added fields are keyed by their actual Revit name, case-insensitively, so
                    // the sort step can find them. A later field with the same name overwrites the
                    // earlier entry.
                    var addedScheduleFields = new Dictionary<string, ScheduleField>(StringComparer.OrdinalIgnoreCase);
                    foreach (var wanted in wantedFields)
                    {
                        if (string.IsNullOrWhiteSpace(wanted)) continue;
                        // Each wanted name gets up to three passes over all schedulable fields,
                        // and the first pass that finds a field wins. The passes are exact
                        // case-insensitive name, then normalized name, then substring.
                        string wantedBase = NormalizeFieldName(wanted);

                        SchedulableField matched = null;

                        // 1) 이름 정확 일치
                        foreach (var sf in schedulableFields)
                        {
                            string n = sf.GetName(doc);
                            if (string.Equals(n, wanted, StringComparison.OrdinalIgnoreCase))
                            { matched = sf; break; }
                        }
                        // 2) 정규화 후 일치 (문자/숫자만 남기고 소문자로)
                        if (matched == null)
                        {
                            foreach (var sf in schedulableFields)
                            {
                                string n = sf.GetName(doc);
                                // Normalizing drops spaces and punctuation, so "Family and Type"
                                // and "family_and_type" both become "familyandtype" and match.
                                if (NormalizeFieldName(n) == wantedBase)
                                { matched = sf; break; }
                            }
                        }
                        // 3) 부분일치
                        if (matched == null)
                        {
                            foreach (var sf in schedulableFields)
                            {
                                string n = sf.GetName(doc);
                                // This pass takes the first field, in Revit's listed order, whose
                                // name contains the request. A short request such as "Area" can
                                // therefore land on any field that includes that word.
                                if (n.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0)
                                { matched = sf; break; }
                            }
                        }

                        if (matched != null)
                        {
                            try
                            {
                                // If AddField throws, the request goes into MissingFields with
                                // Revit's message, and the loop continues with the next name.
                                var added = def.AddField(matched);
                                string addedName = matched.GetName(doc);
                                result.AddedFields.Add(addedName);
                                addedScheduleFields[addedName] = added;

                                // A field whose name looks like a quantity is set to display
                                // totals, which only appear when the grand total is on. A failure
                                // to set this is ignored.
                                if (showGrandTotal && IsQuantityField(addedName))
                                {
                                    try { added.DisplayType = ScheduleFieldDisplayType.Totals; } catch { }
                                }
                            }
                            catch (Exception fex)
                            {
                                result.MissingFields.Add($"{wanted} (추가 실패: {fex.Message})");
                            }
                        }
                        else
                        {
                            result.MissingFields.Add(wanted);
                        }
                    }

                    // 추가된 필드가 한 개도 없으면, 사용 가능한 상위 4개 필드로 최소한의 일정표 복구
                    if (result.AddedFields.Count == 0 && schedulableFields.Count > 0)
                    {
                        // When no requested field could be added, the first four schedulable
                        // fields (or fewer, if fewer exist) are added instead. With ten available,
                        // that means indices 0 to 3. Failures are skipped, so fewer may land.
                        int fallback = Math.Min(4, schedulableFields.Count);
                        for (int i = 0; i < fallback; i++)
                        {
                            var sf = schedulableFields[i];
                            try
                            {
                                var added = def.AddField(sf);
                                string n = sf.GetName(doc);
                                result.AddedFields.Add(n);
                                addedScheduleFields[n] = added;
                            }
                            catch { }
                        }
                    }

                    // With itemize off, rows that share the same values are combined. The grand
                    // total flag decides whether the Totals display set above has a total row to
                    // show in.
                    def.IsItemized = itemize;
                    def.ShowGrandTotal = showGrandTotal;
                    if (showGrandTotal)
                    {
                        // The title and the count each have their own try, so a failure on one
                        // neither blocks the other nor aborts the schedule.
                        try { def.ShowGrandTotalTitle = true; } catch { }
                        try { def.ShowGrandTotalCount = true; } catch { }
                    }

                    if (!string.IsNullOrWhiteSpace(sortByField))
                    {
                        ScheduleField matchedForSort = null;
                        // The sort field is matched only among the fields this call added. All
                        // three tests are applied to each field in turn, so the first added field
                        // passing any test wins, not the closest match.
                        string wantedSort = NormalizeFieldName(sortByField);
                        foreach (var kv in addedScheduleFields)
                        {
                            if (string.Equals(kv.Key, sortByField, StringComparison.OrdinalIgnoreCase)
                                || NormalizeFieldName(kv.Key) == wantedSort
                                || kv.Key.IndexOf(sortByField, StringComparison.OrdinalIgnoreCase) >= 0)
                            { matchedForSort = kv.Value; break; }
                        }
                        if (matchedForSort != null)
                        {
                            try
                            {
                                // Sorting is always ascending. It is skipped silently when Revit
                                // reports the field cannot be sorted or the call throws.
                                if (def.CanSortByField(matchedForSort.FieldId))
                                {
                                    var sg = new ScheduleSortGroupField(matchedForSort.FieldId, ScheduleSortOrder.Ascending);
                                    def.AddSortGroupField(sg);
                                }
                            }
                            catch { }
                        }
                    }

                    t.Commit();

                    // The view is activated only after Commit, because Revit does not allow the
                    // active view to change while a transaction is open. A failure here leaves the
                    // committed schedule in place.
                    if (uiDoc != null)
                    {
                        try { uiDoc.ActiveView = schedule; } catch { }
                    }

                    result.Success = true;
                    result.Message = $"일정표 '{finalName}'이(가) 생성되었습니다. (ID {result.ScheduleId}, 예정 항목 {result.AddedFields.Count}개)";
                }
                catch (Exception ex)
                {
                    // This rolls back the new view along with everything else, but ScheduleId and
                    // Name may already have been filled in on the result before the failure.
                    t.RollBack();
                    result.Success = false;
                    result.Message = "[오류] 일정표 생성 작업 실패: " + ex.Message;
                }
            }

            return result;
        }

        public static McpSchedulableFieldsResult GetSchedulableFields(Document doc, string category, bool isMaterialTakeoff = false)
        {
            var result = new McpSchedulableFieldsResult
            {
                Category = category ?? "Unknown",
                IsMaterialTakeoff = isMaterialTakeoff
            };
            if (doc == null) { result.Success = false; return result; }

            // Category resolution mirrors CreateSchedule, except that an unknown name does not
            // fail. catId stays invalid, and the fields of a multi-category schedule are listed
            // instead.
            ElementId catId = ElementId.InvalidElementId;
            if (!string.IsNullOrWhiteSpace(category) &&
                !string.Equals(category, "자재명세서(전체)", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(category, "material_takeoff", StringComparison.OrdinalIgnoreCase))
            {
                var bic = ParseBuiltInCategory(category);
                if (bic != null) catId = ToElementId((long)bic.Value);
                else
                {
                    try
                    {
                        foreach (Category c in doc.Settings.Categories)
                            if (string.Equals(c.Name, category, StringComparison.OrdinalIgnoreCase)) { catId = c.Id; break; }
                    }
                    catch { }
                }
            }

            // The probe schedule exists only inside this transaction, which the finally block
            // always rolls back, so listing fields leaves the model unchanged.
            using (var t = new Transaction(doc, "AI 필드 조회 임시 트랜잭션"))
            {
                t.Start();
                try
                {
                    ViewSchedule sch = isMaterialTakeoff
                        ? ViewSchedule.CreateMaterialTakeoff(doc, catId)
                        : ViewSchedule.CreateSchedule(doc, catId);
                    if (sch != null)
                    {
                        var def = sch.Definition;
                        foreach (SchedulableField sf in def.GetSchedulableFields())
                        {
                            // ParameterId stays -1 when the field has no valid parameter id or
                            // reading it throws.
                            long paramId = -1;
                            try
                            {
                                if (sf.ParameterId != null && sf.ParameterId != ElementId.InvalidElementId)
                                    paramId = sf.ParameterId.GetIdValue();
                            }
                            catch { }
                            result.Fields.Add(new McpSchedulableFieldInfo
                            {
                                Name = sf.GetName(doc),
                                FieldType = sf.FieldType.ToString(),
                                ParameterId = paramId
                            });
                        }
                        result.TotalFields = result.Fields.Count;
                    }
                }
                catch
                {
                    // Any failure keeps the fields gathered so far and marks the result
                    // unsuccessful.
                    result.Success = false;
                }
                finally
                {
                    t.RollBack();
                }
            }
            return result;
        }

        public static McpScheduleDataResult ReadScheduleData(
            Document doc,
            string nameOrCategory = null,
            long? scheduleId = null,
            int rowCount = 100)
        {
            var result = new McpScheduleDataResult();
            if (doc == null) { result.Success = false; result.Message = "열린 Revit 문서가 없습니다."; return result; }

            ViewSchedule sch = null;
            // A positive id takes precedence. Otherwise the first schedule whose name contains
            // nameOrCategory, case-insensitively, is used, so short text such as "Wall" may pick
            // any one of several schedules.
            if (scheduleId.HasValue && scheduleId.Value > 0)
            {
                sch = doc.GetElement(ToElementId(scheduleId.Value)) as ViewSchedule;
            }
            else if (!string.IsNullOrWhiteSpace(nameOrCategory))
            {
                sch = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>().FirstOrDefault(s => s.Name.IndexOf(nameOrCategory, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            if (sch == null) { result.Success = false; result.Message = "일치하는 일정표를 문서에서 찾을 수 없습니다."; return result; }
            result.ScheduleId = sch.Id.GetIdValue();
            result.Name = sch.Name;

            try
            {
                var td = sch.GetTableData();
                var body = td?.GetSectionData(SectionType.Body);
                var def = sch.Definition;

                // Only visible fields get headers. A blank heading becomes "항목 n", where n is the
                // 1-based index counting all fields, hidden ones included.
                int fieldCount = def.GetFieldCount();
                for (int i = 0; i < fieldCount; i++)
                {
                    var f = def.GetField(i);
                    if (!f.IsHidden)
                    {
                        result.Headers.Add(!string.IsNullOrWhiteSpace(f.ColumnHeading) ? f.ColumnHeading : $"항목 {i + 1}");
                    }
                }

                if (body != null)
                {
                    int nRows = body.NumberOfRows;
                    int firstRow = body.FirstRowNumber;
                    // At least one row and at most rowCount rows are read, capped at the last body
                    // row. With FirstRowNumber 0, LastRowNumber 250 and rowCount 100, rows 0 to 99
                    // are read, and a rowCount of 0 still reads row 0.
                    int loop = Math.Min(body.LastRowNumber, firstRow + Math.Max(1, rowCount) - 1);

                    for (int row = firstRow; row <= loop; row++)
                    {
                        var rowData = new List<string>();
                        // Every body column is read, so each row's cell count follows the table
                        // layout rather than the number of headers above.
                        for (int col = body.FirstColumnNumber; col <= body.LastColumnNumber; col++)
                        {
                            string cellText = body.GetCellText(row, col) ?? "";
                            rowData.Add(cellText);
                        }
                        result.Rows.Add(rowData);
                    }
                    // TotalRows is the full body row count, so it exceeds Rows.Count whenever the
                    // output was cut off by rowCount.
                    result.TotalRows = nRows;
                }
                result.Success = true;
                result.Message = $"일정표 데이터 {result.Rows.Count}행 추출 완료 ({sch.Name})";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "[오류] 일정표 데이터 추출 중 예외: " + ex.Message;
            }

            return result;
        }

        // ---- 일정표 내부 헬퍼 ----

        private static List<string> GetDefaultScheduleFields(string catNameKey, bool isTakeoff)
        {
            // A takeoff gets one fixed list, whatever its category.
            if (isTakeoff)
            {
                return new List<string>
                {
                    "유형 분류", "요소 본수", "유형 이름", "유형 구성 요소 이름", "면적"
                };
            }

            // The checks run in order on the lowercased key, and the first substring hit wins;
            // "Windows", for example, matches window. A key taken from a localized category name
            // may match none of the English words and falls through to the generic list at the
            // end.
            string key = (catNameKey ?? "").ToLowerInvariant();

            if (key.Contains("window"))
            {
                return new List<string> { "유형 분류", "카운트", "패밀리 및 유형", "높이", "너비", "실명" };
            }
            if (key.Contains("door"))
            {
                return new List<string> { "유형 분류", "카운트", "패밀리 및 유형", "높이", "너비", "실명" };
            }
            if (key.Contains("room"))
            {
                return new List<string> { "유형 분류", "실명", "실 번호", "레벨", "면적", Resources2.Messages.hqg() };
            }
            if (key.Contains("wall"))
            {
                return new List<string> { "유형 분류", "요소 본수", "유형", "장수 계", "볼륨", Resources2.Messages.hdx() };
            }
            if (key.Contains("floor"))
            {
                return new List<string> { "유형 분류", "요소 본수", "유형", "면적", Resources2.Messages.hvp() };
            }
            if (key.Contains("roof"))
            {
                return new List<string> { "유형 분류", "요소 본수", "유형", "면적", Resources2.Messages.hdm() };
            }
            if (key.Contains("ceiling"))
            {
                return new List<string> { "유형 분류", "요소 본수", "유형", "면적", Resources2.Messages.hdm() };
            }
            if (key.Contains(Resources2.Messages.hvt()) || key.Contains(Resources2.Messages.hvu()))
            {
                return new List<string> { Resources2.Messages.hvv(), Resources2.Messages.hvw(), Resources2.Messages.hpu(), Resources2.Messages.hvx() };
            }

            return new List<string> { "유형 분류", "요소 본수", Resources2.Messages.hdi(), Resources2.Messages.hdm() };
        }

        /// <summary>
        /// Letters and digits of any script are kept and then lowercased invariantly, so "Room:
        /// Number" becomes "roomnumber". A blank input gives an empty string.
        /// </summary>
        private static string NormalizeFieldName(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            return new string(s.Where(c => char.IsLetterOrDigit(c)).ToArray()).ToLowerInvariant();
        }

        /// <summary>
        /// This is a substring test on the lowercased name against English and Korean quantity
        /// words: "Area" or "면적" return true, and a blank name returns false.
        /// </summary>
        private static bool IsQuantityField(string n)
        {
            if (string.IsNullOrWhiteSpace(n)) return false;
            string l = n.ToLowerInvariant();
            return l.Contains("count") || l.Contains("수량") || l.Contains("개수")
                || l.Contains("area") || l.Contains("면적") || l.Contains("볼륨") || l.Contains("volume")
                || l.Contains("길이");
        }
    }
}
