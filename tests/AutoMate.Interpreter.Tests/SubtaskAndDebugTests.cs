/*
 * Runs subtasks from a parent task through the plug-in callback and checks what they share and
 * report. The constructor registers one AMTEST handler, sub, which starts a subtask by its FILE,
 * ID or NAME attribute. In call order, it records into _Results either the returned result with
 * its error text, code and line, or the message of any exception. Parent builds a task with a
 * public Greet function, a public shared variable and a hidden variable with default access, so
 * each test can see which of these a child reaches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using AutoMate.Interpreter.API;
using AutoMate.Plugins;
using AutoMate.Resources.Interpreter;
using AutoMate.Utilities.v11;
using Xunit;

namespace AutoMate.Interpreter.Tests
{
    public class SubtaskTests : TaskTestBase
    {
        /// <summary>
        /// Holds one entry per sub step, in order, as "Result|text|code|line" or "thrown|message".
        /// </summary>
        private readonly List<string> _Results = new List<string>();

        public SubtaskTests()
        {
            Handle("sub", (cb, aml, aborting) =>
            {
                string text;
                int code, line;
                try
                {
                    TaskResult result;
                    // FILE is checked before ID, and ID before NAME.
                    if (aml.Has("FILE"))
                        result = cb.StartSubtaskUsingTaskFile(aml.GetString("FILE"), string.Empty, out text, out code, out line);
                    else if (aml.Has("ID"))
                        result = cb.StartSubtaskUsingId(aml.GetString("ID"), string.Empty, out text, out code, out line);
                    else
                        result = cb.StartSubtaskUsingManagedTaskName(aml.GetString("NAME"), string.Empty, out text, out code, out line);
                    _Results.Add(result + "|" + text + "|" + code + "|" + line);
                }
                catch (Exception ex)
                {
                    _Results.Add("thrown|" + ex.Message);
                }
            });
        }

        /// <summary>
        /// Main comes first, then Greet, which returns "hi " joined with its argument; shared is
        /// public with the value p, and hidden has default access.
        /// </summary>
        private string Parent(string steps) => WriteTask("Parent", Main(steps) +
            "<FUNCTION NAME=\"Greet\" ACCESS=\"Public\" RETURNTYPE=\"Variable\"><PARAMETER NAME=\"who\" /><AMVARIABLE ACTIVITY=\"return\" VALUE=\"&quot;hi &quot; &amp; who\" /></FUNCTION>",
            "<VARIABLE NAME=\"shared\" VALUE=\"p\" ACCESS=\"Public\" /><VARIABLE NAME=\"hidden\" VALUE=\"h\" />");

        [Fact]
        public void SubtaskSharesPublicVariablesAndFunctionsAndReturnsItsResult()
        {
            // The child reads and writes the parent's public shared variable and calls its public
            // Greet, giving "p hi child".
            string child = WriteTask("Child", Main("<AMVARIABLE ACTIVITY=\"set\" NAME=\"shared\" VALUE=\"%shared% %Greet(&quot;child&quot;)%\" />"));
            string failing = WriteTask("Failing", Main("<AMVARIABLE NAME=\"a\" VALUE=\"1\" /><AMVARIABLE ACTIVITY=\"set\" NAME=\"nothing\" VALUE=\"1\" />"));
            // Declares a variable whose default value reads the parent's hidden variable. This
            // fails while loading, so the callback throws instead of returning a result.
            string privateUse = WriteTask("Private", Main(""), "<VARIABLE NAME=\"copy\" VALUE=\"%hidden%\" />");
            var interpreter = Run(Parent("<AMTEST HANDLER=\"sub\" FILE=\"" + child + "\" /><AMTEST HANDLER=\"sub\" FILE=\"" + failing + "\" /><AMTEST HANDLER=\"sub\" FILE=\"" + privateUse + "\" />"));
            Assert.Equal(TaskResult.Success, interpreter.Result);
            // A successful subtask returns empty text, code 0 and line -1.
            Assert.Equal("Success||0|-1", _Results[0]);
            Assert.Equal("p hi child", interpreter.VariableValueByName("shared"));
            Assert.Equal("Failure|The variable 'nothing' does not exist.|10002|1", _Results[1]);
            Assert.StartsWith("thrown|The default value of the task variable 'copy'", _Results[2]);
        }

        [Fact]
        public void EachSubtaskRaisesItsStartedAndEndedEvents()
        {
            string step = "<AMTEST HANDLER=\"sub\" FILE=\"" + WriteTask("Child", Main("<AMVARIABLE NAME=\"a\" VALUE=\"1\" />")) + "\" />";
            var events = new List<string>();
            // The events are attached through beforeStart, after loading and before the run.
            Run(Parent(step + step), null, i =>
            {
                i.OnSubtaskStarted += (s, e) => events.Add("started " + e.TaskName);
                i.OnSubtaskEnded += (s, e) => events.Add("ended " + e.TaskName);
            });
            Assert.Equal(new[] { "started Child", "ended Child", "started Child", "ended Child" }, events);
        }

        [Fact]
        public void SubtaskRunsByManagedNameAndById()
        {
            string child = WriteTask("Child", Main("<AMVARIABLE ACTIVITY=\"set\" NAME=\"shared\" VALUE=\"%shared%+\" />"));
            // Writes a task list in which folder Jobs holds Child with ID {7}. The step asks for
            // jobs\child, so the name is matched without regard to case.
            File.WriteAllText(InfoManager.GetDefaultATLFilePathAndName(), "<AMTASKFILE><TASKFOLDER NAME=\"Jobs\"><TASK NAME=\"Child\" ID=\"{7}\" FILENAME=\"" + child + "\" /></TASKFOLDER></AMTASKFILE>");
            var interpreter = Run(Parent("<AMTEST HANDLER=\"sub\" NAME=\"jobs\\child\" /><AMTEST HANDLER=\"sub\" ID=\"{7}\" />"));
            Assert.Equal(new[] { "Success||0|-1", "Success||0|-1" }, _Results);
            // Each run appends "+", so two runs turn p into p++.
            Assert.Equal("p++", interpreter.VariableValueByName("shared"));
        }

        [Fact]
        public void LegacyFileAndAgentModeManagedNameAreRefused()
        {
            string legacy = Path.Combine(Data, "Old.aml");
            // A task in the older AMTASK format, which the sub handler is expected to refuse with
            // R.LegacySubtask.
            File.WriteAllText(legacy, "<AMTASK><AMSHOWDIALOG /></AMTASK>");
            Handle("agent", (cb, aml, aborting) =>
            {
                // Agent mode is on only for this call and is reset in finally; Dispose also clears
                // it, so later tests don't inherit it.
                InfoManager.IsBPA = true;
                try
                {
                    string text; int code, line;
                    cb.StartSubtaskUsingManagedTaskName("Jobs\\Child", string.Empty, out text, out code, out line);
                }
                catch (Exception ex)
                {
                    _Results.Add(ex.GetType().Name);
                }
                finally
                {
                    InfoManager.IsBPA = false;
                }
            });
            Run(Parent("<AMTEST HANDLER=\"sub\" FILE=\"" + legacy + "\" /><AMTEST HANDLER=\"agent\" />"));
            // The legacy file causes a thrown message, and the managed-name call in agent mode
            // throws the named exception type.
            Assert.Equal(new[] { "thrown|" + R.LegacySubtask, "ActionIsNotSupportedRuntimeStateException" }, _Results);
        }
    }
}
