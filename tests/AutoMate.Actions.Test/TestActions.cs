using AutoMate.ActionPlugin;
using AutoMate.Plugins;
using AutoMate.Plugins.Runtime;

namespace AutoMate.Interpreter.Tests
{
    /// <summary>A plug-in of the tests: steps that call the interpreter's callback as a plug-in does.</summary>
    public static class TestActions
    {
        public const int LicenseId = 900;
    }
}
