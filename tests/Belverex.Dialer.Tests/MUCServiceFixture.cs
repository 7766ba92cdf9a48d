/*
 * Runs a MUCServer built from mucservice.xml for the lifetime of the fixture. It connects
 * MUCConsumer clients to that server and blocks until each session reaches the expected login
 * state. Server output goes into a synchronized writer, and tests read it through Output. Dispose
 * stops the server.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using MUCService;
using Xunit;
using static Belverex.MUCConsumer;

namespace Belverex.Dialer.Tests
{
    /// <summary>
    /// The MUC service stand-in on a free loopback port, and consumers that log in to it as the program does.
    /// </summary>
    internal sealed class MUCServiceFixture : IDisposable
    {
        public static readonly TimeSpan WaitTime = TimeSpan.FromSeconds(10);

        private readonly StringWriter _output = new StringWriter();
        private readonly TextWriter _writer;

        public MUCServiceFixture()
        {
            _writer = TextWriter.Synchronized(_output);
            // The server is given port 0, and Connect later uses Server.Port, read after Start, as
            // the port to dial.
            Server = new MUCServer(XElement.Load(Path.Combine(AppContext.BaseDirectory, "mucservice.xml")), 0, _writer);
            Server.Start();
        }

        public MUCServer Server { get; }

        public string Output
        {
            // TextWriter.Synchronized locks on the wrapper itself, so taking the same lock keeps a
            // read from interleaving with a server write.
            get { lock (_writer) { return _output.ToString(); } }
        }

        /// <summary>
        /// Connects a consumer; with a login name it authenticates when the service asks, as MainWindow does.
        /// </summary>
        public MUCConsumer Connect(MUCSessionContext context, string loginName, string loginWord = null, Action<MUCConsumer> subscribe = null)
        {
            var consumer = new MUCConsumer();
            var done = new ManualResetEventSlim();
            consumer.SessionStateChanged += e =>
            {
                if (e.SessionState == MUCSessionState.AuthenticationInformation)
                {
                    // With no login name the wait ends at the authentication prompt. Otherwise it
                    // ends on pass or fail, and a null loginWord falls back to loginName.
                    if (loginName == null) done.Set();
                    else consumer.BeginAuthentication(context, "Belverex.Dialer.Tests", loginName, loginWord ?? loginName, 45);
                }
                else if (e.SessionState == MUCSessionState.AuthenticationPassed || e.SessionState == MUCSessionState.AuthenticationFailed)
                {
                    done.Set();
                }
            };
            // Callers attach their handlers here, before Start, so early session events are not
            // missed.
            subscribe?.Invoke(consumer);
            consumer.Start("127.0.0.1", Server.Port, false, 30);
            // Fails the test if no end state arrives within WaitTime, which is 10 seconds.
            Assert.True(done.Wait(WaitTime), "the session did not reach its state");
            return consumer;
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }
}
