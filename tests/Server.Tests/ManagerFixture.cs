/*
 * Starts the local servers Manager talks to, brings Manager up once for the whole test collection,
 * and records every event the Publisher raises into one list under a lock. Tests read that list
 * through Wait_for, which polls it until an event of the wanted type matches or the timeout
 * passes, and empty it with Clear_events before an action so older events cannot match. Start and
 * Stop keep child processes by name, so starting a name again replaces the old process.
 * Connect_robot joins a socat pseudo-terminal pair, a robot script and Manager.Find_robot, then
 * waits for the connection, EEPROM strings and settings; Dispose stops every process still kept.
 */
using static GlobalVariables;
using Server.Events;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// Manager is one static class with background threads: every test that touches it runs in this collection
    /// </summary>
    [CollectionDefinition("Manager")]
    public class ManagerCollection : ICollectionFixture<ManagerFixture>
    {
    }

    /// <summary>
    /// Sets Manager going as the program does, records the published events and runs the stand-ins
    /// </summary>
    public sealed class ManagerFixture : IDisposable
    {
        public const string ROBOT_PORT = "/tmp/robot-host";
        /// <summary>
        /// Found once when the class is first used; Start runs every process with this folder as
        /// working directory, so the relative stub paths resolve from it.
        /// </summary>
        public static readonly string Repository_root = Find_repository_root();

        /// <summary>
        /// Written by the Publisher's handler, which may run on Manager's background threads, and
        /// read by tests, so every access takes a lock on the list itself.
        /// </summary>
        readonly List<BaseEventArgs> events = new List<BaseEventArgs>();
        readonly Dictionary<string, Process> processes = new Dictionary<string, Process>();
        /// <summary>
        /// Type of the robot script last started with no extra arguments; null after a run with
        /// extra arguments, so the next Connect_robot of any type starts a fresh script.
        /// </summary>
        public string Robot_type { get; private set; }

        public ManagerFixture()
        {
            // The servers are started and given a second before Manager comes up; the start-up
            // waits below expect a server connection event that carries a health check.
            Start("http", "/usr/bin/python3", "-m http.server 80 --directory stubs/fileserver");
            Start("ftp", "/usr/bin/python3", "-m pyftpdlib -p 2120 -u <REMOTE_SERVER_USER> -P <REMOTE_SERVER_PASSWORD> -d stubs/fileserver/rt");
            Start("sql", "/usr/bin/python3", "stubs/SqlServer/tds_server.py --quiet");
            Start("erp", "/usr/bin/python3", "stubs/Erp/erp_server.py");
            Thread.Sleep(1000);
            Manager.Add_new_device(DeviceType.Robot, ConnectionType.Serial_port);
            // Attached before Client_up so events published during start-up are recorded too.
            Publisher.Instance.Event_published += published_event =>
            {
                lock (events)
                    events.Add(published_event);
            };
            Manager.Client_up();
            // Up to 60 s for a server connection event with a health check, then any remote access
            // event; the events recorded by then are copied to Startup_events, since Clear_events
            // later empties the live list.
            Wait_for<ServerConnectionEvent>(item => item.Health_check != null, 60000);
            Wait_for<RemoteAccessEvent>();
            lock (events)
                Startup_events = events.ToList();
        }

        /// <summary> What the background task published after the start </summary>
        public List<BaseEventArgs> Startup_events { get; }

        /// <summary>
        /// Climbs from the test binary folder to the first parent that holds a stubs folder.
        /// </summary>
        static string Find_repository_root()
        {
            string folder = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
                folder = Path.GetDirectoryName(folder);
            return folder;
        }

        public void Clear_events()
        {
            lock (events)
                events.Clear();
        }

        /// <summary> Wait for a published event of type T that matches </summary>
        public T Wait_for<T>(Func<T, bool> match = null, int timeout = 10000) where T : BaseEventArgs
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (stopwatch.ElapsedMilliseconds < timeout)
            {
                lock (events)
                {
                    // Takes the first recorded event of type T in publish order that the match
                    // accepts, any when match is null, so events left from before the last
                    // Clear_events can still satisfy it; with the default 10000 it checks about
                    // every 20 ms for 10 s.
                    T found = events.OfType<T>().FirstOrDefault(item => match == null || match(item));
                    if (found != null)
                        return found;
                }
                Thread.Sleep(20);
            }
            // The timeout message lists every recorded event of type T, showing what was published
            // instead.
            lock (events)
                throw new TimeoutException("No matching " + typeof(T).Name + " was published; these were: " + string.Join(" | ", events.OfType<T>()));
        }

        /// <summary> Start a stand-in or server process under the repository root, kept under its name </summary>
        public void Start(string name, string file_name, string arguments)
        {
            // A process already kept under this name is stopped first, so a name maps to one
            // running process.
            Stop(name);
            Process process = Process.Start(new ProcessStartInfo(file_name, arguments) { WorkingDirectory = Repository_root, RedirectStandardOutput = true, RedirectStandardError = true });
            // Output is read asynchronously and dropped; reading it keeps the child from blocking
            // on full pipes.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            processes[name] = process;
        }

        public void Stop(string name)
        {
            if (processes.TryGetValue(name, out Process process))
            {
                // Kill(true) ends the whole process tree; WaitForExit then makes sure it is gone
                // before the name is freed or reused.
                if (!process.HasExited)
                    process.Kill(true);
                process.WaitForExit();
                processes.Remove(name);
            }
        }

        /// <summary> Run the robot stand-in of the type given and wait until Manager is connected to it </summary>
        public void Connect_robot(string robot_type, string extra_arguments = "")
        {
            // The socat pair is created once and kept: two joined pseudo-terminals, one linked at
            // ROBOT_PORT where Manager looks for the robot.
            if (!processes.ContainsKey("socat"))
            {
                Start("socat", "socat", "pty,raw,echo=0,link=" + ROBOT_PORT + " pty,raw,echo=0,link=/tmp/robot-dev");
                Thread.Sleep(300);
            }
            // Skips the restart when the same type already runs with default arguments and Manager
            // still reports it connected.
            if (Robot_type == robot_type && extra_arguments == "" && Manager.Robot_info.Is_connected)
                return;
            Start("robot", "/usr/bin/python3", "stubs/Robot/robot.py --type " + robot_type + " " + extra_arguments);
            Robot_type = extra_arguments == "" ? robot_type : null;
            // Maps e.g. "RS" to RobotType.RS_robot; a type with no such member throws here.
            RobotType expected = Enum.Parse<RobotType>(robot_type + "_robot");
            // Cleared before Find_robot so only events from this search can match the waits below.
            Clear_events();
            Manager.Find_robot(true, ROBOT_PORT);
            Wait_for<ConnectedRobotChangeEvent>(item => item.Robot_type == expected, 20000);
            Wait_for<EepromStringResponseEvent>();
            Wait_for_settings();
        }

        /// <summary> The background task reads the robot settings once a robot is found </summary>
        static void Wait_for_settings()
        {
            // The result is ignored, so Connect_robot goes on after 20 s even if the settings read
            // has not finished.
            Wait_until(() => !Manager.Robot_get_setting_enable, 20000);
        }

        /// <summary>
        /// Polls every 20 ms; true as soon as condition holds, false once more than timeout ms have
        /// passed.
        /// </summary>
        public static bool Wait_until(Func<bool> condition, int timeout = 10000)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                if (stopwatch.ElapsedMilliseconds > timeout)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        public void Dispose()
        {
            foreach (string name in processes.Keys.ToList())
                Stop(name);
        }
    }
}
