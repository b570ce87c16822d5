/*
 * Tests the object API through two kinds of channel. An HTTP ICcaObjects client creates, reads,
 * changes and deletes skills, job links and agents. Duplex net.tcp clients record update and event
 * notifications through Callback. SetJobLink writes a link with fixed JobId, ObjectType and
 * ObjectId, and a props list limits which properties an update writes. Permission tests compare
 * the default token with a limited user. The first test also matches the service's memory lists
 * against the server's XML objects. The subscription tests drain setup lines, change objects, read
 * a set number of lines, then expect silence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CcaAPI.Helpers;
using CcaAPI.Interfaces;
using ContactCenter.Enums;
using static ContactCenter.Enums.ResultCode;
using ContactCenter.Models.CcaObject;
using ContactCenter.Models.CcaObject.Enums;
using ContactCenter.Models.Supervisor;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CcaAPI.Tests
{
    public class ObjectTests : HostTests
    {
        private readonly ICcaObjects _c;

        public ObjectTests(HostFixture host) : base(host)
        {
            _c = host.Http<ICcaObjects>();
        }

        /// <summary>
        /// Id 0 creates a link and newId receives its id. With an existing id, only the properties
        /// named in props are written, which the subscription tests rely on.
        /// </summary>
        private long SetJobLink(string name, long id = 0, params string[] props)
        {
            long newId = 0;
            Ok(_c.SetJobLink(_token, new JobLink { Id = id, Name = name, JobId = 35, ObjectType = 18, ObjectId = 21 }, props, ref newId));
            return newId;
        }

        private JobLink Link(long id)
        {
            List<JobLink> l = null;
            // Single fails the test unless exactly one link comes back for the id.
            Ok(_c.GetJobLinks(_token, new[] { id }, null, null, ref l));
            return l.Single();
        }

        private List<Skill> Skills(long id)
        {
            List<Skill> l = null;
            Ok(_c.GetSkills(_token, new[] { id }, null, null, ref l));
            return l;
        }

        private List<Agent> Agents(string token, long[] ids, string[] props = null)
        {
            List<Agent> l = null;
            Ok(_c.GetAgents(token, ids, props, null, ref l));
            return l;
        }

        [Fact]
        public void ObjectListAndCreateGetChangeDeleteOfTwoTypes()
        {
            List<EnumDefinition> types = null;
            Ok(_c.GetObjectList(_token, ref types));
            // The object list must name every CcaObjectType value, in enum order.
            Assert.Equal(Enum.GetNames(typeof(CcaObjectType)), types.Select(t => t.Name));
            // Quota objects are left out of the comparison. Each remaining memory list must match
            // one distinct element name under Objects in the server XML, and carry the server's
            // ids in the same order.
            var memory = _host.MemoryObjects.Where(m => m.ObjectType != typeof(QuotaObject)).ToList();
            Assert.Equal(_host.CcaServer.Data.Element("Objects").Elements().Select(e => e.Name.LocalName).Distinct().OrderBy(n => n), memory.Select(m => m.ObjectType.Name).OrderBy(n => n));
            foreach (var m in memory)
                Assert.Equal(_host.CcaServer.Objects(m.ObjectType.Name).Select(o => (long)o.Element("Id")), m.Objects.Select(o => ((BaseCcaObject)o).Id));

            long skill = 0, none = 0;
            Ok(_c.SetSkill(_token, new Skill { Name = "new" }, null, ref skill));
            Assert.Equal("new", Skills(skill).Single().Name);
            // An existing Id with null props changes the skill; the id written to none is not
            // checked.
            Ok(_c.SetSkill(_token, new Skill { Id = skill, Name = "changed" }, null, ref none));
            Assert.Equal("changed", Skills(skill).Single().Name);
            Ok(_c.DeleteSkill(_token, skill));
            Assert.Empty(Skills(skill));
            // After the delete, setting the same id is refused with ObjectNotFound instead of
            // recreating the skill.
            Assert.Equal(ObjectNotFound, _c.SetSkill(_token, new Skill { Id = skill, Name = "gone" }, null, ref none));

            long link = SetJobLink("link");
            Assert.Equal(("link", 35L, 21L), (Link(link).Name, Link(link).JobId, Link(link).ObjectId));
            // Only ObjectId is listed, so the Name and JobId left empty in the sent object must
            // stay unchanged.
            Ok(_c.SetJobLink(_token, new JobLink { Id = link, ObjectId = 20 }, new[] { "ObjectId" }, ref none));
            Assert.Equal(("link", 35L, 20L), (Link(link).Name, Link(link).JobId, Link(link).ObjectId));
            Ok(_c.DeleteJobLink(_token, link));
            // Deleting id 0 is expected to fail with ObjectNotFound.
            Assert.Equal(ObjectNotFound, _c.DeleteJobLink(_token, 0));
        }

        [Fact]
        public void PermissionsDifferForSuperAndLimited_ViewDeniedHidesAgent()
        {
            string limited = _host.LogIn("limited");
            bool create = false, view = false, general = false, editInGroup = false, edit = false;
            // The same checks run for the default token, expected to be allowed everywhere, and
            // for the limited token, expected to be denied everything except editing agent 2.
            foreach (var (token, allowed) in new[] { (_token, true), (limited, false) })
            {
                Ok(_c.GetAllowCreateObject(token, CcaObjectType.Agent, ref create));
                Ok(_c.GetAllowForObject(token, CcaObjectType.Agent, 5, SupervisorRestriction.Option.View, ref view));
                Ok(_c.GetAllowForObject(token, CcaObjectType.Agent, 4, SupervisorRestriction.Option.Edit, ref editInGroup));
                Ok(_c.GetAllowForObject(token, CcaObjectType.Agent, 2, SupervisorRestriction.Option.Edit, ref edit));
                Ok(_c.GetAllowedGeneral(token, SupervisorRestriction.GeneralOption.GeneralChanges, ref general));
                // The compared order is create, view, general, editInGroup, edit, which differs
                // from the declaration order; the last value is true for both users.
                Assert.Equal(new[] { allowed, allowed, allowed, allowed, true }, new[] { create, view, general, editInGroup, edit });
                // Agent 5 must appear only when view is allowed, both in a full listing and in a
                // lookup by id restricted to Name.
                Assert.Equal(allowed, Agents(token, null).Any(a => a.Id == 5));
                Assert.Equal(allowed, Agents(token, new long[] { 5 }, new[] { "Name" }).Any());
            }
            long id = 0;
            // Creating an agent with the limited token is refused with the no-right result code.
            Assert.Equal(WebServiceAccessNoRightToCommand, _c.SetAgent(limited, new Agent { UserName = "x" }, null, ref id));
        }

        [Fact]
        public void DuplexSubscriberGetsChangedPropertiesAndEventsUntilUnsubscribed()
        {
            long link = SetJobLink("before");
            var cb = new Callback();
            var duplex = _host.Duplex<IDuplexCcaObjects>(cb);
            // Update notifications for the one link with null props, and Changed events, are both
            // registered under client id c.
            Ok(duplex.SubscribeToObjectUpdateNotifications(_token, "c", "upd", CcaObjectType.JobLink, new[] { link }, null));
            Ok(duplex.SubscribeToObjectEventNotifications(_token, "c", "evt", CcaObjectType.JobLink, new[] { link }, "Changed"));
            cb.Drain();
            SetJobLink("after", link, "Name");
            // The rename should yield exactly two lines, one update and one event, in either
            // order.
            string[] got = { cb.Next(), cb.Next() };
            Assert.Contains("evt " + link + " Changed", got);
            // An update line is "upd " followed by JSON. Its JobLink object must hold only Id and
            // the changed Name, in that order, with nothing for untouched properties.
            var changed = (JObject)JObject.Parse(got.Single(g => g.StartsWith("upd ")).Substring(4))["JobLink"];
            Assert.Equal(new object[] { "Id", link, "Name", "after" }, changed.Properties().SelectMany(p => new object[] { p.Name, p.Value.ToObject<object>() }));
            Assert.Equal(35, Link(link).JobId);
            Ok(duplex.UnsubscribeFromObjectUpdateNotifications(_token, "c", "upd"));
            Ok(duplex.UnsubscribeFromObjectEventNotifications(_token, "c", "evt"));
            SetJobLink("again", link, "Name");
            // After both unsubscribes, a further rename must produce no line within 1.5 s.
            Assert.Null(cb.Next(1500));
        }

        [Fact]
        public void ASubscriberWhoseClientWentAwayDoesNotStopTheOthers()
        {
            long link = SetJobLink("x");
            var gone = _host.Duplex<IDuplexCcaObjects>(new Callback());
            Ok(gone.SubscribeToObjectUpdateNotifications(_token, "gone", "upd", CcaObjectType.JobLink, new[] { link }, null));
            var cb = new Callback();
            Ok(_host.Duplex<IDuplexCcaObjects>(cb).SubscribeToObjectUpdateNotifications(_token, "live", "upd", CcaObjectType.JobLink, new[] { link }, null));
            ((System.ServiceModel.ICommunicationObject)gone).Abort();
            SetJobLink("y", link, "Name");
            Assert.StartsWith("upd ", cb.Next());
        }

        [Fact]
        public void SubscriptionsGetOnlyMatchingIdsPropertiesAndViewableObjects()
        {
            long a = SetJobLink("a"), b = SetJobLink("b"), none = 0;
            var cb = new Callback();
            var duplex = _host.Duplex<IDuplexCcaObjects>(cb);
            // The ids subscription covers only link a and only ObjectId. The agents subscription
            // uses a limited login and covers all agents.
            Ok(duplex.SubscribeToObjectUpdateNotifications(_token, "f", "ids", CcaObjectType.JobLink, new[] { a }, new[] { "ObjectId" }));
            Ok(duplex.SubscribeToObjectUpdateNotifications(_host.LogIn("limited"), "f", "agents", CcaObjectType.Agent, null, null));
            cb.Drain();
            // Changing all of b and only a's Name falls outside the ids filter, so neither may add
            // a line.
            SetJobLink("b2", b);
            SetJobLink("a2", a, "Name");
            Ok(_c.SetJobLink(_token, new JobLink { Id = a, ObjectId = 20 }, new[] { "ObjectId" }, ref none));
            // Agent 5 moves to restriction 2 and back to 1, and the test expects no agents line
            // from this. The new agent with restriction 2 below is expected to be seen.
            foreach (long restriction in new long[] { 2, 1 })
                Ok(_c.SetAgent(_token, new Agent { Id = 5, RestrictionId = restriction }, new[] { "RestrictionId" }, ref none));
            Ok(_c.SetAgent(_token, new Agent { UserName = "seen", RestrictionId = 2 }, null, ref none));
            string[] got = { cb.Next(), cb.Next() };
            // Exactly two lines may arrive: a's ObjectId change to 20 and the new agent "seen";
            // nothing more within 1.5 s.
            Assert.Null(cb.Next(1500));
            Assert.Single(got, s => s.StartsWith("ids ") && s.Contains("\"ObjectId\": 20"));
            Assert.Single(got, s => s.StartsWith("agents ") && s.Contains("\"seen\""));
        }

        [Fact]
        public void SetAgentKeepsNameEqualToUserName()
        {
            long id = 0, none = 0;
            // Name is sent as "other", but the stored Name must follow UserName, and a later
            // UserName-only update must move Name along with it.
            Ok(_c.SetAgent(_token, new Agent { Name = "other", UserName = "first", RestrictionId = 2 }, null, ref id));
            Ok(_c.SetAgent(_token, new Agent { Id = id, UserName = "second" }, new[] { "UserName" }, ref none));
            var agent = Agents(_token, new[] { id }).Single();
            Assert.Equal(new[] { "second", "second" }, new[] { agent.Name, agent.UserName });
        }
    }
}
