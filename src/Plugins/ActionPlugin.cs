/*
 * Declares the enums and data types that action plug-ins exchange with the interpreter through
 * IActionRuntimeCallback: product types, how a task stops, variable types, and the commands,
 * errors and positions used for dataset updates. DatasetUpdateInfo carries one dataset request,
 * and ActivityException reports a dataset failure together with its DatasetError.
 */
using System;
using System.Collections.Generic;

namespace AutoMate.ActionPlugin
{
    public enum AutoMateProductTypes
    {
        Unknown = 0,
        AM_Premium,
        AM_Professional
    }

    public enum BPAProductTypes
    {
        Unknown = 0,
        R2M_Standard,
        R2M_Enterprise
    }

    public enum StopExecutionType
    {
        CompletedSuccessfully = 0,
        CompletedWithError,
        CompletedWithNoError
    }

    public enum VariableType
    {
        Text = 0,
        Number,
        Boolean
    }

    public enum DatasetActionCommand
    {
        Create = 0,
        Clone,
        AddRow,
        CopyRow,
        DeleteRow,
        DeleteMultipleRows,
        AddField,
        CopyField,
        MoveField,
        MoveFieldTwoColumns,
        DeleteField,
        DeleteFieldByName,
        RenameFieldByIndex,
        RenameFieldByName
    }

    public enum DatasetError
    {
        InvalidDatasetName = 0,
        DuplicateColumnName,
        UnknownColumnName,
        IndexOutOfRange
    }

    public enum RelativePosition
    {
        BeforeReferencedColumn = 0,
        AfterReferencedColumn,
        Beginning,
        End,
        At
    }

    /// <summary>What a plug-in asks UpdateDataset to do.</summary>
    public class DatasetUpdateInfo
    {
        /// <summary>
        /// Picks the dataset operation; the other properties are its inputs, and which of them a
        /// given command reads is up to the UpdateDataset implementation.
        /// </summary>
        public DatasetActionCommand Command { get; set; }
        public string DatasetName { get; set; }
        public string DatasetDescription { get; set; }
        public string DatasetCloneName { get; set; }
        public IEnumerable<string> ColumnNames { get; set; }
        public Dictionary<string, string> ColumnNamesWithValues { get; set; }
        public int InsertFieldIndex { get; set; }
        public IEnumerable<int> InsertFieldIndexes { get; set; }
        public int ReferenceFieldIndex { get; set; }
        public string InsertColumnName { get; set; }
        public string ReferenceColumnName { get; set; }
        /// <summary>
        /// Placement relative to the reference column given by ReferenceFieldIndex or
        /// ReferenceColumnName, or an absolute place such as Beginning or End.
        /// </summary>
        public RelativePosition Position { get; set; }
    }

    /// <summary>A dataset error handed back to the calling plug-in.</summary>
    public class ActivityException : Exception
    {
        /// <summary>
        /// Keeps the DatasetError apart from the message, so callers can branch on the kind of
        /// failure without parsing text.
        /// </summary>
        public ActivityException(DatasetError error, string message) : base(message)
        {
            Error = error;
        }

        /// <summary>
        /// Formats with string.Format, so a format string whose placeholders don't match args
        /// throws before the exception is built.
        /// </summary>
        public ActivityException(DatasetError error, string format, params object[] args) : this(error, string.Format(format, args))
        {
        }

        public DatasetError Error { get; private set; }
    }
}
