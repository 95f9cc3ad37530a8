/*
 * Declares the core flow-control actions (variables, If and Else, Select Case, Case and Loop) and
 * binds each of their activities to a runtime class through attributes. Each runtime reads its
 * parameters from the AmlParam by upper-case key and passes the work to the interpreter callback
 * exposed by CoreActivityRuntime. Block pairs share one shape: the opening activity starts a block
 * on the callback, and the End activity closes it. Only the loop keeps state of its own, a counter
 * held in a step-based action session between passes.
 */
using System;
using AutoMate.ActionPlugin;
using AutoMate.Interpreter.Runtime;
using AutoMate.Plugins;
using AutoMate.Plugins.Runtime;

namespace AutoMate.Actions.Core
{
    /// <summary>The licence component of the core actions.</summary>
    public static class CoreLicense
    {
        /// <summary>
        /// Every ActionMetadata in this file takes its LicenseId from this constant.
        /// </summary>
        public const int Id = 100;
    }

    /// <summary>An activity runtime that reaches the interpreter through the callback.</summary>
    public abstract class CoreActivityRuntime : ActivityRuntime
    {
        /// <summary>
        /// Resolved through Action.Runtime.Callback on every access rather than cached, so a
        /// runtime uses whichever callback its action holds when Execute runs.
        /// </summary>
        protected IActionRuntimeCallback Callback => Action.Runtime.Callback;
    }

    #region Variable

    /// <summary>
    /// Activity ids repeat across actions (If, Select Case, Case and Loop each have "end"), so an
    /// id alone does not pick out an activity.
    /// </summary>
    [ActionMetadata(Tag = "AMVARIABLE", Name = "Variable", LicenseId = CoreLicense.Id)]
    public class VariableAction : ActionInfo { }

    [Activity(typeof(VariableAction), ExpandRuntimeAttributes = true)]
    [ActivityMetadata(Id = "create", Title = "Create Variable", SupportedSuite = ExecutionSuite.Console | ExecutionSuite.Agent, IsDefault = true)]
    public class CreateVariableActivity : ActivityInfo { }

    [Activity(typeof(VariableAction), ExpandRuntimeAttributes = false)]
    [ActivityMetadata(Id = "set", Title = "Set Variable", SupportedSuite = ExecutionSuite.Console | ExecutionSuite.Agent)]
    public class SetVariableActivity : ActivityInfo { }

    [Activity(typeof(VariableAction), ExpandRuntimeAttributes = false)]
    [ActivityMetadata(Id = "return", Title = "Return", SupportedSuite = ExecutionSuite.Console | ExecutionSuite.Agent)]
    public class ReturnActivity : ActivityInfo { }

    [ActivityRuntime(typeof(CreateVariableActivity))]
    public class CreateVariableRuntime : CoreActivityRuntime
    {
        public override void Execute(AmlParam aml)
        {
            // A null VALUE becomes an empty string, and the variable is created as
            // VariableType.Text whatever VALUE holds; NAME is passed on unchecked.
            Callback.CreateVariable(aml.GetString("NAME"), string.Empty, aml.GetString("VALUE") ?? string.Empty, VariableType.Text, false, true, false, false);
        }
    }

    [ActivityRuntime(typeof(SetVariableActivity))]
    public class SetVariableRuntime : CoreActivityRuntime
    {
        public override void Execute(AmlParam aml)
        {
            // Same defaulting as Create: a null VALUE is sent to UpdateVariable as the empty
            // string.
            Callback.UpdateVariable(aml.GetString("NAME"), aml.GetString("VALUE") ?? string.Empty, true);
        }
    }

    [ActivityRuntime(typeof(ReturnActivity))]
    public class ReturnRuntime : CoreActivityRuntime
    {
        public override void Execute(AmlParam aml)
        {
            // VALUE takes precedence over VARIABLE, so a step carrying both returns the VALUE
            // expression and ignores the variable; with neither, the plain ReturnFromTaskFunction
            // is called.
            if (aml.Has("VALUE"))
                Callback.ReturnFromTaskFunctionWithExpression(aml.GetString("VALUE"));
            else if (aml.Has("VARIABLE"))
                Callback.ReturnFromTaskFunctionWithVariable(aml.GetString("VARIABLE"));
            else
                Callback.ReturnFromTaskFunction();
        }
    }

    #endregion

    #region If and Else

    [ActionMetadata(Tag = "AMIF", Name = "If", LicenseId = CoreLicense.Id)]
    public class IfAction : ActionInfo { }

