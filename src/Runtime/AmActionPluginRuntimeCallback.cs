/*
 * Implements the callback interface through which action plugins reach the running task, holding
 * only the RuntimeContext given to the constructor. Mail and proxy settings are read from the
 * context's runtime settings and license flags from the static RuntimeContext.LicenseKey.
 * Variable, expression, array, structure, dataset and script calls go to the context's variable
 * engine, while flow control, subtasks, jumps and logging go to the context itself. Action
 * sessions live in the static RuntimeContext.m_ActionSessionsList: creation and removal use only
 * its first dictionary, while lookups search every entry in order. Credentials come from native
 * vault entries first, with a credential broker fallback in BPA mode.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;

using AutoMate.ActionPlugin;
using AutoMate.Communications.CredentialBroker.Client;
using AutoMate.Constructs.v11;
using AutoMate.Interpreter.API;
using AutoMate.Plugins;
using AutoMate.Resources.Interpreter;
using AutoMate.Utilities.v11;
using AutoMate.VariableEngine;

namespace AutoMate.Interpreter.Runtime
{
    /// <summary>
    /// Apart from the context reference this class holds no state of its own; session data and
    /// license flags are static on RuntimeContext, so every instance sees the same values whatever
    /// context it was built with.
    /// </summary>
    internal class AmActionPluginRuntimeCallback : IActionRuntimeCallback
    {
        /// <summary>
        /// Set once by the constructor and read by almost every member; a null context makes any
        /// member that dereferences it throw NullReferenceException.
        /// </summary>
        private RuntimeContext _Context;

        public AmActionPluginRuntimeCallback(RuntimeContext context)
        {
            _Context = context;
        }

        #region IActionRuntimeCallback Properties

        /// <summary>
        /// The mail properties below walk to the EmailServer section of the configuration construct
        /// on each access, so a plugin sees whatever settings object the context holds at the time
        /// of the call; enum-backed settings are cast to their underlying int values.
        /// </summary>
        public string DefaultMailServerAuthenticationType
        {
            get { return _Context._RuntimeSettings.ConfigurationConstruct.EmailServer.AuthenticationType; }
        }

        public string DefaultMailServerCertificate
        {
            get { return _Context._RuntimeSettings.ConfigurationConstruct.EmailServer.Certificate; }
        }

        public int DefaultMailServerConnectTimeout
        {
            get { return _Context._RuntimeSettings.ConfigurationConstruct.EmailServer.Timeout; }
        }

        public bool DefaultMailServerDisableChunkingAndPipelining
        {
            get { return _Context._RuntimeSettings.ConfigurationConstruct.EmailServer.DisableChunkingandPipelining; }
        }

        public string DefaultMailServerDomainName
        {
            get { return _Context._RuntimeSettings.ConfigurationConstruct.EmailServer.DomainName; }
        }

        public string DefaultMailServerEmailAddress
        {
            get { return _Context._RuntimeSettings.ConfigurationConstruct.EmailServer.EmailAddress; }
        }

        public int DefaultMailServerHTTPProtocol
        {
            get { return (int)_Context._RuntimeSettings.ConfigurationConstruct.EmailServer.Protocol; }
        }

        public bool DefaultMailServerIgnoreServerCertificate
        {
            get { return _Context._RuntimeSettings.ConfigurationConstruct.EmailServer.IgnoreServerCertificate; }
        }

        public bool DefaultMailServerImpersonate
        {
            get { return _Context._RuntimeSettings.ConfigurationConstruct.EmailServer.Impersonate; }
        }

        public string DefaultMailServerPassphrase
        {
            get { return _Context._RuntimeSettings.ConfigurationConstruct.EmailServer.Passphrase; }
        }

        public int DefaultMailServerType
        {
            get { return 0; }
        }

        public string DefaultMailServerUrl
        {
            get { return _Context._RuntimeSettings.ConfigurationConstruct.EmailServer.Url; }
        }

        public bool DefaultMailServerUseAutoDiscovery
        {
            get { return _Context._RuntimeSettings.ConfigurationConstruct.EmailServer.UseAutoDiscovery; }
        }

        public string DefaultMailServerUserAgent
        {
            get { return _Context._RuntimeSettings.ConfigurationConstruct.EmailServer.UserAgent; }
        }

        public string DefaultMailPassword
        {
            get { return _Context._RuntimeSettings.ConfigurationConstruct.EmailServer.Password; }
        }

        public int DefaultMailPort
        {
            get { return _Context._RuntimeSettings.ConfigurationConstruct.EmailServer.Port; }
        }

        public int DefaultMailProtocolType
        {
            get { return (int)_Context._RuntimeSettings.ConfigurationConstruct.EmailServer.EmailProtocol; }
        }

        public int DefaultMailSecurityType
        {
            get { return (int)_Context._RuntimeSettings.ConfigurationConstruct.EmailServer.Security; }
        }

        public string DefaultMailServer
        {
            get { return _Context._RuntimeSettings.ConfigurationConstruct.EmailServer.Server; }
        }

        public string DefaultMailUsername
        {
            get { return _Context._RuntimeSettings.ConfigurationConstruct.EmailServer.UserName; }
        }

        public int DefaultExchangeVersion
        {
            get { return _Context._RuntimeSettings.ConfigurationConstruct.EmailServer.Version; }
        }

        public string DefaultMailProxyHost
        {
            get { return _Context._RuntimeSettings.ConfigurationConstruct.EmailServer.ProxyServer; }
        }

        public string DefaultMailProxyPassword
        {
            get { return _Context._RuntimeSettings.ConfigurationConstruct.EmailServer.ProxyPassword; }
        }

        public int DefaultMailProxyPort
        {
            get { return _Context._RuntimeSettings.ConfigurationConstruct.EmailServer.ProxyPort; }
        }

        /// <summary>
        /// Adds one to the stored enum value, so a ProxyType of 0 is reported as 1 and 2 as 3.
        /// Plugins therefore receive a numbering one higher than the configuration enum, unlike
        /// DefaultProxyType below, which passes SocksType through unchanged.
        /// </summary>
        public int DefaultMailProxyType
        {
            get { return (int)_Context._RuntimeSettings.ConfigurationConstruct.EmailServer.ProxyType + 1; }
        }

        public string DefaultMailProxyUser
        {
            get { return _Context._RuntimeSettings.ConfigurationConstruct.EmailServer.ProxyUsername; }
        }

        public string TenantID
        {
            get { return _Context._RuntimeSettings.ConfigurationConstruct.EmailServer.TenantID; }
        }

        public string ClientID
        {
            get { return _Context._RuntimeSettings.ConfigurationConstruct.EmailServer.ClientID; }
        }

        public string ClientSecret
        {
            get
            {
                return _Context._RuntimeSettings.ConfigurationConstruct.EmailServer.ClientSecret;
            }
        }

        /// <summary>
        /// The general proxy values come straight from the runtime settings rather than from the
        /// mail server section, so they can differ from the DefaultMailProxy values above.
        /// </summary>
        public string DefaultProxyHost
        {
            get { return _Context._RuntimeSettings.ProxyHost; }
        }

        public string DefaultProxyPassword
        {
            get { return _Context._RuntimeSettings.ProxyPassword; }
        }

        public int DefaultProxyPort
        {
            get { return _Context._RuntimeSettings.ProxyPort; }
        }

        public int DefaultProxyType
        {
            get { return (int)_Context._RuntimeSettings.SocksType; }
        }

        public string DefaultProxyUser
        {
            get { return _Context._RuntimeSettings.ProxyUserID; }
        }

        /// <summary>
        /// Reports only the major part of the version of the assembly that holds RuntimeContext;
        /// for a version a.b.c.d the result is a.
        /// </summary>
        public int Version
        {
            get { return typeof(RuntimeContext).Assembly.GetName().Version.Major; }
        }

        #endregion IActionRuntimeCallback Properties

        #region IActionRuntimeCallback Methods

        /// <summary>
        /// Both variable getters forward name and scope unchanged; when the caller omits scope, the
        /// enum member with value 0 is passed.
        /// </summary>
        public object GetVariableValueObject(string name, AutoMateVariableScopeType scope = 0)
        {
            return _Context._VariableEngine.GetVariableValueObject(name, scope);
        }

        public string GetVariableValueString(string name, AutoMateVariableScopeType scope = 0)
        {
            return _Context._VariableEngine.GetVariableValueString(name, scope);
        }

        public string ConvertResultObjectToString(object resultObject)
        {
            return _Context._VariableEngine.ConvertResultObjectToString(resultObject);
        }

        /// <summary>
        /// Passes args through as given, including null when the plugin supplies none; lookup and
        /// invocation of methodName happen in the variable engine.
        /// </summary>
        public object InvokeExtendedFunction(string methodName, object[] args = null)
        {
            return _Context._VariableEngine.InvokeExtendedFunction(methodName, args);
        }
        /// <summary>
        /// Compares names case-insensitively and scans every SQL connection constant without
        /// stopping at a match, so if several names differ only by case, the last one in the list
        /// wins. A missing name and a match whose clear-text value is null or empty both end in the
        /// same InvalidOperationException with no message.
        /// </summary>
        public string GetSqlConnectionString(string name)
        {
            string connectionString = string.Empty;
            foreach (ConstantConstruct dbc in _Context.RuntimeSettings.SqlConnectionConstants)
            {
                if (0 == string.Compare(dbc.Name, name, StringComparison.OrdinalIgnoreCase))
                    connectionString = dbc.ClearTextValue;
            }
            if (string.IsNullOrEmpty(connectionString))
                throw new InvalidOperationException();

            return connectionString;
        }

        /// <summary>
        /// Looks up a credential in two stages. First only Native vault entries are scanned with a
        /// case-insensitive name match, and the first hit ends the scan; a disabled hit throws at
        /// once and no broker lookup is made. If nothing was found and the product runs in BPA
        /// mode, the credential broker is asked over HTTP and its encrypted answer is decrypted. On
        /// every path, a null result ends in the not-found InvalidOperationException.
        /// </summary>
        public string GetCredentialValue(string Name)
        {
            string Value = null;
            foreach (CredentialConstruct c in _Context.RuntimeSettings.Credentials)
            {
                if (c.VaultType == VaultType.Native)
                {
                    if (0 == string.Compare(c.Name, Name, true))
                    {
                        if (c.Enabled == false)
                        {
                            throw new InvalidOperationException(R.ErrorCredentialDisabled);
                        }
                        // If GetValue yields null here, Value stays null and the broker fallback
                        // below still runs in BPA mode.
                        Value = c.GetValue();
                        break;
                    }
                }
            }

            if (InfoManager.IsBPA && null == Value)
            {
                // Every failure in this block, whether from building the configuration, the broker
                // call or decryption, is rethrown as CredentialBrokerException carrying only the
                // original message, which keeps broker failures distinct from the not-found error
                // below.
                try
                {
                    var configuration = new Configuration(_Context.RuntimeSettings.CredentialBrokerAddress, _Context.RuntimeSettings.CredentialBrokerPort, HttpProtocol.Http);

                    configuration.Timeout = _Context.RuntimeSettings.CredentialBrokerClientTimeout;

                    ICredentialBrokerClient configuredClient = InvokeCreateCredentialBrokerClient(configuration);

                    // Blocks the calling thread until the broker call completes; GetResult
                    // rethrows a faulted task's exception directly rather than wrapped in
                    // AggregateException. A null reply leaves Value null and leads to the
                    // not-found error.
                    string encryptedPassword = configuredClient.GetPasswordAsync(Name).ConfigureAwait(false).GetAwaiter().GetResult();

                    if (null != encryptedPassword)
                    {
                        Value = StringManager.DecryptWithMostAdvanced(encryptedPassword);
                    }
                }
                catch (Exception e)
                {
                    throw new CredentialBrokerException(e.Message);
                }
            }

            if (null == Value)
            {
                throw new InvalidOperationException(R.ErrorCredentialNotFound);
            }
            return Value;
        }

        /// <summary>
        /// Factory for the broker client used by GetCredentialValue; a derived class can override
        /// it to supply a different ICredentialBrokerClient built from the same configuration.
        /// </summary>
        protected virtual ICredentialBrokerClient InvokeCreateCredentialBrokerClient(Configuration configuration)
        {
            return(new CredentialBrokerClient(configuration));
        }

        /// <summary>
        /// Searches only the application and global scopes, combined as flags, so a local variable
        /// with the same name is not considered.
        /// </summary>
        public VariableProperties GetVariablePropertiesForVariableName(string variableName)
        {
            return _Context._VariableEngine.GetVariablePropertiesForVariableName(variableName, AutoMateVariableScopeType.application | AutoMateVariableScopeType.global);
        }

        #region Action Session Methods/Properties

        /// <summary>
        /// Registers a session object under ActionTag and SessionName in the first dictionary of
        /// the shared session list, creating the per-tag dictionary on first use. The list must
        /// already hold at least one dictionary, and a SessionName already present for that tag
        /// makes Dictionary.Add throw ArgumentException.
        /// </summary>
        public void CreateActionSession(string ActionTag, string SessionName, IDisposable SessionObj)
        {
            Dictionary<string, IDisposable> actionSessions = null;
            RuntimeContext.m_ActionSessionsList[0].TryGetValue(ActionTag, out actionSessions);
            if (null == actionSessions)
            {
                actionSessions = new Dictionary<string, IDisposable>();
                RuntimeContext.m_ActionSessionsList[0].Add(ActionTag, actionSessions);
            }

            actionSessions.Add(SessionName, SessionObj);
        }

        /// <summary>
        /// Unlike creation and removal, lookup walks every dictionary in the list from index 0 and
        /// stops at the first one holding the tag with that session name, so sessions in later
        /// entries are visible too.
        /// </summary>
        public bool ContainsSession(string ActionTag, string SessionName)
        {
            bool containsSession = false;
            for (int actionIndex = 0; actionIndex < RuntimeContext.m_ActionSessionsList.Count && !containsSession; actionIndex++)
            {
                Dictionary<string, IDisposable> actionSessions = null;
                RuntimeContext.m_ActionSessionsList[actionIndex].TryGetValue(ActionTag, out actionSessions);
                containsSession = (null != actionSessions) && actionSessions.ContainsKey(SessionName);
            }
            return containsSession;
        }

        /// <summary>
        /// Uses the same search order as ContainsSession and returns null when no entry holds the
        /// session; a session stored as null cannot be told apart from a missing one, and the
        /// search continues past it.
        /// </summary>
        public IDisposable GetSession(string ActionTag, string SessionName)
        {
            IDisposable foundSession = null;
            for (int actionIndex = 0; actionIndex < RuntimeContext.m_ActionSessionsList.Count && null == foundSession; actionIndex++)
            {
                Dictionary<string, IDisposable> actionSessions = null;
                RuntimeContext.m_ActionSessionsList[actionIndex].TryGetValue(ActionTag, out actionSessions);
                if (null != actionSessions)
                    actionSessions.TryGetValue(SessionName, out foundSession);
            }
            return foundSession;
        }

        /// <summary>
        /// Only the first dictionary is searched, so a session that GetSession finds in a later
        /// entry is not removed here. A found session is disposed before its entry is removed, so
        /// if Dispose throws, the entry stays. A missing tag or name is ignored.
        /// </summary>
        public void RemoveSession(string ActionTag, string SessionName)
        {
            Dictionary<string, IDisposable> actionSessions = null;
            RuntimeContext.m_ActionSessionsList[0].TryGetValue(ActionTag, out actionSessions);
            if (null != actionSessions)
            {
                IDisposable session;
                if (actionSessions.TryGetValue(SessionName, out session))
                {
                    session.Dispose();
                    actionSessions.Remove(SessionName);
                }
            }
        }

        /// <summary>
        /// Returns the stored per-tag dictionary itself, so adding or removing entries through the
        /// result changes the registered sessions. When the tag has no dictionary, a new empty one
        /// is returned that is not stored anywhere.
        /// </summary>
        public Dictionary<string, IDisposable> GetSessions(string ActionTag)
        {
            Dictionary<string, IDisposable> actionSessions = null;
            RuntimeContext.m_ActionSessionsList[0].TryGetValue(ActionTag, out actionSessions);
            if (null == actionSessions)
                actionSessions = new Dictionary<string, IDisposable>();

            return actionSessions;
        }

        #endregion Action Session Methods/Properties

        /// <summary>
        /// Strips every leading and trailing percent sign before evaluating, so %Counter% and
        /// Counter both evaluate the expression Counter.
        /// </summary>
        public string GetAutoMateVariableValue(string expression)
        {
            return EvaluateExpression(expression.Trim(new char[] { '%' }));
        }

        /// <summary>
        /// The encryption helpers forward to the context; the out parameter carries the converted
        /// text and the bool is the context's own result.
        /// </summary>
        public bool DecryptParameter(string strEncrypted, out string strDecrypted, string strPassPhrase)
        {
            return _Context.DecryptParameter(strEncrypted, out strDecrypted, strPassPhrase);
        }

        public bool EncryptParameter(string strToEncrypt, string strPassPhrase, out string strEncrypted)
        {
            return _Context.EncryptParameter(strToEncrypt, strPassPhrase, out strEncrypted);
        }

        public bool DecryptParameterByMetaGuid(string strEncrypted, out string strDecrypted)
        {
            return _Context.DecryptParameterByMetaGuid(strEncrypted, out strDecrypted);
        }

        public bool EncryptParameterByMetaGuid(string strToEncrypt, out string strEncrypted)
        {
            strEncrypted = string.Empty;
            return false;
        }

        /// <summary>
        /// The If, Else, EndIf and Switch methods only forward to the runtime context, which holds
        /// the block state; the plugin supplies the evaluated condition or value, and the context
        /// decides which steps run next.
        /// </summary>
        public void IfStatement(bool asTrue)
        {
            _Context.ExecuteIfStatement(asTrue);
        }

        public void ElseStatement()
        {
            _Context.ExecuteElseStatement();
        }

        public void EndIfStatement()
        {
            _Context.ExecuteEndIfStatement();
        }

        public void SwitchStatement(string value)
        {
            _Context.ExecuteSwitchStatement(value);
        }

        public bool IsInSwitchStatement()
        {
            return _Context.IsInSwitchStatement();
        }

        public void EndCaseStatement()
        {
            _Context.ExecuteEndCaseStatement();
        }

        public void EndSwitchStatement()
        {
            _Context.ExecuteEndSwitchStatement();
        }

        /// <summary>
        /// Flags are checked in a fixed order, so when both are set, Premium wins over
        /// Professional; with no flag set the result is Unknown.
        /// </summary>
        public AutoMateProductTypes GetAutoMateProductType()
        {
            if (1 == RuntimeContext.LicenseKey.AM_Premium)
                return AutoMateProductTypes.AM_Premium;
            else if (1 == RuntimeContext.LicenseKey.AM_Professional)
                return AutoMateProductTypes.AM_Professional;
            else if (1 == RuntimeContext.LicenseKey.AM_RunTime)
                return AutoMateProductTypes.AM_Premium;

            return AutoMateProductTypes.Unknown;
        }

        /// <summary>
        /// Standard licenses are tested before Enterprise ones, so a key holding both kinds reports
        /// R2M_Standard; the agent flag alone maps to R2M_Enterprise, and no flag gives Unknown.
        /// </summary>
        public BPAProductTypes GetBPAProductType()
        {
            if ((1 == RuntimeContext.LicenseKey.BPA_Standard_Execution) ||
                (1 == RuntimeContext.LicenseKey.BPA_Standard_Management))
                return BPAProductTypes.R2M_Standard;
            else if ((1 == RuntimeContext.LicenseKey.BPA_Enterprise_Execution) ||
                    (1 == RuntimeContext.LicenseKey.BPA_Enterprise_Management))
                return BPAProductTypes.R2M_Enterprise;
            else if (1 == RuntimeContext.LicenseKey.BPA_Agent)
                return BPAProductTypes.R2M_Enterprise;
            else
                return BPAProductTypes.Unknown;
        }

        /// <summary>
        /// StartLoop returns the context's StartLoopResult; the other loop methods only forward,
        /// and InBreakLoopState reports whether the context is in its break-loop state.
        /// </summary>
        public StartLoopResult StartLoop()
        {
            return _Context.ExecuteStartLoop();
        }

        public bool InBreakLoopState()
        {
            return _Context.InBreakLoopState();
        }

        public void EndLoop()
        {
            _Context.ExecuteEndLoop();
        }

        public void BreakLoop()
        {
            _Context.ExecuteBreakLoop();
        }

        public void FinishLoop()
        {
            _Context.ExecuteFinishLoop();
        }

        public void ReDimArrayFromAction(string name, int newSize)
        {
            _Context._VariableEngine.RedimAutoMateArray(name, newSize);
        }

        /// <summary>
        /// The bound and dimension queries pass the find scope to the engine, while the resize
        /// above passes only the name and size.
        /// </summary>
        public int GetArrayLowerBound(string arrayName, int dimension)
        {
            return _Context._VariableEngine.GetArrayLowerBound(arrayName, dimension, AutoMateVariableScopeType.find);
        }

        public int GetArrayUpperBound(string arrayName, int dimension)
        {
            return _Context._VariableEngine.GetArrayUpperBound(arrayName, dimension, AutoMateVariableScopeType.find);
        }

        public int GetArrayDimensions(string arrayName)
        {
            return _Context._VariableEngine.GetArrayDimensions(arrayName, AutoMateVariableScopeType.find);
        }

        public void ReturnFromTaskFunction()
        {
            _Context.ReturnFromTaskFunctionViaAMAction();
        }

        public void ReturnFromTaskFunctionWithExpression(string expression)
        {
            _Context.ReturnFromTaskFunctionWithExpressionViaAMAction(expression);
        }

        public void ReturnFromTaskFunctionWithVariable(string variableName)
        {
            _Context.ReturnFromTaskFunctionWithVariableViaAMAction(variableName);
        }

        /// <summary>
        /// Joins the identifier, instance id, function name, step index and recursion counter with
        /// underscores after an S_ prefix. For identifier conn at step 3 of function Main with
        /// counter 0 the result is S_conn_&lt;instance id&gt;_Main_3_0, so the same step reached at
        /// another recursion depth gets a different name.
        /// </summary>
        public string GetStepBasedSessionName(string identifier)
        {
            return "S_" + identifier + "_" + _Context.InstanceId + "_" + _Context.CurrentFunctionName + "_" + _Context.CurrentStepIndex + "_" + _Context.FunctionRecursionCounter;
        }

        /// <summary>
        /// Resolves the task id by name inside the default ATL file reported by InfoManager, not in
        /// a file chosen by the caller.
        /// </summary>
        public string GetManagedTaskIdByName(string managedTaskName)
        {
            return AtlFileInterrogator.GetTaskIdFromTaskPath(InfoManager.GetDefaultATLFilePathAndName(),managedTaskName);
        }

        /// <summary>
        /// Requires the current Windows identity to be in the Administrators role; otherwise a
        /// plain Exception is thrown before anything is stopped. It then kills every process named
        /// AMTASK in any letter case, and only afterwards stops the named Windows service, waiting
        /// up to 30 seconds for it to reach the Stopped state.
        /// </summary>
        public void ShutdownTaskService(bool stopAllTasks)
        {
            bool isAdmin = (new WindowsPrincipal(WindowsIdentity.GetCurrent())).IsInRole(WindowsBuiltInRole.Administrator);
            if (!isAdmin)
                throw new Exception("You must have administrator rights to perform this action");

            Process[] processes = Process.GetProcesses();

            foreach (Process p in processes)
            {
                // ProcessName excludes the .exe extension, so the uppercase comparison matches
                // AMTask, amtask and other casings.
                if (p.ProcessName.ToUpper() == "AMTASK")
                {
                    // Kill does not wait for the process to exit, and it throws if the process has
                    // already exited or cannot be terminated, which ends the method before the
                    // service is stopped.
                    p.Kill();
                    Debug.WriteLine(p.ProcessName);
                }
            }

            //Kill the service
            using (ServiceController svcController = new ServiceController("Automate2022"))
            if (svcController != null)
            {
                svcController.Stop();
                // WaitForStatus throws System.ServiceProcess.TimeoutException if the service is
                // not Stopped within the 30-second limit; Stop throws InvalidOperationException
                // when the service cannot be found.
                svcController.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 30));
            }
        }

        /// <summary>
        /// The three subtask starters forward to the context and differ only in how the subtask is
        /// identified; the subtask's error text, code and line come back through the out parameters
        /// alongside the TaskResult.
        /// </summary>
        public TaskResult StartSubtaskUsingManagedTaskName(string managedTaskName, string password, out string subtaskErrorText, out int subtaskErrorCode, out int subtaskErrorLine)
        {
            return _Context.StartSubtaskUsingManagedTaskName(managedTaskName, password, out subtaskErrorText, out subtaskErrorCode, out subtaskErrorLine);
        }

        public TaskResult StartSubtaskUsingTaskFile(string taskFile, string password, out string subtaskErrorText, out int subtaskErrorCode, out int subtaskErrorLine)
        {
            return _Context.StartSubtaskUsingTaskFile(taskFile, password, out subtaskErrorText, out subtaskErrorCode, out subtaskErrorLine);
        }

        public TaskResult StartSubtaskUsingId(string managedTaskId, string password, out string subtaskErrorText, out int subtaskErrorCode, out int subtaskErrorLine)
        {
            return _Context.StartSubtaskUsingId(managedTaskId, password, out subtaskErrorText, out subtaskErrorCode, out subtaskErrorLine);
        }

        /// <summary>
        /// Never returns normally: every stop type ends the action by throwing
        /// EndTaskFromActionRuntimeStateException. Success uses the true flag, an error carries the
        /// text and code, and CompletedWithNoError or any unlisted value uses the false flag.
        /// </summary>
        public void StopTaskExecution(StopExecutionType stopType, string errorText, int errorCode)
        {
            switch (stopType)
            {
                case StopExecutionType.CompletedSuccessfully:
                    throw new EndTaskFromActionRuntimeStateException(true);
                case StopExecutionType.CompletedWithError:
                    throw new EndTaskFromActionRuntimeStateException(errorText, errorCode);
                case StopExecutionType.CompletedWithNoError:
                default:
                    throw new EndTaskFromActionRuntimeStateException(false);
            }
        }
        /// <summary>
        /// Only the error code decides the result: when the context counts that code as a step
        /// error the step gives Error, and any other code gives Success.
        /// </summary>
        public StepResult ThrowError(int iErrorCode, string strErrorMessage)
        {
            if (_Context.IsStepError(iErrorCode))
                return StepResult.Error;
            return StepResult.Success;
        }

        #region Variable Methods

        /// <summary>
        /// Text and every unlisted value fall through to Text, so an unrecognized variable type
        /// never throws here.
        /// </summary>
        private AutoMateVariableExplicitTextType ActionPluginVarTypeToExplicitTextType(VariableType varType)
        {
            AutoMateVariableExplicitTextType textType;

            switch (varType)
            {
                case VariableType.Number:
                    textType = AutoMateVariableExplicitTextType.Number;
                    break;

                case VariableType.Boolean:
                    textType = AutoMateVariableExplicitTextType.Boolean;
                    break;

                case VariableType.Text:
                default:
                    textType = AutoMateVariableExplicitTextType.Text;
                    break;
            }

            return textType;
        }

        /// <summary>
        /// Builds catalog properties from the arguments, turning isPrivate into its inverse,
        /// PublicToSubtasks. When the variable is a parameter and a global of that name already
        /// exists, nothing happens: the existing value is kept and the supplied one is not
        /// evaluated. Otherwise the value is optionally expanded and the variable added; a
        /// non-parameter is always passed to AddVariable, so duplicate handling then rests with the
        /// engine.
        /// </summary>
        public void CreateVariable(string name, string description, string value, VariableType varType, bool readOnly, bool isPrivate, bool parameter, bool valueIsExpression)
        {
            var properties = new VariableCatalogEntryParameters()
            {
                Name = name,
                Description = description,
                TextType = ActionPluginVarTypeToExplicitTextType(varType),
                ReadOnly = readOnly,
                PublicToSubtasks = !isPrivate,
                IsParameter = parameter,
            };

            bool isExisting = parameter && this._Context._VariableEngine.VariableExists(name, AutoMateVariableScopeType.global);
            if (!isExisting)
            {
                // Expansion happens before the add, so the variable stores the expanded text
                // rather than the expression itself.
                if (valueIsExpression) value = this._Context._VariableEngine.EvaluateAutoMateExpression(value);

                // parameters must be created as global variables
                this._Context._VariableEngine.AddVariable(name, value, properties);
            }

        }

        /// <summary>
        /// The three sizes are passed as one rectangular dimension list in the order rows, columns,
        /// depth; unlike CreateVariable, no existence check is made here.
        /// </summary>
        public void CreateArray(string name, string description, int rows, int columns, int depth, VariableType varType, bool readOnly, bool isPrivate, bool isParameter)
        {
            var props = new VariableCatalogEntryParameters()
            {
                Name = name,
                Description = description,
                TextType = ActionPluginVarTypeToExplicitTextType(varType),
                ReadOnly = readOnly,
                PublicToSubtasks = !isPrivate,
                IsParameter = isParameter,
            };

            int[] dimensionsRect = { rows, columns, depth };
            this._Context._VariableEngine.CreateArray(name, dimensionsRect, props);
        }

        /// <summary>
        /// Both DataSet overloads hand the object to CreateOrReplaceDataset; the second also passes
        /// catalog parameters.
        /// </summary>
        public void CreateDataset(string name, DataSet dataset)
        {
            this._Context._VariableEngine.CreateOrReplaceDataset(name, dataset);
        }

        public void CreateDataset(string name, DataSet dataset, DatasetVariableCatalogEntryParameters parameters)
        {
            this._Context._VariableEngine.CreateOrReplaceDataset(name, dataset, parameters);
        }

        /// <summary>
        /// Casts the arrays to string[] for the names and a two-dimensional string[,] for the
        /// values; any other element type or rank throws InvalidCastException before the engine is
        /// called.
        /// </summary>
        public void CreateDataset(string name, Array columnNames, Array columnValues)
        {
            var columnNamesString = (string[])columnNames;
            var columnValuesString = (string[,])columnValues;

            this._Context._VariableEngine.CreateOrReplaceDataset(name, columnNamesString, columnValuesString);
        }

        /// <summary>
        /// Applies one dataset command. Every command except Create first requires the dataset to
        /// exist in local scope with a non-null value, and adds an empty table when it has none, so
        /// dataTable is set for all later cases. Most positions are 1-based, but AddRow and
        /// AddField pass InsertFieldIndex straight to 0-based calls. A command with no case below
        /// passes the checks and changes nothing.
        /// </summary>
        public void UpdateDataset(DatasetUpdateInfo updateInfo)
        {
            DataSet dataSet = null;
            DataTable dataTable = null;
            if (DatasetActionCommand.Create != updateInfo.Command)
            {
                if (!this._Context._VariableEngine.VariableExists(updateInfo.DatasetName, AutoMateVariableScopeType.local))
                    throw new ActivityException(DatasetError.InvalidDatasetName, string.Format(R.ErrorSpecifiedDatasetDoesNotExist, updateInfo.DatasetName));
                dataSet = this._Context._VariableEngine.GetDatasetVariableValue(updateInfo.DatasetName);
                if (null == dataSet)
                    throw new ActivityException(DatasetError.InvalidDatasetName, string.Format(R.ErrorSpecifiedDatasetDoesNotExist, updateInfo.DatasetName));

                // ensure the dataset has at least one table
                if (0 == dataSet.Tables.Count)
                    dataSet.Tables.Add(new DataTable());

                // All row and column commands below work on this first table; any further tables
                // in the dataset are left as they are.
                dataTable = dataSet.Tables[0];
            }

            switch (updateInfo.Command)
            {
                // Builds a fresh dataset named after the variable, with one table and untyped
                // string columns in the given order, then replaces any variable of that name. A
                // repeated column name throws before anything is stored, so a failed Create leaves
                // the previous dataset in place.
                case DatasetActionCommand.Create:
                    var ds = new DataSet(updateInfo.DatasetName);
                    var dt = new DataTable();
                    ds.Tables.Add(dt);

                    // Columns are added one at a time, so the Contains check also catches a name
                    // repeated within the supplied list itself.
                    foreach (string column in updateInfo.ColumnNames)
                    {
                        if (dt.Columns.Contains(column))
                            throw new ActivityException(DatasetError.DuplicateColumnName, string.Format(R.ErrorDuplicateColumnNameFormat, column, updateInfo.DatasetName));

                        dt.Columns.Add(column);
                    }
                    this._Context._VariableEngine.CreateOrReplaceDataset(updateInfo.DatasetName, ds, new DatasetVariableCatalogEntryParameters() { Description = updateInfo.DatasetDescription});
                    break;

                // Stores the source DataSet object under DatasetCloneName with the new
                // description; whether the two variables then share one object is decided by
                // CreateOrReplaceDataset.
                case DatasetActionCommand.Clone:
                    this._Context._VariableEngine.CreateOrReplaceDataset(updateInfo.DatasetCloneName, dataSet, new DatasetVariableCatalogEntryParameters() { Description = updateInfo.DatasetDescription});
                    break;

                case DatasetActionCommand.AddRow:
                    // The row is filled completely before it is added, so an unknown column name
                    // throws while the table is still unchanged.
                    var newRow = dataTable.NewRow();
                    if (updateInfo.ColumnNamesWithValues.Count > 0)
                    {
                        foreach (KeyValuePair<string, string> kv in updateInfo.ColumnNamesWithValues)
                        {
                            newRow.BeginEdit();
                            if (!dataTable.Columns.Contains(kv.Key))
                                throw new ActivityException(DatasetError.UnknownColumnName, string.Format(R.ErrorColumnDoesNotExistFormat, kv.Key, updateInfo.DatasetName));

                            newRow[kv.Key] = kv.Value;
                            newRow.EndEdit();
                        }
                    }

                    // A negative index appends. Otherwise InsertFieldIndex is a 0-based position:
                    // with 3 rows, 0 inserts first, 3 appends and 4 throws IndexOutOfRange.
                    if (updateInfo.InsertFieldIndex < 0)
                        dataTable.Rows.Add(newRow);
                    else
                    {
                        if (dataTable.Rows.Count < updateInfo.InsertFieldIndex)
                            throw new ActivityException(DatasetError.IndexOutOfRange, R.ErrorIndexIsOutOfRange);
                        dataTable.Rows.InsertAt(newRow, updateInfo.InsertFieldIndex);
                    }
                    break;

                // Both indexes are 1-based and must lie in 1..Rows.Count. With 3 rows, insert 3 is
                // allowed but 4 throws, so the copy always takes an existing row position and
                // pushes that row down.
                case DatasetActionCommand.CopyRow:
                    //Confirm the destination is valid
                    if (updateInfo.ReferenceFieldIndex < 1 || dataTable.Rows.Count < updateInfo.ReferenceFieldIndex || updateInfo.InsertFieldIndex < 1 || dataTable.Rows.Count < updateInfo.InsertFieldIndex)
                        throw new ActivityException(DatasetError.IndexOutOfRange, R.ErrorIndexIsOutOfRange);

                    var newDataRow = dataTable.NewRow();
                    // ReferenceFieldIndex is turned into the 0-based row to copy.
                    var existingDataRow = dataTable.Rows[updateInfo.ReferenceFieldIndex - 1];
                    // The item array is cloned so the new row does not share the array instance
                    // with the source row, which stays where it is.
                    var itemArray = existingDataRow.ItemArray.Clone();
                    newDataRow.ItemArray = (object[])itemArray;
                    // The copy becomes row InsertFieldIndex. For example, with rows A,B,C,
                    // reference 1 and insert 3, InsertAt(A, 2) gives A,B,A,C.
                    dataTable.Rows.InsertAt(newDataRow, updateInfo.InsertFieldIndex - 1);
                    break;

                // InsertFieldIndex is the 1-based row to remove, valid from 1 to Rows.Count; 2
                // removes Rows[1].
                case DatasetActionCommand.DeleteRow:
                    //Confirm the destination is valid
                    if (updateInfo.InsertFieldIndex < 1 || dataTable.Rows.Count < updateInfo.InsertFieldIndex)
                        throw new ActivityException(DatasetError.IndexOutOfRange, R.ErrorIndexIsOutOfRange);
                    dataTable.Rows.RemoveAt(updateInfo.InsertFieldIndex - 1);
                    break;

                case DatasetActionCommand.DeleteMultipleRows:
                    //Since each time we delete a row, the index values will shift over.
                    //orders the indexes to be processed from the bottom of the list to the top
                    List<int> rowIndexes = updateInfo.InsertFieldIndexes.OrderByDescending(ix => ix).ToList();

                    // After the descending sort, First() is the largest index and Last() the
                    // smallest, so these two comparisons bound the whole set; an empty index list
                    // makes First() throw InvalidOperationException.
                    if (dataTable.Rows.Count < rowIndexes.First() || rowIndexes.Last() < 1)
                        { throw new ActivityException(DatasetError.IndexOutOfRange, R.ErrorIndexIsOutOfRange); }

                    // Removing from the highest row down leaves the lower positions still to be
                    // processed in place: indexes 2 and 4 on five rows remove Rows[3], then
                    // Rows[1]. A repeated index is removed twice, taking the row that slid into
                    // that position, so 3,3 removes the original rows 3 and 4.
                    for (int index = 0; index < rowIndexes.Count; rowIndexes[index] -= 1, index++)
                        { dataTable.Rows.RemoveAt(rowIndexes[index] - 1); }
                    break;

                // A negative InsertFieldIndex appends the new string column at the end. Otherwise
                // it is a 0-based ordinal checked against the column count before the add: with 3
                // columns, 0 places the new column first, 3 places it last and 4 throws.
                case DatasetActionCommand.AddField:
                    if(dataTable.Columns.Count < updateInfo.InsertFieldIndex)
                        throw new ActivityException(DatasetError.IndexOutOfRange, R.ErrorIndexIsOutOfRange);

                    if (dataTable.Columns.Contains(updateInfo.InsertColumnName))
                        throw new ActivityException(DatasetError.DuplicateColumnName, string.Format(R.ErrorDuplicateColumnNameFormat, updateInfo.InsertColumnName, updateInfo.DatasetName));

                    if (updateInfo.InsertFieldIndex < 0)
                        dataTable.Columns.Add(updateInfo.InsertColumnName);
                    else
                        dataTable.Columns.Add(updateInfo.InsertColumnName).SetOrdinal(updateInfo.InsertFieldIndex);
                    break;

                // Adds a new empty column named InsertColumnName beside ReferenceColumnName; no
                // values are copied from the reference column. The InsertFieldIndex range check
                // runs even though the placement comes only from the reference column.
                case DatasetActionCommand.CopyField:
                    if (dataTable.Columns.Count < updateInfo.InsertFieldIndex)
                        throw new ActivityException(DatasetError.IndexOutOfRange, R.ErrorIndexIsOutOfRange);

                    if (dataTable.Columns.Contains(updateInfo.InsertColumnName))
                        throw new ActivityException(DatasetError.DuplicateColumnName, string.Format(R.ErrorDuplicateColumnNameFormat, updateInfo.InsertColumnName, updateInfo.DatasetName));

                    if (!dataTable.Columns.Contains(updateInfo.ReferenceColumnName))
                        throw new ActivityException(DatasetError.UnknownColumnName, string.Format(R.ErrorColumnDoesNotExistFormat, updateInfo.ReferenceColumnName, updateInfo.DatasetName));

                    // With columns A,B,C and reference B at ordinal 1, AfterReferencedColumn
                    // places the new column at 2, giving A,B,New,C; any other Position keeps
                    // ordinal 1 and gives A,New,B,C.
                    int ordinal = dataTable.Columns[updateInfo.ReferenceColumnName].Ordinal;
                    if (RelativePosition.AfterReferencedColumn == updateInfo.Position)
                        ordinal++;

                    dataTable.Columns.Add(updateInfo.InsertColumnName).SetOrdinal(ordinal);
                    break;

                // Moves one existing column: MoveField picks it by 1-based ReferenceFieldIndex,
                // MoveFieldTwoColumns by ReferenceColumnName. Position then chooses the target,
                // with InsertColumnName naming the anchor column in the before and after cases.
                case DatasetActionCommand.MoveField:
                case DatasetActionCommand.MoveFieldTwoColumns:
                    DataColumn ordinalColumn;

                    if (DatasetActionCommand.MoveField == updateInfo.Command)
                    {
                        if ((updateInfo.ReferenceFieldIndex < 1) || (updateInfo.ReferenceFieldIndex > dataTable.Columns.Count))
                            throw new ActivityException(DatasetError.IndexOutOfRange, R.ErrorIndexIsOutOfRange);

                        ordinalColumn = dataTable.Columns[updateInfo.ReferenceFieldIndex - 1];
                    }
                    else
                    {
                        if (!dataTable.Columns.Contains(updateInfo.ReferenceColumnName))
                            throw new ActivityException(DatasetError.UnknownColumnName, string.Format(R.ErrorColumnDoesNotExistFormat, updateInfo.ReferenceColumnName, updateInfo.DatasetName));

                        ordinalColumn = dataTable.Columns[updateInfo.ReferenceColumnName];
                    }

                    switch (updateInfo.Position)
                    {
                        case RelativePosition.BeforeReferencedColumn:
                            if (!dataTable.Columns.Contains(updateInfo.InsertColumnName))
                                throw new ActivityException(DatasetError.UnknownColumnName, string.Format(R.ErrorColumnDoesNotExistFormat, updateInfo.InsertColumnName, updateInfo.DatasetName));

                            // SetOrdinal takes the column out of its old place before reinserting
                            // it, so an anchor to its right shifts left by one. Moving A before C
                            // in A,B,C,D: C is at 2 and A at 0 lies left of it, so the target
                            // becomes 1, giving B,A,C,D.
                            var beforeOrdinal = dataTable.Columns[updateInfo.InsertColumnName].Ordinal;
                            if (ordinalColumn.Ordinal < beforeOrdinal)
                                beforeOrdinal--;

                            ordinalColumn.SetOrdinal(beforeOrdinal);
                            break;

                        case RelativePosition.AfterReferencedColumn:
                            if (!dataTable.Columns.Contains(updateInfo.InsertColumnName))
                                throw new ActivityException(DatasetError.UnknownColumnName, string.Format(R.ErrorColumnDoesNotExistFormat, updateInfo.InsertColumnName, updateInfo.DatasetName));

                            // When the moved column sits right of the anchor, the target is one
                            // past the anchor. When it sits left, taking it out shifts the anchor
                            // down, so the anchor's old ordinal already lands after it. Moving D
                            // after A in A,B,C,D gives target 1 and A,D,B,C; moving A after C
                            // gives target 2 and B,C,A,D.
                            var afterOrdinal = dataTable.Columns[updateInfo.InsertColumnName].Ordinal;
                            if (ordinalColumn.Ordinal > afterOrdinal)
                                afterOrdinal++;

                            ordinalColumn.SetOrdinal(afterOrdinal);
                            break;

                        case RelativePosition.Beginning:
                            ordinalColumn.SetOrdinal(0);
                            break;

                        case RelativePosition.End:
                            // The last ordinal is Count - 1 because the moved column is already
                            // counted among the columns.
                            ordinalColumn.SetOrdinal(dataTable.Columns.Count - 1);
                            break;

                        case RelativePosition.At:
                            // InsertFieldIndex is a 1-based target position within
                            // 1..Columns.Count; 1 moves the column to the front.
                            if ((updateInfo.InsertFieldIndex < 1) || (updateInfo.InsertFieldIndex > dataTable.Columns.Count))
                                throw new ActivityException(DatasetError.IndexOutOfRange, R.ErrorIndexIsOutOfRange);

                            ordinalColumn.SetOrdinal(updateInfo.InsertFieldIndex - 1);
                            break;

                        // Any Position value not handled above throws ArgumentOutOfRangeException
                        // with no message.
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                    break;

                case DatasetActionCommand.DeleteField:
                    // InsertFieldIndex is the 1-based column to remove; with 3 columns, 1 through
                    // 3 are valid and 0 or 4 throw.
                    if (dataTable.Columns.Count < updateInfo.InsertFieldIndex || updateInfo.InsertFieldIndex < 1)
                        throw new ActivityException(DatasetError.IndexOutOfRange, R.ErrorIndexIsOutOfRange);

                    dataTable.Columns.RemoveAt(updateInfo.InsertFieldIndex - 1);
                    break;

                case DatasetActionCommand.DeleteFieldByName:
                    if (!dataTable.Columns.Contains(updateInfo.InsertColumnName))
                        throw new ActivityException(DatasetError.UnknownColumnName, R.ErrorColumnDoesNotExistFormat, updateInfo.InsertColumnName, updateInfo.DatasetName);

                    dataTable.Columns.Remove(updateInfo.InsertColumnName);
                    break;

                // Here ReferenceColumnName is the new name for the column at the 1-based
                // ReferenceFieldIndex. No duplicate check runs first, so a clash with another
                // column's name surfaces as DataColumn's own DuplicateNameException.
                case DatasetActionCommand.RenameFieldByIndex:
                    if (dataTable.Columns.Count < updateInfo.ReferenceFieldIndex || updateInfo.ReferenceFieldIndex < 1)
                        throw new ActivityException(DatasetError.IndexOutOfRange, R.ErrorIndexIsOutOfRange);

                    dataTable.Columns[updateInfo.ReferenceFieldIndex - 1].ColumnName = updateInfo.ReferenceColumnName;
                    break;

                // The roles differ from renaming by index: ReferenceColumnName is the existing
                // column and InsertColumnName the new name, and a new name already in use is
                // rejected before the rename.
                case DatasetActionCommand.RenameFieldByName:
                    if (!dataTable.Columns.Contains(updateInfo.ReferenceColumnName))
                        throw new ActivityException(DatasetError.UnknownColumnName, R.ErrorColumnDoesNotExistFormat, updateInfo.ReferenceColumnName, updateInfo.DatasetName);
                    if (dataTable.Columns.Contains(updateInfo.InsertColumnName))
                        throw new ActivityException(DatasetError.DuplicateColumnName, string.Format(R.ErrorDuplicateColumnNameFormat, updateInfo.InsertColumnName, updateInfo.DatasetName));

                    var colIndex = dataTable.Columns.IndexOf(updateInfo.ReferenceColumnName);
                    dataTable.Columns[colIndex].ColumnName = updateInfo.InsertColumnName;
                    break;
            }
        }

        /// <summary>
        /// Returns the object the variable engine holds for the dataset after checking that it
        /// exists in local scope and is not null; both failures raise the same invalid-name
        /// ActivityException.
        /// </summary>
        public DataSet GetDataset(string datasetName)
        {
            if (!this._Context._VariableEngine.VariableExists(datasetName, AutoMateVariableScopeType.local))
                throw new ActivityException(DatasetError.InvalidDatasetName, string.Format(R.ErrorSpecifiedDatasetDoesNotExist, datasetName));
            var dataSet = this._Context._VariableEngine.GetDatasetVariableValue(datasetName);
            if (null == dataSet)
                throw new ActivityException(DatasetError.InvalidDatasetName, string.Format(R.ErrorSpecifiedDatasetDoesNotExist, datasetName));

            return dataSet;
        }

        /// <summary>
        /// Makes the same checks as GetDataset but returns DataSet.Copy(), which duplicates
        /// structure and data, so edits to the result do not reach the object the engine returned.
        /// </summary>
        public DataSet GetDatasetCopy(string datasetName)
        {
            if (!this._Context._VariableEngine.VariableExists(datasetName, AutoMateVariableScopeType.local))
                throw new ActivityException(DatasetError.InvalidDatasetName, string.Format(R.ErrorSpecifiedDatasetDoesNotExist, datasetName));
            var dataSet = this._Context._VariableEngine.GetDatasetVariableValue(datasetName);
            if (null != dataSet)
                return dataSet.Copy();

            throw new ActivityException(DatasetError.InvalidDatasetName, string.Format(R.ErrorSpecifiedDatasetDoesNotExist, datasetName));
        }

        /// <summary>
        /// Creates a structure with no members and no dimensions, the same call CreateStructure
        /// makes for null or empty members.
        /// </summary>
        public void CreateNullStructureReference(string name, bool replaceExisting)
        {
            this._Context._VariableEngine.CreateStructure(name, null, null, new VariableCatalogEntryParameters(), replaceExisting);
        }

        /// <summary>
        /// Members arrive as one comma-separated string; trailing commas are trimmed before
        /// splitting, so a,b,c, yields a, b and c. Spaces are kept, so a, b yields a and a name
        /// beginning with a space.
        /// </summary>
        public void CreateStructure(string name, string members, bool replaceExisting)
        {
            string[] memberNames = null;
            if (!string.IsNullOrEmpty(members))
                memberNames = members.TrimEnd(new char[] { ',' }).Split(new char[] { ',' });

            this._Context._VariableEngine.CreateStructure(name, memberNames, null, new VariableCatalogEntryParameters(), replaceExisting);
        }

        /// <summary>
        /// Parses members as CreateStructure does and passes the three sizes as one dimension list
        /// in the order dimOne, dimTwo, dimThree.
        /// </summary>
        public void CreateStructureArray(string name, string members, int dimOne, int dimTwo, int dimThree, bool replaceExisting)
        {
            string[] memberNames = null;
            if (!string.IsNullOrEmpty(members))
                memberNames = members.TrimEnd(new char[] { ',' }).Split(new char[] { ',' });

            int[] dimensionsRect = { dimOne, dimTwo, dimThree };
            this._Context._VariableEngine.CreateStructure(name, memberNames, dimensionsRect, new VariableCatalogEntryParameters(), replaceExisting);
        }

        /// <summary>
        /// Builds an update expression of the form target = (source) and lets the engine evaluate
        /// it; with x and y the engine evaluates x = (y).
        /// </summary>
        public void UpdateVariableWithVariable(string targetVariableName, string sourceVariableName)
        {
            this._Context._VariableEngine.EvaluateUpdateExpression(targetVariableName + " = (" + sourceVariableName + ")");
        }

        /// <summary>
        /// Without evaluateAndExpand, or for a non-string or blank value, the value is stored as
        /// given. Otherwise the string is matched with the shared expression extractor: when
        /// exactly one match spans the whole string, its percent signs are trimmed and it is
        /// evaluated to an object, so a non-text result keeps its type. Any other string, such as
        /// one with surrounding text or several expressions, is expanded to text.
        /// </summary>
        public void UpdateVariable(string variableName, object variableValue, bool evaluateAndExpand)
        {
            object value = variableValue;

            if (evaluateAndExpand && variableValue is string possibleExpression && !string.IsNullOrWhiteSpace(possibleExpression))
            {
                var matches = RuntimeContext._ExpExtractor.Matches(possibleExpression);

                if (matches.Count == 1 && matches[0].Value == possibleExpression)
                    value = _Context._VariableEngine.EvaluateExpressionObjectResult(possibleExpression.Trim('%'));
                else
                    value = _Context._VariableEngine.EvaluateAutoMateExpression(possibleExpression);
            }

            this._Context._VariableEngine.UpdateVariableValue(variableName, value);
        }

        /// <summary>
        /// Null, empty and whitespace-only input is returned unchanged, so null stays null instead
        /// of reaching the engine.
        /// </summary>
        public string ExpandAutoMateString(string strToExpand)
        {
            if (string.IsNullOrWhiteSpace(strToExpand))
                return strToExpand;
            return _Context._VariableEngine.EvaluateAutoMateExpression(strToExpand);
        }

        public string EvaluateExpression(string strToEvaluate)
        {
            return _Context._VariableEngine.EvaluateExpression(strToEvaluate);
        }

        public bool EvaluateBooleanExpression(string strToEvaluate)
        {
            return _Context._VariableEngine.EvaluateBooleanExpression(strToEvaluate);
        }

        #endregion Variable Methods

        public void GotoLabel(string labelName)
        {
            _Context.GotoLabel(labelName);
        }

        public void GotoStep(int stepIndex)
        {
            _Context.GotoStepIndex(stepIndex);
        }

        public void UpdateProgress(int iPercentage)
        {
            _Context.UpdateProgress(iPercentage);
        }

        /// <summary>
        /// Checks local scope only, the same scope the dataset lookups above use.
        /// </summary>
        public bool VariableExists(string variableName)
        {
            return _Context._VariableEngine.VariableExists(variableName, AutoMateVariableScopeType.local);
        }

        /// <summary>
        /// Behaves exactly like EvaluateBooleanExpression; both forward to the engine's boolean
        /// evaluation.
        /// </summary>
        public bool EvaluateIfExpression(string expression)
        {
            return _Context._VariableEngine.EvaluateBooleanExpression(expression);
        }

        /// <summary>
        /// Each of the three logging methods forwards message and type to its own context method;
        /// they differ only in which one is called.
        /// </summary>
        public void WriteToWindowsEventLog(string message, AutoMateLogMsgType messageType)
        {
            _Context.WriteToWindowsEventLogFromAction(message, messageType);
        }

        public void LogMessage(string message, AutoMateLogMsgType messageType)
        {
            _Context.LogMessageFromAction(message, messageType);
        }

        public void LogSystemMessage(string message, AutoMateLogMsgType messageType)
        {
            _Context.LogSystemMessageFromAction(message, messageType);
        }

        /// <summary>
        /// The script methods hand text or a path to the variable engine; a CLS module is
        /// registered by including its file as an external script.
        /// </summary>
        public void ExecuteScript(string script)
        {
            this._Context._VariableEngine.ExecuteScript(script);
        }

        public void RegisterScriptMethod(string methodScript)
        {
            this._Context._VariableEngine.RegisterScriptMethod(methodScript);
        }

        public void RegisterCLSModule(string clsModuleFilePath)
        {
            this._Context._VariableEngine.IncludeExternalScript(clsModuleFilePath);
        }

        public void RegisterVBAReference(string referenceString)
        {
            this._Context._VariableEngine.RegisterVBAReference(referenceString);
        }

        public void CleanUp(string cleanParameter)
        {
            // Other Action Plugins should implement their own CleanUp method.
        }

        #endregion IActionRuntimeCallback Methods
    }
}
