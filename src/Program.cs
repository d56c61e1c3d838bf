/*
 * Parses key=value command-line arguments, checks them, and hands a run or stop request to
 * ExecutionController. Each setting may appear once, and a repeated key ends the program with an
 * error. Server, user, agent and item references are lowercased, while the password and path keep
 * their case. The controller's blocking calls keep Main alive until the server work has finished.
 */
using System;
using System.Collections.Generic;

// Additional namespaces
using System.Security.Principal;
using System.Net.Sockets;
using System.Timers;
using AutoMate.SMC.Managers;
using AutoMate.Constructs.v11;
using AutoMate.Resources.Apps.Execute;

namespace AutoMate.Execute
{
    /// <summary>
    /// Undefined is the value before any agent argument has been parsed, which is also the case for
    /// workflows that need no agent.
    /// </summary>
    internal enum AgentReferenceType
    {
        AgentID,
        AgentName,
        AgentGroupID,
        AgentGroupName,
        Undefined
    }

    /// <summary>
    /// NotSet is treated the same as Run by Main. CopyAsNew and Delete can be parsed but perform
    /// nothing.
    /// </summary>
    internal enum ExecuteAction
    {
        NotSet,
        Run,
        Stop,
        CopyAsNew,
        Delete
    }

    internal enum RunJobReferenceType
    {
        TaskID,
        TaskName,
        WorkflowID,
        WorkflowName,
        Undefined
    }

    /// <summary>
    /// taskid and workflowid set both this type and RunJobReferenceType, whereas the name keys set
    /// only the run type. So action=stop with taskname leaves this as Undefined.
    /// </summary>
    internal enum StopJobReferenceType
    {
        TaskID,
        TaskInstanceID,
        WorkflowID,
        WorkflowInstanceID,
        Undefined
    }

    class Program
    {
        /// <summary>
        /// With no arguments it prints a short hint, and a lone "help" or "?" prints the full
        /// usage. Otherwise every argument is parsed, then server, user and password are checked in
        /// that order before dispatching on the action.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine();
                Console.WriteLine(Resources.Apps.Execute.R.InformationalShowHelpUsage);

                return;
            }
            else
                if (args.Length == 1 && (args[0].Trim().ToLower() == "help" || args[0].Trim() == "?"))
                {
                    ShowHelp();

                    return;
                }

            string serverStr = string.Empty;
            string usernameStr = string.Empty;
            string passwordStr = string.Empty;
            string referenceStr = string.Empty;
            RunJobReferenceType runJobReferenceType = RunJobReferenceType.Undefined;
            StopJobReferenceType stopJobReferenceType = StopJobReferenceType.Undefined;
            string agentReferenceStr = string.Empty;
            AgentReferenceType agentReferenceType = AgentReferenceType.Undefined;
            string path = string.Empty;
            ExecuteAction executeAction = ExecuteAction.NotSet;

