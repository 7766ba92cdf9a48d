using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using MUC.Common.NumberConverting;
using Xunit;
using static Belverex.Dialer.Tests.MUCServiceFixture;
using static Belverex.MUCConsumer;

namespace Belverex.Dialer.Tests
{
    /// <summary>
    /// Each job of the dialer through Belverex.MUCConsumer, against the MUC service stand-in.
    /// </summary>
    public class ConsumerJobsTests
    {
        /// <summary>
        /// Polls the condition through SpinWait.SpinUntil for at most the fixture's WaitTime. It
        /// returns as soon as the condition holds, and otherwise fails the test with "timed out".
        /// </summary>
        private static void WaitUntil(Func<bool> condition)
        {
            Assert.True(SpinWait.SpinUntil(condition, WaitTime), "timed out");
        }

        /// <summary>
        /// A consumer on a bare TCP peer that passes its session with one AuthenticationResponse, sent in two
        /// reads cut one byte into the help URL's last character; the peer's socket is handed back.
        /// </summary>
        private static MUCConsumer ConnectToBarePeer(string helpUrl, out TcpClient peer)
        {
            // Port 0 lets the system choose a free loopback port, which is read back from
            // LocalEndpoint when the consumer is started.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var consumer = new MUCConsumer();
            consumer.Start("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, false, 30);
            // Only the consumer's single connection is accepted; stopping the listener afterwards
            // leaves the accepted socket open.
            peer = listener.AcceptTcpClient();
            listener.Stop();
            // The response must not be written before the consumer reports the connection Open.
            WaitUntil(() => consumer.ConnectionState == MUCConnectionState.Open);
            // head stops just before the help URL's last character, so its UTF-8 byte count is the
            // offset where that character begins.
            var head = "<MUCMessage version=\"1\" context=\"session\" invokeId=\"1\"><AuthenticationResponse><Context>Normal</Context>"
                + "<Result>AuthenticationPassed</Result><HelpUrl>" + helpUrl.Substring(0, helpUrl.Length - 1);
            var response = Encoding.UTF8.GetBytes(head + helpUrl.Substring(helpUrl.Length - 1) + "</HelpUrl></AuthenticationResponse></MUCMessage>");
            // One byte past head: for a URL ending in "å", which is two UTF-8 bytes, the first
            // write ends in the middle of that character. For an ASCII ending such as "p" in
            // ".../help", the cut falls after the whole character instead.
            var cut = Encoding.UTF8.GetByteCount(head) + 1;
            peer.GetStream().Write(response, 0, cut);
            // The pause makes the consumer likely to receive the two writes as separate reads.
            Thread.Sleep(200);
            peer.GetStream().Write(response, cut, response.Length - cut);
            // The consumer is handed back only after the split response has been parsed and
            // authentication has passed.
            WaitUntil(() => consumer.SessionState == MUCSessionState.AuthenticationPassed);
            return consumer;
        }

        [Fact]
        public void Login_sends_the_code_by_SMS_to_a_known_mobile_and_refuses_an_unknown_one()
        {
            // The using declaration disposes the service when the test ends, after the consumers
            // have been stopped.
            using var service = new MUCServiceFixture();
            // As LoginViewModel: the typed number normalized is login name and word, then the code goes by SMS.
            var mobileNumber = Converting.NormalizationRulesOut("12 34 56 78");
            var login = service.Connect(MUCSessionContext.Normal, mobileNumber);
            Assert.Equal(MUCSessionState.AuthenticationPassed, login.SessionState);
            var destination = Converting.NormalizationSMSNumber(mobileNumber);
            // The code is sent by SMS to the user's own normalized number; EndSendSMS gives the
            // transaction id, and -1 means refused.
            var transactionId = login.EndSendSMS(login.BeginSendSMS(destination, destination, "4711", null, "4711"));
            login.Stop();

            Assert.NotEqual(-1, transactionId);
            Assert.Contains("SMS from 12345678 to 12345678: 4711", service.Output);
            // An unknown number does not make Connect throw; the consumer comes back with its
            // session marked AuthenticationFailed.
            var unknown = service.Connect(MUCSessionContext.Normal, Converting.NormalizationRulesOut("+45 99 99 99 99"));
            Assert.Equal(MUCSessionState.AuthenticationFailed, unknown.SessionState);
            unknown.Stop();
        }

        [Fact]
        public void Main_session_learns_its_product_help_url_hot_keys_and_numbers()
        {
            using var service = new MUCServiceFixture();
            var products = new BlockingCollection<UcProductType>();
            var consumer = service.Connect(MUCSessionContext.Normal, "12345678", subscribe: c => c.UcProductChanged += products.Add);

            // TryTake blocks until the first UcProductChanged event arrives or WaitTime passes.
            Assert.True(products.TryTake(out var product, WaitTime));
            Assert.Equal(UcProductType.OneNumber, product);
            Assert.Equal("http://localhost/belverex/dialer/help", consumer.HelpUrl);
            // Tuples let one assertion compare both hot keys together.
            Assert.Equal(("Ctrl+Q", "Ctrl+W"), (consumer.Click2DialHotKey, consumer.Click2SMSHotKey));
            Assert.Equal(("12345678", "33445566"), (consumer.MobileNumber, consumer.BoundNumber));
            consumer.Stop();

            // A character whose UTF-8 bytes come in two reads is still one character.
            var bare = ConnectToBarePeer("http://localhost/hjælp/æøå", out var peer);
            Assert.Equal("http://localhost/hjælp/æøå", bare.HelpUrl);
            bare.Stop();
            peer.Close();
        }

        [Fact]
        public void Call_and_clear_go_through_the_three_call_states_in_order()
        {
            using var service = new MUCServiceFixture();
            var states = new BlockingCollection<MUCSimpleCallState>();
            var consumer = service.Connect(MUCSessionContext.Normal, "23456789", subscribe: c => c.SimpleCSTAStateChanged += e => states.Add(e.CallState));

            // With no call up, ClearCall is refused.
            Assert.False(consumer.ClearCall());
            Assert.True(consumer.EndMakeCall(consumer.BeginMakeCall(Converting.NormalizationRulesOut("+45 87 65 43 21"), null, null)));
            // Originated and Established must both have arrived before the second call is tried.
            WaitUntil(() => states.Count == 2);
            // While a call is established, a further MakeCall is refused.
            Assert.False(consumer.MakeCall("11223344"));
            Assert.True(consumer.EndClearCall(consumer.BeginClearCall(null, null)));
            WaitUntil(() => states.Count == 3);

            // Nothing was taken from the collection, so ToArray yields the states in the order the
            // events were added.
            Assert.Equal(new[] { MUCSimpleCallState.Originated, MUCSimpleCallState.Established, MUCSimpleCallState.ConnectionCleared }, states.ToArray());
            Assert.Equal(MUCSimpleCallState.ConnectionCleared, consumer.SimpleCSTAState.CallState);
            // The dialed "+45 87 65 43 21" appears in the service log as 004587654321.
            Assert.Contains("Call from 23456789 to 004587654321", service.Output);
            consumer.Stop();
        }

        [Fact]
        public void SMS_gets_a_transaction_id_and_a_delivery_report_and_a_refused_destination_gives_minus_one()
        {
            using var service = new MUCServiceFixture();
            var reports = new BlockingCollection<MUCSMSDeleveryReport>();
            var consumer = service.Connect(MUCSessionContext.Normal, "34567890", subscribe: c => c.SMSDeleveryReportEvent += reports.Add);

            var transactionId = consumer.SendSMS(Converting.NormalizationSMSNumber("+45 87 65 43 21"), "Hello");
            Assert.NotEqual(-1, transactionId);
            Assert.True(reports.TryTake(out var report, WaitTime));
            // The delivery report must carry the same transaction id that SendSMS returned.
            Assert.Equal((transactionId, true), (report.TransactionId, report.Delivered));
            // A destination that is not a phone number is refused with -1 instead of throwing.
            Assert.Equal(-1, consumer.SendSMS("anna@example.com", "Hello"));
            consumer.Stop();
        }

        [Fact]
        public void Profiles_are_listed_and_set()
        {
            using var service = new MUCServiceFixture();
            var consumer = service.Connect(MUCSessionContext.Normal, "12345678");

            // Item1 is success, Item2 maps each profile id to its (name, English name) pair, and
            // Item3 is the current profile id.
            var profiles = consumer.EndGetProfiles(consumer.BeginGetProfiles(null, null));
            Assert.True(profiles.Item1);
            Assert.Equal(new[] { "1", "2", "3" }, profiles.Item2.Keys);
            Assert.Equal(Tuple.Create("Møde", "In a meeting"), profiles.Item2["2"]);
            Assert.Equal("1", profiles.Item3);
            Assert.True(consumer.EndSetProfileId(consumer.BeginSetProfileId("2", null, null)));
            Assert.Equal("2", consumer.GetProfiles().Item3);
            // An unknown profile id is refused.
            Assert.False(consumer.SetProfileId("9"));
            consumer.Stop();
        }

        [Fact]
        public void CLI_override_is_read_and_set_and_bound_only_where_there_is_a_bound_number()
        {
            using var service = new MUCServiceFixture();
            // 12345678 has the bound number 33445566; 23456789 has a mobile and no bound number.
            var oneNumber = service.Connect(MUCSessionContext.Normal, "12345678");
            var mobileOnly = service.Connect(MUCSessionContext.Normal, "23456789");

            var cli = oneNumber.EndGetCliOverride(oneNumber.BeginGetCliOverride(null, null));
            Assert.True(cli.Item1);
            // Item2 is the mobile CLI element and Item3 the bound one; both carry option, value
            // and number attributes.
            Assert.Equal(("1", "12345678", "12345678"), ((string)cli.Item2.Attribute("option"), (string)cli.Item2.Attribute("value"), (string)cli.Item2.Attribute("number")));
            Assert.Equal("33445566", (string)cli.Item3.Attribute("value"));
            // An empty value is accepted, and it reads back as empty.
            Assert.True(oneNumber.SetMobileCliOverride("1", string.Empty));
            Assert.True(oneNumber.EndSetBoundCliOverride(oneNumber.BeginSetBoundCliOverride("1", "70121212", null, null)));
            cli = oneNumber.GetCliOverride();
            Assert.Equal((string.Empty, "70121212"), ((string)cli.Item2.Attribute("value"), (string)cli.Item3.Attribute("value")));

            // Without a bound number, Item3 is null and setting the bound override is refused,
            // while the mobile override is still accepted.
            Assert.Null(mobileOnly.GetCliOverride().Item3);
            Assert.False(mobileOnly.SetBoundCliOverride("1", "70121212"));
            Assert.True(mobileOnly.EndSetMobileCliOverride(mobileOnly.BeginSetMobileCliOverride("1", "70121212", null, null)));
            oneNumber.Stop();
            mobileOnly.Stop();
        }

        [Fact]
        public void A_change_in_one_session_is_pushed_to_the_same_users_other_session()
        {
            using var service = new MUCServiceFixture();
            var profileIds = new BlockingCollection<string>();
            var cliOverrides = new BlockingCollection<string>();
            // other is connected first, with its handlers attached; first is a second session of
            // the same user, and stranger belongs to another user but shares the profileIds
            // collection.
            var other = service.Connect(MUCSessionContext.Normal, "12345678", subscribe: c =>
            {
                c.CurrentProfileIdChanged += profileIds.Add;
                // The six event arguments are joined so that value, number and bound value can be
                // checked together.
                c.CliOverrideNumberChanged += (option, value, number, boundOption, boundValue, boundNumber) => cliOverrides.Add(value + "/" + number + "/" + boundValue);
            });
            var first = service.Connect(MUCSessionContext.Normal, "12345678");
            var stranger = service.Connect(MUCSessionContext.Normal, "23456789", subscribe: c => c.CurrentProfileIdChanged += profileIds.Add);

            Assert.True(first.SetProfileId("3"));
            Assert.True(first.SetMobileCliOverride("1", "70121212"));

            Assert.True(profileIds.TryTake(out var profileId, WaitTime));
            Assert.Equal("3", profileId);
            Assert.True(cliOverrides.TryTake(out var cliOverride, WaitTime));
            // Only the mobile override changed, so the pushed bound value stays 33445566.
            Assert.Equal("70121212/12345678/33445566", cliOverride);
            Assert.Equal("3", other.CurrentProfileId);
            // After the single "3" from other, nothing more may arrive within 300 ms; this shows
            // stranger received no push for another user's change.
            Assert.False(profileIds.TryTake(out _, TimeSpan.FromMilliseconds(300)));
            foreach (var consumer in new[] { other, first, stranger }) consumer.Stop();
        }

        [Fact]
        public void A_lost_service_gives_Broken_and_calls_without_a_passed_session_throw()
        {
            // No using here, because the service is disposed part way through the test.
            var service = new MUCServiceFixture();
            var connections = new BlockingCollection<MUCConnectionState>();
            // A null login leaves this session short of a passed authentication, so its calls
            // throw.
            var waiting = service.Connect(MUCSessionContext.Normal, null);
            var failed = service.Connect(MUCSessionContext.Normal, "99999999");
            var normal = service.Connect(MUCSessionContext.Normal, "12345678", subscribe: c => c.ConnectionStateChanged += e => connections.Add(e.ConnectionState));

            Assert.Throws<InvalidOperationException>(() => waiting.MakeCall("87654321"));
            Assert.Throws<InvalidOperationException>(() => failed.EndGetProfiles(failed.BeginGetProfiles(null, null)));
            // A Normal session may not make administrator calls, and this throws too.
            Assert.Throws<InvalidOperationException>(() => normal.XAdminGetConfiguration());
            // Disposing the fixture takes the service away while all three consumers are still
            // connected.
            service.Dispose();

            WaitUntil(() => connections.Contains(MUCConnectionState.Broken));
            // A broken connection also ends the session, and afterwards both calls and a fresh
            // authentication throw.
            Assert.Equal(MUCSessionState.SessionTerminated, normal.SessionState);
            Assert.Throws<InvalidOperationException>(() => normal.SendSMS("87654321", "Hello"));
            Assert.Throws<InvalidOperationException>(() => normal.BeginAuthentication(MUCSessionContext.Normal, null, "12345678", "12345678"));
            foreach (var consumer in new[] { waiting, failed, normal }) consumer.Stop();

            // A request that waits when the connection breaks fails, as a timed out one does.
            var bare = ConnectToBarePeer("http://localhost/help", out var peer);
            var call = bare.BeginMakeCall("87654321", null, null);
            // Reading one byte confirms the call request reached the peer before the socket is
            // closed under it.
            peer.GetStream().ReadByte();
            peer.Close();
            // The waiting request ends with false, not with an exception.
            Assert.False(bare.EndMakeCall(call));
            bare.Stop();
        }

        [Fact]
        public void Administrator_gets_the_status_of_users_clients_and_gateway_and_their_changes()
        {
            using var service = new MUCServiceFixture();
            var users = new BlockingCollection<MPGWUserStatus>();
            var clients = new BlockingCollection<MUCClientStatus>();
            var gateway = new BlockingCollection<MPGWConnectionState>();
            var admin = service.Connect(MUCSessionContext.Administrator, "admin", "admin", c =>
            {
                c.XAdminUnsolicitedUserStatusEvent += users.Add;
                c.XAdminUnsolicitedClientStatusEvent += clients.Add;
                c.XAdminUnsolicitedMPGWStatusEvent += gateway.Add;
            });
            // The administrator login needs the right password; a wrong one leaves the session
            // AuthenticationFailed.
            Assert.Equal(MUCSessionState.AuthenticationFailed, service.Connect(MUCSessionContext.Administrator, "admin", "wrong").SessionState);

            // A snapshot request for MPGWStatus pushes the gateway state once.
            Assert.True(admin.XEndAdminSnapshotContinuousUpdate(admin.XBeginAdminSnapshotContinuousUpdate(ContinuousUpdateRequestFlags.MPGWStatus, null, null)));
            Assert.True(gateway.TryTake(out var gatewayState, WaitTime));
            Assert.Equal(MPGWConnectionState.Open, gatewayState);
            // One continuous update request covers both flags; the first user event lists all four
            // users in this order.
            Assert.True(admin.XEndAdminContinuousUpdate(admin.XBeginAdminContinuousUpdate(ContinuousUpdateRequestFlags.UserStatus | ContinuousUpdateRequestFlags.ClientStatus, null, null)));
            Assert.True(users.TryTake(out var userStatus, WaitTime));
            Assert.Equal(new[] { "12345678", "23456789", "34567890", "45678901" }, userStatus.Users.Select(u => u.Number));
            var oneNumber = userStatus.Users[0];
            Assert.Equal(("OneNumber", "1", "Available", "33445566"), (oneNumber.UcProduct, oneNumber.ProfileId, oneNumber.ProfileEnglishName, oneNumber.BoundNumber));
            Assert.True(clients.TryTake(out var clientStatus, WaitTime));
            Assert.Equal(MUCSessionContext.Administrator, clientStatus.Clients.Single().SessionContext);

            var user = service.Connect(MUCSessionContext.Normal, "23456789");
            Assert.True(clients.TryTake(out clientStatus, WaitTime));
            // OrderBy on n == "23456789" puts false before true, so admin comes first whatever
            // order the clients arrive in.
            Assert.Equal(new[] { "admin", "23456789" }, clientStatus.Clients.Select(c => c.Number).OrderBy(n => n == "23456789"));
            Assert.True(user.SetProfileId("2"));
            // A user's profile change is pushed to the administrator as a new user status.
            Assert.True(users.TryTake(out userStatus, WaitTime));
            Assert.Equal("In a meeting", userStatus.Users.Single(u => u.Number == "23456789").ProfileEnglishName);
            user.Stop();
            admin.Stop();
        }

        [Fact]
        public void Administrator_tests_configures_and_collects_log_and_configuration()
        {
            using var service = new MUCServiceFixture();
            var admin = service.Connect(MUCSessionContext.Administrator, "admin", "admin");
            var users = new BlockingCollection<MPGWUserStatus>();
            admin.XAdminUnsolicitedUserStatusEvent += users.Add;
            // A Guid in "N" format gives a fresh directory name under the temp path for each run.
            var dropPath = Path.Combine(Path.GetTempPath(), "mucservice-" + Guid.NewGuid().ToString("N"));

            // Item1 is success, and Item2 is the message xUnit shows if the assertion fails.
            var busy = admin.XEndAdminTestConfigurationUserMobileState(admin.XBeginAdminTestConfigurationUserMobileState("12345678", MPGWUserStatus.UserInformation.MemberState.Busy, null, null));
            Assert.True(busy.Item1, busy.Item2);
            // The snapshot pushes the current user status, which now shows the mobile as Busy.
            Assert.True(admin.XAdminSnapshotContinuousUpdate(ContinuousUpdateRequestFlags.UserStatus));
            Assert.True(users.TryTake(out var userStatus, WaitTime));
            Assert.Equal(MPGWUserStatus.UserInformation.MemberState.Busy, userStatus.Users[0].State);
            Assert.False(admin.XAdminTestConfigurationUserMobileState("99999999", MPGWUserStatus.UserInformation.MemberState.Idle).Item1);
            Assert.False(admin.XAdminTestConfigurationActiveDirectoryLookup("anna", new[] { "Sales" }).Item1);
            Assert.False(admin.XEndAdminTestConfigurationLyncCertificateCheck(admin.XBeginAdminTestConfigurationLyncCertificateCheck(null, null, null)).Item1);

            // The HelpUrl set here is returned by GetConfiguration and is given to a session
            // opened afterwards.
            Assert.True(admin.XEndAdminSetConfiguration(admin.XBeginAdminSetConfiguration(new[] { new XElement("HelpUrl", "http://localhost/help2") }, null, null)).Item1);
            var configuration = admin.XEndAdminGetConfiguration(admin.XBeginAdminGetConfiguration(null, null));
            Assert.True(configuration.Item1);
            Assert.Equal("http://localhost/help2", (string)configuration.Item2.Element("HelpUrl"));
            Assert.Equal("http://localhost/help2", service.Connect(MUCSessionContext.Normal, "34567890").HelpUrl);

            // The log and the configuration are written into dropPath as MUCService.log and
            // MUCService.config.xml.
            var drop = admin.XEndAdminLogAndConfiguration(admin.XBeginAdminLogAndConfiguration(dropPath, null, null));
            Assert.True(drop.Item1, drop.Item2);
            Assert.Contains("Mobile of 12345678 is Busy", File.ReadAllText(Path.Combine(dropPath, "MUCService.log")));
            Assert.Equal("http://localhost/help2", (string)XElement.Load(Path.Combine(dropPath, "MUCService.config.xml")).Element("HelpUrl"));
            // A target that is an existing file is refused.
            Assert.False(admin.XAdminLogAndConfiguration(Path.Combine(dropPath, "MUCService.log")).Item1);
            // The temporary directory is deleted recursively, together with the files written into
            // it.
            Directory.Delete(dropPath, true);
            admin.Stop();
        }
    }
}
