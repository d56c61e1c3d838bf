/*
 * Runs one command-line request against an AutoMate server: it opens a connection, waits for it to
 * be ready, then either starts or stops a task or workflow, and finally closes the connection. The
 * public entry points store the request in fields and open the connection. They then block in
 * CloseServerConnection, which polls m_ClosingConnection. The OperationManager events run the
 * actual work. SystemReady resolves the agent and starts the job, or stops it, and the finish,
 * failure, abort and timeout handlers set m_ClosingConnection so the waiting caller can close and
 * return.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AutoMate.SMC.Managers;
using AutoMate.Constructs.v11;
using AutoMate.Messages.WCF;

namespace AutoMate.Execute
{
    /// <summary>
    /// Each instance holds one request's state in its fields, and Program creates one per
    /// invocation.
    /// </summary>
    class ExecutionController
    {
        /// <summary>
        /// Shared between the event handlers and the thread blocked in CloseServerConnection. Once
        /// it is true the wait ends, and the connection and failure handlers stop printing their
        /// messages.
        /// </summary>
        private bool m_ClosingConnection = false;

        private string m_HostAndPort;
        private string m_UserName;
        private string m_Password;

        /// <summary>
        /// Created fresh by OpenServerConnection, so it is null until ExecuteRunJob or
        /// ExecuteStopJob has been called.
        /// </summary>
        private OperationManager m_OperationManager;

        private string m_JobReference;
        /// <summary>
        /// Only one of the two reference types is used per request, chosen by m_IsRun.
        /// </summary>
        private RunJobReferenceType m_RunJobReferenceType;
        private StopJobReferenceType m_StopJobReferenceType;
        private string m_AgentReference;
        private AgentReferenceType m_AgentReferenceType;
        private string m_Path;

        /// <summary>
        /// Filled by InitRun. Only the switch case for the agent reference type assigns anything,
        /// so at most one of these two ends up non-empty.
        /// </summary>
        private string m_agentID;
        private string m_agentGroupID;

        /// <summary>
        /// Starts true and is cleared only by the UserNotAuthenticated event. ConnectionBroken uses
        /// it to choose between a broken-connection message and an authentication-failure message.
        /// </summary>
        private bool m_UserAuthenticated = true;
        /// <summary>
        /// True for run requests. ExecuteStopJob clears it so that SystemReady calls StopJob
        /// instead of InitRun and RunJob.
        /// </summary>
        private bool m_IsRun = true;

        /// <summary>
        /// Only stores the credentials; no connection is made until ExecuteRunJob or ExecuteStopJob
        /// is called.
        /// </summary>
        internal ExecutionController(string HostAndPort, string UserName, string Password)
        {
            m_HostAndPort = HostAndPort;
            m_UserName = UserName;
            m_Password = Password;

            return;
        }

        /// <summary>
        /// Subscribes every handler before Init and connecting, so events raised from that point on
        /// reach this class. The connection is opened with the stored host, user and password.
        /// </summary>
        private void OpenServerConnection()
        {
            m_OperationManager = new OperationManager(UIInterfaceType.Console);
            m_OperationManager.ConnectionFailed += new OperationManagerBase.ConnectionFailedDelegate(OperationManager_ConnectionFailed);
            m_OperationManager.ConnectionBroken += new OperationManagerBase.ConnectionBrokenDelegate(OperationManager_ConnectionBroken);
            m_OperationManager.UserNotAuthenticated += new OperationManagerBase.UserNotAuthenticatedDelegate(OperationManager_UserNotAuthenticated);

            m_OperationManager.SystemReady += new OperationManager.SystemReadyDelegate(OperationManager_SystemReady);

            m_OperationManager.CommandLineFinished += new OperationManager.CommandLineFinishedDelegate(OperationManager_CommandLineFinished);
            m_OperationManager.CommandLineNeedPathSelection += new OperationManager.CommandLineNeedPathSelectionDelegate(OperationManager_CommandLineNeedPathSelection);

            m_OperationManager.ReportErrorMessage += new OperationManager.ReportErrorMessageDelegate(OperationManager_ReportErrorMessage);

            m_OperationManager.Init();

            // An exception from connecting is caught here, and control returns to the caller,
            // which then waits in CloseServerConnection.
            try
            {
                m_OperationManager.CreateAndOpenNewConnection(m_HostAndPort, m_UserName, m_Password);
            }
            catch
            {

            }

            return;
        }

        /// <summary>
        /// Resolves the agent reference, which Program has already lowercased, to an agent or
        /// agent-group ID. Agents are only needed for tasks, so workflows skip the lookup.
        /// </summary>
        private void InitRun()
        {
            m_agentID = string.Empty;
            m_agentGroupID = string.Empty;

            // Refreshes the manager's Agents and AgentGroups collections before they are searched
            // below.
            m_OperationManager.SyncAgents();

            if (m_RunJobReferenceType == RunJobReferenceType.TaskName || m_RunJobReferenceType == RunJobReferenceType.TaskID)
            {
                switch (m_AgentReferenceType)
                {
                    case AgentReferenceType.AgentID:
                        // The ID is compared exactly with the lowercased reference. The name cases
                        // below lowercase the agent name first, so matching by name ignores case.
                        foreach (AgentConstruct agent in m_OperationManager.Agents)
                            if (agent.ID == m_AgentReference)
                            {
                                m_agentID = agent.ID;

                                break;
                            }

                        break;
                    case AgentReferenceType.AgentName:
                        foreach (AgentConstruct agent in m_OperationManager.Agents)
                            if (agent.Name.ToLower() == m_AgentReference)
                            {
                                m_agentID = agent.ID;

                                break;
                            }

                        break;
                    case AgentReferenceType.AgentGroupID:
                        foreach (AgentGroupConstruct agentGroup in m_OperationManager.AgentGroups)
                            if (agentGroup.ID == m_AgentReference)
                            {
                                m_agentGroupID = agentGroup.ID;

                                break;
                            }

                        break;
                    case AgentReferenceType.AgentGroupName:
                        foreach (AgentGroupConstruct agentGroup in m_OperationManager.AgentGroups)
                            if (agentGroup.Name.ToLower() == m_AgentReference)
                            {
                                m_agentGroupID = agentGroup.ID;

                                break;
                            }

                        break;
                }

                // Nothing matched. The error is shown, and closing is marked before calling
                // CloseServerConnection so its polling loop ends at once. Example: agentname=web1
                // with no agent named "web1" in any casing.
                if (string.IsNullOrEmpty(m_agentID) && string.IsNullOrEmpty(m_agentGroupID))
                {
                    Program.ErrorDisplay(string.Format(Resources.Apps.Execute.R.ErrorMessageNonResolvedAgentStringFormat, m_AgentReference), true);

                    m_ClosingConnection = true;
                    CloseServerConnection();
                }
            }

            return;
        }

        /// <summary>
        /// Blocks the calling thread, checking every 10 ms, until a handler or InitRun sets
        /// m_ClosingConnection, and only then closes the current connection. Without a handler that
        /// sets the flag, this call never returns.
        /// </summary>
        internal void CloseServerConnection()
        {
            while (!m_ClosingConnection)
                System.Threading.Thread.Sleep(10);

            m_OperationManager.CloseConnection(m_OperationManager.CurrentConnection);

            return;
        }

        /// <summary>
        /// Submits the job using the resolved agent fields. Group references go in the third list
        /// argument and single agents in the second, and the unused list is passed empty.
        /// Completion is signalled later by the CommandLineFinished event, or by
        /// CommandLineNeedPathSelection when a name matches several paths.
        /// </summary>
        private void RunJob()
        {
            List<string> agentList = new List<string>();

            switch (m_RunJobReferenceType)
            {
                case RunJobReferenceType.TaskID:
                    List<string> taskIDList = new List<string>();
                    taskIDList.Add(m_JobReference);

                    if (m_AgentReferenceType == AgentReferenceType.AgentGroupID || m_AgentReferenceType == AgentReferenceType.AgentGroupName)
                    {
                        agentList.Add(m_agentGroupID);
                        m_OperationManager.RunTasksByIDsOnAgents(taskIDList, new List<string>(), agentList);
                    }
                    else
                    {
                        agentList.Add(m_agentID);
                        m_OperationManager.RunTasksByIDsOnAgents(taskIDList, agentList, new List<string>());
                    }

                    break;
                case RunJobReferenceType.TaskName:
                    List<string> taskPathList = new List<string>();

                    // An empty path adds no entry, so the path list is sent empty. The
                    // workflow-name case below always adds m_Path, even when it is empty.
                    if (!string.IsNullOrEmpty(m_Path))
                        taskPathList.Add(m_Path);

                    List<string> taskNameList = new List<string>();
                    taskNameList.Add(m_JobReference);

                    if (m_AgentReferenceType == AgentReferenceType.AgentGroupID || m_AgentReferenceType == AgentReferenceType.AgentGroupName)
                    {
                        agentList.Add(m_agentGroupID);
                        m_OperationManager.RunTasksByNamesOnAgents(taskNameList, new List<string>(), agentList, taskPathList);
                    }
                    else
                    {
                        agentList.Add(m_agentID);
                        m_OperationManager.RunTasksByNamesOnAgents(taskNameList, agentList, new List<string>(), taskPathList);
                    }

                    break;
                case RunJobReferenceType.WorkflowID:
                    ArrayList workflowIDList = new ArrayList();
                    workflowIDList.Add(m_JobReference);

                    m_OperationManager.RunWorkflowsByIDs(workflowIDList);

                    break;
                case RunJobReferenceType.WorkflowName:
                    ArrayList workflowNameList = new ArrayList();
                    workflowNameList.Add(m_JobReference);

                    ArrayList workflowPathList = new ArrayList();
                    workflowPathList.Add(m_Path);

                    m_OperationManager.RunWorkflowsByNames(workflowNameList, workflowPathList);

                    break;
            }

            return;
        }

        /// <summary>
        /// Stopping by task or workflow ID queries the running instances and stops every one whose
        /// ID matches. Stopping by instance ID builds a single instance record with only the type,
        /// executing status and instance ID set. Any other reference type, such as Undefined, stops
        /// nothing.
        /// </summary>
        private void StopJob()
        {
            List<RunningWorkflowItemInstanceInfo> runningWorkflowItemInstanceInfoList;
            RunningWorkflowItemInstanceInfo runningWorkflowItemInstanceInfo;

            switch (m_StopJobReferenceType)
            {
                case StopJobReferenceType.TaskID:

                    runningWorkflowItemInstanceInfoList = m_OperationManager.QueryCurrentlyExecutingInstances(ServerInfoTypes.Task);

                    foreach (RunningWorkflowItemInstanceInfo instanceInfo in runningWorkflowItemInstanceInfoList)
                    {
                        if (instanceInfo.ConstructType == ConstructType.Task && instanceInfo.WorkflowItemID == m_JobReference)
                            m_OperationManager.StopObjectExecution(instanceInfo);
                    }

                    break;
                case StopJobReferenceType.WorkflowID:

                    runningWorkflowItemInstanceInfoList = m_OperationManager.QueryCurrentlyExecutingInstances(ServerInfoTypes.WorkFlow);

                    foreach (RunningWorkflowItemInstanceInfo instanceInfo in runningWorkflowItemInstanceInfoList)
                    {
                        if (instanceInfo.ConstructType == ConstructType.WorkFlow && instanceInfo.WorkflowID == m_JobReference)
                            m_OperationManager.StopObjectExecution(instanceInfo);
                    }

                    break;
                case StopJobReferenceType.TaskInstanceID:

                    runningWorkflowItemInstanceInfo = new RunningWorkflowItemInstanceInfo
                    {
                        Status = WorkFlowItemExecutionStatus.Executing,
                        ConstructType = ConstructType.Task,
                        WorkflowItemInstanceID = m_JobReference
                    };

                    m_OperationManager.StopObjectExecution(runningWorkflowItemInstanceInfo);

                    break;
                case StopJobReferenceType.WorkflowInstanceID:

                    runningWorkflowItemInstanceInfo = new RunningWorkflowItemInstanceInfo
                    {
                        Status = WorkFlowItemExecutionStatus.Executing,
                        ConstructType = ConstructType.WorkFlow,
                        WorkflowInstanceID = m_JobReference
                    };

                    m_OperationManager.StopObjectExecution(runningWorkflowItemInstanceInfo);

                    break;
            }

            // Called directly here, rather than waiting for an event, so that the flag is set and
            // the caller's CloseServerConnection wait ends.
            OperationManager_CommandLineFinished();
        }

        /// <summary>
        /// Stores the request, connects, and then blocks until one of the handlers sets
        /// m_ClosingConnection.
        /// </summary>
        internal void ExecuteRunJob(string jobReference, RunJobReferenceType runJobReferenceType, string agentReference, AgentReferenceType agentReferenceType, string path)
        {
            m_JobReference = jobReference;
            m_RunJobReferenceType = runJobReferenceType;
            m_AgentReference = agentReference;
            m_AgentReferenceType = agentReferenceType;
            m_Path = path;

            OpenServerConnection();

            CloseServerConnection();
        }

        /// <summary>
        /// Same flow as ExecuteRunJob, but it clears m_IsRun so that SystemReady takes the stop
        /// branch.
        /// </summary>
        internal void ExecuteStopJob(string jobReference, StopJobReferenceType stopJobReferenceType)
        {
            m_IsRun = false;
            m_JobReference = jobReference;
            m_StopJobReferenceType = stopJobReferenceType;

            OpenServerConnection();

            CloseServerConnection();
        }

        private void OperationManager_UserNotAuthenticated(string ConnectionID)
        {
            m_UserAuthenticated = false;
        }

        /// <summary>
        /// The guard means a break that happens after the work is finished, or after a failure has
        /// already been reported, prints nothing.
        /// </summary>
        private void OperationManager_ConnectionBroken(string ConnectionID)
        {
            if (!m_ClosingConnection)
            {
                Console.WriteLine();

                if (m_UserAuthenticated)
                    Console.WriteLine(Resources.Apps.Execute.R.InformationConnectionBroken);
                else
                    Console.WriteLine(Resources.Apps.Execute.R.InformationAuthenticationFailed);

                m_ClosingConnection = true;
            }
        }

        private void OperationManager_ConnectionFailed(string ConnectionID)
        {
            if (!m_ClosingConnection)
            {
                Console.WriteLine();
                Console.WriteLine(Resources.Apps.Execute.R.InformationConnectionFailed);

                m_ClosingConnection = true;
            }
        }

        /// <summary>
        /// Runs the requested work only when the manager reports the user as authenticated.
        /// Otherwise it inspects the last authentication result, and of those results only
        /// UserNoLicenseFound prints anything.
        /// </summary>
        private void OperationManager_SystemReady(string ConnectionID)
        {
            if (m_OperationManager.AuthState == AuthenticationState.Authenticated)
            {
                if (m_IsRun)
                {
                    // InitRun must run first so that RunJob sees the resolved m_agentID or
                    // m_agentGroupID.
                    InitRun();
                    RunJob();
                }
                else
                    StopJob();
            }
            else
            {
                switch (m_OperationManager.LastAuthenticationResult)
                {
                    case AuthenticationResult.LicenseExceeded:

                        break;
                    case AuthenticationResult.ClientVersionIncorrect:

                        break;
                    case AuthenticationResult.UnableToRemoveCurrentSession:

                        break;
                    case AuthenticationResult.License_NotSet_CreateUser:

                        break;
                    case AuthenticationResult.License_NotSet_EditUser:

                        break;
                    case AuthenticationResult.License_NotSet_DeleteUser:

                        break;
                    case AuthenticationResult.UserNoLicenseFound:
                        Console.WriteLine("Please contact BrareRa AutoMate division to obtain a License Key.");
                        break;
                    case AuthenticationResult.NoAccess:

                        break;
                    case AuthenticationResult.Disabled:

                        break;
                    case AuthenticationResult.AuthenticationFailed:

                        break;
                    case AuthenticationResult.Authenticated:

                        break;
                    case AuthenticationResult.NotSet:

                        break;
                }
            }

            return;
        }

        /// <summary>
        /// Reports that the command was sent and releases the wait in CloseServerConnection.
        /// </summary>
        private void OperationManager_CommandLineFinished()
        {
            Console.WriteLine();
            Console.WriteLine(Resources.Apps.Execute.R.InformationCommandSent);

            m_ClosingConnection = true;

            return;
        }

        /// <summary>
        /// Lets the user pick one of several matching paths, numbered from 1 (for example, entry
        /// "2" of three paths selects paths[1]). A 5-second timer sets the closing flag when it
        /// elapses. With AutoReset at its default of true it keeps firing until it is disposed. "s"
        /// stops the timer, but only once, "a" aborts, and any other input must be a number in
        /// range.
        /// </summary>
        private void OperationManager_CommandLineNeedPathSelection(List<string> paths)
        {
            int i;
            bool validSelection = false;

            Console.WriteLine();
            Console.WriteLine("  " + Resources.Apps.Execute.R.InformationMultipleEntriesFound);

            for (int j = 0; j < paths.Count; j++)
                Console.WriteLine(string.Format("  {0,3}) \"{1}\"", j + 1, paths[j]));

            Console.WriteLine();
            Console.WriteLine("  " + Resources.Apps.Execute.R.InformationTimeoutWarning);

            System.Timers.Timer aTimer = new System.Timers.Timer(5000);
            aTimer.Elapsed += new System.Timers.ElapsedEventHandler(Timer_Elapsed);
            aTimer.Start();

            while (!validSelection)
            {
                Console.Write("  " + string.Format(Resources.Apps.Execute.R.InformationChooseOptions, paths.Count) + " ");

                string userEntry = Console.ReadLine().Trim();

                // After the timer has been disposed and set to null, a repeated "s" fails this
                // test and is reported as an incorrect entry.
                if (aTimer != null && userEntry.ToLower() == "s")
                {
                    aTimer.Dispose();
                    aTimer = null;

                    Console.WriteLine();
                    Console.WriteLine("  " + Resources.Apps.Execute.R.InformationTimerStopped);
                    Console.WriteLine();
                }
                else if (userEntry.ToLower() == "s")
                    Console.WriteLine("  " + Resources.Apps.Execute.R.ErrorMessageIncorrectEntry);
                else
                {
                    if (userEntry.ToLower() == "a")
                    {
                        Console.WriteLine();
                        Console.WriteLine("  " + Resources.Apps.Execute.R.ErrorMessageAborted);
                        Console.WriteLine();

                        m_ClosingConnection = true;

                        return;
                    }
                    else
                    {
                        // A non-number, or a number outside 1 to paths.Count, prints an error and
                        // the loop asks again.
                        if (int.TryParse(userEntry, out i))
                        {
                            if (i < 1 || i > paths.Count)
                                Console.WriteLine("  " + Resources.Apps.Execute.R.ErrorMessageIncorrectEntry);
                            else
                            {
                                // Replaces the command-line path with the chosen one, then
                                // resubmits through RunJob with that single path.
                                m_Path = paths[i - 1];
                                validSelection = true;

                                RunJob();
                            }
                        }
                        else
                            Console.WriteLine("  " + Resources.Apps.Execute.R.ErrorMessageIncorrectEntry);
                    }
                }
            }

            return;
        }

        /// <summary>
        /// Only the last entry of the message list is shown, and without the help hint, so the list
        /// must contain at least one entry.
        /// </summary>
        private void OperationManager_ReportErrorMessage(List<string> messageInfo)
        {
            Program.ErrorDisplay(messageInfo[messageInfo.Count - 1], false);
        }

        /// <summary>
        /// Sets the flag so the waiting thread closes the connection. Because this runs on a timer
        /// thread, it can fire while the prompt is still waiting for input.
        /// </summary>
        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            Console.WriteLine();
            Console.WriteLine("  " + Resources.Apps.Execute.R.ErrorMessageTimedOut);
            Console.WriteLine();

            m_ClosingConnection = true;
        }
    }
}
