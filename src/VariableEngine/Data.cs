/*
 * Part of VariableEngine that handles arrays, structures, datasets and objects, and saves and
 * restores variable scopes. Member, SetMember, Index and SetIndex resolve member and index access
 * against VariableCatalog structures, DatasetVariableCatalog datasets (first table, first row as
 * the current row), DataRows, arrays and, through reflection, any other object. Each Create method
 * builds its value, passes it to Declare with a type and scope, then raises the matching created
 * event. Saving walks a scope's savable entries into XML or a binary stream, and loading rebuilds
 * them and replaces entries by name. ForEachIndex supplies the row-major index order that copying,
 * resizing and both formats rely on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using AutoMate.Interpreter.EventArguments;

namespace AutoMate.VariableEngine
{
    /// <summary>Arrays, structures, datasets and objects, and saving and restoring variables.</summary>
    public partial class VariableEngine
    {
        #region Members and indexes

        /// <summary>
        /// The same error covers array bounds, dataset row selection and datasets that have no
        /// table or no rows.
        /// </summary>
        private static VariableEngineGeneralException OutOfRange() => new VariableEngineGeneralException("The index is out of range.", VariableEngineGeneralException.IndexOutOfRange);

        /// <summary>A structure's member, a dataset column of the current (first) row, a row's column or an object's property.</summary>
        private object Member(object container, string name)
        {
            container = ToInternal(container);
            var structure = container as VariableCatalog;
            if (structure != null)
            {
                object value;
                // A missing member throws instead of being created; a structure's members are
                // fixed when it is created.
                if (!structure.Members.TryGetValue(name, out value))
                    throw new VariableEngineVarDoesNotExistException(name, false);
                return value;
            }
            DataRow row = Row(container, name);
            // For a row, the column value goes through ToInternal; for any other container, a
            // public instance property is read by reflection, matching the name without regard to
            // case.
            return row != null ? ToInternal(row[name]) : Property(container, name).GetValue(container, null);
        }

        private void SetMember(object container, string name, object value)
        {
            var structure = container as VariableCatalog;
            if (structure != null)
            {
                // Only existing members can be assigned; an unknown name throws before anything
                // changes.
                if (!structure.Members.ContainsKey(name))
                    throw new VariableEngineVarDoesNotExistException(name, false);
                structure.Set(name, value);
                return;
            }
            DataRow row = Row(container, name);
            if (row != null)
                row[name] = ConvertResultObjectToString(value);
            else
                Property(container, name).SetValue(container, value, null);
        }

        /// <summary>The row whose column is meant: a row itself, or a dataset's current (first) row; null for other values.</summary>
        private static DataRow Row(object container, string column)
        {
            var dataset = container as DatasetVariableCatalog;
            if (dataset != null)
            {
                // A dataset with no table or no rows is out of range, not null.
                if (dataset.HostedDataset.Tables.Count == 0 || dataset.HostedDataset.Tables[0].Rows.Count == 0)
                    throw OutOfRange();
                container = dataset.HostedDataset.Tables[0].Rows[0];
            }
            var row = container as DataRow;
            // An unknown column throws, whether the row was given directly or taken from a
            // dataset.
            if (row != null && !row.Table.Columns.Contains(column))
                throw new VariableEngineVarDoesNotExistException(column, false);
            return row;
        }

        private static PropertyInfo Property(object container, string name)
        {
            // A null container gives a null property and so VarDoesNotExist. Because case is
            // ignored, two properties that differ only in case make GetProperty throw
            // AmbiguousMatchException.
            PropertyInfo property = container?.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null)
                throw new VariableEngineVarDoesNotExistException(name, false);
            return property;
        }

        /// <summary>
        /// Each argument becomes a double and is rounded with Math.Round's default to-even rule:
        /// 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        private int[] Indexes(List<object> args) => args.Select(a => (int)Math.Round(Number(a))).ToArray();

        /// <summary>a(i, j, k) reads an array element; ds(n) selects row n (1-based) of a dataset.</summary>
        private object Index(object container, List<object> args)
        {
            var array = container as Array;
            if (array != null)
            {
                // Arrays are checked against their own bounds; arrays made by NewArray are
                // zero-based, so a(0) is the first element.
                int[] indexes = Indexes(args);
                if (!InBounds(array, indexes))
                    throw OutOfRange();
                return array.GetValue(indexes);
            }
            var dataset = container as DatasetVariableCatalog;
            // A single argument on a dataset selects a 1-based row and returns the DataRow; Member
            // on that row then reads a column, so ds(2).Name reads the second row.
            if (dataset != null && args.Count == 1)
            {
                int row = Indexes(args)[0];
                // Row 0, or a row past the count of the first table, is out of range.
                if (dataset.HostedDataset.Tables.Count == 0 || row < 1 || row > dataset.HostedDataset.Tables[0].Rows.Count)
                    throw OutOfRange();
                return dataset.HostedDataset.Tables[0].Rows[row - 1];
            }
            throw new VariableEngineGeneralException("Type mismatch: the variable cannot be indexed.", VariableEngineGeneralException.TypeMismatch);
        }

        private void SetIndex(object container, List<object> args, object value)
        {
            var array = container as Array;
            int[] indexes = Indexes(args);
            if (array == null)
                throw new VariableEngineGeneralException("Type mismatch: the variable cannot be indexed.", VariableEngineGeneralException.TypeMismatch);
            if (!InBounds(array, indexes))
                throw OutOfRange();
            // Arrays built by NewArray have object elements and take any value; an array passed to
            // CreateArray keeps its own element type, and SetValue throws InvalidCastException for
            // a value that does not fit.
            array.SetValue(value, indexes);
        }

        private static bool InBounds(Array array, int[] indexes)
        {
            // A wrong number of indexes counts as out of range, so a(1) on a two-dimensional array
            // is rejected.
            if (indexes.Length != array.Rank)
                return false;
            for (int d = 0; d < indexes.Length; d++)
                if (indexes[d] < array.GetLowerBound(d) || indexes[d] > array.GetUpperBound(d))
                    return false;
            return true;
        }

        /// <summary>A deep copy of arrays, structures and datasets; other values as they are.</summary>
        private static object Copy(object value)
        {
            // Array elements are copied through Copy again, so nested structures and datasets are
            // duplicated too.
            if (value is Array)
                return CopyGeneralArray((Array)value);
            var structure = value as VariableCatalog;
            if (structure != null)
            {
                var copy = new VariableCatalog();
                foreach (string name in structure.Names)
                    copy.Set(name, Copy(structure.Members[name]));
                return copy;
            }
            var dataset = value as DatasetVariableCatalog;
            // DataSet.Copy duplicates schema and data; any other value, objects included, is
            // shared rather than copied.
            return dataset != null ? new DatasetVariableCatalog(dataset.HostedDataset.Copy()) : value;
        }

        #endregion

        #region Arrays

        /// <summary>The dimensions in use: sizes of 0 leave a dimension out.</summary>
        public static int[] ArrayDimsToIntArray(int x, int y, int z)
        {
            // y is not checked once z is set: (5, 0, 3) gives {5, 0, 3}, and NewArray then drops
            // the 0 to make a 5 by 3 array.
            if (z > 0) return new[] { x, y, z };
            if (y > 0) return new[] { x, y };
            return new[] { x };
        }

        /// <summary>A deep copy of an array.</summary>
        public static Array CopyGeneralArray(Array source)
        {
            // The element type is kept, but the copy is zero-based whatever the source's lower
            // bounds are.
            var lengths = Enumerable.Range(0, source.Rank).Select(source.GetLength).ToArray();
            Array copy = Array.CreateInstance(source.GetType().GetElementType(), lengths);
            ForEachIndex(lengths, index => copy.SetValue(Copy(source.GetValue(index)), index));
            return copy;
        }

        private static void ForEachIndex(int[] lengths, Action<int[]> action)
        {
            // A zero length in any dimension means no cells, so the action is never called.
            if (lengths.Any(l => l == 0))
                return;
            var index = new int[lengths.Length];
            while (true)
            {
                // Each call gets a clone, so callers may keep or capture the index. The last
                // dimension moves fastest: lengths {2, 3} give [0,0], [0,1], [0,2], [1,0], [1,1],
                // [1,2].
                action((int[])index.Clone());
                int d = lengths.Length - 1;
                // Carries like an odometer: a digit that reaches its length resets to 0 and the
                // one before it steps up; when the first digit wraps, d drops below 0 and the walk
                // ends.
                while (d >= 0 && ++index[d] == lengths[d])
                    index[d--] = 0;
                if (d < 0)
                    return;
            }
        }

        private static Array NewArray(int[] dimensions, Func<object> element)
        {
            // Zero and negative sizes are dropped; if all are dropped, the result is an empty
            // one-dimensional array: {0, 0} gives lengths {0}.
            int[] lengths = dimensions.Where(d => d > 0).DefaultIfEmpty(0).ToArray();
            Array array = Array.CreateInstance(typeof(object), lengths);
            // The factory runs once per cell, so every cell of a structure array gets its own
            // structure.
            ForEachIndex(lengths, index => array.SetValue(element(), index));
            return array;
        }

        private void ArrayCreated(VariableCatalogEntry entry)
        {
            var array = (Array)entry.Value;
            // Bounds holds each dimension's length, not its upper bound: a 3 by 2 array reports
            // {3, 2}.
            OnArrayCreated?.Invoke(this, new ArrayCreatedArgs { VariableProperties = entry.Properties, Bounds = Enumerable.Range(0, array.Rank).Select(array.GetLength).ToArray() });
        }

        public void CreateArray(string name, Array values)
        {
            // A handed-in array is declared Local and flagged as a function parameter; Declare
            // gets this same array object, not a copy.
            ArrayCreated(Declare(name, values, AutoMateVariableType.Array, AutoMateVariableScopeType.Local, new VariableCatalogEntryParameters { IsFunctionParameter = true }));
        }

        public void CreateArray(string name, int[] dimensions, VariableCatalogEntryParameters parameters)
        {
            // Every cell starts as an empty string, and the scope comes from the parameters.
            ArrayCreated(Declare(name, NewArray(dimensions, () => string.Empty), AutoMateVariableType.Array, parameters.Scope, parameters));
        }

        public void CreateTaskArray(string name, int[] dimensions, VariableCatalogEntryParameters parameters)
        {
            // The scope is Task whatever parameters.Scope holds; the parameters themselves are
            // passed unchanged.
            ArrayCreated(Declare(name, NewArray(dimensions, () => string.Empty), AutoMateVariableType.Array, AutoMateVariableScopeType.Task, parameters));
        }

        private Array FindArray(string name, AutoMateVariableScopeType scope)
        {
            // Anything that is not an Array, null included, raises TypeMismatch.
            var array = GetVariableValueObject(name, scope) as Array;
            if (array == null)
                throw new VariableEngineGeneralException("The variable '" + name + "' is not an array.", VariableEngineGeneralException.TypeMismatch);
            return array;
        }

        /// <summary>Gives the first dimension the new size and keeps the values that still fit.</summary>
        public void RedimAutoMateArray(string name, int newSize)
        {
            VariableCatalogEntry entry = Find(name);
            Array old = FindArray(name, 0);
            var lengths = Enumerable.Range(0, old.Rank).Select(old.GetLength).ToArray();
            // Only the first dimension changes: redimming a 3 by 2 array to 5 gives 5 by 2, where
            // rows 0 to 2 keep their values and rows 3 and 4 hold empty strings; redimming to 1
            // keeps row 0 only.
            lengths[0] = newSize;
            Array resized = NewArray(lengths, () => string.Empty);
            ForEachIndex(lengths, index =>
            {
                // Cells outside the old array stay as empty strings.
                if (InBounds(old, index))
                    resized.SetValue(old.GetValue(index), index);
            });
            // The entry gets the new array; the old array itself is not changed.
            Store(entry, resized);
        }

        /// <summary>
        /// Dimensions are 1-based here: dimension 1 asks for GetLowerBound(0). A dimension of 0, or
        /// one past the rank, throws IndexOutOfRangeException.
        /// </summary>
        public int GetArrayLowerBound(string name, int dimension, AutoMateVariableScopeType scope) => FindArray(name, scope).GetLowerBound(dimension - 1);

        public int GetArrayUpperBound(string name, int dimension, AutoMateVariableScopeType scope) => FindArray(name, scope).GetUpperBound(dimension - 1);

        public int GetArrayDimensions(string name, AutoMateVariableScopeType scope) => FindArray(name, scope).Rank;

        #endregion

        #region Structures

        /// <summary>A structure, a structure array (dimensions) or a null structure reference (no members).</summary>
        public void CreateStructure(string name, string[] memberNames, int[] dimensions, VariableCatalogEntryParameters parameters, bool replaceExisting)
        {
            // An existing name in the declaring scope is left as it is, and no event is raised.
            if (!replaceExisting && Declaring(parameters.Scope).ContainsKey(name))
                return;
            Func<object> structure = () =>
            {
                // With no member names, the value is null (a null structure reference); with
                // dimensions as well, the result is an array of nulls.
                if (memberNames == null)
                    return null;
                var s = new VariableCatalog();
                foreach (string member in memberNames)
                    s.Set(member, string.Empty);
                return s;
            };
            // Without dimensions there is a single structure; with them, an array of separate
            // structures whose members all start as "".
            object value = dimensions == null ? structure() : NewArray(dimensions, structure);
            VariableCatalogEntry entry = Declare(name, value, AutoMateVariableType.Structure, parameters.Scope, parameters);
            // A null member list is reported as an empty array.
            OnStructureCreated?.Invoke(this, new StructureCreatedArgs { VariableProperties = entry.Properties, FieldNames = memberNames ?? new string[0] });
        }

        #endregion

        #region Datasets

        private void DatasetCreated(VariableCatalogEntry entry)
        {
            DataSet dataset = ((DatasetVariableCatalog)entry.Value).HostedDataset;
            // Only the first table's columns are reported, and a dataset with no tables reports
            // none.
            string[] columns = dataset.Tables.Count == 0 ? new string[0] : dataset.Tables[0].Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
            OnDatasetCreated?.Invoke(this, new DatasetCreatedArgs { VariableProperties = entry.Properties, ColumnNames = columns });
        }

        private static VariableCatalogEntryParameters ToEntryParameters(DatasetVariableCatalogEntryParameters parameters, AutoMateVariableScopeType scope)
        {
            // Null parameters fall back to defaults; only the description, read-only and
            // public-to-subtasks settings are carried over, and the scope is whatever the caller
            // passes.
            parameters = parameters ?? new DatasetVariableCatalogEntryParameters();
            return new VariableCatalogEntryParameters { Description = parameters.Description, ReadOnly = parameters.ReadOnly, PublicToSubtasks = parameters.PublicToSubtasks, Scope = scope };
        }

        public void CreateDataset(string name, DataSet dataset)
        {
            // Like CreateArray: Local scope and flagged as a function parameter; the DataSet is
            // wrapped, not copied.
            DatasetCreated(Declare(name, new DatasetVariableCatalog(dataset), AutoMateVariableType.Dataset, AutoMateVariableScopeType.Local, new VariableCatalogEntryParameters { IsFunctionParameter = true }));
        }

        public void CreateOrReplaceDataset(string name, DataSet dataset) => CreateOrReplaceDataset(name, dataset, null);

        public void CreateOrReplaceDataset(string name, DataSet dataset, DatasetVariableCatalogEntryParameters parameters)
        {
            // Local scope, whatever the parameters say.
            DatasetCreated(Declare(name, new DatasetVariableCatalog(dataset), AutoMateVariableType.Dataset, AutoMateVariableScopeType.Local, ToEntryParameters(parameters, AutoMateVariableScopeType.Local)));
        }

        /// <summary>A table with the given columns, one row per row of values.</summary>
        public void CreateOrReplaceDataset(string name, string[] columnNames, string[,] values)
        {
            var table = new DataTable(name);
            foreach (string column in columnNames)
                table.Columns.Add(column, typeof(string));
            for (int r = 0; r < values.GetLength(0); r++)
                table.Rows.Add(Enumerable.Range(0, columnNames.Length).Select(c => c < values.GetLength(1) ? (object)values[r, c] : null).ToArray());
            var dataset = new DataSet(name);
            dataset.Tables.Add(table);
            // The table and the dataset are both named after the variable.
            CreateOrReplaceDataset(name, dataset);
        }

        /// <summary>A Task-scope dataset: a Name column then Value, Value2 ... columns, one row per name.</summary>
        public void CreateTaskDataset(string name, string[] columnNames, string[,] values, DatasetVariableCatalogEntryParameters parameters)
        {
            var table = new DataTable(name);
            table.Columns.Add("Name", typeof(string));
            for (int c = 0; c < values.GetLength(1); c++)
                table.Columns.Add(c == 0 ? "Value" : "Value" + (c + 1), typeof(string));
            for (int r = 0; r < columnNames.Length; r++)
                table.Rows.Add(new object[] { columnNames[r] }.Concat(Enumerable.Range(0, values.GetLength(1)).Select(c => (object)values[r, c])).ToArray());
            var dataset = new DataSet(name);
            dataset.Tables.Add(table);
            CreateTaskDataset(name, dataset, parameters);
        }

        public void CreateTaskDataset(string name, DataSet dataset, DatasetVariableCatalogEntryParameters parameters)
        {
            DatasetCreated(Declare(name, new DatasetVariableCatalog(dataset), AutoMateVariableType.Dataset, AutoMateVariableScopeType.Task, ToEntryParameters(parameters, AutoMateVariableScopeType.Task)));
        }

        /// <summary>
        /// Null when Find returns nothing or the value is not a dataset.
        /// </summary>
        public DataSet GetDatasetVariableValue(string name) => (Find(name)?.Value as DatasetVariableCatalog)?.HostedDataset;

        #endregion

        #region Objects

        public void CreateAssemblyReferenceVariable(string name, object value, VariableCatalogEntryParameters parameters)
        {
            VariableCatalogEntry entry = Declare(name, value, AutoMateVariableType.AssemblyObject, parameters.Scope, parameters);
            // The object is stored as given.
            OnAssemblyObjectCreated?.Invoke(this, new AssemblyObjectCreatedArgs { VariableProperties = entry.Properties });
        }

        /// <summary>There is no COM here: the variable keeps the object it is given.</summary>
        public void CreateCOMObjectVariable(string name, object value, VariableCatalogEntryParameters parameters)
        {
            VariableCatalogEntry entry = Declare(name, value, AutoMateVariableType.COMObject, parameters.Scope, parameters);
            OnCOMObjectCreated?.Invoke(this, new COMObjectCreatedArgs { VariableProperties = entry.Properties });
        }

        #endregion

        #region Saving and restoring

        /// <summary>
        /// Local means the current local scope; other scope kinds go through Declaring.
        /// </summary>
        private Scope ScopeToSave(AutoMateVariableScopeType scope) => scope == AutoMateVariableScopeType.Local ? CurrentLocal : Declaring(scope);

        public string SaveVariableScopeToXmlString(AutoMateVariableScopeType scope) => ToXml(ScopeToSave(scope));

        public void LoadVariableScopeFromString(string xml, AutoMateVariableScopeType scope) => FromXml(xml, ScopeToSave(scope), scope);

        public void SaveVariableScopeToStream(AutoMateVariableScopeType scope, Stream stream) => ToStream(ScopeToSave(scope), stream);

        public void LoadVariableScopeFromStream(Stream stream, AutoMateVariableScopeType scope) => FromStream(stream, ScopeToSave(scope), scope);

        public string SaveSharedVariablesToXmlString() => ToXml(SharedScope);

        /// <summary>
        /// Shared variables are restored with the application scope kind.
        /// </summary>
        public void LoadSharedVariablesFromString(string xml) => FromXml(xml, SharedScope, AutoMateVariableScopeType.application);

        public void SaveSharedVariablesToStream(Stream stream) => ToStream(SharedScope, stream);

        public void LoadSharedVariablesFromStream(Stream stream) => FromStream(stream, SharedScope, AutoMateVariableScopeType.application);

        /// <summary>
        /// Function entries and values of other types, such as objects, are skipped silently.
        /// Doubles and booleans are saved as text, so they reload as strings: 3.0 comes back as its
        /// string form.
        /// </summary>
        private static IEnumerable<VariableCatalogEntry> Saved(Scope scope) => scope.Values.Where(e => e.Properties.VariableType != AutoMateVariableType.Function && IsSavable(e.Value));

        /// <summary>
        /// Arrays and structures pass as a whole; their elements are not checked and are written as
        /// text when they are not one of the handled kinds.
        /// </summary>
        private static bool IsSavable(object value) => value == null || value is string || value is bool || value is double || value is Array || value is VariableCatalog || value is DatasetVariableCatalog;

        private void Restore(Scope scope, AutoMateVariableScopeType kind, string name, object value)
        {
            // Any entry with the same name is replaced, and only name, type and scope are rebuilt,
            // so descriptions and read-only flags are not restored. Variables that were not in the
            // saved data stay in the scope.
            scope[name] = new VariableCatalogEntry(new VariableProperties { Name = name, VariableType = TypeOf(value), Scope = kind }, value);
        }

        private string ToXml(Scope scope)
        {
            var root = new XElement("VARIABLES");
            foreach (VariableCatalogEntry entry in Saved(scope))
                root.Add(ValueToXml(new XElement("VARIABLE", new XAttribute("NAME", entry.Properties.Name)), entry.Value));
            return root.ToString();
        }

        private XElement ValueToXml(XElement element, object value)
        {
            var array = value as Array;
            var structure = value as VariableCatalog;
            var dataset = value as DatasetVariableCatalog;
            if (array != null)
            {
                var lengths = Enumerable.Range(0, array.Rank).Select(array.GetLength).ToArray();
                // DIMS holds the lengths: a 2 by 3 array writes "2,3", and each ITEM writes its
                // index, such as "1,2".
                element.Add(new XAttribute("TYPE", "Array"), new XAttribute("DIMS", string.Join(",", lengths)));
                ForEachIndex(lengths, index => element.Add(ValueToXml(new XElement("ITEM", new XAttribute("INDEX", string.Join(",", index))), array.GetValue(index))));
            }
            else if (structure != null)
            {
                element.Add(new XAttribute("TYPE", "Structure"));
                foreach (string name in structure.Names)
                    element.Add(ValueToXml(new XElement("MEMBER", new XAttribute("NAME", name)), structure.Members[name]));
            }
            else if (dataset != null)
            {
                var writer = new StringWriter();
                dataset.HostedDataset.WriteXml(writer, XmlWriteMode.WriteSchema);
                // The dataset XML, schema included, is stored as escaped element text and read
                // back from e.Value.
                element.Add(new XAttribute("TYPE", "Dataset"), writer.ToString());
            }
            else if (value == null)
                element.Add(new XAttribute("TYPE", "Null"));
            else
                element.Add(new XAttribute("TYPE", "Variable"), ConvertResultObjectToString(value));
            return element;
        }

        private void FromXml(string xml, Scope scope, AutoMateVariableScopeType kind)
        {
            // Only VARIABLE children are read; other elements are ignored.
            foreach (XElement e in XElement.Parse(xml).Elements("VARIABLE"))
                Restore(scope, kind, (string)e.Attribute("NAME"), ValueFromXml(e));
        }

        private static object ValueFromXml(XElement e)
        {
            switch ((string)e.Attribute("TYPE"))
            {
                case "Null":
                    return null;
                case "Array":
                    // The array is rebuilt zero-based with object elements; ITEMs are placed by
                    // their INDEX, so their order does not matter, and cells without an ITEM stay
                    // null.
                    int[] lengths = ((string)e.Attribute("DIMS")).Split(',').Select(int.Parse).ToArray();
                    Array array = Array.CreateInstance(typeof(object), lengths);
                    foreach (XElement item in e.Elements("ITEM"))
                        array.SetValue(ValueFromXml(item), ((string)item.Attribute("INDEX")).Split(',').Select(int.Parse).ToArray());
                    return array;
                case "Structure":
                    var structure = new VariableCatalog();
                    foreach (XElement member in e.Elements("MEMBER"))
                        structure.Set((string)member.Attribute("NAME"), ValueFromXml(member));
                    return structure;
                case "Dataset":
                    var dataset = new DataSet();
                    dataset.ReadXml(new StringReader(e.Value), XmlReadMode.ReadSchema);
                    return new DatasetVariableCatalog(dataset);
                default:
                    // "Variable" and any unknown TYPE both give the element text.
                    return e.Value;
            }
        }

        /// <summary>
        /// Each value is preceded by one of these as a byte, so reordering the members would change
        /// the meaning of existing streams.
        /// </summary>
        private enum Kind : byte { Null, Text, Array, Structure, Dataset }

        private void ToStream(Scope scope, Stream stream)
        {
            var writer = new BinaryWriter(stream);
            var entries = Saved(scope).ToList();
            // The layout is an Int32 entry count, then for each entry a length-prefixed name
            // followed by its value.
            writer.Write(entries.Count);
            foreach (VariableCatalogEntry entry in entries)
            {
                writer.Write(entry.Properties.Name);
                WriteValue(writer, entry.Value);
            }
            // The writer is flushed but not disposed, so the caller's stream stays open.
            writer.Flush();
        }

        private void WriteValue(BinaryWriter writer, object value)
        {
            var array = value as Array;
            var structure = value as VariableCatalog;
            var dataset = value as DatasetVariableCatalog;
            if (array != null)
            {
                writer.Write((byte)Kind.Array);
                var lengths = Enumerable.Range(0, array.Rank).Select(array.GetLength).ToArray();
                writer.Write(lengths.Length);
                foreach (int length in lengths)
                    writer.Write(length);
                // Elements go out in ForEachIndex order with no indexes; ReadValue depends on
                // reading them back in that same order.
                ForEachIndex(lengths, index => WriteValue(writer, array.GetValue(index)));
            }
            else if (structure != null)
            {
                writer.Write((byte)Kind.Structure);
                writer.Write(structure.Names.Count);
                foreach (string name in structure.Names)
                {
                    writer.Write(name);
                    WriteValue(writer, structure.Members[name]);
                }
            }
            else if (dataset != null)
            {
                writer.Write((byte)Kind.Dataset);
                var text = new StringWriter();
                dataset.HostedDataset.WriteXml(text, XmlWriteMode.WriteSchema);
                writer.Write(text.ToString());
            }
            else if (value == null)
                writer.Write((byte)Kind.Null);
            else
            {
                writer.Write((byte)Kind.Text);
                // Written as text, so booleans and doubles come back as strings.
                writer.Write(ConvertResultObjectToString(value));
            }
        }

        private void FromStream(Stream stream, Scope scope, AutoMateVariableScopeType kind)
        {
            var reader = new BinaryReader(stream);
            // Reads exactly count entries and leaves the stream positioned after the last value.
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string name = reader.ReadString();
                Restore(scope, kind, name, ReadValue(reader));
            }
        }

        private static object ReadValue(BinaryReader reader)
        {
            switch ((Kind)reader.ReadByte())
            {
                case Kind.Null:
                    return null;
                case Kind.Array:
                    int[] lengths = new int[reader.ReadInt32()];
                    for (int d = 0; d < lengths.Length; d++)
                        lengths[d] = reader.ReadInt32();
                    Array array = Array.CreateInstance(typeof(object), lengths);
                    // Fills cells in the same row-major order that WriteValue used.
                    ForEachIndex(lengths, index => array.SetValue(ReadValue(reader), index));
                    return array;
                case Kind.Structure:
                    var structure = new VariableCatalog();
                    int members = reader.ReadInt32();
                    for (int m = 0; m < members; m++)
                    {
                        string name = reader.ReadString();
                        structure.Set(name, ReadValue(reader));
                    }
                    return structure;
                case Kind.Dataset:
                    var dataset = new DataSet();
                    dataset.ReadXml(new StringReader(reader.ReadString()), XmlReadMode.ReadSchema);
                    return new DatasetVariableCatalog(dataset);
                default:
                    // Kind.Text, and any unknown tag byte, read a length-prefixed string.
                    return reader.ReadString();
            }
        }

        #endregion
    }
}
