// Stand-in for the AutoMate client library's OperationManager: it talks to the stand-in AutoMate
// server (stubs/AutoMateServer) over TCP, one tab-separated line a request and one a reply, and
// raises its events on a background thread that does not keep the process alive.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using AutoMate.Constructs.v11;
using AutoMate.Messages.WCF;

namespace AutoMate.SMC.Managers
{
    public enum UIInterfaceType
    {
        Console
    }

    public class OperationManagerBase
    {
        public delegate void ConnectionFailedDelegate(string ConnectionID);
        public delegate void ConnectionBrokenDelegate(string ConnectionID);
        public delegate void UserNotAuthenticatedDelegate(string ConnectionID);

        public event ConnectionFailedDelegate ConnectionFailed;
        public event ConnectionBrokenDelegate ConnectionBroken;
        public event UserNotAuthenticatedDelegate UserNotAuthenticated;

        private TcpClient m_Client;
        private StreamReader m_Reader;
        private StreamWriter m_Writer;
        private volatile bool m_Closed = true;

        public string CurrentConnection { get; private set; }

        // Connects to host[:port], port 9708 where none is given; raises ConnectionFailed where nothing answers.
        protected bool Open(string hostAndPort)
        {
            string[] parts = hostAndPort.Split(':');

            CurrentConnection = Guid.NewGuid().ToString();

            try
            {
                m_Client = new TcpClient(parts[0], parts.Length > 1 ? int.Parse(parts[1]) : 9708);
                m_Reader = new StreamReader(m_Client.GetStream());
                m_Writer = new StreamWriter(m_Client.GetStream()) { AutoFlush = true };
                m_Closed = false;
            }
            catch (Exception)
            {
                ConnectionFailed?.Invoke(CurrentConnection);
            }

            return !m_Closed;
        }

        // Sends one request and returns the fields of the reply: null where the connection is closed or lost.
        protected string[] Request(params string[] fields)
        {
            if (m_Closed)
                return null;

            try
            {
                m_Writer.WriteLine(string.Join("\t", fields));

                string reply = m_Reader.ReadLine();

                if (reply != null)
                    return reply.Split('\t');
            }
            catch (Exception)
            {
            }

            Broken();

            return null;
        }

        protected void RaiseUserNotAuthenticated()
        {
            UserNotAuthenticated?.Invoke(CurrentConnection);

            return;
        }

        // Closes a connection that the server dropped, and raises ConnectionBroken unless it was closed already.
        protected void Broken()
        {
            if (!m_Closed)
            {
                CloseConnection(CurrentConnection);
                ConnectionBroken?.Invoke(CurrentConnection);
            }

            return;
        }

        public void CloseConnection(string ConnectionID)
        {
            m_Closed = true;
            m_Client?.Close();

            return;
        }
    }

    public class OperationManager : OperationManagerBase
    {
        public delegate void SystemReadyDelegate(string ConnectionID);
        public delegate void CommandLineFinishedDelegate();
        public delegate void CommandLineNeedPathSelectionDelegate(List<string> paths);
        public delegate void ReportErrorMessageDelegate(List<string> messageInfo);

        public event SystemReadyDelegate SystemReady;
        public event CommandLineFinishedDelegate CommandLineFinished;
        public event CommandLineNeedPathSelectionDelegate CommandLineNeedPathSelection;
        public event ReportErrorMessageDelegate ReportErrorMessage;

        public AuthenticationState AuthState { get; private set; }
        public AuthenticationResult LastAuthenticationResult { get; private set; }
        public List<AgentConstruct> Agents { get; private set; }
        public List<AgentGroupConstruct> AgentGroups { get; private set; }

        public OperationManager(UIInterfaceType interfaceType)
        {
            Init();

            return;
        }

        public void Init()
        {
            AuthState = AuthenticationState.NotAuthenticated;
            LastAuthenticationResult = AuthenticationResult.NotSet;
            Agents = new List<AgentConstruct>();
            AgentGroups = new List<AgentGroupConstruct>();

            return;
        }

        // Returns at once: a background thread connects, logs in and raises the events.
        public void CreateAndOpenNewConnection(string hostAndPort, string userName, string password)
        {
            Thread thread = new Thread(() => Connect(hostAndPort, userName, password));
            thread.IsBackground = true;
            thread.Start();

            return;
        }

