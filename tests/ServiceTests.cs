/*
 * These are integration tests for the target control service. Some tests start it inside the test
 * process through a subclass that exposes its protected start and stop hooks. Others launch it
 * under mono-service in a private network namespace and stop it by killing the pid that appears in
 * its lock file. Tests that need a running service send UDP datagrams to loopback port 9999,
 * compare the replies, and poll the shared service log from the offset recorded when the test
 * object was built. A few tests call the command parser, the IP address extensions and the
 * reflection helpers directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Weldera.EPC.Extensions;
using Weldera.EPC.Interfaces.Events;
using Weldera.EPC.TargetControlService;
using Weldera.EPC.UDPCommunication;
using Weldera.EPC.Utilities.ReflectionHelpers;
using Weldera.EPC.Utilities.Validation;
using Xunit;
using Assert = Xunit.Assert;

namespace Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, so classes that share this collection
    /// take turns with UDP port 9999.
    /// </summary>
    [Collection("Port 9999")]
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// The service log is looked up beside the service assembly, so every test reads the same
        /// file.
        /// </summary>
        private static readonly string s_ServiceFolder = Path.GetDirectoryName(typeof(TargetControlService).Assembly.Location);
        private static readonly string s_Log = Path.Combine(s_ServiceFolder, "TargetControlService.log");
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, named with
        /// 32 hex digits from the "N" format.
        /// </summary>
        private readonly string m_Folder = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), "service-tests-" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// This is the log length before the test starts, or 0 when no log exists yet. Log reads
        /// from here on, so lines written by earlier tests cannot satisfy WaitForLog.
        /// </summary>
        private readonly long m_LogStart = File.Exists(s_Log) ? new FileInfo(s_Log).Length : 0;

        /// <summary>
        /// Calling the protected OnStart and OnStop here runs the service's lifecycle in the test
        /// process without a service host.
        /// </summary>
        private class TestService : TargetControlService
        {
            public void Start()
            {
                OnStart(new string[0]);
            }

            public void Stop()
            {
                OnStop();
            }
        }

        /// <summary>
        /// Runs after each test and removes the folder recursively, together with the scripts and
        /// process copies inside it.
        /// </summary>
        public void Dispose()
        {
            Directory.Delete(m_Folder, true);
        }

        /// <summary>
        /// What this test has logged so far.
        /// </summary>
        private string Log()
        {
            // FileShare.ReadWrite lets the file open while the service still writes to it.
            // OpenOrCreate yields an empty read instead of an exception when the log is missing.
            using (var stream = new FileStream(s_Log, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Position = m_LogStart;
                return new StreamReader(stream).ReadToEnd();
            }
        }

        /// <summary>
        /// The condition is checked before any sleep, so one that already holds returns at once.
        /// Otherwise it polls every 100 ms; with the default 10 seconds that is about 100 polls
        /// before the assertion fails with the given text.
        /// </summary>
        private static void WaitFor(Func<bool> condition, string what, int seconds = 10)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "Timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        private void WaitForLog(string text, int seconds = 10)
        {
            WaitFor(() => Log().Contains(text), text, seconds);
        }

        /// <summary>
        /// GetProcessById throws ArgumentException when no process has that id, and that case
        /// counts as exited.
        /// </summary>
        private static bool HasExited(int pid)
        {
            try
            {
                return Process.GetProcessById(pid).HasExited;
            }
            catch (ArgumentException)
            {
                return true;
            }
        }

        /// <summary>
        /// A script that notes its process id in the marker file, then runs for a minute.
        /// </summary>
        private string NewProject(string name, string marker)
        {
            string path = Path.Combine(m_Folder, name);
            // The script writes $$, the shell's pid, and then exec replaces the shell with sleep
            // under the same pid. The marker therefore holds the pid of the process that keeps the
            // project running.
            File.WriteAllText(path, "#!/bin/sh\necho $$ > '" + marker + "'\nexec sleep 60\n");
            // The file must be executable before the service runs it, so the test waits for chmod
            // to finish.
            Process.Start("chmod", "+x '" + path + "'").WaitForExit();
            return path;
        }

        /// <summary>
        /// A copy of sleep under a name of its own.
        /// </summary>
        private Process StartProcessNamed(string name)
        {
            string path = Path.Combine(m_Folder, name);
            // A copy of sleep runs under the copy's file name, which gives the process the name
            // the service looks for.
            File.Copy("/bin/sleep", path);
            Process.Start("chmod", "+x " + path).WaitForExit();
            return Process.Start(path, "60");
        }

        private static string Send(byte[] datagram, int timeout = 5000)
        {
            // Binding to port 0 takes a free ephemeral port, and the service replies to that port.
            using (var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                client.Client.ReceiveTimeout = timeout;
                client.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, 9999));
                try
                {
                    IPEndPoint from = null;
                    return Encoding.ASCII.GetString(client.Receive(ref from));
                }
                catch (SocketException)
                {
                    // A receive timeout surfaces as a SocketException, so null means no reply
                    // arrived within the timeout.
                    return null;
                }
            }
        }

        private static string Send(string datagram, int timeout = 5000)
        {
            return Send(Encoding.ASCII.GetBytes(datagram), timeout);
        }

        /// <summary>
        /// The startproject command with the path after ";unicode;", in UTF-16.
        /// </summary>
        private static byte[] StartProject(string path)
        {
            // Encoding.Unicode is UTF-16 little-endian and GetBytes adds no byte order mark. For
            // example, "å" follows the ASCII prefix as the two bytes E5 00.
            return Encoding.ASCII.GetBytes("command=startproject;unicode;").Concat(Encoding.Unicode.GetBytes(path)).ToArray();
        }

        private TestService StartService()
        {
            var service = new TestService();
            service.Start();
            // The first datagram could go unanswered if it were sent before the UDP server is
            // ready.
            WaitForLog("CreateUDPServer done");
            return service;
        }

        /// <summary>
        /// Starts the service as README says, in a network namespace of its own whose broadcasts
        /// reach its own loopback only.
        /// </summary>
        private Process StartServiceInItsOwnNetwork(string lockFile)
        {
            string command = string.Format(
                "ip link set lo up && ip route add 255.255.255.255 dev lo && exec mono-service --no-daemon -l:'{0}' '{1}'",
                lockFile, typeof(TargetControlService).Assembly.Location);
            return Process.Start(new ProcessStartInfo("unshare", "--net sh -c \"" + command + "\"") { UseShellExecute = false });
        }

        private void StopServiceInItsOwnNetwork(Process service, string lockFile)
        {
            // The pid is read from the lock file only once the file exists and is non-empty.
            WaitFor(() => File.Exists(lockFile) && File.ReadAllText(lockFile).Trim().Length > 0, "the lock file");
            // kill without a signal option sends SIGTERM, which makes the service run its stop
            // path.
            Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
            Assert.True(service.WaitForExit(10000));
        }

        [Fact]
        public void MonoServiceStartsTheServiceAndAKillStopsIt()
        {
            string lockFile = Path.Combine(m_Folder, "service.lock");
            Process service = StartServiceInItsOwnNetwork(lockFile);

            // These lines must appear for the start to count, and the two after them for the stop.
            WaitForLog("TargetControlServer tasks started");
            WaitForLog("CreateUDPServer done");
            WaitForLog("Start IsAnyUserSessionStarted loop");
            StopServiceInItsOwnNetwork(service, lockFile);

            WaitForLog("Stopping");
            WaitForLog("KillUDPServer");
        }

        [Fact]
        public void UdpCommandsStartAndCloseTheProject()
        {
            string marker = Path.Combine(m_Folder, "started");
            // The non-ASCII name checks that the UTF-16 path survives decoding.
            string unicodeProject = NewProject("projekt-å.sh", marker);
            string activeProject = NewProject("active.sh", marker);
            // This value is what a startproject without a path falls back to.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Beijers\Project"))
            {
                key.SetValue("ActiveProject", activeProject);
            }
            TestService service = StartService();
            try
            {
                Assert.Equal("reply=startproject;status=succeeded", Send(StartProject(unicodeProject)));
                WaitFor(() => File.Exists(marker), "the project to start");
                WaitForLog("StartProject " + unicodeProject);
                // Because of the exec in the script, this is the pid of the sleeping project
                // itself.
                int pid = int.Parse(File.ReadAllText(marker));

                Assert.Equal("reply=closeproject;status=succeeded", Send("command=closeproject"));
                WaitFor(() => HasExited(pid), "the project to close");

                // Deleting the marker makes the next wait see the active project's write, not the
                // earlier one.
                File.Delete(marker);
                Assert.Equal("reply=startproject;status=succeeded", Send("command=startproject"));
                WaitFor(() => File.Exists(marker), "the active project to start");
                WaitForLog("StartProject " + activeProject);
                // The reply is ignored; this only ends the active project before the failure case.
                Send("command=closeproject");

                Assert.Equal("reply=startproject;status=failed", Send(StartProject(Path.Combine(m_Folder, "missing"))));
            }
            finally
            {
                // Stopping in finally frees the port even when an assertion fails.
                service.Stop();
            }
        }

        [Fact]
        public void UdpCommandsCloseTheCommunicationServerAndAnswerWhatTheyDoNotKnow()
        {
            // The named copy is what closecommunicationserver has to find and end.
            Process communicationServer = StartProcessNamed("CommunicationServer");
            TestService service = StartService();
            try
            {
                Assert.Equal("reply=closecommunicationserver;status=succeeded", Send("command=closecommunicationserver"));
                Assert.True(communicationServer.WaitForExit(5000));

                Assert.Equal("reply=format;status=failed", Send("command=format"));
                // An unknown datagram gets no reply, so a one-second timeout keeps the test short,
                // and the log shows it was still received.
                Assert.Null(Send("hello", 1000));
                WaitForLog("CommandParser received: hello");
            }
            finally
            {
                service.Stop();
            }
        }

        [Fact]
        public void RepliesGoToTheSenderOrAreBroadcastOutsideThisMachinesSubnets()
        {
            var parser = new CommandParser();
            ReplyEventArgs reply = null;
            // The handler keeps only the latest reply, so each assertion sees the reply to the
            // Parse call just before it.
            parser.ReplyCreated += (sender, e) => reply = e;

            var local = new IPEndPoint(IPAddress.Loopback, 4321);
            parser.Parse(new CommandRecievedEventArgs("command=format", local));
            // A loopback sender gets its reply at the very same endpoint object.
            Assert.Same(local, reply.EndPoint);

            // TEST-NET-3, in no subnet of this machine: the reply is broadcast on the sender's port.
            parser.Parse(new CommandRecievedEventArgs("command=format", new IPEndPoint(IPAddress.Parse("203.0.113.10"), 4321)));
            // Assert.Same checks that the reply address is the IPAddress.Broadcast instance
            // itself, not only an equal address.
            Assert.Same(IPAddress.Broadcast, reply.EndPoint.Address);
            Assert.Equal(4321, reply.EndPoint.Port);
            Assert.Equal("reply=format;status=failed", reply.Reply);
        }

        [Fact]
        public void RebootTerminalRebootsAndTheNextStartTellsTheSender()
        {
            const string rebooted = "/tmp/terminal-tests-rebooted";
            // Removing a file left by an earlier run keeps the wait below from passing at once.
            File.Delete(rebooted);
            TestService service = StartService();
            try
            {
                // The success reply is sent after the restart, not now.
                Assert.Null(Send("command=rebootterminal", 1000));
                WaitFor(() => File.Exists(rebooted), "the reboot command");
                // The sender's address is kept so that the next start can send the success reply
                // to it.
                Assert.Equal("127.0.0.1", CommandExecutor.SendRebootedTo);
            }
            finally
            {
                service.Stop();
            }

            // The broadcast of the next start reaches the service's own socket in its own network.
            string lockFile = Path.Combine(m_Folder, "service.lock");
            Process restarted = StartServiceInItsOwnNetwork(lockFile);
            try
            {
                WaitForLog("UDPSocketServer SendRebootedTo : 127.0.0.1");
                WaitForLog("CommandParser received: reply=rebootterminal;status=succeeded");
                // After the reply has been sent, the address is cleared to an empty string.
                Assert.Equal("", CommandExecutor.SendRebootedTo);
            }
            finally
            {
                StopServiceInItsOwnNetwork(restarted, lockFile);
            }
        }

        [Fact]
        public void TheProjectStartsWhenAUserLogsOnAndTheWaitStartsOverAtLogOff()
        {
            string marker = Path.Combine(m_Folder, "started");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Beijers\Project"))
            {
                key.SetValue("ActiveProject", NewProject("active.sh", marker));
            }
            TestService service = StartService();
            Process session = null;
            try
            {
                WaitForLog("No user sessions started yet");
                // Without a session the project must not have started.
                Assert.False(File.Exists(marker));

                // The service's poll takes a process with this name as a logged-on user session.
                session = StartProcessNamed("tcs-test-session");
                WaitForLog("Giving time for desktop to appear");
                // The wait for the desktop delays the start, so this wait allows 20 seconds.
                WaitFor(() => File.Exists(marker), "the project to start", 20);
                WaitForLog("Awaiting the termination of user login pid " + session.Id);

                session.Kill();
                WaitForLog("User session considered logged out");
                // Splitting on the poll message gives 3 parts when it appears twice. That is the
                // first poll at startup plus the one begun after logoff.
                WaitFor(() => Log().Split(new[] { "Starting poll of user log in" }, StringSplitOptions.None).Length == 3, "the second poll");
            }
            finally
            {
                if (session != null && !session.HasExited)
                {
                    session.Kill();
                }
                service.Stop();
                // The project script started during the test is ended here so it does not outlive
                // the test.
                CommandExecutor.CloseProject();
            }
        }

        [Fact]
        public void IPAddressExtensionWorksOutSubnets()
        {
            IPAddress address = IPAddress.Parse("192.168.10.37");
            IPAddress mask = IPAddress.Parse("255.255.255.0");

            Assert.Equal(IPAddress.Parse("192.168.10.255"), address.GetBroadcastAddress(mask));
            Assert.Equal(IPAddress.Parse("192.168.10.0"), address.GetNetworkAddress(mask));
            Assert.True(IPAddress.Parse("192.168.10.200").IsInSameSubnet(address, mask));
            Assert.False(IPAddress.Parse("192.168.11.37").IsInSameSubnet(address, mask));
            // A null mask yields false and null rather than an exception.
            Assert.False(address.IsInSameSubnet(address, null));
            Assert.Null(address.GetNetworkAddress(null));
            // IPv6 addresses are rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => IPAddress.IPv6Loopback.GetBroadcastAddress(mask));
            Assert.Throws<ArgumentException>(() => IPAddress.IPv6Loopback.IsInSameSubnet(address, mask));
        }

        /// <summary>
        /// Sample offers one of each member kind the helpers must tell apart: an instance field, a
        /// static property, an instance property and a method.
        /// </summary>
        public class Sample
        {
            public string Field = "";

            public static string Shared { get; set; }

            public string Name { get; set; }

            public void Run()
            {
            }
        }

        [Fact]
        public void MemberInfoSupportNamesPropertiesAndMethodsAndRejectsOtherMembers()
        {
            var sample = new Sample();

            Assert.Equal("Name", MemberInfoSupport.ExtractPropertyName(() => sample.Name));
            Assert.Equal("Name", MemberInfoSupport<Sample>.ExtractPropertyName(s => s.Name));
            Assert.Equal("Run", MemberInfoSupport<Sample>.ExtractMethodName(s => s.Run()));
            Assert.Equal(typeof(Sample).GetProperty("Name"), MemberInfoSupport<Sample>.ExtractPropertyMember(s => s.Name));

            // A field and a null expression fail with AssertException, and a static property fails
            // with ArgumentException.
            Assert.Throws<AssertException>(() => MemberInfoSupport.ExtractPropertyName(() => sample.Field));
            Assert.Throws<AssertException>(() => MemberInfoSupport.ExtractPropertyName<string>(null));
            Assert.Throws<ArgumentException>(() => MemberInfoSupport.ExtractPropertyName(() => Sample.Shared));
        }
    }
}
