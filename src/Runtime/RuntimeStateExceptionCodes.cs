using System;
using AutoMate.Constructs;
using AutoMate.Constructs.Variable;
using AutoMate.Interpreter.API;
using AutoMate.Interpreter.API.Errors;
using AutoMate.Interpreter.Functions.Error;
using AutoMate.Interpreter.Runtime.StateEngine.Errors;
using AutoMate.Utilities.v11;

namespace AutoMate.Interpreter.Runtime
{
    /// <summary>
    /// Error codes from the RuntimeContext class.
    /// </summary>
    public enum RuntimeStateExceptionCodes : int
    {
        /// <summary>Data type is not known to this runtime.</summary>
        GeneralRuntimeStateException = 60000,
        /// <summary>This is an exception type we don't know about (this is supposed to never happen).</summary>
        UnknownRuntimeStateException = 60001,
        /// <summary>Label/Tag/Step number is unknown.</summary>
        NoSuchLabelOrStepNumberRuntimeStateException = 60002,
        /// <summary>You can't reassign the step you're currently in to a disabled step.</summary>
        DisableLabelOrStepNumberRuntimeStateException = 60003,
        /// <summary>There's something wrong with the stack at runtime.</summary>
        CorruptedBlockStackRuntimeStateException = 60004,
        /// <summary>A closing block statement was encountered before enough opening block statements were found.</summary>
        ExpectingBlockStarterRuntimeStateException = 60005,
        /// <summary>An opening block statement was encountered before enough closing block statements were found.</summary>
        ExpectingBlockCloserRuntimeStateException = 60006,
        /// <summary>No such action found in core or referenced plug-in.</summary>
        NoSuchActionRuntimeStateException = 60007,
        /// <summary>No such activity/action is present in the specified plug-in.</summary>
        NoSuchActivityRuntimeStateException = 60008,
        /// <summary>Unhandled error type from AML error type enumeration.</summary>
        UnhandledErrorInAMLEventException = 60009,
        /// <summary>AutoMate has run possibly out of stack space while running this task...</summary>
        StackOverflowRuntimeStateException = 60010,
        /// <summary>Specified Action would be unsuitable to run in an actual silent or non-ui environment.</summary>
        ActionIsNotSupportedRuntimeStateException = 60011,
        /// <summary>Specified Action can't be run because no license is available.</summary>
        ActionIsNotLicensedRuntimeStateException = 60012
    }
}
