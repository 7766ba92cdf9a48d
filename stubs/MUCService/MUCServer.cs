// Stand-in for the MUC service. The real service drives a mobile PBX gateway (a server that commands
// other machines) and is not rebuilt here: this plain TCP server on the loopback speaks the MUC
// protocol as Belverex.MUCConsumer does (shared/PROTOCOL.md). It logs users and administrators in,
// prints each call it would place and each SMS it would send (so a user can read the login code from
// its console), and keeps the users' profiles, CLI overrides and mobile states while it runs. Its
// users, profiles, administrator login, help URL and hot keys come from a data file (mucservice.xml).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace MUCService
{
    public class MUCServer
    {
        private const string MUCMessageEndTag = "</MUCMessage>";
        private static readonly string[] StatusNames = { "UserStatus", "ClientStatus", "MPGWStatus" };
        private static readonly string[] MobileStates = { "Unknown", "Idle", "Detached", "Busy" };

        private readonly XElement _configuration;
        private readonly TextWriter _output;
        private readonly TcpListener _listener;
        private readonly object _syncRoot = new object();
        private readonly List<Session> _sessions = new List<Session>();
        private readonly Dictionary<string, User> _users;
        private readonly List<string> _log = new List<string>();
        private int _invokeId;
        private int _transactionId;

        public MUCServer(XElement configuration, int port, TextWriter output)
        {
            _configuration = configuration;
            _output = output;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _users = configuration.Element("Users").Elements("User")
                .ToDictionary(u => (string)u.Attribute("uid"), u => new User(u, (string)Profiles.First().Attribute("id")));
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        private IEnumerable<XElement> Profiles
        {
            get { return _configuration.Element("Profiles").Elements("Profile"); }
        }

        private int Reconnect
        {
            get { return (int?)_configuration.Element("Reconnect") ?? 30; }
        }

        public void Start()
        {
            _listener.Start();
            Print("MUC service listening on " + _listener.LocalEndpoint);
            Task.Run(AcceptAsync);
        }

        /// <summary>
        /// Asks every client to end its session, then stops.
        /// </summary>
        public void Stop()
        {
            _listener.Stop();
            Session[] sessions;
            lock (_syncRoot)
            {
                sessions = _sessions.ToArray();
            }
            foreach (var session in sessions)
            {
                session.Send("session", NextInvokeId(), new XElement("SessionTerminateRequest",
                    new XElement("Reconnect", Reconnect), new XElement("Reason", "Shutdown"), new XElement("ReasonText", "The MUC service stops")));
                session.Shutdown();
            }
            // Give the clients time to read the request and close; then close what is left.
            SpinWait.SpinUntil(() => { lock (_syncRoot) { return _sessions.Count == 0; } }, TimeSpan.FromSeconds(2));
            foreach (var session in sessions)
            {
                session.Close();
            }
            Print("MUC service stopped");
        }

        private void Print(string line)
        {
            lock (_log)
            {
                _log.Add(DateTime.Now.ToString("s") + " " + line);
                _output.WriteLine(line);
                _output.Flush();
            }
        }

        private int NextInvokeId()
        {
            return Interlocked.Increment(ref _invokeId);
        }

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                var session = new Session(client);
                lock (_syncRoot)
                {
                    _sessions.Add(session);
                }
                _ = Task.Run(() => ServeAsync(session));
            }
        }

        private async Task ServeAsync(Session session)
        {
            Print("Client connected from " + session.RemoteEndpoint);
            session.Send("session", NextInvokeId(), new XElement("AuthenticationInformation",
                new XElement("Reconnect", Reconnect), new XElement("ApplicationName", "MUCService"), new XElement("ApplicationVersion", "1.0")));
            var buffer = new byte[16384];
            var decoder = Encoding.UTF8.GetDecoder();
            var received = new StringBuilder();
            try
            {
                int read;
                while ((read = await session.Stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    var chars = new char[decoder.GetCharCount(buffer, 0, read)];
                    decoder.GetChars(buffer, 0, read, chars, 0);
                    received.Append(chars);
                    int end;
                    while ((end = received.ToString().IndexOf(MUCMessageEndTag, StringComparison.Ordinal)) > -1)
                    {
                        var message = received.ToString(0, end + MUCMessageEndTag.Length);
                        received.Remove(0, end + MUCMessageEndTag.Length);
                        Handle(session, message);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
            session.Close();
            lock (_syncRoot)
            {
                _sessions.Remove(session);
            }
            Print("Client " + session.RemoteEndpoint + " disconnected");
            if (session.Passed)
            {
                ClientsChanged();
            }
        }

        private void Handle(Session session, string text)
        {
            XElement message;
            try
            {
                message = XElement.Parse(text);
            }
            catch (XmlException e)
            {
                Print("Dropped a message that is not XML: " + e.Message);
                return;
            }
            var request = message.Elements().FirstOrDefault();
            var invokeId = (int?)message.Attribute("invokeId") ?? 0;
            if (request == null)
            {
                return;
            }
            try
            {
                Handle(session, (string)message.Attribute("context"), invokeId, request);
            }
            catch (Exception e)
            {
                Print("Failed on " + request.Name.LocalName + ": " + e.Message);
            }
        }

        private void Handle(Session session, string context, int invokeId, XElement request)
        {
            var user = session.Passed ? session.User : null;
            switch (context)
            {
                case "session":
                    HandleSession(session, invokeId, request);
                    break;
                case "simplecsta":
                    HandleSimpleCSTA(session, user, invokeId, request);
                    break;
                case "sms":
                    HandleSMS(session, user, invokeId, request);
                    break;
                case "appgateway":
                    HandleAppGateway(session, user, invokeId, request);
                    break;
                case "administration":
                    if (session.Passed && session.Context == "Administrator")
                    {
                        HandleAdministration(session, invokeId, request);
                    }
                    else if (request.Name.LocalName.EndsWith("Request"))
                    {
                        session.Send("administration", invokeId, Response(request.Name.LocalName, false, "Not an administrator session"));
                    }
                    break;
            }
        }

        private static XElement Response(string requestName, bool result, string resultText = null)
        {
            var response = new XElement(requestName.Replace("Request", "Response"), new XElement("Result", result));
            if (resultText != null)
            {
                response.Add(new XElement("ResultText", resultText));
            }
            return response;
        }

        #region session

        private void HandleSession(Session session, int invokeId, XElement request)
        {
            switch (request.Name.LocalName)
            {
                case "AuthenticationRequest":
                    Authenticate(session, invokeId, request);
                    break;
                case "SessionTerminateRequest":
                    session.Send("session", invokeId, new XElement("SessionTerminateResponse",
                        new XElement("Reconnect", -1), new XElement("Reason", (string)request.Element("Reason"))));
                    session.Close();
                    break;
            }
        }

        private void Authenticate(Session session, int invokeId, XElement request)
        {
            var context = (string)request.Element("Context");
            var loginName = (string)request.Element("LoginName") ?? string.Empty;
            var administrator = _configuration.Element("Administrator");
            User user = null;
            bool passed;
            if (context == "Normal")
            {
                passed = _users.TryGetValue(loginName, out user);
            }
            else if (context == "Administrator")
            {
                passed = loginName == (string)administrator.Attribute("login") && (string)request.Element("LoginWord") == (string)administrator.Attribute("word");
            }
            else
            {
                context = "None";
                passed = false;
            }

            var response = new XElement("AuthenticationResponse", new XElement("Context", context),
                new XElement("Result", passed ? "AuthenticationPassed" : "AuthenticationFailed"));
            if (passed)
            {
                response.Add(new XElement(_configuration.Element("HelpUrl")), new XElement(_configuration.Element("Click2DialHotKey")),
                    new XElement(_configuration.Element("Click2SMSHotKey")));
                if (user != null)
                {
                    response.Add(new XElement("MobileNumber", user.Uid));
                    if (user.BoundNumber != null)
                    {
                        response.Add(new XElement("BoundNumber", user.BoundNumber));
                    }
                }
            }
            session.Send("session", invokeId, response);
            Print(context + " login " + loginName + (passed ? " passed" : " failed"));
            if (!passed)
            {
                return;
            }

            session.Context = context;
            session.LoginName = loginName;
            session.ApplicationName = (string)request.Element("ApplicationName");
            session.ApplicationVersion = (string)request.Element("ApplicationVersion");
            session.EndpointInfo = request.Element("EndpointInfo");
            session.User = user;
            session.Passed = true;
            var keepAlive = TimeSpan.FromSeconds((int?)request.Element("KeepAlive") ?? 45);
            session.StartKeepAlive(keepAlive, () => session.Send("session", NextInvokeId(),
                new XElement("KeepAliveRequest", new XElement("Echo", DateTime.Now.ToString("s")))));
            if (user != null)
            {
                session.Send("appgateway", NextInvokeId(), new XElement("SetUCProductRequest", new XAttribute("ucProduct", user.UcProduct)));
            }
            ClientsChanged();
        }

        #endregion

        #region simplecsta and sms

        private void HandleSimpleCSTA(Session session, User user, int invokeId, XElement request)
        {
            switch (request.Name.LocalName)
            {
                case "MakeCallRequest":
                    var to = (string)request.Element("To");
                    var canCall = user != null && !session.CallUp && !string.IsNullOrEmpty(to);
                    session.Send("simplecsta", invokeId, Response("MakeCallRequest", canCall));
                    if (canCall)
                    {
                        session.CallUp = true;
                        Print("Call from " + user.Uid + " to " + to);
                        session.Send("simplecsta", NextInvokeId(), new XElement("UnsolicitedEventCSTA", new XElement("Originated")));
                        session.Send("simplecsta", NextInvokeId(), new XElement("UnsolicitedEventCSTA", new XElement("Established")));
                    }
                    break;
                case "ClearCallRequest":
                    var callUp = user != null && session.CallUp;
                    session.CallUp = false;
                    session.Send("simplecsta", invokeId, Response("ClearCallRequest", callUp));
                    if (callUp)
                    {
                        Print("Call from " + user.Uid + " cleared");
                        session.Send("simplecsta", NextInvokeId(), new XElement("UnsolicitedEventCSTA", new XElement("ConnectionCleared")));
                    }
                    break;
            }
        }

        private void HandleSMS(Session session, User user, int invokeId, XElement request)
        {
            if (request.Name.LocalName != "SendSMSRequest")
            {
                return;
            }
            var to = (string)request.Element("To") ?? string.Empty;
            if (user == null || !Regex.IsMatch(to, @"^\d+$"))
            {
                session.Send("sms", invokeId, Response("SendSMSRequest", false));
                return;
            }
            var transactionId = Interlocked.Increment(ref _transactionId);
            Print("SMS from " + user.Uid + " to " + to + ": " + (string)request.Element("Message"));
            var response = Response("SendSMSRequest", true);
            response.Add(new XElement("TransactionId", transactionId));
            session.Send("sms", invokeId, response);
            session.Send("sms", NextInvokeId(), new XElement("UnsolicitedEventSMS",
                new XElement("DeleveryReport", new XAttribute("transactionId", transactionId), new XAttribute("delivered", true))));
        }

        #endregion

        #region appgateway

        private void HandleAppGateway(Session session, User user, int invokeId, XElement request)
        {
            var name = request.Name.LocalName;
            if (user == null)
            {
                if (name.EndsWith("Request"))
                {
                    session.Send("appgateway", invokeId, Response(name, false));
                }
                return;
            }
            switch (name)
            {
                case "ProfileRequest":
                    var profiles = Response(name, true);
                    lock (_syncRoot)
                    {
                        profiles.Add(Profiles.Select(p => new XElement(p.Name, p.Attributes(), new XAttribute("active", (string)p.Attribute("id") == user.ProfileId))));
                    }
                    session.Send("appgateway", invokeId, profiles);
                    break;
                case "SetProfileRequest":
                    var id = (string)request.Attribute("id");
                    var known = Profiles.Any(p => (string)p.Attribute("id") == id);
                    if (known)
                    {
                        lock (_syncRoot)
                        {
                            user.ProfileId = id;
                            user.ProfileChanged = DateTime.Now;
                        }
                        Print("Profile of " + user.Uid + " set to " + id);
                    }
                    session.Send("appgateway", invokeId, Response(name, known));
                    if (known)
                    {
                        UserChanged(session, user, new XElement("SetProfileRequest", new XAttribute("id", id)));
                    }
                    break;
                case "CLIOverrideRequest":
                    var cliOverride = Response(name, true);
                    lock (_syncRoot)
                    {
                        cliOverride.Add(user.CliOverride());
                    }
                    session.Send("appgateway", invokeId, cliOverride);
                    break;
                case "SetCLIOverrideRequest":
                    var mobile = request.Element("Mobile");
                    var bound = request.Element("Bound");
                    var canSet = (mobile != null || bound != null) && (bound == null || user.BoundNumber != null);
                    XElement[] newCliOverride = null;
                    if (canSet)
                    {
                        lock (_syncRoot)
                        {
                            user.SetCliOverride(mobile, bound);
                            newCliOverride = user.CliOverride();
                        }
                        Print("CLI override of " + user.Uid + " set to " + string.Join(", ", newCliOverride.Select(e => e.ToString(SaveOptions.DisableFormatting))));
                    }
                    session.Send("appgateway", invokeId, Response(name, canSet));
                    if (canSet)
                    {
                        UserChanged(session, user, new XElement("SetCLIOverrideRequest", newCliOverride));
                    }
                    break;
            }
        }

        /// <summary>
        /// Pushes a change of a user to the user's other sessions, and the new user status to the administrators.
        /// </summary>
        private void UserChanged(Session from, User user, XElement push)
        {
            foreach (var session in PassedSessions().Where(s => s != from && s.User == user))
            {
                session.Send("appgateway", NextInvokeId(), new XElement(push));
            }
            UsersChanged();
        }

        #endregion

        #region administration

        private Session[] PassedSessions()
        {
            lock (_syncRoot)
            {
                return _sessions.Where(s => s.Passed).ToArray();
            }
        }

        private void HandleAdministration(Session session, int invokeId, XElement request)
        {
            var name = request.Name.LocalName;
            switch (name)
            {
                case "ContinuousUpdateRequest":
                case "SnapshotContinuousUpdateRequest":
                    var wanted = request.Elements().Select(e => e.Name.LocalName).ToArray();
                    if (name == "ContinuousUpdateRequest")
                    {
                        session.ContinuousUpdate = wanted;
                    }
                    session.Send("administration", invokeId, Response(name, true));
                    foreach (var status in StatusNames.Intersect(wanted))
                    {
                        session.Send("administration", NextInvokeId(), new XElement("UnsolicitedEventStatus", Status(status)));
                    }
                    break;
                case "TestConfigurationRequest":
                    var test = TestConfiguration(request);
                    session.Send("administration", invokeId, Response(name, test.Item1, test.Item2));
                    break;
                case "ConfigurationRequest":
                    session.Send("administration", invokeId, Configuration(request));
                    break;
                case "LogAndConfigurationRequest":
                    var drop = LogAndConfiguration((string)request.Element("DropPath"));
                    session.Send("administration", invokeId, Response(name, drop.Item1, drop.Item2));
                    break;
            }
        }

        private XElement Status(string status)
        {
            lock (_syncRoot)
            {
                switch (status)
                {
                    case "UserStatus":
                        return new XElement("UserStatus", _users.Values.Select(u => u.Status(Profiles)));
                    case "ClientStatus":
                        return new XElement("ClientStatus", _sessions.Where(s => s.Passed).Select(s => new XElement("Client",
                            new XAttribute("uid", s.User == null ? s.LoginName : s.User.Uid),
                            new XAttribute("created", s.Created.ToString("s")),
                            new XAttribute("remoteEndpoint", s.RemoteEndpoint),
                            new XElement("Context", s.Context), new XElement("ApplicationName", s.ApplicationName),
                            new XElement("ApplicationVersion", s.ApplicationVersion), new XElement("LoginName", s.LoginName), s.EndpointInfo)));
                    default:
                        return new XElement("MPGWStatus", new XAttribute("state", "Open"));
                }
            }
        }

        private void UsersChanged()
        {
            SendContinuousUpdate("UserStatus");
        }

        private void ClientsChanged()
        {
            SendContinuousUpdate("ClientStatus");
        }

        private void SendContinuousUpdate(string status)
        {
            foreach (var session in PassedSessions().Where(s => s.ContinuousUpdate.Contains(status)))
            {
                session.Send("administration", NextInvokeId(), new XElement("UnsolicitedEventStatus", Status(status)));
            }
        }

        private Tuple<bool, string> TestConfiguration(XElement request)
        {
            var testUser = request.Element("User");
            if (testUser != null)
            {
                var uid = (string)testUser.Attribute("uid") ?? string.Empty;
                var state = (string)testUser.Elements("Mobile").Attributes("state").FirstOrDefault();
                User user;
                if (!_users.TryGetValue(uid, out user))
                {
                    return Tuple.Create(false, "Unknown user " + uid);
                }
                if (!MobileStates.Contains(state))
                {
                    return Tuple.Create(false, "Unknown mobile state " + state);
                }
                lock (_syncRoot)
                {
                    user.MobileState = state;
                    user.MobileStateChanged = DateTime.Now;
                }
                Print("Mobile of " + uid + " is " + state);
                UsersChanged();
                return Tuple.Create(true, "Mobile of " + uid + " is " + state);
            }
            if (request.Element("ActiveDirectoryLookup") != null)
            {
                return Tuple.Create(false, "This MUC service has no Active Directory to look up");
            }
            if (request.Element("Lync") != null)
            {
                return Tuple.Create(false, "This MUC service has no Lync server certificate to check");
            }
            return Tuple.Create(false, "Unknown test");
        }

        private XElement Configuration(XElement request)
        {
            var direction = (string)request.Attribute("direction");
            var response = new XElement("ConfigurationResponse", new XAttribute("direction", direction ?? string.Empty),
                new XElement("Result", direction == "get" || direction == "set"));
            lock (_syncRoot)
            {
                if (direction == "get")
                {
                    response.Add(_configuration.Elements());
                }
                else if (direction == "set")
                {
                    foreach (var element in request.Elements())
                    {
                        var current = _configuration.Element(element.Name);
                        if (current == null)
                        {
                            _configuration.Add(new XElement(element));
                        }
                        else
                        {
                            current.ReplaceWith(new XElement(element));
                        }
                    }
                    response.Add(new XElement("ResultText", request.Elements().Count() + " configuration elements set"));
                    Print("Configuration set: " + string.Join(", ", request.Elements().Select(e => e.Name.LocalName)));
                }
            }
            return response;
        }

        private Tuple<bool, string> LogAndConfiguration(string dropPath)
        {
            try
            {
                Directory.CreateDirectory(dropPath);
                lock (_log)
                {
                    File.WriteAllLines(Path.Combine(dropPath, "MUCService.log"), _log);
                }
                lock (_syncRoot)
                {
                    _configuration.Save(Path.Combine(dropPath, "MUCService.config.xml"));
                }
                Print("Log and configuration written to " + dropPath);
                return Tuple.Create(true, "Log and configuration written to " + dropPath);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                return Tuple.Create(false, e.Message);
            }
        }

        #endregion

        private class User
        {
            public User(XElement user, string profileId)
            {
                Uid = (string)user.Attribute("uid");
                UcProduct = (string)user.Attribute("ucProduct");
                BoundNumber = (string)user.Attribute("boundNumber");
                ProfileId = profileId;
                _mobileCli = new XElement("Mobile", new XAttribute("option", 1), new XAttribute("value", Uid));
                _boundCli = BoundNumber == null ? null : new XElement("Bound", new XAttribute("option", 1), new XAttribute("value", BoundNumber));
            }

            public readonly string Uid;
            public readonly string UcProduct;
            public readonly string BoundNumber;
            public readonly DateTime Created = DateTime.Now;
            public string ProfileId;
            public DateTime ProfileChanged = DateTime.Now;
            public string MobileState = "Idle";
            public DateTime MobileStateChanged = DateTime.Now;
            private XElement _mobileCli;
            private XElement _boundCli;

            public void SetCliOverride(XElement mobile, XElement bound)
            {
                if (mobile != null)
                {
                    _mobileCli = new XElement("Mobile", mobile.Attribute("option"), new XAttribute("value", (string)mobile.Attribute("value") ?? string.Empty));
                }
                if (bound != null)
                {
                    _boundCli = new XElement("Bound", bound.Attribute("option"), new XAttribute("value", (string)bound.Attribute("value") ?? string.Empty));
                }
            }

            /// <summary>
            /// The CLI override as the client reads it: each with the number it belongs to.
            /// </summary>
            public XElement[] CliOverride()
            {
                var cli = new List<XElement> { new XElement(_mobileCli.Name, _mobileCli.Attributes(), new XAttribute("number", Uid)) };
                if (_boundCli != null)
                {
                    cli.Add(new XElement(_boundCli.Name, _boundCli.Attributes(), new XAttribute("number", BoundNumber)));
                }
                return cli.ToArray();
            }

            public XElement Status(IEnumerable<XElement> profiles)
            {
                var profile = profiles.FirstOrDefault(p => (string)p.Attribute("id") == ProfileId);
                return new XElement("User", new XAttribute("uid", Uid), new XAttribute("ucProduct", UcProduct), new XAttribute("created", Created.ToString("s")),
                    new XElement("Mobile", new XAttribute("state", MobileState), new XAttribute("stamp", MobileStateChanged.ToString("s"))),
                    profile == null ? null : new XElement("Profile", profile.Attribute("id"), profile.Attribute("name"), profile.Attribute("englishName"),
                        new XAttribute("stamp", ProfileChanged.ToString("s"))),
                    new XElement("CLIOverride", CliOverride()));
            }
        }

        private class Session
        {
            private readonly TcpClient _client;
            private readonly Socket _socket;
            private readonly object _writeSyncRoot = new object();
            private Timer _keepAlive;

            public Session(TcpClient client)
            {
                _client = client;
                _socket = client.Client;
                Stream = client.GetStream();
                RemoteEndpoint = client.Client.RemoteEndPoint.ToString();
            }

            public readonly NetworkStream Stream;
            public readonly string RemoteEndpoint;
            public readonly DateTime Created = DateTime.Now;
            public volatile bool Passed;
            public string Context = "None";
            public string LoginName;
            public string ApplicationName;
            public string ApplicationVersion;
            public XElement EndpointInfo;
            public User User;
            public bool CallUp;
            public string[] ContinuousUpdate = new string[0];

            public void StartKeepAlive(TimeSpan interval, Action keepAlive)
            {
                _keepAlive = new Timer(_ => keepAlive(), null, interval, interval);
            }

            public void Send(string context, int invokeId, XElement child)
            {
                var message = new XElement("MUCMessage", new XAttribute("version", 1), new XAttribute("context", context),
                    new XAttribute("stamp", DateTime.Now.ToString("s")), new XAttribute("invokeId", invokeId), child);
                var data = Encoding.UTF8.GetBytes(message.ToString(SaveOptions.DisableFormatting));
                lock (_writeSyncRoot)
                {
                    try
                    {
                        Stream.Write(data, 0, data.Length);
                    }
                    catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                    {
                    }
                }
            }

            public void Shutdown()
            {
                try
                {
                    _socket.Shutdown(SocketShutdown.Send);
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                }
            }

            public void Close()
            {
                _keepAlive?.Dispose();
                _client.Close();
            }
        }
    }
}