    [Activity(typeof(IfAction), ExpandRuntimeAttributes = false)]
    [ActivityMetadata(Id = "if", Title = "If", SupportedSuite = ExecutionSuite.Console | ExecutionSuite.Agent, IsDefault = true)]
    public class IfActivity : ActivityInfo { }

    [Activity(typeof(IfAction), ExpandRuntimeAttributes = true)]
    [ActivityMetadata(Id = "end", Title = "End If", SupportedSuite = ExecutionSuite.Console | ExecutionSuite.Agent)]
    public class EndIfActivity : ActivityInfo { }

    [ActivityRuntime(typeof(IfActivity))]
    public class IfRuntime : CoreActivityRuntime
    {
        public override void Execute(AmlParam aml)
        {
            // The expression goes through the If-specific evaluator, and only its result reaches
            // IfStatement.
            Callback.IfStatement(Callback.EvaluateIfExpression(aml.GetString("EXPRESSION")));
        }
    }

    [ActivityRuntime(typeof(EndIfActivity))]
    public class EndIfRuntime : CoreActivityRuntime
    {
        public override void Execute(AmlParam aml)
        {
            Callback.EndIfStatement();
        }
    }

    [ActionMetadata(Tag = "AMELSE", Name = "Else", LicenseId = CoreLicense.Id)]
    public class ElseAction : ActionInfo { }

    [Activity(typeof(ElseAction), ExpandRuntimeAttributes = true)]
    [ActivityMetadata(Id = "else", Title = "Else", SupportedSuite = ExecutionSuite.Console | ExecutionSuite.Agent, IsDefault = true)]
    public class ElseActivity : ActivityInfo { }

    [ActivityRuntime(typeof(ElseActivity))]
    public class ElseRuntime : CoreActivityRuntime
    {
        public override void Execute(AmlParam aml)
        {
            Callback.ElseStatement();
        }
    }

    #endregion

    #region Select Case

    [ActionMetadata(Tag = "AMSELECTCASE", Name = "Select Case", LicenseId = CoreLicense.Id)]
    public class SelectCaseAction : ActionInfo { }

    [Activity(typeof(SelectCaseAction), ExpandRuntimeAttributes = false)]
    [ActivityMetadata(Id = "select", Title = "Select Case", SupportedSuite = ExecutionSuite.Console | ExecutionSuite.Agent, IsDefault = true)]
    public class SelectCaseActivity : ActivityInfo { }

    [Activity(typeof(SelectCaseAction), ExpandRuntimeAttributes = true)]
    [ActivityMetadata(Id = "end", Title = "End Select", SupportedSuite = ExecutionSuite.Console | ExecutionSuite.Agent)]
    public class EndSelectActivity : ActivityInfo { }

    [ActivityRuntime(typeof(SelectCaseActivity))]
    public class SelectCaseRuntime : CoreActivityRuntime
    {
        public override void Execute(AmlParam aml)
        {
            // Unlike If, the selector goes through the general EvaluateExpression, and its value
            // opens the switch that Case and End Select work inside.
            Callback.SwitchStatement(Callback.EvaluateExpression(aml.GetString("EXPRESSION")));
        }
    }

    [ActivityRuntime(typeof(EndSelectActivity))]
    public class EndSelectRuntime : CoreActivityRuntime
    {
        public override void Execute(AmlParam aml)
        {
            Callback.EndSwitchStatement();
        }
    }

    [ActionMetadata(Tag = "AMCASE", Name = "Case", LicenseId = CoreLicense.Id)]
    public class CaseAction : ActionInfo { }

    [Activity(typeof(CaseAction), ExpandRuntimeAttributes = false)]
    [ActivityMetadata(Id = "case", Title = "Case", SupportedSuite = ExecutionSuite.Console | ExecutionSuite.Agent, IsDefault = true)]
    public class CaseActivity : ActivityInfo { }

    [Activity(typeof(CaseAction), ExpandRuntimeAttributes = true)]
    [ActivityMetadata(Id = "end", Title = "End Case", SupportedSuite = ExecutionSuite.Console | ExecutionSuite.Agent)]
    public class EndCaseActivity : ActivityInfo { }

