// Stand-in for Revit's API (RevitAPI.dll), written here from the add-in's calls: not Revit.
// Schedules: the definition keeps its fields, sorting and filters; the body is computed from the
// elements of the schedule's category (heading row first, one row per element, parameter value text).
// Grouping, totals and formatting are not computed. The header section is stored and editable.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ViewSchedule
    {
        private TableSectionData _header;

        public ScheduleDefinition Definition { get; private set; }

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId) => Make(document, categoryId, false);
        public static ViewSchedule CreateMaterialTakeoff(Document document, ElementId categoryId) => Make(document, categoryId, true);

        private static ViewSchedule Make(Document document, ElementId categoryId, bool takeoff)
        {
            var cat = Category.GetCategory(document, categoryId);
            var v = new ViewSchedule { Name = (cat?.Name ?? "Multi-Category") + (takeoff ? " Material Takeoff" : " Schedule") };
            v.Definition = new ScheduleDefinition(v, categoryId ?? ElementId.InvalidElementId) { IsMaterialTakeoff = takeoff };
            document.AddElement(v);
            int n = document.Elements.OfType<ViewSchedule>().Count(s => s.Name.StartsWith(v.Name));
            if (n > 1) v.Name += " " + n;
            return v;
        }

        /// <summary>Elements the schedule lists: of its category (any when invalid), not types, passing the filters.</summary>
        public IList<Element> GetScheduledElements()
        {
            var elems = Document.Elements.Where(e => !(e is ElementType) && !(e is View) && e.Category != null
                && (Definition.CategoryId == ElementId.InvalidElementId ? e.Category.CategoryType == CategoryType.Model : e.Category.Id == Definition.CategoryId)).ToList();
            elems = elems.Where(e => Definition.GetFilters().All(f => f.Passes(Definition.FieldText(e, Definition.GetField(f.FieldId))))).ToList();
            IOrderedEnumerable<Element> ordered = null;
            foreach (var sg in Definition.GetSortGroupFields())
            {
                var field = Definition.GetField(sg.FieldId);
                Func<Element, string> key = e => Definition.FieldText(e, field);
                var cmp = new NaturalComparer();
                ordered = ordered == null
                    ? (sg.SortOrder == ScheduleSortOrder.Ascending ? elems.OrderBy(key, cmp) : elems.OrderByDescending(key, cmp))
                    : (sg.SortOrder == ScheduleSortOrder.Ascending ? ordered.ThenBy(key, cmp) : ordered.ThenByDescending(key, cmp));
            }
            return ordered?.ToList() ?? elems;
        }

        public TableData GetTableData()
        {
            var visible = Definition.GetVisibleFields();
            if (_header == null)
            {
                _header = new TableSectionData(SectionType.Header, 1, Math.Max(1, visible.Count));
                _header.SetCellText(0, 0, Name);
            }
            var body = new TableSectionData(SectionType.Body, 0, visible.Count);
            if (Definition.ShowHeaders)
            {
                body.InsertRow(0);
                for (int c = 0; c < visible.Count; c++) body.SetCellText(0, c, visible[c].ColumnHeading);
            }
            foreach (var e in GetScheduledElements())
            {
                int r = body.NumberOfRows;
                body.InsertRow(r);
                for (int c = 0; c < visible.Count; c++) body.SetCellText(r, c, Definition.FieldText(e, visible[c]));
            }
            return new TableData(_header, body);
        }

        public string GetCellText(SectionType sectionType, int row, int column) =>
            GetTableData().GetSectionData(sectionType).GetCellText(row, column);

        private sealed class NaturalComparer : IComparer<string>
        {
            public int Compare(string a, string b)
            {
                if (double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                    return x.CompareTo(y);
                return string.Compare(a, b, StringComparison.CurrentCulture);
            }
        }
    }

    public partial class ScheduleFieldId : IEquatable<ScheduleFieldId>
    {
        public ScheduleFieldId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public bool Equals(ScheduleFieldId other) => other is not null && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as ScheduleFieldId);
        public override int GetHashCode() => IntegerValue;
        public static bool operator ==(ScheduleFieldId a, ScheduleFieldId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ScheduleFieldId a, ScheduleFieldId b) => !(a == b);
        public override string ToString() => IntegerValue.ToString();
    }

    public partial class SchedulableField : IEquatable<SchedulableField>
    {
        public SchedulableField() : this(ScheduleFieldType.Instance, ElementId.InvalidElementId) { }
        public SchedulableField(ScheduleFieldType fieldType) : this(fieldType, ElementId.InvalidElementId) { }
        public SchedulableField(ScheduleFieldType fieldType, ElementId parameterId) { FieldType = fieldType; ParameterId = parameterId ?? ElementId.InvalidElementId; }
        public ScheduleFieldType FieldType { get; set; }
        public ElementId ParameterId { get; set; }
        internal string Name { get; set; }

        public string GetName(Document document) => Name ?? ScheduleDefinition.NameOf(document, FieldType, ParameterId);
        public bool Equals(SchedulableField other) => other != null && other.FieldType == FieldType && other.ParameterId == ParameterId;
        public override bool Equals(object obj) => Equals(obj as SchedulableField);
        public override int GetHashCode() => (int)FieldType * 397 ^ ParameterId.GetHashCode();
    }

    public partial class ScheduleField
    {
        private readonly ScheduleDefinition _definition;
        internal ScheduleField(ScheduleDefinition definition, ScheduleFieldId id, SchedulableField source)
        {
            _definition = definition; FieldId = id; FieldType = source.FieldType; ParameterId = source.ParameterId;
            ColumnHeading = source.GetName(definition.Document);
        }

        public ScheduleFieldId FieldId { get; }
        public ScheduleFieldType FieldType { get; }
        public ElementId ParameterId { get; }
        public string ColumnHeading { get; set; }
        public bool IsHidden { get; set; }
        public ScheduleHorizontalAlignment HorizontalAlignment { get; set; } = ScheduleHorizontalAlignment.Left;
        public ScheduleFieldDisplayType DisplayType { get; set; } = ScheduleFieldDisplayType.Standard;
        public string GetName() => ScheduleDefinition.NameOf(_definition.Document, FieldType, ParameterId);
    }

    public partial class ScheduleSortGroupField
    {
        public ScheduleSortGroupField(ScheduleFieldId fieldId) : this(fieldId, ScheduleSortOrder.Ascending) { }
        public ScheduleSortGroupField(ScheduleFieldId fieldId, ScheduleSortOrder sortOrder) { FieldId = fieldId; SortOrder = sortOrder; }
        public ScheduleFieldId FieldId { get; set; }
        public ScheduleSortOrder SortOrder { get; set; }
        public bool ShowHeader { get; set; }
        public bool ShowFooter { get; set; }
        public bool ShowBlankLine { get; set; }
    }

    public partial class ScheduleFilter
    {
        private object _value;
        public ScheduleFilter() { }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType) { FieldId = fieldId; FilterType = filterType; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, string value) : this(fieldId, filterType) { _value = value; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, double value) : this(fieldId, filterType) { _value = value; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, int value) : this(fieldId, filterType) { _value = value; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, ElementId value) : this(fieldId, filterType) { _value = value; }
        public ScheduleFieldId FieldId { get; set; }
        public ScheduleFilterType FilterType { get; set; }

        /// <summary>Text comparisons on the field's value text (case-insensitive, as Revit's).</summary>
        internal bool Passes(string text)
        {
            // Filters compare against a cell's display text, and a double filter value is turned
            // into invariant text. For the numeric filter types both sides are parsed back, so a
            // display text that carries units (such as "3000 mm") parses to NaN and every numeric
            // comparison is false. Revit instead compares a double filter value with the
            // parameter's stored value in internal units.
            string v = _value is double d ? d.ToString(CultureInfo.InvariantCulture) : _value?.ToString() ?? string.Empty;
            text = text ?? string.Empty;
            var cmp = StringComparison.CurrentCultureIgnoreCase;
            switch (FilterType)
            {
                case ScheduleFilterType.Equal: return string.Equals(text, v, cmp);
                case ScheduleFilterType.NotEqual: return !string.Equals(text, v, cmp);
                case ScheduleFilterType.Contains: return text.IndexOf(v, cmp) >= 0;
                case ScheduleFilterType.NotContains: return text.IndexOf(v, cmp) < 0;
                case ScheduleFilterType.BeginsWith: return text.StartsWith(v, cmp);
                case ScheduleFilterType.NotBeginsWith: return !text.StartsWith(v, cmp);
                case ScheduleFilterType.EndsWith: return text.EndsWith(v, cmp);
                case ScheduleFilterType.NotEndsWith: return !text.EndsWith(v, cmp);
                case ScheduleFilterType.HasValue: return text.Length > 0;
                case ScheduleFilterType.HasNoValue: return text.Length == 0;
                case ScheduleFilterType.GreaterThan: return Num(text) > Num(v);
                case ScheduleFilterType.GreaterThanOrEqual: return Num(text) >= Num(v);
                case ScheduleFilterType.LessThan: return Num(text) < Num(v);
                case ScheduleFilterType.LessThanOrEqual: return Num(text) <= Num(v);
                // Filter types not handled above let every element pass in this stub, whereas
                // Revit applies them.
                default: return true;
            }
        }

        private static double Num(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.NaN;
    }

    public partial class ScheduleDefinition
    {
        private readonly ViewSchedule _schedule;
        private readonly List<ScheduleField> _fields = new List<ScheduleField>();
        private readonly List<ScheduleSortGroupField> _sort = new List<ScheduleSortGroupField>();
        private readonly List<ScheduleFilter> _filters = new List<ScheduleFilter>();
        private int _nextFieldId;

        internal ScheduleDefinition(ViewSchedule schedule, ElementId categoryId) { _schedule = schedule; CategoryId = categoryId; }
        internal Document Document => _schedule.Document;

        public ElementId CategoryId { get; set; }
        public bool IsItemized { get; set; } = true;
        public bool ShowGrandTotal { get; set; }
        public bool ShowGrandTotalTitle { get; set; }
        public bool ShowGrandTotalCount { get; set; }
        public string GrandTotalTitle { get; set; } = "Grand total";
        public bool ShowHeaders { get; set; } = true;
        public bool IsMaterialTakeoff { get; set; }

        /// <summary>Count, then every instance parameter and type parameter found on the category's elements.</summary>
        public IList<SchedulableField> GetSchedulableFields()
        {
            var list = new List<SchedulableField> { new SchedulableField(ScheduleFieldType.Count) };
            var seen = new HashSet<string>();
            var elems = Document.Elements.Where(e => e.Category != null && (CategoryId == ElementId.InvalidElementId || e.Category.Id == CategoryId)).ToList();
            foreach (var e in elems.Where(x => !(x is ElementType)))
                foreach (var p in e.GetOrderedParameters())
                    if (seen.Add("I" + p.Definition.Name)) list.Add(new SchedulableField(ScheduleFieldType.Instance, ParameterIdOf(p)) { Name = p.Definition.Name });
            foreach (var t in elems.OfType<ElementType>().Concat(elems.Where(x => !(x is ElementType)).Select(x => Document.GetElement(x.GetTypeId())).OfType<ElementType>()))
                foreach (var p in t.GetOrderedParameters())
                    if (seen.Add("T" + p.Definition.Name)) list.Add(new SchedulableField(ScheduleFieldType.ElementType, ParameterIdOf(p)) { Name = p.Definition.Name });
            return list;
        }

        private ElementId ParameterIdOf(Parameter p) => p.Id != ElementId.InvalidElementId ? p.Id : Document.ParameterIdFor(p.Definition.Name);

        public ScheduleField AddField(SchedulableField schedulableField) => AddField(_fields.Count, schedulableField);
        public ScheduleField AddField(ScheduleFieldType fieldType) => AddField(new SchedulableField(fieldType));
        public ScheduleField AddField(ScheduleFieldType fieldType, ElementId parameterId) => AddField(new SchedulableField(fieldType, parameterId));

        public ScheduleField AddField(int index, SchedulableField schedulableField)
        {
            if (schedulableField == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(schedulableField));
            if (!IsSchedulableField(schedulableField)) throw new Autodesk.Revit.Exceptions.ArgumentException("The field cannot be added to this schedule.");
            // An out-of-range index makes List.Insert throw the .NET ArgumentOutOfRangeException,
            // not Revit's exception type.
            var f = new ScheduleField(this, new ScheduleFieldId(_nextFieldId++), schedulableField);
            _fields.Insert(index, f);
            return f;
        }

        /// <summary>
        /// Any field with a valid parameter id is accepted here, even one that no element of the
        /// category carries. Revit's IsSchedulableField returns false for a field that is not among
        /// the schedule's schedulable fields, and AddField then throws.
        /// </summary>
        public bool IsSchedulableField(SchedulableField field) =>
            field.FieldType == ScheduleFieldType.Count || GetSchedulableFields().Contains(field) || field.ParameterId != ElementId.InvalidElementId;

        public int GetFieldCount() => _fields.Count;
        public ScheduleField GetField(int index) => _fields[index];
        public ScheduleField GetField(ScheduleFieldId fieldId) => _fields.FirstOrDefault(f => f.FieldId == fieldId);

        public void SetFieldOrder(IList<ScheduleFieldId> fieldIds)
        {
            if (fieldIds.Count != _fields.Count || fieldIds.Any(id => GetField(id) == null))
                throw new Autodesk.Revit.Exceptions.ArgumentException("fieldIds must name every field once.");
            var ordered = fieldIds.Select(GetField).ToList();
            _fields.Clear(); _fields.AddRange(ordered);
        }

        public void ClearFields() { _fields.Clear(); _sort.Clear(); _filters.Clear(); }
        internal IList<ScheduleField> GetVisibleFields() => _fields.Where(f => !f.IsHidden).ToList();

        public bool CanSortByField(ScheduleFieldId fieldId) => GetField(fieldId) != null;
        public void AddSortGroupField(ScheduleSortGroupField field)
        {
            if (!CanSortByField(field.FieldId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The field cannot be sorted by.");
            _sort.Add(field);
        }
        public int GetSortGroupFieldCount() => _sort.Count;
        public ScheduleSortGroupField GetSortGroupField(int index) => _sort[index];
        internal IList<ScheduleSortGroupField> GetSortGroupFields() => _sort.ToList();
        public void ClearSortGroupFields() => _sort.Clear();

        public bool CanFilterByField(ScheduleFieldId fieldId) => GetField(fieldId) != null;
        public void AddFilter(ScheduleFilter filter)
        {
            if (!CanFilterByField(filter.FieldId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The field cannot be filtered by.");
            _filters.Add(filter);
        }
        public IList<ScheduleFilter> GetFilters() => _filters.ToList();
        public void ClearFilters() => _filters.Clear();

        /// <summary>The text a cell shows for an element: "1" for Count, else the parameter's value text.</summary>
        internal string FieldText(Element e, ScheduleField field)
        {
            if (field == null) return string.Empty;
            if (field.FieldType == ScheduleFieldType.Count) return "1";
            Element src = field.FieldType == ScheduleFieldType.ElementType ? Document.GetElement(e.GetTypeId()) : e;
            if (src == null) return string.Empty;
            Parameter p = src.GetOrderedParameters().FirstOrDefault(x => x.Id == field.ParameterId)
                ?? src.GetOrderedParameters().FirstOrDefault(x => Document.ParameterIdFor(x.Definition.Name) == field.ParameterId);
            if (p == null) return string.Empty;
            return (p.StorageType == StorageType.String ? p.AsString() : p.AsValueString()) ?? string.Empty;
        }

        internal static string NameOf(Document document, ScheduleFieldType type, ElementId parameterId)
        {
            if (type == ScheduleFieldType.Count) return "Count";
            if (parameterId == null || parameterId == ElementId.InvalidElementId) return type.ToString();
            if (document != null && document.ParameterNameFor(parameterId) is string n) return n;
            if (Enum.IsDefined(typeof(BuiltInParameter), (int)parameterId.Value))
            {
                var bip = (BuiltInParameter)(int)parameterId.Value;
                var p = document?.Elements.SelectMany(e => e.GetOrderedParameters()).FirstOrDefault(x => (x.Definition as InternalDefinition)?.BuiltInParameter == bip);
                return p?.Definition.Name ?? bip.ToString();
            }
            return parameterId.ToString();
        }
    }

    public partial class TableData
    {
        private readonly TableSectionData _header, _body;
        internal TableData(TableSectionData header, TableSectionData body) { _header = header; _body = body; }
        public TableSectionData GetSectionData(SectionType sectionType) => sectionType == SectionType.Header ? _header : sectionType == SectionType.Body ? _body : null;
    }

    public partial class TableMergedCell
    {
        public TableMergedCell(int top, int left, int bottom, int right) { Top = top; Left = left; Bottom = bottom; Right = right; }
        public int Top { get; set; }
        public int Left { get; set; }
        public int Bottom { get; set; }
        public int Right { get; set; }
    }

    /// <summary>A grid of cell texts; rows and columns are numbered from 0.</summary>
    public partial class TableSectionData
    {
        private readonly List<List<string>> _rows = new List<List<string>>();
        private readonly List<double> _widths = new List<double>();
        private readonly List<TableMergedCell> _merged = new List<TableMergedCell>();
        private int _columns;

        internal TableSectionData(SectionType type, int rows, int columns)
        {
            SectionType = type; _columns = columns;
            for (int c = 0; c < columns; c++) _widths.Add(0.1);
            for (int r = 0; r < rows; r++) InsertRow(r);
        }

        public SectionType SectionType { get; }
        public int NumberOfRows => _rows.Count;
        public int NumberOfColumns => _columns;
        public int FirstRowNumber => 0;
        public int LastRowNumber => _rows.Count - 1;
        public int FirstColumnNumber => 0;
        public int LastColumnNumber => _columns - 1;

        public string GetCellText(int row, int column)
        {
            if (row < 0 || row >= _rows.Count || column < 0 || column >= _columns)
                throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(row));
            return _rows[row][column];
        }

        public void SetCellText(int row, int column, string text)
        {
            if (row < 0 || row >= _rows.Count || column < 0 || column >= _columns)
                throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(row));
            _rows[row][column] = text ?? string.Empty;
        }

        public bool CanInsertRow(int index) => index >= 0 && index <= _rows.Count;
        public void InsertRow(int index)
        {
            if (!CanInsertRow(index)) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(index));
            _rows.Insert(index, Enumerable.Repeat(string.Empty, _columns).ToList());
        }
        /// <summary>
        /// Widths are only stored and never change the cell texts. An out-of-range column throws
        /// the .NET ArgumentOutOfRangeException from the list, not Revit's exception type.
        /// </summary>
        public void SetColumnWidth(int column, double width) => _widths[column] = width;
        /// <summary>
        /// Merges are only recorded, with no check of the range against the section's rows and
        /// columns. The cell texts are left as they are.
        /// </summary>
        public void MergeCells(TableMergedCell mergedCell) => _merged.Add(mergedCell);
    }

    public partial class Document
    {
        private readonly Dictionary<string, ElementId> _parameterIds = new Dictionary<string, ElementId>();

        /// <summary>Id standing for a non-built-in parameter (Revit's ParameterElement id), one per name.</summary>
        internal ElementId ParameterIdFor(string name)
        {
            if (!_parameterIds.TryGetValue(name, out var id)) _parameterIds[name] = id = NextId();
            return id;
        }

        internal string ParameterNameFor(ElementId id) => _parameterIds.FirstOrDefault(kv => kv.Value == id).Key;
    }
}
