/*
 * Routes a named tool request to one operation of this class and returns that operation's result
 * as a plain object. The tool name is trimmed and lower-cased, then tested against groups of alias
 * strings from Messages in a fixed order, so the first matching branch wins. Each branch reads its
 * own JSON properties from args, fills in defaults for missing ones, and makes exactly one call. A
 * null args object is tolerated throughout. A blank or unmatched name throws instead of returning.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RalroLix.MCP.Models;
using Messages = Resources2.Messages;

// ===========================================================================
// RalroLix.MCP — Tool Dispatcher
// ---------------------------------------------------------------------------
// Routes tool names to the corresponding Revit-side action.
// ===========================================================================

namespace ScheduleExport
{
    public static partial class CurtainWallBuilder
    {
        /// <summary>
        /// Routes an incoming tool name to its target method, reading the method's
        /// arguments from the supplied JSON object.
        /// </summary>
        /// <param name="doc">The active Revit document.</param>
        /// <param name="uidoc">The active Revit UI document.</param>
        /// <param name="toolName">The name of the tool to invoke.</param>
        /// <param name="args">Optional arguments for the call.</param>
        /// <returns>The result of the invoked tool.</returns>
        public static object BindArguments(
            Document doc, UIDocument uidoc, 
            string toolName, JObject args)
        {
            // Null, empty and whitespace-only names are rejected here, before the Trim call below
            // could hit a null reference.
            if (string.IsNullOrWhiteSpace(toolName))
                throw new ArgumentException(Messages.iro());

            // Normalising lets " Foo " and "FOO" reach the same branch. The comparisons below use
            // ordinal ==, so an alias from Messages can match only if it is itself lower-case with
            // no surrounding spaces. The invariant culture keeps the result independent of the
            // machine's locale.
            string toolKey = toolName.Trim().ToLowerInvariant();

            // Every branch accepts two or more aliases. If the same alias appeared in two
            // branches, only the earlier branch would ever be reached.
            if (toolKey == Messages.iea() || toolKey == Messages.irq())
                return GetProjectInfo(doc, uidoc);

            if (toolKey == Messages.ied() || toolKey == Messages.isi())
            {
                // The list stays null when args or the key is missing, so the callee sees "no
                // categories given" rather than an empty list. A value that is not a string array
                // fails inside ToObject, and that exception reaches the caller.
                List<string> categories = args?[Messages.ief()]
                    ?.ToObject<List<string>>();
                return CountElementsByCategory(doc, categories);
            }

            if (toolKey == Messages.iei() || toolKey == Messages.iso())
                return GetSelectedElements(uidoc);

            if (toolKey == Messages.iek() || toolKey == Messages.iss())
            {
                // Numeric tokens are read directly. A missing key gives 0.
                long elementId = args?[Messages.gon()]?.Value<long>() ?? 0;
                // A value of 0 or below triggers a second attempt to parse the token's text.
                // TryParse overwrites elementId even when it fails, so an absent key parses null
                // and leaves 0, which is what GetElementDetails then receives.
                if (elementId <= 0)
                    long.TryParse(
                        args?[Messages.gon()]?.ToString(), out elementId);
                return GetElementDetails(doc, elementId);
            }

            if (toolKey == Messages.ieo() || toolKey == Messages.hry())
                return GetViews(doc);

            if (toolKey == Messages.ieq() || toolKey == Messages.hrs())
            {
                // A nullable id keeps "no view specified" (null) distinct from any real id. Many
                // later branches read the same key in the same way.
                long? viewId = args?[Messages.ies()]?.Value<long?>();
                return GetRooms(doc, uidoc, viewId);
            }

            if (toolKey == Messages.ieu() || toolKey == Messages.hsk())
            {
                long? viewId = args?[Messages.ies()]?.Value<long?>();
                return GetFloors(doc, uidoc, viewId);
            }

            if (toolKey == Messages.itc() || toolKey == Messages.iew())
            {
                string category = args?[Messages.iey()]?.ToString();
                return GetTagTypes(doc, category);
            }

            if (toolKey == Messages.isj() || toolKey == Messages.ifb())
            {
                // Unlike the category list above, missing ids and parameters become empty
                // collections, so SetParameters always receives non-null arguments. Values are
                // typed only as object, so their runtime types are whatever Newtonsoft produces
                // for each JSON value.
                List<long> elementIds = args?[Messages.ifd()]?.ToObject<List<long>>() 
                    ?? new List<long>();
                Dictionary<string, object> parameters = args?[Messages.iff()]
                    ?.ToObject<Dictionary<string, object>>() ?? new Dictionary<string, object>();
                return SetParameters(doc, elementIds, parameters);
            }

            if (toolKey == Messages.ifh() || toolKey == Messages.itm())
            {
                List<long> elementIds = args?[Messages.ifd()]?.ToObject<List<long>>() 
                    ?? new List<long>();
                long? viewId = args?[Messages.ies()]?.Value<long?>();
                long? tagTypeId = args?[Messages.ifk()]?.Value<long?>();
                // Flags and offsets default to false and 0 when absent, so a bare list of ids tags
                // elements with no leader and no offset.
                bool addLeader = args?[Messages.ifm()]?.Value<bool>() ?? false;
                double offsetX = args?[Messages.ifp()]?.Value<double>() ?? 0;
                double offsetY = args?[Messages.ifs()]?.Value<double>() ?? 0;
                return TagElements(doc, uidoc,
                    elementIds, viewId, tagTypeId, addLeader,
                    offsetX, offsetY);
            }

            if (toolKey == Messages.ifu() || toolKey == Messages.itd())
            {
                // Only the text falls back to a fixed Messages value. The text type and view stay
                // null when missing, and the position defaults to 0, 0.
                string text = args?[Messages.ifw()]?.ToString() ?? Messages.fft();
                double x = args?[Messages.gnb()]?.Value<double>() ?? 0;
                double y = args?[Messages.ifz()]?.Value<double>() ?? 0;
                long? viewId = args?[Messages.ies()]?.Value<long?>();
                long? textTypeId = args?[Messages.igb()]?.Value<long?>();
                return CreateTextNote(doc, uidoc, viewId, text, x, y, textTypeId);
            }

            if (toolKey == Messages.igd() || toolKey == Messages.itg())
            {
                string levelName = args?[Messages.gol()]?.ToString() ?? Messages.fft();
                double elevation = args?[Messages.igg()]?.Value<double>() ?? 0;
                // Reading as bool? and then applying ?? means an explicit JSON null also yields
                // true. A plain Value<bool>() read, as used for other flags, gives no such
                // fallback for null.
                bool createPlanView = args?[Messages.igi()]?.Value<bool?>() ?? true;
                return CreateLevel(doc, levelName, elevation, createPlanView);
            }

            if (toolKey == Messages.ist() || toolKey == Messages.igk())
            {
                List<long> elementIds = args?[Messages.ifd()]?.ToObject<List<long>>() 
                    ?? new List<long>();
                // Append defaults off, so a selection replaces the current one. Zoom defaults on,
                // and, as above, a JSON null also counts as on.
                bool append = args?[Messages.ign()]?.Value<bool>() ?? false;
                bool zoom = args?[Messages.igp()]?.Value<bool?>() ?? true;
                return SelectElements(uidoc, elementIds, append, zoom);
            }

            if (toolKey == Messages.igr() || toolKey == Messages.ith())
            {
                List<long> elementIds = args?[Messages.ifd()]?.ToObject<List<long>>() 
                    ?? new List<long>();
                // Missing ids give an empty list, so DeleteElements is always called, even when
                // there is nothing to delete.
                return DeleteElements(doc, elementIds);
            }

            if (toolKey == Messages.igu() || toolKey == Messages.isv() || toolKey == Messages.isw())
            {
                string category = args?[Messages.iey()]?.ToString();
                long? viewId = args?[Messages.ies()]?.Value<long?>();
                // Filters are deserialised into McpParameterFilter objects, and stay null when
                // absent.
                List<McpParameterFilter> filters = args?[Messages.igy()]
                    ?.ToObject<List<McpParameterFilter>>();
                // The limit defaults to 100 but is not range-checked here, so 0 or a negative
                // value passes through unchanged.
                int limit = args?[Messages.iha()]?.Value<int>() ?? 100;
                return QueryElements(doc, uidoc, category, viewId, filters, limit);
            }

            if (toolKey == Messages.irp() || toolKey == Messages.ihc() || toolKey == Messages.ite())
            {
                string category = args?[Messages.iey()]?.ToString();
                long? viewId = args?[Messages.ies()]?.Value<long?>();
                return TakeoffMaterials(doc, uidoc, category, viewId);
            }

            if (toolKey == Messages.irt() || toolKey == Messages.ihf())
            {
                string familyName = args?[Messages.ihh()]?.ToString();
                long? symbolId = args?[Messages.ihj()]?.Value<long?>();
                double x = args?[Messages.gnb()]?.Value<double>() ?? 0;
                double y = args?[Messages.ifz()]?.Value<double>() ?? 0;
                // Only z is nullable. A missing x or y becomes 0, while a missing z passes null,
                // so the callee can choose the height itself.
                double? z = args?[Messages.ihl()]?.Value<double?>();
                long? levelId = args?[Messages.ihn()]?.Value<long?>();
                long? hostId = args?[Messages.ihp()]?.Value<long?>();
                return PlaceFamilyInstance(doc, uidoc,
                    familyName, symbolId, x, y, z, levelId, hostId);
            }

            if (toolKey == Messages.ihr() || toolKey == Messages.hrz())
            {
                double startX = args?[Messages.iht()]?.Value<double>() ?? 0;
                double startY = args?[Messages.ihv()]?.Value<double>() ?? 0;
                double endX = args?[Messages.ihx()]?.Value<double>() ?? 0;
                double endY = args?[Messages.ihz()]?.Value<double>() ?? 0;
                // A missing height defaults to 3. The curtain-wall branch below uses 4 for the
                // same key.
                double height = args?[Messages.iib()]?.Value<double>() ?? 3;
                long? levelId = args?[Messages.ihn()]?.Value<long?>();
                long? wallTypeId = args?[Messages.iid()]?.Value<long?>();
                // The wall type can be given by id, by name, or both. All of them are passed on,
                // and CreateWall decides which one applies.
                string wallTypeName = args?[Messages.iif()]?.ToString();
                bool structural = args?[Messages.iih()]?.Value<bool>() ?? false;
                return CreateWall(doc, uidoc,
                    startX, startY, endX, endY, height,
                    levelId, wallTypeId, wallTypeName, structural);
            }

            if (toolKey == Messages.irv() || toolKey == Messages.iij())
            {
                string category = args?[Messages.iey()]?.ToString();
                return ListFamilyTypes(doc, category);
            }

            if (toolKey == Messages.iim() || toolKey == Messages.itz())
            {
                string category = args?[Messages.iey()]?.ToString();
                // The schedule name shares its JSON key with the level name and the grid name in
                // other branches.
                string scheduleName = args?[Messages.gol()]?.ToString();
                List<string> fields = args?[Messages.iiq()]?.ToObject<List<string>>();
                bool includeLinked = args?[Messages.iis()]?.Value<bool>() ?? false;
                bool showTitle = args?[Messages.iiu()]?.Value<bool>() ?? true;
                bool showHeaders = args?[Messages.iiw()]?.Value<bool>() ?? true;
                // Every display option is resolved here, so CreateSchedule never sees a missing
                // flag: linked elements off, title and headers on.
                string sortBy = args?[Messages.iiy()]?.ToString();
                return CreateSchedule(doc, uidoc,
                    category, scheduleName, fields,
                    includeLinked, showTitle, showHeaders, sortBy);
            }

            if (toolKey == Messages.ise() || toolKey == Messages.ija())
            {
                string category = args?[Messages.iey()]?.ToString();
                bool includeLinked = args?[Messages.iis()]?.Value<bool>() ?? false;
                return GetSchedulableFields(doc, category, includeLinked);
            }

            if (toolKey == Messages.ije() || toolKey == Messages.iti())
            {
                string scheduleName = args?[Messages.ijg()]?.ToString();
                long? scheduleId = args?[Messages.iji()]?.Value<long?>();
                // Row count defaults to 100. Either the name or the id may identify the schedule,
                // and both are forwarded.
                int maxRows = args?[Messages.ijk()]?.Value<int>() ?? 100;
                return ReadScheduleData(doc, scheduleName, scheduleId, maxRows);
            }

            if (toolKey == Messages.ijm() || toolKey == Messages.ity())
            {
                double startX = args?[Messages.iht()]?.Value<double>() ?? 0;
                double startY = args?[Messages.ihv()]?.Value<double>() ?? 0;
                double endX = args?[Messages.ihx()]?.Value<double>() ?? 0;
                double endY = args?[Messages.ihz()]?.Value<double>() ?? 0;
                string gridName = args?[Messages.gol()]?.ToString();
                return CreateGridLine(doc, startX, startY, endX, endY, gridName);
            }

            if (toolKey == Messages.ijt() || toolKey == Messages.itn() || toolKey == Messages.itr())
            {
                long? viewId = args?[Messages.ies()]?.Value<long?>();
                // Image width defaults to 1920 when absent.
                int width = args?[Messages.ijv()]?.Value<int>() ?? 1920;
                return ExportViewImage(doc, uidoc, viewId, width);
            }

            if (toolKey == Messages.ijx() || toolKey == Messages.itf())
            {
                long? viewId = args?[Messages.ies()]?.Value<long?>();
                string newName = args?[Messages.gol()]?.ToString();
                // Duplication defaults to keeping detailing and not creating a dependent view.
                bool withDetailing = args?[Messages.ikb()]?.Value<bool>() ?? true;
                bool asDependent = args?[Messages.ikd()]?.Value<bool>() ?? false;
                return DuplicateView(doc, uidoc, viewId, newName, withDetailing, asDependent);
            }

            if (toolKey == Messages.ikf() || toolKey == Messages.gjk())
            {
                string sheetNumber = args?[Messages.ikh()]?.ToString();
                string sheetName = args?[Messages.ikj()]?.ToString();
                string titleBlockName = args?[Messages.ikl()]?.ToString();
                return CreateSheet(doc, uidoc, sheetNumber, sheetName, titleBlockName);
            }

            if (toolKey == Messages.isk() || toolKey == Messages.ikn())
            {
                // Unlike most branches, sheet and view ids are non-nullable here, so a missing key
                // yields 0 rather than null. The placement point stays nullable, so it is null
                // when not supplied.
                long sheetId = args?[Messages.ikp()]?.Value<long>() ?? 0;
                long viewId = args?[Messages.ies()]?.Value<long>() ?? 0;
                double? x = args?[Messages.gnb()]?.Value<double?>();
                double? y = args?[Messages.ifz()]?.Value<double?>();
                return PlaceViewport(doc, uidoc, sheetId, viewId, x, y);
            }

            if (toolKey == Messages.iku() || toolKey == Messages.isx())
            {
                long? viewId = args?[Messages.ies()]?.Value<long?>();
                // Offset defaults to 2. Because of the double? read, a JSON null also falls back
                // to that value.
                double offset = args?[Messages.ikw()]?.Value<double?>() ?? 2;
                return CreateViewDimensions(doc, uidoc, viewId, offset);
            }

            if (toolKey == Messages.iky() || toolKey == Messages.isy())
            {
                // The wall list is left null when absent, not replaced with an empty list. The
                // offset default here is 0.8, not the 2 used for whole-view dimensions.
                List<long> wallIds = args?[Messages.ila()]?.ToObject<List<long>>();
                long? viewId = args?[Messages.ies()]?.Value<long?>();
                double offset = args?[Messages.ikw()]?.Value<double?>() ?? 0.8;
                return CreateWallDimensions(doc, uidoc, wallIds, viewId, offset);
            }

            if (toolKey == Messages.isf() || toolKey == Messages.ild() || toolKey == Messages.its())
            {
                List<long> roomIds = args?[Messages.ilf()]?.ToObject<List<long>>();
                long? viewId = args?[Messages.ies()]?.Value<long?>();
                string floorTypeName = args?[Messages.ili()]?.ToString();
                // Floor offset defaults to 0. The room list stays null when absent.
                double offset = args?[Messages.ikw()]?.Value<double?>() ?? 0;
                return CreateRoomFloors(doc, uidoc, roomIds, viewId, floorTypeName, offset);
            }

            // Four aliases lead to the same call, and no arguments are read.
            if (toolKey == Messages.irw() || toolKey == Messages.irx()
                || toolKey == Messages.ill() || toolKey == Messages.isg())
                return GetLevels(doc);

            if (toolKey == Messages.iln() || toolKey == Messages.isl() || toolKey == Messages.isz())
            {
                string categoryA = args?[Messages.ilp()]?.ToString() ?? Messages.fft();
                string categoryB = args?[Messages.ilr()]?.ToString() ?? Messages.fft();
                // Both the flag and the limit are read as nullable values before defaulting, so
                // explicit nulls become false and 50. Both categories fall back to the same fixed
                // Messages value.
                bool includeLinked = args?[Messages.ilt()]?.Value<bool?>() ?? false;
                int limit = args?[Messages.iha()]?.Value<int?>() ?? 50;
                return DetectClashes(doc, uidoc, categoryA, categoryB, includeLinked, limit);
            }

            if (toolKey == Messages.iry() || toolKey == Messages.ism()
                || toolKey == Messages.isr() || toolKey == Messages.ilw())
            {
                // An optional existing wall id is read together with full endpoint and height
                // values, and all of them are forwarded, so CreateCurtainWall decides whether the
                // id or the line is used.
                long? wallId = args?[Messages.ily()]?.Value<long?>();
                double startX = args?[Messages.iht()]?.Value<double>() ?? 0;
                double startY = args?[Messages.ihv()]?.Value<double>() ?? 0;
                double endX = args?[Messages.ihx()]?.Value<double>() ?? 0;
                double endY = args?[Messages.ihz()]?.Value<double>() ?? 0;
                double height = args?[Messages.iib()]?.Value<double>() ?? 4;
                long? levelId = args?[Messages.ihn()]?.Value<long?>();
                // Grid spacings in each direction are separate optional number lists. The panel
                // pattern below is a list of string rows.
                List<double> uGridSpacings = args?[Messages.imf()]?.ToObject<List<double>>();
                List<double> vGridSpacings = args?[Messages.imh()]?.ToObject<List<double>>();
                string panelTypeName = args?[Messages.imj()]?.ToString();
                string mullionTypeName = args?[Messages.iml()]?.ToString();
                List<List<string>> panelPattern = args?[Messages.iub()]
                    ?.ToObject<List<List<string>>>();
                return CreateCurtainWall(doc, uidoc,
                    wallId, startX, startY, endX, endY, height,
                    levelId, uGridSpacings, vGridSpacings,
                    panelTypeName, mullionTypeName, panelPattern);
            }

            if (toolKey == Messages.irz() || toolKey == Messages.isa()
                || toolKey == Messages.isp() || toolKey == Messages.imn())
            {
                long? roomId = args?[Messages.imp()]?.Value<long?>();
                string roomName = args?[Messages.imr()]?.ToString();
                string roomType = args?[Messages.imt()]?.ToString();
                string layout = args?[Messages.imv()]?.ToString();
                // The family map is a string-to-string dictionary. It stays null when absent, like
                // the room id, name, type and layout.
                Dictionary<string, string> familyMap = args?[Messages.imx()]
                    ?.ToObject<Dictionary<string, string>>();
                return FurnishRoom(doc, uidoc, roomId, roomName, roomType, layout, familyMap);
            }

            if (toolKey == Messages.ish() || toolKey == Messages.imz() || toolKey == Messages.isu())
            {
                string scheduleName = args?[Messages.ijg()]?.ToString();
                long? scheduleId = args?[Messages.iji()]?.Value<long?>();
                // Header renames, hidden fields and merged header groups all stay null when not
                // supplied, so the formatter can skip each step on its own.
                Dictionary<string, string> columnHeaders = args?[Messages.inc()]
                    ?.ToObject<Dictionary<string, string>>();
                List<string> hiddenFields = args?[Messages.ine()]?.ToObject<List<string>>();
                string sortField = args?[Messages.ing()]?.ToString();
                List<McpMergedHeaderGroup> mergedHeaders = args?[Messages.ini()]
                    ?.ToObject<List<McpMergedHeaderGroup>>();
                return ApplyScheduleFormatting(doc, uidoc,
                    scheduleName, scheduleId, columnHeaders,
                    hiddenFields, sortField, mergedHeaders);
            }

            if (toolKey == Messages.isn() || toolKey == Messages.ink()
                || toolKey == Messages.itj() || toolKey == Messages.ito())
            {
                // The schedule name here uses a different key from the other schedule branches.
                // The script text is forwarded as given, with no check in this method.
                string scheduleName = args?[Messages.inm()]?.ToString();
                string script = args?[Messages.ino()]?.ToString();
                return ExecuteScheduleScript(doc, uidoc, scheduleName, script);
            }

            if (toolKey == Messages.ita() || toolKey == Messages.itp() || toolKey == Messages.inq())
            {
                string category = args?[Messages.iey()]?.ToString();
                // Grouping defaults to off, so when the flag is absent the call only reports
                // groupings.
                bool createGroups = args?[Messages.inu()]?.Value<bool>() ?? false;
                return GroupElementsByType(doc, uidoc, category, createGroups);
            }

            if (toolKey == Messages.isq() || toolKey == Messages.itw() || toolKey == Messages.inw())
            {
                // Dry run defaults to false, so a request without the flag goes ahead with the
                // change. The category default is shared with the linked-pairs branch.
                bool dryRun = args?[Messages.iny()]?.Value<bool>() ?? false;
                string category = args?[Messages.iey()]?.ToString() ?? Messages.hpf();
                return AssignWallBaseLevels(doc, uidoc, dryRun, category);
            }

            if (toolKey == Messages.iob() || toolKey == Messages.itt() || toolKey == Messages.itu())
            {
                // Dry run defaults to false here as well.
                bool dryRun = args?[Messages.iod()]?.Value<bool>() ?? false;
                return PurgeUnplacedRooms(doc, uidoc, dryRun);
            }

            if (toolKey == Messages.isb() || toolKey == Messages.iof() || toolKey == Messages.itx())
            {
                // A null view-type list is passed through when absent.
                List<string> viewTypes = args?[Messages.ioh()]?.ToObject<List<string>>();
                bool dryRun = args?[Messages.ioj()]?.Value<bool>() ?? false;
                return PurgeUnusedViews(doc, uidoc, viewTypes, dryRun);
            }

            if (toolKey == Messages.iol() || toolKey == Messages.iua())
            {
                string category = args?[Messages.iey()]?.ToString();
                string prefix = args?[Messages.ioo()]?.ToString() ?? Messages.fft();
                string suffix = args?[Messages.ioq()]?.ToString() ?? Messages.fft();
                // Numbering starts at 1 with a padding value of 2 by default. Sort key and target
                // parameter fall back to fixed Messages values.
                int startNumber = args?[Messages.ios()]?.Value<int>() ?? 1;
                int padding = args?[Messages.iou()]?.Value<int>() ?? 2;
                string sortBy = args?[Messages.iiy()]?.ToString() ?? Messages.gfx();
                string parameterName = args?[Messages.iox()]?.ToString() ?? Messages.iuc();
                return NumberElementsByCategory(doc, uidoc,
                    category, prefix, suffix, startNumber, padding, sortBy, parameterName);
            }

            if (toolKey == Messages.irr() || toolKey == Messages.iru() || toolKey == Messages.ioz())
            {
                // Mode falls back to a fixed Messages value. Find and replace text stay null when
                // missing, while prefix, suffix and view type fall back to the shared default
                // string.
                string mode = args?[Messages.ipb()]?.ToString() ?? Messages.hpn();
                string findText = args?[Messages.ipd()]?.ToString();
                string replaceText = args?[Messages.ipf()]?.ToString();
                string prefix = args?[Messages.iph()]?.ToString() ?? Messages.fft();
                string suffix = args?[Messages.ipj()]?.ToString() ?? Messages.fft();
                string viewType = args?[Messages.ipl()]?.ToString() ?? Messages.fft();
                return RenameViews(doc, uidoc, mode, findText, replaceText, prefix, suffix, viewType);
            }

            if (toolKey == Messages.ipn() || toolKey == Messages.itk())
            {
                // Numbers and names arrive as two separate lists. How they are paired, and what
                // happens when their lengths differ, is left to CreateSheets.
                List<string> sheetNumbers = args?[Messages.ipp()]?.ToObject<List<string>>();
                List<string> sheetNames = args?[Messages.ipr()]?.ToObject<List<string>>();
                string titleBlockName = args?[Messages.ikl()]?.ToString();
                return CreateSheets(doc, uidoc, sheetNumbers, sheetNames, titleBlockName);
            }

            if (toolKey == Messages.isc() || toolKey == Messages.itb() || toolKey == Messages.ipu())
            {
                // The sheet id here uses a different JSON key from the viewport-placement branch,
                // and it defaults to 0 when absent.
                long sheetId = args?[Messages.ipw()]?.Value<long>() ?? 0;
                List<long> viewportIds = args?[Messages.ipy()]?.ToObject<List<long>>();
                return AlignViewportsToSheet(doc, uidoc, sheetId, viewportIds);
            }

            if (toolKey == Messages.iqa() || toolKey == Messages.irs() || toolKey == Messages.itv())
            {
                long? levelId = args?[Messages.ihn()]?.Value<long?>();
                string namePrefix = args?[Messages.iqd()]?.ToString() ?? Messages.iud();
                // This start number uses the same key as element numbering, but defaults to 101
                // instead of 1.
                int startNumber = args?[Messages.ios()]?.Value<int>() ?? 101;
                return CreateRoomsOnLevel(doc, uidoc, levelId, namePrefix, startNumber);
            }

            if (toolKey == Messages.itl() || toolKey == Messages.iqg() || toolKey == Messages.itq())
                return GetModelSummary(doc, uidoc);

            if (toolKey == Messages.isd() || toolKey == Messages.iqi())
            {
                string category = args?[Messages.iqk()]?.ToString() ?? Messages.hpf();
                string linkName = args?[Messages.iqm()]?.ToString();
                // Category and match parameter fall back to fixed Messages values. The link name
                // stays null, and the limit defaults to 50.
                string matchParameter = args?[Messages.iqo()]?.ToString() ?? Messages.hpj();
                int limit = args?[Messages.iha()]?.Value<int>() ?? 50;
                return FindLinkedElementPairs(doc, uidoc, category, linkName, matchParameter, limit);
            }

            // Reached only when no alias matched. The message includes the name as the caller sent
            // it, not the trimmed lower-case key.
            throw new NotSupportedException(Messages.iue() + toolName + Messages.gdl());
        }
    }
}
