// Stand-in for the AutoMate server, which is the maker's and cannot be had: it serves the stand-in
// client library (stubs/AutoMate.SMC) on 127.0.0.1, one tab-separated line a request and one a reply,
// from the users, agents, agent groups, tasks and workflows of a plain data file. It runs nothing:
// an instance is a record that stays executing until it is stopped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace AutoMateServer
{
    class Program
    {
        // The data file's lines: kind, then its fields (user: name, password; agent and group: ID, name;
        // task and workflow: ID, folder, name).
        private static List<string[]> m_Items;

        // The executing instances: kind, instance ID, item ID, name, folder, agent or group.
        private static readonly List<string[]> m_Instances = new List<string[]>();

        static void Main(string[] args)
        {
            m_Items = File.ReadAllLines(args[1])
                .Where(l => l.Trim().Length > 0 && !l.StartsWith("#"))
                .Select(l => l.Split('|').Select(f => f.Trim()).ToArray())
                .ToList();

            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();

            Console.WriteLine("AutoMateServer listening on 127.0.0.1:" + args[0]);

            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Thread thread = new Thread(() => Serve(client));
                thread.IsBackground = true;
                thread.Start();
            }
        }

        // Logs the user in, then answers requests until the client goes; a refused login closes the connection.
        private static void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    StreamReader reader = new StreamReader(client.GetStream());
                    StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                    string[] login = (reader.ReadLine() ?? "").Split('\t');
                    bool authenticated = login.Length == 3 && login[0] == "LOGIN" && Items("user").Any(u => Same(u[1], login[1]) && u[2] == login[2]);
                    string line;

                    writer.WriteLine(authenticated ? "Authenticated" : "AuthenticationFailed");

                    while (authenticated && (line = reader.ReadLine()) != null)
                        lock (m_Instances)
                            writer.WriteLine(Answer(line.Split('\t')));
                }
                catch (IOException)
                {
                }
            }

            return;
        }

        private static string Answer(string[] request)
        {
            switch (request[0])
            {
                case "AGENTS":
                case "GROUPS":
                    return "OK" + Fields(Items(request[0] == "AGENTS" ? "agent" : "group").SelectMany(a => new string[] { a[1], a[2] }));
                case "RUN":
                    return Run(request[1], request[2], request[3], request[4], request[5], request[6]);
                case "QUERY":
                    return "OK" + Fields(m_Instances.Where(i => i[0] == request[1]).SelectMany(i => new string[] { i[2], i[1] }));
                case "STOP":
                    string[] instance = m_Instances.FirstOrDefault(i => i[0] == request[1] && Same(i[1], request[2]));

                    if (instance == null)
                        return "ERROR\tNo " + request[1] + " instance '" + request[2] + "' is executing.";

                    m_Instances.Remove(instance);
                    Print("Stopped", instance);

                    return "OK";
            }

            return "ERROR\tUnknown request '" + request[0] + "'.";
        }

        // Runs a task (on an agent or a group) or a workflow, by ID or by name; with several of that name
        // and no folder, answers with their folders.
        private static string Run(string kind, string by, string key, string folder, string targetKind, string targetID)
        {
            List<string[]> found = Items(kind).Where(t => by == "id" ? Same(t[1], key) : Same(t[3], key) && (folder == "" || Same(t[2], folder))).ToList();
            string target = "";

            if (found.Count == 0)
                return "ERROR\tThe " + kind + " '" + key + "' was not found.";

            if (found.Count > 1)
                return "PATHS" + Fields(found.Select(t => t[2]));

            if (targetKind != "")
            {
                string[] agent = Items(targetKind).FirstOrDefault(a => Same(a[1], targetID));

                if (agent == null)
                    return "ERROR\tThe " + targetKind + " '" + targetID + "' was not found.";

                target = (targetKind == "agent" ? " on agent '" : " on agent group '") + agent[2] + "'";
            }

            string[] instance = { kind, Guid.NewGuid().ToString(), found[0][1], found[0][3], found[0][2], target };
            m_Instances.Add(instance);
            Print("Started", instance);

            return "OK";
        }

        private static IEnumerable<string[]> Items(string kind)
        {
            return m_Items.Where(i => i[0] == kind);
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static string Fields(IEnumerable<string> fields)
        {
            return string.Concat(fields.Select(f => "\t" + f));
        }

        private static void Print(string verb, string[] instance)
        {
            Console.WriteLine(verb + " " + instance[0] + " '" + instance[3] + "' in " + instance[4] + instance[5] + ", instance " + instance[1]);

            return;
        }
    }
}