            for (int i = 0; i < args.Length; i++)
            {
                // Splits only at the first '=', so values may contain '='. Example: "pwd=a=b"
                // gives the key "pwd" and the value "a=b". An argument without '=' gets an empty
                // value.
                string[] values = args[i].Split(new char[] { '=' }, 2);

                if (values.Length < 2)
                    values = new string[] { values[0], string.Empty };

                // Keys are matched case-insensitively, and unknown keys are skipped silently since
                // the switch has no default case.
                switch (values[0].ToLower())
                {
                    // The repeat check tests for an empty string, so an empty first value such as
                    // "server=" does not block a later server argument.
                    case "server":
                        if (string.IsNullOrEmpty(serverStr))
                            serverStr = values[1].ToLower();
                        else
                        {
                            ErrorDisplay(Resources.Apps.Execute.R.ErrorMessageExtraServer, true);

                            return;
                        }

                        break;
                    case "user":
                        if (string.IsNullOrEmpty(usernameStr))
                            usernameStr = values[1].ToLower();
                        else
                        {
                            ErrorDisplay(Resources.Apps.Execute.R.ErrorMessageExtraUser, true);

                            return;
                        }

                        break;
                    case "pwd":
                        if (string.IsNullOrEmpty(passwordStr))
                            passwordStr = values[1];
                        else
                        {
                            ErrorDisplay(Resources.Apps.Execute.R.ErrorMessageExtraPassword, true);

                            return;
                        }

                        break;
                    // All four agent keys share agentReferenceStr, so only one agent or group can
                    // be given in total.
                    case "agentid":
                        if (string.IsNullOrEmpty(agentReferenceStr))
                        {
                            agentReferenceStr = values[1].ToLower();
                            agentReferenceType = AgentReferenceType.AgentID;
                        }
                        else
                        {
                            ErrorDisplay(Resources.Apps.Execute.R.ErrorMessageExtraAgent, true);

                            return;
                        }

                        break;
                    case "agentname":
                        if (string.IsNullOrEmpty(agentReferenceStr))
                        {
                            agentReferenceStr = values[1].ToLower();
                            agentReferenceType = AgentReferenceType.AgentName;
                        }
                        else
                        {
                            ErrorDisplay(Resources.Apps.Execute.R.ErrorMessageExtraAgent, true);

                            return;
                        }

                        break;
                    case "agentgroupid":
                        if (string.IsNullOrEmpty(agentReferenceStr))
                        {
                            agentReferenceStr = values[1].ToLower();
                            agentReferenceType = AgentReferenceType.AgentGroupID;
                        }
                        else
                        {
                            ErrorDisplay(Resources.Apps.Execute.R.ErrorMessageExtraAgent, true);

                            return;
                        }

                        break;
                    case "agentgroupname":
                        if (string.IsNullOrEmpty(agentReferenceStr))
                        {
                            agentReferenceStr = values[1].ToLower();
                            agentReferenceType = AgentReferenceType.AgentGroupName;
                        }
                        else
                        {
                            ErrorDisplay(Resources.Apps.Execute.R.ErrorMessageExtraAgent, true);

                            return;
                        }

                        break;
                    // All six item keys share referenceStr, so exactly one task, workflow or
                    // instance reference is accepted.
                    case "taskname":
                        if (string.IsNullOrEmpty(referenceStr))
                        {
                            referenceStr = values[1].ToLower();
                            runJobReferenceType = RunJobReferenceType.TaskName;
                        }
                        else
                        {
                            ErrorDisplay(Resources.Apps.Execute.R.ErrorMessageExtraItem, true);

                            return;
                        }

                        break;
                    case "taskid":
                        if (string.IsNullOrEmpty(referenceStr))
                        {
                            referenceStr = values[1].ToLower();
                            runJobReferenceType = RunJobReferenceType.TaskID;
                            stopJobReferenceType = StopJobReferenceType.TaskID;
                        }
                        else
                        {
                            ErrorDisplay(Resources.Apps.Execute.R.ErrorMessageExtraItem, true);

                            return;
                        }

                        break;
                    // Instance IDs only set the stop type, so using them with a run action leaves
                    // the run type Undefined.
                    case "taskinstanceid":
                        if (string.IsNullOrEmpty(referenceStr))
                        {
                            referenceStr = values[1].ToLower();
                            stopJobReferenceType = StopJobReferenceType.TaskInstanceID;
                        }
                        else
                        {
                            ErrorDisplay(Resources.Apps.Execute.R.ErrorMessageExtraItem, true);

                            return;
                        }

                        break;
                    case "workflowname":
                        if (string.IsNullOrEmpty(referenceStr))
                        {
                            referenceStr = values[1].ToLower();
                            runJobReferenceType = RunJobReferenceType.WorkflowName;
                        }
                        else
                        {
                            ErrorDisplay(Resources.Apps.Execute.R.ErrorMessageExtraItem, true);

                            return;
                        }

                        break;
                    case "workflowid":
                        if (string.IsNullOrEmpty(referenceStr))
                        {
                            referenceStr = values[1].ToLower();
                            runJobReferenceType = RunJobReferenceType.WorkflowID;
                            stopJobReferenceType = StopJobReferenceType.WorkflowID;
                        }
                        else
                        {
                            ErrorDisplay(Resources.Apps.Execute.R.ErrorMessageExtraItem, true);

                            return;
                        }

                        break;
                    case "workflowinstanceid":
                        if (string.IsNullOrEmpty(referenceStr))
                        {
                            referenceStr = values[1].ToLower();
                            stopJobReferenceType = StopJobReferenceType.WorkflowInstanceID;
                        }
                        else
                        {
                            ErrorDisplay(Resources.Apps.Execute.R.ErrorMessageExtraItem, true);

                            return;
                        }

                        break;
                    case "path":
                        if (string.IsNullOrEmpty(path))
                            path = values[1];
                        else
                        {
                            ErrorDisplay(Resources.Apps.Execute.R.ErrorMessageExtraPath, true);

                            return;
                        }

                        break;
                    // Action words are matched case-insensitively. "create" maps to CopyAsNew.
                    case "action":
                        if (executeAction == ExecuteAction.NotSet)
                        {
                            if (values[1].ToLower() == "stop")
                                executeAction = ExecuteAction.Stop;
                            else if (values[1].ToLower() == "run")
                                executeAction = ExecuteAction.Run;
                            else if (values[1].ToLower() == "create")
                                executeAction = ExecuteAction.CopyAsNew;
                            else if (values[1].ToLower() == "delete")
                                executeAction = ExecuteAction.Delete;
                            else
                            {
                                ErrorDisplay(Resources.Apps.Execute.R.ErrorMessageInvalidAction, true);

                                return;
                            }
                        }
                        else
                        {
                            ErrorDisplay(Resources.Apps.Execute.R.ErrorMessageExtraAction, true);

                            return;
                        }

                        break;
                }
            }