    [ActivityRuntime(typeof(CaseActivity))]
    public class CaseRuntime : CoreActivityRuntime
    {
        public override void Execute(AmlParam aml)
        {
            // Case does no comparison here; it only checks that it sits inside an open Select
            // Case, and otherwise it throws, naming amselectcase as the missing block starter.
            if (!Callback.IsInSwitchStatement())
                throw new ExpectingBlockStarterRuntimeStateException("amselectcase");
        }
    }

    [ActivityRuntime(typeof(EndCaseActivity))]
    public class EndCaseRuntime : CoreActivityRuntime
    {
        public override void Execute(AmlParam aml)
        {
            Callback.EndCaseStatement();
        }
    }

    #endregion

    #region Loop

    [ActionMetadata(Tag = "AMLOOP", Name = "Loop", LicenseId = CoreLicense.Id)]
    public class LoopAction : ActionInfo { }

    [Activity(typeof(LoopAction), ExpandRuntimeAttributes = true)]
    [ActivityMetadata(Id = "loop", Title = "Loop", SupportedSuite = ExecutionSuite.Console | ExecutionSuite.Agent, IsDefault = true)]
    public class LoopActivity : ActivityInfo { }

    [Activity(typeof(LoopAction), ExpandRuntimeAttributes = true)]
    [ActivityMetadata(Id = "break", Title = "Break Loop", SupportedSuite = ExecutionSuite.Console | ExecutionSuite.Agent)]
    public class BreakLoopActivity : ActivityInfo { }

    [Activity(typeof(LoopAction), ExpandRuntimeAttributes = true)]
    [ActivityMetadata(Id = "end", Title = "End Loop", SupportedSuite = ExecutionSuite.Console | ExecutionSuite.Agent)]
    public class EndLoopActivity : ActivityInfo { }

    /// <summary>The iteration count of a running loop, kept in a step-based session.</summary>
    public class LoopCounter : IDisposable
    {
        /// <summary>
        /// LoopRuntime raises this by one on each pass that is not a break, so after pass n it
        /// holds n; that value is what RESULTVARIABLE receives.
        /// </summary>
        public int Count;

        public void Dispose()
        {
        }
    }

    /// <summary>Runs each time the loop comes round: counts the iteration, or finishes the loop.</summary>
    [ActivityRuntime(typeof(LoopActivity))]
    public class LoopRuntime : CoreActivityRuntime
    {
        public override void Execute(AmlParam aml)
        {
            // The tag "amloop" groups the loop counters, and every session call below uses this
            // tag with this step's session name.
            string session = Callback.GetStepBasedSessionName("loop");
            LoopCounter counter;
            // On a Success result, a fresh counter replaces any session already stored under this
            // name. On any other result, the counter from the previous pass is fetched and cast,
            // and the cast throws if the session holds something else.
            if (Callback.StartLoop() == StartLoopResult.Success)
            {
                if (Callback.ContainsSession("amloop", session))
                    Callback.RemoveSession("amloop", session);
                counter = new LoopCounter();
                Callback.CreateActionSession("amloop", session, counter);
            }
            else
                counter = (LoopCounter)Callback.GetSession("amloop", session);

            // An absent TOTALLOOPS counts as 0, and text that is not an integer makes int.Parse
            // throw FormatException before the counter changes.
            int total = int.Parse(aml.GetString("TOTALLOOPS") ?? "0");
            // The break check comes first and short-circuits, so a broken loop ends without
            // counting. Example with TOTALLOOPS 3: passes one to three raise Count to 1, 2 and 3
            // and continue; the fourth raises it to 4, which is greater than 3, so the loop
            // finishes. With 0, the first pass finishes at once.
            if (Callback.InBreakLoopState() || ++counter.Count > total)
            {
                Callback.RemoveSession("amloop", session);
                Callback.FinishLoop();
                return;
            }
            // The count is written as decimal text, and only on passes that continue, so after the
            // loop the variable holds the last counted pass rather than the one that ended it.
            if (aml.Has("RESULTVARIABLE"))
                Callback.UpdateVariable(aml.GetString("RESULTVARIABLE"), counter.Count.ToString(), false);
        }
    }

    [ActivityRuntime(typeof(BreakLoopActivity))]
    public class BreakLoopRuntime : CoreActivityRuntime
    {
        public override void Execute(AmlParam aml)
        {
            Callback.BreakLoop();
        }
    }

    [ActivityRuntime(typeof(EndLoopActivity))]
    public class EndLoopRuntime : CoreActivityRuntime
    {
        public override void Execute(AmlParam aml)
        {
            Callback.EndLoop();
        }
    }

    #endregion
}
