/*
 * Runs the GraphStub process once for the Graph test collection, collects each line it prints into
 * a blocking queue, and builds actions the way the host does. The constructor picks a free port,
 * starts the process and waits for its first line before it sets FACEBOOK_GRAPH_URL, so the tests
 * that share the collection find a server already listening. Tests call TakeLines before and after
 * an action and compare the albums created and photos stored against the lines they expect.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Mivolix.Action;
using Mivolix.DocumentCapture.Action;
using Xunit;

namespace FacebookAction.Tests
{
    /// <summary>
    /// Starts GraphStub on a free port, with two signed-in users, and points FACEBOOK_GRAPH_URL
    /// at it; the tests that share it run one at a time.
    /// </summary>
    public class GraphStubFixture : IDisposable
    {
        public const string Token = "signed-in-token";
        public const string OtherToken = "other-user-token";
        private Process m_process;
        private BlockingCollection<string> m_lines = new BlockingCollection<string>();

        public GraphStubFixture()
        {
            // Binding port 0 lets the system pick a free port, and the listener is stopped at once
            // so that GraphStub can bind that port itself.
            TcpListener portFinder = new TcpListener(IPAddress.Loopback, 0);
            portFinder.Start();
            int port = ((IPEndPoint)portFinder.LocalEndpoint).Port;
            portFinder.Stop();
            // GraphStub.exe is expected next to the test assembly; it takes the port first, then
            // the two tokens, and gives each token its own user id.
            ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GraphStub.exe"), port + " " + Token + " " + OtherToken);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            m_process = Process.Start(startInfo);
            // Lines arrive on a reader thread, and the null Data that marks the end of output is
            // dropped.
            m_process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e)
            {
                if (e.Data != null)
                {
                    m_lines.Add(e.Data);
                }
            };
            m_process.BeginOutputReadLine();
            string listening;
            // GraphStub prints its first line only after its listener has started, so taking that
            // line within 20 seconds shows the port is ready; the line itself is discarded.
            Assert.True(m_lines.TryTake(out listening, 20000), "GraphStub did not start");
            // The variable is process-wide, so every test in this process sees the stub's address.
            Environment.SetEnvironmentVariable("FACEBOOK_GRAPH_URL", "http://127.0.0.1:" + port + "/");
        }

        /// <summary>
        /// The lines that the stand-in printed since the last call: one for each album created and
        /// each photo stored.
        /// </summary>
        public List<string> TakeLines()
        {
            List<string> lines = new List<string>();
            string line;
            // Collecting stops once no line has come for 300 ms, so a line printed later than that
            // falls into the next call; each test class's constructor empties the queue this way.
            while (m_lines.TryTake(out line, 300))
            {
                lines.Add(line);
            }
            return lines;
        }

        /// <summary>
        /// Saves an action with these settings and loads it back through ActionFactory, as the host
        /// does.
        /// </summary>
        public static FacebookActionImpl Load(string accessToken, string albumName, string albumId)
        {
            // The settings go through a temp file so that the action returned is the one
            // ActionFactory.Create built, and the file is deleted once it has been loaded.
            FacebookActionImpl action = new FacebookActionImpl();
            action.AccessToken = accessToken;
            action.AlbumName = albumName;
            action.AlbumId = albumId;
            string fileName = Path.GetTempFileName();
            action.Save(fileName);
            ActionFactory factory = new ActionFactory();
            action = (FacebookActionImpl)factory.Create(action.TypeId, fileName);
            File.Delete(fileName);
            return action;
        }

        public static IFileInfo NewFile(string name, string content)
        {
            // Files go into the shared temp folder under the given name, so the same name
            // overwrites the same file; WriteAllText writes UTF-8, so "abc" gives the 3 bytes that
            // GraphStub later prints.
            string fileName = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllText(fileName, content);
            return new TestFile(fileName);
        }

        public void Dispose()
        {
            // Kill ends the stub at once, and its in-memory albums and photos are lost with it.
            m_process.Kill();
        }
    }

    /// <summary>
    /// Links the collection name used by SignInTests and UploadTests to this fixture, so xUnit
    /// creates one instance for both and disposes of it after their last test.
    /// </summary>
    [CollectionDefinition("Graph")]
    public class GraphCollection : ICollectionFixture<GraphStubFixture>
    {
    }

    /// <summary>
    /// Holds any path, whether or not the file exists, which MissingFileEndsInActionException
    /// relies on.
    /// </summary>
    public class TestFile : IFileInfo
    {
        private string m_fileName;

        public TestFile(string fileName)
        {
            m_fileName = fileName;
        }

        public string FileName
        {
            get { return m_fileName; }
        }
    }
}