            // Only the first missing credential is reported. Because each check is an else branch,
            // nothing runs unless all three are present.
            if (string.IsNullOrEmpty(serverStr))
                ErrorDisplay(Resources.Apps.Execute.R.ErrorMessageNoServer, true);
            else
            if (string.IsNullOrEmpty(usernameStr))
                ErrorDisplay(Resources.Apps.Execute.R.ErrorMessageNoUser, true);
            else
            if (string.IsNullOrEmpty(passwordStr))
                ErrorDisplay(Resources.Apps.Execute.R.ErrorMessageNoPassword, true);
            else
            {
                switch (executeAction)
                {
                    case ExecuteAction.NotSet:
                    case ExecuteAction.Run:
                        // Tasks must name an agent or group, while workflows may run without one.
                        if (string.IsNullOrEmpty(referenceStr))
                            ErrorDisplay(Resources.Apps.Execute.R.ErrorMessageNoItem, true);
                        else
                        if ((runJobReferenceType == RunJobReferenceType.TaskID || runJobReferenceType == RunJobReferenceType.TaskName) && string.IsNullOrEmpty(agentReferenceStr))
                            ErrorDisplay(Resources.Apps.Execute.R.ErrorMessageNoAgent, true);
                        else
                        {
                            ExecutionController executionClass = new ExecutionController(serverStr, usernameStr, passwordStr);

                            executionClass.ExecuteRunJob(referenceStr, runJobReferenceType, agentReferenceStr, agentReferenceType, path);
                        }

                        break;
                    // Stopping requires only a reference. A reference given only as a name leaves
                    // the stop type Undefined, and the controller then stops nothing.
                    case ExecuteAction.Stop:
                        if (string.IsNullOrEmpty(referenceStr))
                            ErrorDisplay(Resources.Apps.Execute.R.ErrorMessageNoItemIdOrInstanceID, true);
                        else
                        {
                            ExecutionController executionClass = new ExecutionController(serverStr, usernameStr, passwordStr);

                            executionClass.ExecuteStopJob(referenceStr, stopJobReferenceType);
                        }

                        break;
                    case ExecuteAction.CopyAsNew:
                        break;
                    case ExecuteAction.Delete:
                        break;
                }
            }
        }

        /// <summary>
        /// Prints the full usage text. The labels come from the resource class R, with a few
        /// literal key names and examples.
        /// </summary>
        private static void ShowHelp()
        {
            Console.WriteLine();
            Console.WriteLine("   " + R.UsageTitle);
            Console.WriteLine("     >AMExecute.exe server=<server[:port]> user=<username> pwd=<password> taskname=<name>|taskid=<id>|workflowname=<name>|workflowid=<id> [agentname=<agentname>|agentid=<agentid>|agentgroupname=<agentgroupname>|agentgroupid=<agentgroupid>] [path] [action=run|stop]");
            Console.WriteLine();
            Console.WriteLine("   <server[:port]>  " + string.Format(R.UsageServerStringFormat, R.CommonPort));
            Console.WriteLine("   <username>       " + R.UsageUserStringFormat);
            Console.WriteLine("   <password>       " + R.UsagePasswordStringFormat);
            Console.WriteLine();
            Console.WriteLine("   " + R.UsageRequired + " - taskname, taskid, workflowname, " + R.CommonOr + " workflowid");
            Console.WriteLine("   " + R.UsageRequiredForTasks + " - agentid, agentname, agentgroupid, " + R.CommonOr + " agentgroupname");
            Console.WriteLine();
            Console.WriteLine("   'action' " + R.UsageNotSpecified + " 'run'");

            Console.WriteLine();
            Console.WriteLine("   " + R.UsageNonUniqueInfo);
            Console.WriteLine("      " + R.InfoTaskBaseDir + " \"\\Task\"");
            Console.WriteLine("      " + R.InfoWorkflowBaseDir + " \"\\Workflow\"");
            Console.WriteLine("   " + R.InfoNonUniquePrompt);
            Console.WriteLine();
            Console.WriteLine("   " + R.InfoNote);
            Console.WriteLine("      e.g. taskname=\"word1 word2\"");

            return;
        }

        /// <summary>
        /// Prints a blank line and the message. When showHelpInfo is true it also adds the short
        /// hint on how to get usage help, which is what argument errors pass.
        /// </summary>
        internal static void ErrorDisplay(string message, bool showHelpInfo)
        {
            Console.WriteLine();
            Console.WriteLine(message);

            if (showHelpInfo)
            {
                Console.WriteLine();
                Console.WriteLine(Resources.Apps.Execute.R.InformationalShowHelpUsage);
            }

            return;
        }
    }
}
