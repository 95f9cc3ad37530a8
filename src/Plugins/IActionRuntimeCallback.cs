/*
 * Lists what an action plug-in can ask of the interpreter that runs its step: configured mail and
 * proxy defaults, variables, arrays, datasets and structures, expression evaluation, flow control,
 * subtasks, sessions, encryption and logging. Only signatures are declared here, so behaviour
 * comes from whichever class implements the interface. Several members form named groups of
 * opening and closing calls, such as IfStatement, ElseStatement and EndIfStatement, or
 * SwitchStatement, EndCaseStatement and EndSwitchStatement.
 */
using System;
using System.Collections.Generic;
using System.Data;
using AutoMate.Interpreter.API;
using AutoMate.Plugins;
using AutoMate.Utilities.v11;
using AutoMate.VariableEngine;

namespace AutoMate.ActionPlugin
{
    /// <summary>What an action plug-in calls on the interpreter that runs it.</summary>
    public interface IActionRuntimeCallback
    {
        /// <summary>
        /// The mail defaults are read-only; several, such as the server, protocol and security
        /// types, are typed as int, so callers work with raw numbers rather than an enum.
        /// </summary>
        string DefaultMailServerAuthenticationType { get; }
        string DefaultMailServerCertificate { get; }
        int DefaultMailServerConnectTimeout { get; }
        bool DefaultMailServerDisableChunkingAndPipelining { get; }
        string DefaultMailServerDomainName { get; }
        string DefaultMailServerEmailAddress { get; }
        int DefaultMailServerHTTPProtocol { get; }
        bool DefaultMailServerIgnoreServerCertificate { get; }
        bool DefaultMailServerImpersonate { get; }
        string DefaultMailServerPassphrase { get; }
        int DefaultMailServerType { get; }
        string DefaultMailServerUrl { get; }
        bool DefaultMailServerUseAutoDiscovery { get; }
        string DefaultMailServerUserAgent { get; }
        string DefaultMailPassword { get; }
        int DefaultMailPort { get; }
        int DefaultMailProtocolType { get; }
        int DefaultMailSecurityType { get; }
        string DefaultMailServer { get; }
        string DefaultMailUsername { get; }
        int DefaultExchangeVersion { get; }
        string DefaultMailProxyHost { get; }
        string DefaultMailProxyPassword { get; }
        int DefaultMailProxyPort { get; }
        int DefaultMailProxyType { get; }
        string DefaultMailProxyUser { get; }
        string TenantID { get; }
        string ClientID { get; }
        string ClientSecret { get; }
        /// <summary>
        /// A general proxy setting, separate from the DefaultMailProxy members above; a plug-in
        /// reads whichever set fits its connection.
        /// </summary>
        string DefaultProxyHost { get; }
        string DefaultProxyPassword { get; }
        int DefaultProxyPort { get; }
        int DefaultProxyType { get; }
        string DefaultProxyUser { get; }
        int Version { get; }
        /// <summary>
        /// The scope defaults to the value 0 of AutoMateVariableScopeType, so a call that omits it
        /// asks for that scope.
        /// </summary>
        object GetVariableValueObject(string name, AutoMateVariableScopeType scope = 0);
        string GetVariableValueString(string name, AutoMateVariableScopeType scope = 0);
        string ConvertResultObjectToString(object resultObject);
        /// <summary>
        /// args defaults to null, so a call without arguments passes null rather than an empty
        /// array.
        /// </summary>
        object InvokeExtendedFunction(string methodName, object[] args = null);
        string GetSqlConnectionString(string name);
        string GetCredentialValue(string Name);
        VariableProperties GetVariablePropertiesForVariableName(string variableName);
        /// <summary>
        /// A session is keyed by action tag and session name and stored as IDisposable, a type the
        /// host can dispose.
        /// </summary>
        void CreateActionSession(string ActionTag, string SessionName, IDisposable SessionObj);
        bool ContainsSession(string ActionTag, string SessionName);
        IDisposable GetSession(string ActionTag, string SessionName);
        void RemoveSession(string ActionTag, string SessionName);
        /// <summary>
        /// Returns the sessions of one action tag as a dictionary keyed by string.
        /// </summary>
        Dictionary<string, IDisposable> GetSessions(string ActionTag);
        string GetAutoMateVariableValue(string expression);
        /// <summary>
        /// The parameter order differs between the pair: DecryptParameter puts the out value before
        /// the passphrase, EncryptParameter after it; both return a bool beside the out result.
        /// </summary>
        bool DecryptParameter(string strEncrypted, out string strDecrypted, string strPassPhrase);
        bool EncryptParameter(string strToEncrypt, string strPassPhrase, out string strEncrypted);
        /// <summary>
        /// The MetaGuid variants take no passphrase, unlike the two methods above.
        /// </summary>
        bool DecryptParameterByMetaGuid(string strEncrypted, out string strDecrypted);
        bool EncryptParameterByMetaGuid(string strToEncrypt, out string strEncrypted);
        /// <summary>
        /// Takes the condition as an already-evaluated bool; ElseStatement and EndIfStatement take
        /// none.
        /// </summary>
        void IfStatement(bool asTrue);
        void ElseStatement();
        void EndIfStatement();
        void SwitchStatement(string value);
        bool IsInSwitchStatement();
        void EndCaseStatement();
        void EndSwitchStatement();
        AutoMateProductTypes GetAutoMateProductType();
        BPAProductTypes GetBPAProductType();
        /// <summary>
        /// Returns Success or AlreadyStarted, the StartLoopResult values declared in Plugins.cs.
        /// </summary>
        StartLoopResult StartLoop();
        bool InBreakLoopState();
        void EndLoop();
        void BreakLoop();
        void FinishLoop();
        /// <summary>
        /// Arrays are named by string and dimensions by int in these methods.
        /// </summary>
        void ReDimArrayFromAction(string name, int newSize);
        int GetArrayLowerBound(string arrayName, int dimension);
        int GetArrayUpperBound(string arrayName, int dimension);
        int GetArrayDimensions(string arrayName);
        /// <summary>
        /// Three ways to return from a task function: with no value, with an expression's text or
        /// with a variable's name.
        /// </summary>
        void ReturnFromTaskFunction();
        void ReturnFromTaskFunctionWithExpression(string expression);
        void ReturnFromTaskFunctionWithVariable(string variableName);
        string GetStepBasedSessionName(string identifier);
        string GetManagedTaskIdByName(string managedTaskName);
        void ShutdownTaskService(bool stopAllTasks);
        /// <summary>
        /// The three subtask starters differ only in how the task is named; each returns a
        /// TaskResult and reports error text, code and line through out parameters that every
        /// implementation must assign.
        /// </summary>
        TaskResult StartSubtaskUsingManagedTaskName(string managedTaskName, string password, out string subtaskErrorText, out int subtaskErrorCode, out int subtaskErrorLine);
        TaskResult StartSubtaskUsingTaskFile(string taskFile, string password, out string subtaskErrorText, out int subtaskErrorCode, out int subtaskErrorLine);
        TaskResult StartSubtaskUsingId(string managedTaskId, string password, out string subtaskErrorText, out int subtaskErrorCode, out int subtaskErrorLine);
        /// <summary>
        /// The stop kind is one of CompletedSuccessfully, CompletedWithError or
        /// CompletedWithNoError.
        /// </summary>
        void StopTaskExecution(StopExecutionType stopType, string errorText, int errorCode);
        StepResult ThrowError(int iErrorCode, string strErrorMessage);
        /// <summary>
        /// The four trailing bools are positional (readOnly, isPrivate, parameter,
        /// valueIsExpression), so arguments are easy to swap; CreateArray has no valueIsExpression
        /// flag.
        /// </summary>
        void CreateVariable(string name, string description, string value, VariableType varType, bool readOnly, bool isPrivate, bool parameter, bool valueIsExpression);
        void CreateArray(string name, string description, int rows, int columns, int depth, VariableType varType, bool readOnly, bool isPrivate, bool isParameter);
        /// <summary>
        /// Three overloads build a dataset from a DataSet, a DataSet with catalog entry parameters,
        /// or matching arrays of column names and values.
        /// </summary>
        void CreateDataset(string name, DataSet dataset);
        void CreateDataset(string name, DataSet dataset, DatasetVariableCatalogEntryParameters parameters);
        void CreateDataset(string name, Array columnNames, Array columnValues);
        /// <summary>
        /// DatasetUpdateInfo.Command selects the operation; DatasetError and ActivityException are
        /// declared in the same namespace.
        /// </summary>
        void UpdateDataset(DatasetUpdateInfo updateInfo);
        DataSet GetDataset(string datasetName);
        DataSet GetDatasetCopy(string datasetName);
        void CreateNullStructureReference(string name, bool replaceExisting);
        void CreateStructure(string name, string members, bool replaceExisting);
        void CreateStructureArray(string name, string members, int dimOne, int dimTwo, int dimThree, bool replaceExisting);
        void UpdateVariableWithVariable(string targetVariableName, string sourceVariableName);
        /// <summary>
        /// evaluateAndExpand tells the implementation whether to evaluate and expand the value
        /// before storing it.
        /// </summary>
        void UpdateVariable(string variableName, object variableValue, bool evaluateAndExpand);
        string ExpandAutoMateString(string strToExpand);
        string EvaluateExpression(string strToEvaluate);
        bool EvaluateBooleanExpression(string strToEvaluate);
        void GotoLabel(string labelName);
        /// <summary>
        /// Jumps by step index, while GotoLabel jumps by name; these match the GoToStepNumber and
        /// GoToLable kinds of OnErrorAlterFlowType.
        /// </summary>
        void GotoStep(int stepIndex);
        void UpdateProgress(int iPercentage);
        bool VariableExists(string variableName);
        bool EvaluateIfExpression(string expression);
        /// <summary>
        /// The three logging calls take the same AutoMateLogMsgType and differ only in destination.
        /// </summary>
        void WriteToWindowsEventLog(string message, AutoMateLogMsgType messageType);
        void LogMessage(string message, AutoMateLogMsgType messageType);
        void LogSystemMessage(string message, AutoMateLogMsgType messageType);
        void ExecuteScript(string script);
        void RegisterScriptMethod(string methodScript);
        void RegisterCLSModule(string clsModuleFilePath);
        void RegisterVBAReference(string referenceString);
        void CleanUp(string cleanParameter);
    }
}
