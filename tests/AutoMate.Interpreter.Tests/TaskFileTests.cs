/*
 * Reads task files into their runtime object model and parses the error attributes a step can
 * carry. Read opens a file through the default task reader and disposes the reader afterwards. The
 * tests then inspect functions, step nesting and numbering, labels, comments, variables and
 * parameters. Other tests cover encrypted task bodies, tasks deserialized from a string, the rule
 * for required parameters, and how AmPluginComponent.CreateParam turns the AM_ONERROR,
 * AM_ERRORCODES and AM_ERRORACTIONn attributes into an AmlParam.
 */
using System;
using System.IO;
using System.Linq;
using AutoMate.Plugins;
using AutoMate.Tasks;
using AutoMate.Tasks.Serializers;
using AutoMate.Utilities.v11;
using Xunit;

namespace AutoMate.Interpreter.Tests
{
    public class TaskFileTests : TaskTestBase
    {
        /// <summary>
        /// Shared task body with two declared variables and two functions. Main holds an AMIF block
        /// containing an else, a disabled set step and an end step, followed by a label and a
        /// comment. Add is public, and its second parameter has a default.
        /// </summary>
        private const string Body =
            "<VARIABLE NAME=\"count\" VALUE=\"0\" ACCESS=\"Public\" />" +
            "<VARIABLE NAME=\"grid\" TYPE=\"Array\" XSIZE=\"3\" YSIZE=\"2\" />" +
            "<FUNCTION NAME=\"Main\">" +
            "<AMVARIABLE NAME=\"x\" VALUE=\"1\" />" +
            "<AMIF EXPRESSION=\"x = 1\"><AMELSE /><AMVARIABLE ACTIVITY=\"set\" NAME=\"x\" VALUE=\"2\" AM_DISABLED=\"True\" /><AMIF ACTIVITY=\"end\" /></AMIF>" +
            "<LABEL NAME=\"done\" /><COMMENT>note</COMMENT>" +
            "</FUNCTION>" +
            "<FUNCTION NAME=\"Add\" ACCESS=\"Public\" RETURNTYPE=\"Variable\"><PARAMETER NAME=\"a\" /><PARAMETER NAME=\"b\" VALUE=\"1\" /><AMVARIABLE ACTIVITY=\"return\" VALUE=\"a + b\" /></FUNCTION>";

        private static Task Read(string path)
        {
            using (ITaskReader reader = TaskSerializer.DefaultReader)
                return reader.ReadRuntime(new Uri(path), null);
        }

        [Fact]
        public void PlainTaskGivesItsFunctionsStepsParametersAndVariables()
        {
            Task task = Read(WriteTask("Plain", Body));
            Assert.Equal("Plain", task.Name);
            Assert.Equal(new[] { "Main", "Add" }, task.FunctionNames());
            Assert.Equal("count", task.Variables[0].Name);
            Assert.Equal(AccessLevel.Public, task.Variables[0].Accessibility);
            Assert.Equal(AMVariableType.Array, task.Variables[1].Type);
            Assert.Equal(2, task.Variables[1].YSize);

            // Function lookup ignores case: MAIN and add find Main and Add.
            Function main = task.GetFunction("MAIN");
            var block = (ExecutableBlock)main.Steps[1];
            Assert.Equal("AMIF", block.ElementName);
            // Step indexes count through nested blocks. Main's own steps are 0 and 1, the block's
            // children take 2 to 4, and the label and comment after the block are 5 and 6.
            Assert.Equal(new[] { 0, 1, 5, 6 }, main.Steps.Select(s => s.StepIndex));
            Assert.Equal(new[] { 2, 3, 4 }, block.Steps.Select(s => s.StepIndex));
            // The closing AMIF with ACTIVITY="end" is the block's last step.
            Assert.Equal("end", block.LastStep is ExecutableStep closer ? closer.AmlParameters.ActivityId : null);
            Assert.True(block.Steps[1].IsDisabled);
            Assert.Same(main, block.Steps[0].Parent.GetParentFunction());
            Assert.Equal("done", ((Label)main.Steps[2]).Name);
            Assert.IsType<Comment>(main.Steps[3]);
            // The block's Aml is only its opening element, written as a self-closing tag without
            // its children.
            Assert.Equal("<AMIF EXPRESSION=\"x = 1\" />", block.Aml);

            Function add = task.GetFunction("add");
            Assert.Equal(AMVariableType.Variable, add.ReturnType);
            Assert.Equal(new[] { "a", "b" }, add.Parameters.Select(p => p.Name));
            Assert.Null(task.GetFunction("missing"));
        }

