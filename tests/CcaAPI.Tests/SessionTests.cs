/*
 * Exercises service start-up, status calls and the token lifecycle against a hosted service backed
 * by a server whose XML data the tests read and edit under its lock. Tokens come from logins,
 * permanent tokens and session entries added to the server data. GetTokenType, CheckToken and the
 * private authentication lookup show how each token is classified and when it stops working.
 * Several tests call ResetService after editing server data, because the service is expected to
 * keep loaded objects and earlier token decisions until reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using CcaAPI.Enums;
using CcaAPI.Helpers;
using ContactCenter.Enums;
using static ContactCenter.Enums.ResultCode;
using ContactCenter.Models.CcaObject;
using Xunit;

namespace CcaAPI.Tests
{
    public class SessionTests : HostTests
    {
        public SessionTests(HostFixture host) : base(host)
        {
        }

        /// <summary>
        /// Calls the service's non-public GetAuthenticationRuntimeData by reflection on the hosted
        /// instance, and tests treat a null result as a token not accepted. Passing allowExpired
        /// lets a permanent token past its expiry still be found.
        /// </summary>
        private object Auth(string token, bool allowExpired) => typeof(Service).GetMethod("GetAuthenticationRuntimeData", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_host.Service, new object[] { token, allowExpired });

        /// <summary>
        /// The initial Session value is overwritten by the call, and the result code is checked
        /// before the type is returned.
        /// </summary>
        private TokenType Type(string token)
        {
            var type = TokenType.Session;
            Ok(_api.GetTokenType(token, ref type, 0));
            return type;
        }

        [Fact]
        public void StartedServiceHoldsSeededObjectsAndServiceId()
        {
            Assert.Equal((string)_host.CcaServer.Data.Element("Sessions").Attribute("ServiceId"), _api.GetServiceId());
            // Agent ids seeded in the server's objects must match the agents the service holds in
            // memory; both are sorted so order does not matter.
            Assert.Equal(_host.CcaServer.Objects("Agent").Select(e => (long)e.Element("Id")).OrderBy(i => i), _host.Memory<Agent>().Select(a => a.Id).OrderBy(i => i));
        }

        [Fact]
        public void StatusAndSettingsAnswerFromStandInAndService()
        {
            string time = null;
            Ok(_api.GetServerTime(ref time));
            // The server time string must parse to within five seconds of the local clock in
            // either direction.
            Assert.InRange((DateTime.Now - DateTime.Parse(time)).TotalSeconds, -5, 5);
            var config = _api.GetServiceConfiguration();
            Assert.Equal((1L, "CcaAPI", _host.FileCacheFolder), (config.ServiceAgentId, config.ServiceModule, config.FileCacheFolder));
            var state = SocketState.Disconnected;
            Ok(_api.GetSocketStatus(ref state));
            Assert.Equal(SocketState.Ready, state);
            Assert.True(_api.GetCcaConfiguration().Connected);
            Assert.Equal("Connexion", _api.GetLanguage("1036")["Login"]);
            Assert.Equal("127.0.0.1", _api.GetIPAddress());
            int progress = 0;
            // A negative request id matches no request, so the progress lookup reports
            // ObjectNotFound.
            Assert.Equal(ObjectNotFound, _api.GetCcaRequestProgress(-7, ref progress));
            var added = new XElement("Pause", new XElement("Id", 990), new XElement("Name", "added"));
            lock (_host.CcaServer.Lock)
                _host.CcaServer.Data.Element("Objects").Add(added);
            // The added Pause only reaches the service's memory after ResetService reloads it. It
            // is then removed and the service reset again so later tests see the seeded set.
            _api.ResetService();
            Assert.Contains(_host.Memory<Pause>(), p => p.Id == 990);
            lock (_host.CcaServer.Lock)
                added.Remove();
            _api.ResetService();
        }

        [Fact]
        public void SignInSessionsAndLogOut()
        {
            string token = null, other = null, session = null;
            long remaining = 0, before = 0, later = 0, kept = 0;
            Agent agent = null;
            Ok(_api.UserLogIn("agent1", "agent1", "Cati", ref token, ref remaining, ref agent));
            Assert.Equal((1800L, 4L), (remaining, agent.Id));
            // Eight concurrent lookups of the same fresh token must each succeed, which checks the
            // authentication lookup under parallel use.
            Assert.All(Enumerable.Range(0, 8).Select(i => System.Threading.Tasks.Task.Run(() => Auth(token, false))).ToList(), t => Assert.NotNull(t.Result));
            // perm-super, ext-agent1 and made-up are expected to classify as permanent, external
            // session and unknown tokens respectively.
            Assert.Equal(new[] { TokenType.Session, TokenType.Permanent, TokenType.ExternalSession, TokenType.Invalid }, new[] { Type(token), Type("perm-super"), Type("ext-agent1"), Type("made-up") });
            Assert.NotNull(_api.GetApplicationFile("ext-agent1", AppFileType.SupervisorSetup));
            Ok(_api.GetRemainingSession(token, ref before));
            // Waiting just over a second makes the remaining time visibly drop before KeepAlive is
            // expected to raise it again.
            Thread.Sleep(1100);
            Ok(_api.GetRemainingSession(token, ref later));
            Ok(_api.KeepAlive(token));
            Ok(_api.GetRemainingSession(token, ref kept));
            Assert.True(later < before && kept > later, before + " " + later + " " + kept);
            Ok(_api.CreateSession("perm-super", true, ref session, ref remaining, ref agent));
            Assert.Equal((TokenType.Session, 2L), (Type(session), agent.Id));
            Ok(_api.LogIn(5, "agent2", "Cati", ref other));
            Assert.Equal(TokenType.Session, Type(other));
            Ok(_api.LogOut(token));
            Assert.Equal(InvalidToken, _api.CheckToken(token, 0));
        }

        [Fact]
        public void PermanentTokenIsListedUntilDeleted()
        {
            var made = new AuthenticationToken { UserId = 2, ModuleId = 3, ExpiresAt = DateTime.UtcNow.AddDays(1) };
            Ok(_api.SetAuthenticationToken(_token, ref made));
            Assert.Equal(TokenType.Permanent, Type(made.Token));
            List<AuthenticationToken> tokens = null;
            Ok(_api.GetAuthenticationTokens(_token, new long[] { 2 }, null, ref tokens));
            Assert.Contains(tokens, t => t.Token == made.Token && t.ModuleId == 3);
            Ok(_api.DeleteAuthenticationToken(_token, made.Token));
            Ok(_api.GetAuthenticationTokens(_token, null, null, ref tokens));
            Assert.DoesNotContain(tokens, t => t.Token == made.Token);
            // Deleting the token makes its type Invalid at once, not only absent from the list.
            Assert.Equal(TokenType.Invalid, Type(made.Token));
        }

        [Fact]
        public void RejectedTokenIsNotAskedAgainUntilReset()
        {
            // A unique token, so no earlier test can have left a cached decision for it.
            string token = "later-" + Guid.NewGuid().ToString("N");
            // The first request fails because the token is unknown, and the service is expected to
            // remember this rejection.
            Assert.Null(_api.GetApplicationFile(token, AppFileType.CatiSetup));
            lock (_host.CcaServer.Lock)
                _host.CcaServer.Data.Element("Sessions").Add(new XElement("AgentSession", new XElement("Token", token), new XElement("AgentId", 2),
                    new XElement("ModuleId", 3), new XElement("ExpiresAt", DateTime.UtcNow.AddHours(1)), new XElement("KeepAlive", true)));
            Assert.Equal(TokenType.Session, Type(token));
            // Even though the server now knows the token, the remembered rejection still applies
            // until ResetService clears it.
            Assert.Null(_api.GetApplicationFile(token, AppFileType.CatiSetup));
            _api.ResetService();
            Assert.NotNull(_api.GetApplicationFile(token, AppFileType.CatiSetup));
        }

        [Fact]
        public void ExpiredPermanentTokenIsFoundOnlyWithAllowExpired()
        {
            // Two seconds of validity followed by a 2.5 second wait puts the token just past
            // expiry.
            var made = new AuthenticationToken { UserId = 2, ModuleId = 3, ExpiresAt = DateTime.UtcNow.AddSeconds(2) };
            Ok(_api.SetAuthenticationToken(_token, ref made));
            Assert.NotNull(Auth(made.Token, false));
            Thread.Sleep(2500);
            Assert.Null(Auth(made.Token, false));
            Assert.NotNull(Auth(made.Token, true));
            // After a reset reload, the expired token must still be found with allowExpired and
            // still be refused without it.
            _api.ResetService();
            Assert.NotNull(Auth(made.Token, true));
            Assert.Null(Auth(made.Token, false));
        }

        [Fact]
        public void LogOutEndsSessionAndRefusalsCarryTheirCodes()
        {
            string none = null;
            long remaining = 0;
            Agent agent = null;
            Assert.NotNull(Auth(_token, false));
            Ok(_api.LogOut(_token));
            // Once logged out, the token is not found even with allowExpired.
            Assert.Null(Auth(_token, true));
            Assert.Equal(InvalidToken, _api.KeepAlive(_token));
            Assert.Equal(InvalidToken, _api.LogOut(_token));
            Assert.Equal(WebServiceAccessDenied, _api.UserLogIn("super", "wrong", "Supervisor", ref none, ref remaining, ref agent));
            Assert.Equal(ObjectNotFound, _api.UserLogIn("nobody", "super", "Supervisor", ref none, ref remaining, ref agent));
            // perm-expired is expected to be refused, and the out token must stay null on failure.
            Assert.Equal(InvalidToken, _api.CreateSession("perm-expired", true, ref none, ref remaining, ref agent));
            Assert.Null(none);
        }

        [Fact]
        public void StartRetriesUntilServerIsUpAndReportsItsLoss()
        {
            // A second service on a free port, with its own cache folder, starts while no server
            // is listening.
            int port = HostFixture.FreePort();
            var service = HostFixture.NewService(port, _host.FileCacheFolder + ".2");
            var state = SocketState.Ready;
            Thread.Sleep(500);
            service.GetSocketStatus(ref state);
            Assert.Equal(SocketState.Disconnected, state);
            // The communication start event is read by reflection and must not be set yet.
            Assert.False(((ManualResetEvent)HostFixture.Field(service, "_startThreadCommunicationEvent")).WaitOne(0));
            var server = HostFixture.NewServer();
            server.Start(port);
            // Poll gets 15 seconds for the retrying start to reach the new server and fetch its
            // service id.
            Poll(() => service.GetServiceId() != null, 15000);
            Assert.Equal("CCA-1", service.GetServiceId());
            Assert.True(WaitHandle.WaitAll(new[] { (WaitHandle)HostFixture.Field(service, "_startThreadCommunicationEvent"), (WaitHandle)HostFixture.Field(service, "_startThreadAsyncCommandEvent") }, 1000));
            service.GetSocketStatus(ref state);
            Assert.Equal(SocketState.Ready, state);
            server.Stop();
            // Stopping the server must bring the socket state to Disconnected within 20 seconds.
            Assert.True(Poll(() => service.GetSocketStatus(ref state) == OK && state == SocketState.Disconnected, 20000));
        }
    }
}
