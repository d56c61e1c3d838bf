using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace AutoMate.Execute.Tests
{
    // A program of the build output, started with dotnet, and what it prints.
    internal sealed class Proc : IDisposable
    {
        private readonly Process m_Process;
        /// <summary>
        /// Lines arrive on the output event's thread while the test thread reads, so every access
        /// takes a lock on this builder.
        /// </summary>
        private readonly StringBuilder m_Output = new StringBuilder();

        internal Proc(string program, params string[] args)
        {
            // Stdin is redirected so tests can answer prompts, and stdout so it can be collected;
            // stderr is left alone.
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            // ArgumentList passes each argument whole, so a value with spaces such as
            // 'agentname=build agent' stays one argument.
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));

            foreach (string arg in args)
                info.ArgumentList.Add(arg);

            m_Process = Process.Start(info);
            // The handler is attached before BeginOutputReadLine starts reading, so no line is
            // missed.
            m_Process.OutputDataReceived += new DataReceivedEventHandler(Process_OutputDataReceived);
            m_Process.BeginOutputReadLine();

            return;
        }

        internal string Output
        {
            // Returns a snapshot, since the text can grow between two reads.
            get { lock (m_Output) return m_Output.ToString(); }
        }

        // Waits until the text is printed after the first 'from' characters, and returns what was printed after them.
        internal string WaitFor(string text, int from = 0)
        {
            // Polls every 20 ms up to 750 times, about 15 seconds. Searching from 'from' ignores
            // earlier text; for example, from = Mark skips lines the server printed for other
            // tests. On timeout the Assert below fails the test.
            for (int i = 0; i < 750 && Output.IndexOf(text, from) < 0; i++)
                Thread.Sleep(20);

            Assert.Contains(text, Output.Substring(from));

            // Read again after the assert, so any text printed since is included too.
            return Output.Substring(from);
        }

        internal void Type(string input)
        {
            // The input is written as given, with no newline added, so callers end each answer
            // with '\n'. Flush sends it at once, which matters for answers typed while the program
            // runs.
            m_Process.StandardInput.Write(input);
            m_Process.StandardInput.Flush();

            return;
        }

        internal string End()
        {
            // The wait is bounded so that a program stuck at a prompt fails the test, with its
            // output in the message, instead of hanging.
            Assert.True(m_Process.WaitForExit(20000), "Still running after printing: " + Output);
            // Only the parameterless wait ensures the asynchronous output events have been
            // handled, so Output is complete after it.
            m_Process.WaitForExit();

            return Output;
        }

        public void Dispose()
        {
            // Stops a program that still runs, such as the server, or AMExecute after a failed
            // assert.
            m_Process.Kill();
            m_Process.WaitForExit();

            return;
        }

        private void Process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // A null Data marks the end of the stream and adds nothing.
            if (e.Data != null)
                lock (m_Output)
                    m_Output.AppendLine(e.Data);

            return;
        }
    }

    // The stand-in AutoMate server on a free loopback port, with its sample data.
    public sealed class ServerFixture : IDisposable
    {
        internal readonly string Address;
        internal readonly Proc Server;

        public ServerFixture()
        {
            // Port 0 lets the system pick a free loopback port. The listener is stopped at once so
            // the server can bind that port itself.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Address = "127.0.0.1:" + port;
            // The arguments follow the server's Main: the port, then the data file from the test
            // output directory.
            Server = new Proc("AutoMateServer", port.ToString(), Path.Combine(AppContext.BaseDirectory, "sample.dat"));
            // Waits for the line the server prints once it listens, so no test connects before it
            // accepts.
            Server.WaitFor("listening");

            return;
        }

        public void Dispose()
        {
            Server.Dispose();

            return;
        }
    }

    /// <summary>
    /// xUnit builds one ServerFixture for this class, so all its tests share one server and its
    /// list of running instances. Tests of one class run one at a time, which Mark relies on.
    /// </summary>
    public class JobTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// GetString gives null for a name that is not among the resources, which
        /// Trouble_IsReported uses to fall back to a literal text.
        /// </summary>
        private static readonly ResourceManager R = new ResourceManager("AutoMate.Resources.Apps.Execute.R", Assembly.Load("AMExecute"));

        private readonly ServerFixture m_Fixture;

        public JobTests(ServerFixture fixture)
        {
            m_Fixture = fixture;

            return;
        }

        /// <summary>
        /// Passed as 'from' to WaitFor, so only what the server prints afterwards is searched.
        /// </summary>
        private int Mark
        {
            get { return m_Fixture.Server.Output.Length; }
        }

        // Runs AMExecute with these arguments alone, types the input, and returns what it printed.
        private static string AMExecute(string input, params string[] args)
        {
            // If End's assert fails, the using block kills the still-running process.
            using (Proc amExecute = new Proc("AMExecute", args))
            {
                // All input is typed before AMExecute asks for it and is read when a prompt comes.
                // Empty input leaves a prompt unanswered.
                amExecute.Type(input);

                return amExecute.End();
            }
        }

        // The arguments, after those that log in to the fixture's server as the sample user.
        private string[] Login(params string[] args)
        {
            return new string[] { "server=" + m_Fixture.Address, "user=admin", "pwd=secret" }.Concat(args).ToArray();
        }

        private string Run(string input, params string[] args)
        {
            return AMExecute(input, Login(args));
        }

        // Runs AMExecute, checks that it sent the command and that the server started what was expected, and returns the instance ID.
        private string AssertStarted(string started, params string[] args)
        {
            // Marked before the run, so an older 'Started' line with the same text can't satisfy
            // the wait.
            int mark = Mark;

            Assert.Contains(R.GetString("InformationCommandSent"), Run("", args));

            // Captures what follows 'instance' on the server's line 'Started <kind> '<name>' in
            // <folder><target>, instance <id>'. An empty 'started' matches the first start after
            // the mark, and no match gives an empty string.
            return Regex.Match(m_Fixture.Server.WaitFor("Started " + started, mark), Regex.Escape("Started " + started) + ".*instance (\\S+)").Groups[1].Value;
        }

        [Fact]
        public void NoArguments_PrintsTheHintToAskForHelp()
        {
            // With no arguments, the hint is the whole output.
            Assert.Equal(R.GetString("InformationalShowHelpUsage"), AMExecute("").Trim());
        }

        [Fact]
        public void Help_PrintsTheUsageWithTheDefaultPort()
        {
            Assert.Contains(string.Format(R.GetString("UsageServerStringFormat"), 9708), AMExecute("", "help"));
        }

        /// <summary>
        /// Each case is one faulty command line. An agent given in two forms (agentid,
        /// agentgroupname) counts as extra, as does an item given as taskid and workflowname.
        /// 'action=stop' without an item or instance ID is refused too.
        /// </summary>
        [Theory]
        [InlineData("ErrorMessageExtraServer", "server=a", "server=b")]
        [InlineData("ErrorMessageExtraUser", "user=a", "user=b")]
        [InlineData("ErrorMessageExtraPassword", "pwd=a", "pwd=b")]
        [InlineData("ErrorMessageExtraAgent", "agentid=a1", "agentgroupname=b")]
        [InlineData("ErrorMessageExtraItem", "taskid=t1", "workflowname=b")]
        [InlineData("ErrorMessageExtraPath", "path=a", "path=b")]
        [InlineData("ErrorMessageExtraAction", "action=run", "action=stop")]
        [InlineData("ErrorMessageInvalidAction", "action=go")]
        [InlineData("ErrorMessageNoServer", "user=a", "pwd=b", "taskid=t3")]
        [InlineData("ErrorMessageNoUser", "server=a", "pwd=b", "taskid=t3")]
        [InlineData("ErrorMessageNoPassword", "server=a", "user=a", "taskid=t3")]
        [InlineData("ErrorMessageNoItem", "server=a", "user=a", "pwd=b", "agentid=a1")]
        [InlineData("ErrorMessageNoAgent", "server=a", "user=a", "pwd=b", "taskname=backup")]
        [InlineData("ErrorMessageNoItemIdOrInstanceID", "server=a", "user=a", "pwd=b", "action=stop")]
        public void BadCommandLines_AreRefusedWithTheirMessageAndTheHelpHint(string message, params string[] args)
        {
            string output = AMExecute("", args);

            Assert.Contains(R.GetString(message), output);
            // The message may appear anywhere, but the hint must be the last thing printed.
            Assert.EndsWith(R.GetString("InformationalShowHelpUsage"), output.Trim());
        }

        /// <summary>
        /// Names match regardless of case: 'build agent' finds Build Agent, and the server matches
        /// 'BACKUP' to Backup. The server takes agent IDs only, so agentname must be resolved to an
        /// ID first.
        /// </summary>
        [Theory]
        [InlineData("taskid=t3", "agentname=build agent", "Build Agent")]
        [InlineData("taskname=BACKUP", "agentid=a2", "Test Agent")]
        public void RunTask_StartsItOnTheAgent(string task, string agent, string agentName)
        {
            AssertStarted("task 'Backup' in \\Task on agent '" + agentName + "'", task, agent);
        }

        /// <summary>
        /// An agent group, given by ID or by name, shows on the server's line as 'on agent group'.
        /// </summary>
        [Theory]
        [InlineData("taskid=t3", "agentgroupid=g1")]
        [InlineData("taskname=backup", "agentgroupname=All Agents")]
        public void RunTask_StartsItOnTheAgentGroup(string task, string agentGroup)
        {
            AssertStarted("task 'Backup' in \\Task on agent group 'All Agents'", task, agentGroup);
        }

        [Fact]
        public void NameInSeveralFolders_ListsThemAndRunsTheOneChosen()
        {
            int mark = Mark;
            // 'Daily Report' exists in two folders; '2' picks the second one listed, the listing
            // numbering from 1 with \Task\Reports first.
            string output = Run("2\n", "taskname=daily report", "agentid=a1");

            Assert.Contains("1) \"\\Task\\Reports\"", output);
            Assert.Contains(R.GetString("InformationCommandSent"), output);
            m_Fixture.Server.WaitFor("Started task 'Daily Report' in \\Task\\Archive", mark);
        }

        [Fact]
        public void FolderChoice_RefusesWrongEntries_AndTheTimerStopsOnS()
        {
            int mark = Mark;

            using (Proc amExecute = new Proc("AMExecute", Login("taskname=daily report", "agentid=a1")))
            {
                // The timeout warning comes with the folder prompt, so typing starts only once the
                // prompt is up.
                amExecute.WaitFor(R.GetString("InformationTimeoutWarning"));
                // Of these four entries, 'x' and '0' are not on the list and one 's' stops the
                // timer; exactly three refusals are expected.
                amExecute.Type("x\n0\ns\ns\n");
                amExecute.WaitFor(R.GetString("InformationTimerStopped"));
                // Waits 5.5 s with the timer stopped; no timeout message may follow before '1'
                // picks \Task\Reports.
                Thread.Sleep(5500);
                amExecute.Type("1\n");
                string output = amExecute.End();

                Assert.Equal(3, Regex.Matches(output, Regex.Escape(R.GetString("ErrorMessageIncorrectEntry"))).Count);
                Assert.DoesNotContain(R.GetString("ErrorMessageTimedOut"), output);
            }

            m_Fixture.Server.WaitFor("Started task 'Daily Report' in \\Task\\Reports", mark);
        }

        /// <summary>
        /// 'a' aborts the prompt. Empty input leaves it unanswered until it times out, which must
        /// happen within End's 20 seconds. Either way the server may print no 'Started' after the
        /// mark.
        /// </summary>
        [Theory]
        [InlineData("a\n", "ErrorMessageAborted")]
        [InlineData("", "ErrorMessageTimedOut")]
        public void FolderChoice_AbortedOrTimedOut_RunsNothing(string input, string message)
        {
            int mark = Mark;

            Assert.Contains(R.GetString(message), Run(input, "taskname=daily report", "agentid=a1"));
            Assert.DoesNotContain("Started", m_Fixture.Server.Output.Substring(mark));
        }

        /// <summary>
        /// Workflows run without a target, so the folder is directly followed by the comma on the
        /// server's line. The comma keeps '\Workflow' from also matching '\Workflow\Old'. The third
        /// case adds a bare 'path' beside an ID and still runs \Workflow.
        /// </summary>
        [Theory]
        [InlineData("workflow 'Nightly' in \\Workflow,", "workflowid=w1")]
        [InlineData("workflow 'Nightly' in \\Workflow\\Old,", "workflowname=nightly", "path=\\Workflow\\Old")]
        [InlineData("workflow 'Nightly' in \\Workflow,", "workflowid=w1", "path")]
        public void RunWorkflow_StartsIt(string started, params string[] args)
        {
            AssertStarted(started, args);
        }

        [Theory]
        [InlineData("task", "taskid=t3", "taskid=t1")]
        [InlineData("workflow", "workflowid=w1", "workflowid=w2")]
        public void StopByID_StopsEveryRunningInstanceOfItAndNoOther(string kind, string item, string otherItem)
        {
            // The item is started twice and another item once, all on agent a1, before it is
            // stopped by ID.
            string first = AssertStarted(kind, item, "agentid=a1");
            string other = AssertStarted(kind, otherItem, "agentid=a1");
            string second = AssertStarted(kind, item, "agentid=a1");
            int mark = Mark;

            Assert.Contains(R.GetString("InformationCommandSent"), Run("", "action=stop", item));

            // After the mark, the second instance's ID can only appear in a 'Stopped' line. The
            // asserts then need the first stopped too and the other item untouched.
            string stopped = m_Fixture.Server.WaitFor(second, mark);

            Assert.Contains("Stopped " + kind, stopped);
            Assert.Contains(first, stopped);
            Assert.DoesNotContain(other, stopped);
        }

        [Theory]
        [InlineData("taskinstanceid", "taskid=t3")]
        [InlineData("workflowinstanceid", "workflowid=w1")]
        public void StopByInstanceID_StopsThatInstance(string parameter, string item)
        {
            // An empty 'started' takes the first start after the mark, whatever its text.
            string instance = AssertStarted("", item, "agentid=a1");
            int mark = Mark;

            Assert.Contains(R.GetString("InformationCommandSent"), Run("", "action=stop", parameter + "=" + instance));
            Assert.Contains("Stopped", m_Fixture.Server.WaitFor(instance, mark));
        }

        /// <summary>
        /// The last three texts are server replies passed on as they are; GetString gives null for
        /// them, so the text itself is used. Format puts 'zz' into the unresolved-agent message,
        /// and the other texts have no placeholder. 'taskname=a=b' shows that a value keeps the '='
        /// after the first.
        /// </summary>
        [Theory]
        [InlineData("InformationAuthenticationFailed", "pwd=wrong", "workflowid=w1")]
        [InlineData("ErrorMessageNonResolvedAgentStringFormat", "pwd=secret", "taskid=t3", "agentid=zz")]
        [InlineData("The task 't9' was not found.", "pwd=secret", "taskid=t9", "agentid=a1")]
        [InlineData("The task 'a=b' was not found.", "pwd=secret", "taskname=a=b", "agentid=a1")]
        [InlineData("No task instance 'x' is executing.", "pwd=secret", "action=stop", "taskinstanceid=x")]
        public void Trouble_IsReported(string message, params string[] args)
        {
            // The login is built here without the password, since each case supplies its own.
            string output = AMExecute("", new string[] { "server=" + m_Fixture.Address, "user=admin" }.Concat(args).ToArray());

            Assert.Contains(string.Format(R.GetString(message) ?? message, "zz"), output);
        }

        [Fact]
        public void ServerGone_IsReportedAsBrokenThenAsFailed()
        {
            // A server of its own, which this test can stop without affecting the shared one.
            ServerFixture gone = new ServerFixture();
            string[] args = { "server=" + gone.Address, "user=admin", "pwd=secret", "taskname=daily report", "agentid=a1" };

            using (gone)
            using (Proc amExecute = new Proc("AMExecute", args))
            {
                amExecute.WaitFor(R.GetString("InformationTimeoutWarning"));
                // The server is stopped while AMExecute waits at the folder prompt. The answer
                // then sends RUN over the dropped connection, which must be reported as broken.
                gone.Dispose();
                amExecute.Type("1\n");

                Assert.Contains(R.GetString("InformationConnectionBroken"), amExecute.End());
            }

            // Nothing listens at that address any more, so a new run must fail to connect at all.
            Assert.Contains(R.GetString("InformationConnectionFailed"), AMExecute("", args));
        }
    }
}
