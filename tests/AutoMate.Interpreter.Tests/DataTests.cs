/*
 * Exercises the interpreter's structured variables: arrays, datasets, structures and attachments,
 * and how they pass into and out of task functions. It also covers the dataset update commands a
 * plugin can issue, saving and restoring task and shared variables, and script functions
 * registered at run time. Each test registers named handlers with Handle, and an AMTEST step whose
 * HANDLER attribute names one calls it with a callback object that creates or reads data inside
 * the running task. Handlers append what they observe to _Seen, and tests compare the whole list,
 * so both the values and their order are checked.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using AutoMate.ActionPlugin;
using AutoMate.Interpreter.API;
using AutoMate.VariableEngine;
using Xunit;

namespace AutoMate.Interpreter.Tests
{
    public class DataTests : TaskTestBase
    {
        /// <summary>
        /// Filled by handlers during a run and compared as a whole afterwards; xUnit builds a fresh
        /// instance per test, so each test starts with an empty list.
        /// </summary>
        private readonly List<string> _Seen = new List<string>();

        /// <summary>
        /// Name and value go into the XML attribute unescaped, so a caller passing quotes,
        /// ampersands or angle brackets must escape them first, as Functions does with &amp;quot;.
        /// </summary>
        private static string Set(string name, string value) => "<AMVARIABLE ACTIVITY=\"set\" NAME=\"" + name + "\" VALUE=\"" + value + "\" />";

        /// <summary>
        /// Runs the people handler registered in the constructor, creating the dataset inside
        /// whichever task includes this step.
        /// </summary>
        private const string People = "<AMTEST HANDLER=\"people\" />";

        public DataTests()
        {
            // Tests rely on row 2 being Bob aged 42, read back as people(2).Age or copy(2).Name,
            // so row numbers in expressions start at 1.
            Handle("people", (cb, aml, aborting) => cb.CreateDataset("people", new[] { "Name", "Age" }, new[,] { { "Ann", "31" }, { "Bob", "42" } }));
        }

        [Fact]
        public void ArrayDatasetAndAttachmentReadBackThroughExpressions()
        {
            // AMAttachment.Value is used as a file path, so the handler reads the attachment's
            // content from that file and records it as name=content.
            Handle("attachment", (cb, aml, aborting) => _Seen.Add(cb.EvaluateExpression("AMAttachment(1).Name") + "=" + File.ReadAllText(cb.EvaluateExpression("AMAttachment.Value"))));
            var interpreter = Run(WriteTask("Data",
                Main(Set("grid(3, 2)", "corner") + "<AMVARIABLE NAME=\"r\" VALUE=\"%grid(3, 2)%|%grid(1, 1)%\" /><AMTEST HANDLER=\"attachment\" />"),
                "<VARIABLE NAME=\"grid\" TYPE=\"Array\" XSIZE=\"3\" YSIZE=\"2\" /><VARIABLE NAME=\"rows\" TYPE=\"Dataset\" />" +
                "<ATTACHMENT NAME=\"greeting\" SOURCE=\"file:///x/data.txt\">aGVsbG8=</ATTACHMENT>"));
            Assert.Equal(TaskResult.Success, interpreter.Result);
            // grid(1, 1) was never set and reads as empty, which leaves nothing after the bar in
            // corner|.
            Assert.Equal("corner|", interpreter.VariableValueByName("r"));
            Assert.Equal(new[] { "greeting=hello" }, _Seen);
            var engine = interpreter._theRuntime._VariableEngine;
            // The upper bounds equal the declared XSIZE and YSIZE, and grid(3, 2) was writable
            // above, so indexes run from 1 to the declared size inclusive.
            Assert.Equal(new[] { 3, 2 }, new[] { engine.GetArrayUpperBound("grid", 1, AutoMateVariableScopeType.find), engine.GetArrayUpperBound("grid", 2, AutoMateVariableScopeType.find) });
        }

        /// <summary>
        /// Older returns its dataset parameter unchanged and Last returns element 2 of its array
        /// parameter. Wrong declares an Array return but returns a text literal, which the
        /// interpreter rejects when the function returns.
        /// </summary>
        private const string Functions =
            "<FUNCTION NAME=\"Older\" RETURNTYPE=\"Dataset\"><PARAMETER NAME=\"d\" TYPE=\"Dataset\" /><AMVARIABLE ACTIVITY=\"return\" VARIABLE=\"d\" /></FUNCTION>" +
            "<FUNCTION NAME=\"Last\" RETURNTYPE=\"Variable\"><PARAMETER NAME=\"a\" TYPE=\"Array\" /><AMVARIABLE ACTIVITY=\"return\" VALUE=\"a(2)\" /></FUNCTION>" +
            "<FUNCTION NAME=\"Wrong\" RETURNTYPE=\"Array\"><AMVARIABLE ACTIVITY=\"return\" VALUE=\"&quot;text&quot;\" /></FUNCTION>";

        [Fact]
        public void DatasetsAndArraysGoIntoAndOutOfTaskFunctions()
        {
            // copy is declared as a plain text variable, yet after taking Older(people) it answers
            // copy(2).Name and EvaluateDataset, so assigning a dataset result makes it a dataset.
            // list(2) is z, so Last(list) gives z and r is Bob z.
            var interpreter = Run(WriteTask("Passing", Main(People + Set("copy", "%Older(people)%") + Set("list(2)", "z") +
                "<AMVARIABLE NAME=\"r\" VALUE=\"%copy(2).Name% %Last(list)%\" />") + Functions,
                "<VARIABLE NAME=\"copy\" VALUE=\"\" /><VARIABLE NAME=\"list\" TYPE=\"Array\" XSIZE=\"2\" />"));
            Assert.Equal(TaskResult.Success, interpreter.Result);
            Assert.Equal("Bob z", interpreter.VariableValueByName("r"));
            Assert.Equal(2, interpreter.EvaluateDataset("copy").Rows.Count);

            var wrong = Run(WriteTask("WrongType", Main("<AMVARIABLE NAME=\"r\" VALUE=\"%Wrong()%\" />") + Functions));
            Assert.Equal(TaskResult.Failure, wrong.Result);
            Assert.Contains("Invalid type returned from function", wrong.ErrorStack.ErrorText);
        }

        /// <summary>
        /// EvaluateDataset returns a DataTable detached from the variable: clearing it leaves the
        /// variable with its 2 rows, and an unknown name yields null rather than an exception.
        /// </summary>
        [Fact]
        public void EvaluateDatasetCopiesTheFirstTable()
        {
            var interpreter = Run(WriteTask("Table", Main(People)));
            DataTable table = interpreter.EvaluateDataset("people");
            Assert.Equal("Ann", table.Rows[0]["Name"]);
            table.Rows.Clear();
            Assert.Equal(2, interpreter.EvaluateDataset("people").Rows.Count);
            Assert.Null(interpreter.EvaluateDataset("nothing"));
        }

        /// <summary>
        /// Joins the column names of the first table in column order, such as F,E.
        /// </summary>
        private static string Columns(DataSet ds) => string.Join(",", ds.Tables[0].Columns.Cast<DataColumn>().Select(c => c.ColumnName));

        /// <summary>
        /// Joins the first-column value of each row of the first table, in row order.
        /// </summary>
        private static string Rows(DataSet ds) => string.Join(",", ds.Tables[0].Rows.Cast<DataRow>().Select(r => r[0]));

        [Fact]
        public void UpdateDatasetRunsItsCommandsAndRejectsBadOnes()
        {
            Handle("update", (cb, aml, aborting) =>
            {
                // Defaults the dataset name to t only when none was given, so the bad command
                // naming missing keeps its own name.
                Action<DatasetUpdateInfo> update = info => { info.DatasetName = info.DatasetName ?? "t"; cb.UpdateDataset(info); };
                update(new DatasetUpdateInfo { Command = DatasetActionCommand.Create, ColumnNames = new[] { "A", "B" } });
                foreach (string v in new[] { "1", "2", "3", "4" })
                    update(new DatasetUpdateInfo { Command = DatasetActionCommand.AddRow, InsertFieldIndex = -1, ColumnNamesWithValues = new Dictionary<string, string> { { "A", v } } });
                // Index 0 puts the row at the front, while -1 above appends. With 1-based
                // positions the expected 2,0,4 traces as: 1,2,3,4; then 0,1,2,3,4; a copy of row 1
                // placed as row 5 gives 0,1,2,3,0,4; deleting row 1 gives 1,2,3,0,4; deleting rows
                // 1 and 3, both counted before either is removed, gives 2,0,4.
                update(new DatasetUpdateInfo { Command = DatasetActionCommand.AddRow, InsertFieldIndex = 0, ColumnNamesWithValues = new Dictionary<string, string> { { "A", "0" } } });
                update(new DatasetUpdateInfo { Command = DatasetActionCommand.CopyRow, ReferenceFieldIndex = 1, InsertFieldIndex = 5 });
                update(new DatasetUpdateInfo { Command = DatasetActionCommand.DeleteRow, InsertFieldIndex = 1 });
                update(new DatasetUpdateInfo { Command = DatasetActionCommand.DeleteMultipleRows, InsertFieldIndexes = new[] { 1, 3 } });
                _Seen.Add(Rows(cb.GetDataset("t")));
                // Columns trace with 1-based indexes and 0 for the front: C,A,B; D copied after A
                // gives C,A,D,B; column 1 moved to the end gives A,D,B,C; A moved before B gives
                // D,A,B,C; dropping D gives A,B,C; renaming C to E gives A,B,E; renaming column 1
                // to F gives F,B,E; deleting column 2 leaves F,E, which the clone t2 carries.
                update(new DatasetUpdateInfo { Command = DatasetActionCommand.AddField, InsertFieldIndex = 0, InsertColumnName = "C" });
                update(new DatasetUpdateInfo { Command = DatasetActionCommand.CopyField, InsertColumnName = "D", ReferenceColumnName = "A", Position = RelativePosition.AfterReferencedColumn });
                update(new DatasetUpdateInfo { Command = DatasetActionCommand.MoveField, ReferenceFieldIndex = 1, Position = RelativePosition.End });
                update(new DatasetUpdateInfo { Command = DatasetActionCommand.MoveFieldTwoColumns, ReferenceColumnName = "B", InsertColumnName = "A", Position = RelativePosition.BeforeReferencedColumn });
                update(new DatasetUpdateInfo { Command = DatasetActionCommand.DeleteFieldByName, InsertColumnName = "D" });
                update(new DatasetUpdateInfo { Command = DatasetActionCommand.RenameFieldByName, ReferenceColumnName = "C", InsertColumnName = "E" });
                // The new name travels in ReferenceColumnName here, whereas RenameFieldByName
                // above takes it from InsertColumnName.
                update(new DatasetUpdateInfo { Command = DatasetActionCommand.RenameFieldByIndex, ReferenceFieldIndex = 1, ReferenceColumnName = "F" });
                update(new DatasetUpdateInfo { Command = DatasetActionCommand.DeleteField, InsertFieldIndex = 2 });
                update(new DatasetUpdateInfo { Command = DatasetActionCommand.Clone, DatasetCloneName = "t2" });
                _Seen.Add(Columns(cb.GetDatasetCopy("t2")));
                // At this point t holds 3 rows and columns F,E, so row 9 is out of range and
                // adding E duplicates a column. Each bad command has its own try, so one error
                // cannot hide the next, and a command that does not throw records no error and
                // breaks the expected list.
                foreach (var bad in new[]
                {
                    new DatasetUpdateInfo { Command = DatasetActionCommand.DeleteRow, DatasetName = "missing", InsertFieldIndex = 1 },
                    new DatasetUpdateInfo { Command = DatasetActionCommand.DeleteRow, InsertFieldIndex = 9 },
                    new DatasetUpdateInfo { Command = DatasetActionCommand.AddField, InsertFieldIndex = -1, InsertColumnName = "E" },
                    new DatasetUpdateInfo { Command = DatasetActionCommand.DeleteFieldByName, InsertColumnName = "Z" },
                })
                {
                    try { update(bad); _Seen.Add("no error"); } catch (ActivityException ex) { _Seen.Add(ex.Error.ToString()); }
                }
            });
            Run(WriteTask("Update", Main("<AMTEST HANDLER=\"update\" />")));
            Assert.Equal(new[] { "2,0,4", "F,E", "InvalidDatasetName", "IndexOutOfRange", "DuplicateColumnName", "UnknownColumnName" }, _Seen);
        }

        [Fact]
        public void TaskVariablesSavedToXmlAndStreamRestoreIntoANewInterpreter()
        {
            Handle("structure", (cb, aml, aborting) => cb.CreateStructure("person", "Name,Age,", false));
            string saver = WriteTask("Saver", Main("<AMVARIABLE NAME=\"n\" VALUE=\"7\" />" + People + "<AMTEST HANDLER=\"structure\" />" + Set("person.Name", "Ann") +
                "<AMVARIABLE NAME=\"x\" VALUE=\"\" />" + Set("x", "%Split()%")) +
                "<FUNCTION NAME=\"Split\" RETURNTYPE=\"Array\"><AMVARIABLE NAME=\"a\" VALUE=\"\" /><AMTEST HANDLER=\"array\" /><AMVARIABLE ACTIVITY=\"return\" VARIABLE=\"a\" /></FUNCTION>");
            Handle("array", (cb, aml, aborting) =>
            {
                // Creates a 3-element text array, sets element 2 and resizes it to 4; the restored
                // x(2) of two shows the resize kept existing values.
                cb.CreateArray("a", "", 3, 0, 0, VariableType.Text, false, true, false);
                cb.UpdateVariable("a(2)", "two", false);
                cb.ReDimArrayFromAction("a", 4);
            });
            var interpreter = Run(saver);
            Assert.Equal(TaskResult.Success, interpreter.Result);
            string xml = interpreter.SaveTaskVariables();
            var stream = new MemoryStream();
            interpreter.SaveTaskVariables(stream);
            string file = Path.Combine(Data, "vars.xml");
            // The restore from this file below yields the expected text only if none of this
            // longer earlier content is left after the save.
            File.WriteAllText(file, new string('x', 20000));
            interpreter.SaveTaskVariables(file, Encoding.UTF8, true);

            string reader = WriteTask("Reader", Main("<AMVARIABLE NAME=\"r\" VALUE=\"%n + 1% %people(2).Age% %person.Name% %x(2)% %x(3)%|\" />"));
            // Each route restores into a fresh interpreter after InitializeWithFile and before
            // StartTask. The stream is rewound because writing to it left its position at the end.
            foreach (Action<AutoMateInterpreter> restore in new Action<AutoMateInterpreter>[] { i => i.RestoreTaskVariables(xml), i => { stream.Position = 0; i.RestoreTaskVariables(stream); }, i => i.RestoreTaskVariables(file, Encoding.UTF8) })
            {
                var restored = new AutoMateInterpreter(null, false) { License = CoreKey };
                restored.InitializeWithFile(reader);
                restore(restored);
                restored.StartTask();
                // n + 1 gives 8 from the saved 7, and x(3) is the unset slot added by growing the
                // array.
                Assert.Equal("8 42 Ann two |", restored.VariableValueByName("r"));
            }
        }

        /// <summary>
        /// Saves an application-scope variable to a file under a passphrase, changes it, and
        /// restores it from the file, once for each encoding.
        /// </summary>
        [Fact]
        public void SharedVariablesSavedWithAPassphraseRestoreFromTheFile()
        {
            var interpreter = new AutoMateInterpreter(null, false) { License = CoreKey };
            interpreter.InitializeWithFile(WriteTask("Shared", Main("")));
            var engine = interpreter._theRuntime._VariableEngine;
            engine.AddVariable("counter", "1", new VariableCatalogEntryParameters { Scope = AutoMateVariableScopeType.application });
            string file = Path.Combine(Data, "shared.txt");
            foreach (Encoding encoding in new[] { Encoding.Unicode, Encoding.UTF8 })
            {
                interpreter.SaveSharedVariables(file, encoding, true, "secret");
                // The variable's name must not appear in the saved text, so the content is not
                // stored as plain text.
                Assert.DoesNotContain("counter", File.ReadAllText(file));
                engine.UpdateVariableValue("counter", "2");

                // Restoring with the same passphrase and encoding brings back 1 over the updated
                // 2.
                interpreter.RestoreSharedVariablesFromFile(file, encoding, "secret");
                Assert.Equal("1", interpreter.EvaluateExpression("counter"));
            }
        }

        [Fact]
        public void RegisteredScriptFunctionRunsFromATaskExpressionAndPrintsToTheDebugOutput()
        {
            // The script is registered at run time by a step, and the following step's expression
            // calls it; its Debug.Print text is expected to reach OnWriteToDebugOutput.
            Handle("script", (cb, aml, aborting) => cb.RegisterScriptMethod("Function Twice(n)\n  Debug.Print \"twice \" & n\n  Twice = n * 2\nEnd Function"));
            var interpreter = new AutoMateInterpreterThreaded(null, false) { License = CoreKey };
            Shutdowns.Add(interpreter);
            var debug = new List<string>();
            interpreter.OnWriteToDebugOutput += (s, e) => debug.Add(e.Text);
            interpreter.InitializeWithFile(WriteTask("Script", Main("<AMTEST HANDLER=\"script\" /><AMVARIABLE NAME=\"r\" VALUE=\"%Twice(21)%\" />")));
            interpreter.StartTask();
            WaitForDone(interpreter);
            Assert.Equal("42", interpreter.VariableValueByName("r"));
            Assert.Equal(new[] { "twice 21" }, debug);
        }
    }
}
