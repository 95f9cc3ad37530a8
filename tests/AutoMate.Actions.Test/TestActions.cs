using System;
using AutoMate.ActionPlugin;
using AutoMate.Plugins;
using AutoMate.Plugins.Runtime;

namespace AutoMate.Interpreter.Tests
{
    /// <summary>
    /// The tests' plug-in: an AMTEST step runs the handler that a test registered under the step's
    /// HANDLER name (AppDomain data "AMTEST.name"), handing it the callback, the expanded step
    /// parameters and whether the task is aborting.
    /// </summary>
    public static class TestActions
    {
        public const int LicenseId = 900;
    }

    [ActionMetadata(Tag = "AMTEST", Name = "Test", LicenseId = TestActions.LicenseId)]
    public class TestAction : ActionInfo { }

    [Activity(typeof(TestAction), ExpandRuntimeAttributes = true)]
    [ActivityMetadata(Id = "run", Title = "Run", SupportedSuite = ExecutionSuite.Console | ExecutionSuite.Agent, IsDefault = true)]
    public class RunActivity : ActivityInfo { }

    [ActivityRuntime(typeof(RunActivity))]
    public class RunRuntime : ActivityRuntime
    {
        public override void Execute(AmlParam aml)
        {
            var handler = (Action<IActionRuntimeCallback, AmlParam, Func<bool>>)AppDomain.CurrentDomain.GetData("AMTEST." + aml.GetString("HANDLER"));
            handler(Action.Runtime.Callback, aml, () => IsAborting);
        }
    }
}