        [Fact]
        public void EncryptedTaskDecryptsWithItsPasswordOnly()
        {
            // Drops the first character of the encrypted string; the rest goes inside the TASK
            // element.
            string cipher = StringManager.EncryptAutoMateString(Body, "pw").Substring(1);
            string path = Path.Combine(Data, "Secret.aml");
            File.WriteAllText(path, "<TASK NAME=\"Secret\" ENCRYPTED=\"True\">" + cipher + "</TASK>");

            Task task = Read(path);
            Assert.True(task.AMLIsEncrypted);
            // While the task is still encrypted, none of its functions are parsed.
            Assert.Empty(task.Functions);
            // A wrong password throws. The call works on a fresh copy read from the file, so the
            // first task stays encrypted for the next call.
            Assert.ThrowsAny<Exception>(() => TaskSerializer.DefaultReader.DecryptAML(Read(path), "wrong", null));
            TaskSerializer.DefaultReader.DecryptAML(task, "pw", null);
            Assert.Equal(new[] { "Main", "Add" }, task.FunctionNames());
        }

        [Fact]
        public void DeserializedTaskGetsAnAmlUri()
        {
            using (ITaskReader reader = TaskSerializer.DefaultReader)
                Assert.Equal("aml://inline.aml/", reader.Deserialize("<TASK NAME=\"Inline\">" + Body + "</TASK>", null).Uri.ToString());
        }

        [Fact]
        public void RequiredParametersAreTheOnesBeforeTheFirstOptionalOne()
        {
            Task task = Read(WriteTask("Params",
                "<FUNCTION NAME=\"Good\"><PARAMETER NAME=\"a\" /><PARAMETER NAME=\"b\" VALUE=\"1\" /><PARAMETER NAME=\"c\" VALUE=\"2\" /></FUNCTION>" +
                "<FUNCTION NAME=\"Bad\"><PARAMETER NAME=\"a\" VALUE=\"1\" /><PARAMETER NAME=\"b\" /></FUNCTION>"));
            // Good has one required parameter, a, before the defaulted b and c. Bad starts with a
            // defaulted parameter, so its count is 0, and its order is invalid because the
            // required b comes after it.
            Assert.Equal(1, task.GetFunction("Good").RequiredParameterCount);
            Assert.True(task.GetFunction("Good").ParameterOrderIsValid);
            Assert.Equal(0, task.GetFunction("Bad").RequiredParameterCount);
            Assert.False(task.GetFunction("Bad").ParameterOrderIsValid);
        }

        [Theory]
        [InlineData(null, AmlParam.OnErrorAlterFlowType.EndTask)]
        [InlineData("continue", AmlParam.OnErrorAlterFlowType.ContinueNextStep)]
        [InlineData("BREAKLOOP", AmlParam.OnErrorAlterFlowType.BreakLoop)]
        [InlineData("GOTOLABEL", AmlParam.OnErrorAlterFlowType.GoToLable)]
        [InlineData("GOTOSTEP", AmlParam.OnErrorAlterFlowType.GoToStepNumber)]
        public void OnErrorAttributeChoosesTheFlow(string value, AmlParam.OnErrorAlterFlowType flow)
        {
            string attribute = value == null ? string.Empty : " AM_ONERROR=\"" + value + "\"";
            Assert.Equal(flow, AmPluginComponent.CreateParam("<AMTEST" + attribute + " />").OnErrorAlterFlow);
        }

        [Fact]
        public void ErrorCodesExclusionsAndErrorActionsAreParsed()
        {
            // The lower-case am_errorcodes attribute is still read. There is no AM_ERRORACTION3,
            // and the action numbered 4 does not appear in the parsed list.
            AmlParam aml = AmPluginComponent.CreateParam("<AMTEST am_errorcodes=\"5, 7\" AM_ERRORCODESEXCLUDE=\"True\" AM_ERRORACTION1=\"SET;x;a;;b\" AM_ERRORACTION2=\"USERLOG;hello\" AM_ERRORACTION4=\"RUN;skipped\" />");
            Assert.Equal(new[] { 5, 7 }, aml.ErrorCodes);
            Assert.True(aml.ErrorCodesAreExclusions);
            Assert.Equal(new[] { "ErrorActionSet", "ErrorActionWriteToUserLog" }, aml.ErrorActions.Select(a => a.Type.ToString()));
            // After the SET type, x is the first parameter and the rest, a;;b, is kept whole with
            // its semicolons.
            Assert.Equal(new[] { "x", "a;;b" }, aml.ErrorActions[0].Parameters);
            // Without AM_ERRORCODESEXCLUDE, the codes are treated as inclusions.
            Assert.False(AmPluginComponent.CreateParam("<AMTEST AM_ERRORCODES=\"5\" />").ErrorCodesAreExclusions);
        }
    }
}