        private void Connect(string hostAndPort, string userName, string password)
        {
            string[] reply;

            if (!Open(hostAndPort) || (reply = Request("LOGIN", userName, password)) == null)
                return;

            LastAuthenticationResult = Enum.Parse<AuthenticationResult>(reply[0]);

            if (LastAuthenticationResult == AuthenticationResult.Authenticated)
                AuthState = AuthenticationState.Authenticated;
            else
                RaiseUserNotAuthenticated();

            SystemReady?.Invoke(CurrentConnection);

            if (AuthState != AuthenticationState.Authenticated)
                Broken();

            return;
        }

        public void SyncAgents()
        {
            string[] agents = Request("AGENTS");
            string[] groups = Request("GROUPS");

            if (agents != null && groups != null)
            {
                Agents = Pairs(agents).Select(p => new AgentConstruct { ID = p[0], Name = p[1] }).ToList();
                AgentGroups = Pairs(groups).Select(p => new AgentGroupConstruct { ID = p[0], Name = p[1] }).ToList();
            }

            return;
        }

        public void RunTasksByIDsOnAgents(List<string> taskIDs, List<string> agentIDs, List<string> agentGroupIDs)
        {
            Run("task", "id", taskIDs, new List<string>(), agentIDs, agentGroupIDs);

            return;
        }

        public void RunTasksByNamesOnAgents(List<string> taskNames, List<string> agentIDs, List<string> agentGroupIDs, List<string> folders)
        {
            Run("task", "name", taskNames, folders, agentIDs, agentGroupIDs);

            return;
        }

        public void RunWorkflowsByIDs(ArrayList workflowIDs)
        {
            Run("workflow", "id", workflowIDs, new List<string>(), null, null);

            return;
        }

        public void RunWorkflowsByNames(ArrayList workflowNames, ArrayList folders)
        {
            Run("workflow", "name", workflowNames, folders, null, null);

            return;
        }

        // Asks the server to run each item, on each agent and group where it is a task; stops at a folder choice.
        private void Run(string kind, string by, IList items, IList folders, List<string> agentIDs, List<string> agentGroupIDs)
        {
            List<string[]> targets = new List<string[]>();

            if (agentIDs == null)
                targets.Add(new string[] { "", "" });
            else
            {
                targets.AddRange(agentIDs.Select(a => new string[] { "agent", a }));
                targets.AddRange(agentGroupIDs.Select(g => new string[] { "group", g }));
            }

            for (int i = 0; i < items.Count; i++)
                foreach (string[] target in targets)
                {
                    string folder = i < folders.Count ? (string)folders[i] : "";
                    string[] reply = Request("RUN", kind, by, (string)items[i], folder, target[0], target[1]);

                    if (reply == null)
                        return;

                    if (reply[0] == "PATHS")
                    {
                        CommandLineNeedPathSelection?.Invoke(reply.Skip(1).ToList());

                        return;
                    }

                    ReportIfError(reply);
                }

            CommandLineFinished?.Invoke();

            return;
        }

        public List<RunningWorkflowItemInstanceInfo> QueryCurrentlyExecutingInstances(ServerInfoTypes type)
        {
            bool task = type == ServerInfoTypes.Task;
            string[] reply = Request("QUERY", type.ToString().ToLower());

            return Pairs(reply ?? new string[] { "OK" }).Select(p => new RunningWorkflowItemInstanceInfo
            {
                Status = WorkFlowItemExecutionStatus.Executing,
                ConstructType = task ? ConstructType.Task : ConstructType.WorkFlow,
                WorkflowItemID = task ? p[0] : null,
                WorkflowItemInstanceID = task ? p[1] : null,
                WorkflowID = task ? null : p[0],
                WorkflowInstanceID = task ? null : p[1]
            }).ToList();
        }

        public void StopObjectExecution(RunningWorkflowItemInstanceInfo instance)
        {
            bool task = instance.ConstructType == ConstructType.Task;
            string[] reply = Request("STOP", instance.ConstructType.ToString().ToLower(), task ? instance.WorkflowItemInstanceID : instance.WorkflowInstanceID);

            if (reply != null)
                ReportIfError(reply);

            return;
        }

        private void ReportIfError(string[] reply)
        {
            if (reply[0] == "ERROR")
                ReportErrorMessage?.Invoke(reply.Skip(1).ToList());

            return;
        }

        // The fields after the reply's first, two by two.
        private static IEnumerable<string[]> Pairs(string[] reply)
        {
            for (int i = 1; i + 1 < reply.Length; i += 2)
                yield return new string[] { reply[i], reply[i + 1] };
        }
    }
}
