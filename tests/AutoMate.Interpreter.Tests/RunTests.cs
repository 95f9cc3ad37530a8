using AutoMate.Interpreter.API;
using Xunit;

namespace AutoMate.Interpreter.Tests
{
    public class RunTests : TaskTestBase
    {
        [Fact]
        public void TaskRunsToDoneWithSuccess()
        {
            var path = WriteTask("Simple", Main("<AMVARIABLE NAME=\"x\" VALUE=\"1\" /><AMVARIABLE ACTIVITY=\"set\" NAME=\"x\" VALUE=\"%x + 41%\" />"));
            var interpreter = Run(path);
            Assert.True(interpreter.Result == TaskResult.Success, interpreter.ErrorStack?.ErrorText + string.Join("|", Output));
            Assert.Equal("42", interpreter.VariableValueByName("x"));
        }
    }
}
