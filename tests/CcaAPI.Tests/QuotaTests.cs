/*
 * Tests quota task 10 through ICcaQuota_V1: node reads, the edit lock, targets, structure edits,
 * verification, availability, allocations and update notifications. Node fetches the whole quota
 * and picks one node by its token, giving null when it is absent. SetTarget writes one target
 * through SetQuotaValues. Edits need the lock held by the same session. RevertQuota or releasing
 * the lock drops unsaved changes, while SaveQuota makes them visible to other logins. Several
 * tests restore targets, status or lock at the end, because every test in the collection shares
 * the fixture's data.
 */
using System.Collections.Generic;
using System.Linq;
using CcaAPI.Interfaces;
using CcaAPI.Models;
using ContactCenter;
using ContactCenter.Enums;
using static ContactCenter.Enums.ResultCode;
using ContactCenter.Models.Quota;
using Xunit;

namespace CcaAPI.Tests
{
    public class QuotaTests : HostTests
    {
        private readonly ICcaQuota_V1 _quota;

        public QuotaTests(HostFixture host) : base(host)
        {
            _quota = host.Http<ICcaQuota_V1>();
        }

        /// <summary>
        /// Reads with the test's token unless by is given, so a fresh login can show what other
        /// sessions see.
        /// </summary>
        private QuotaNode Node(int token, string by = null)
        {
            Quota quota = null;
            Ok(_quota.GetQuota(by ?? _token, 10, 0, ref quota));
            return quota.Nodes.SingleOrDefault(n => n.Token == token);
        }

        private void SetTarget(int token, int? target) => Ok(_quota.SetQuotaValues(_token, 10, new List<QuotaValues> { new QuotaValues { Token = token, Target = target } }));

        [Fact]
        public void QuotaIsReadLockedSavedAndReverted()
        {
            Assert.Equal(("Male", 1, 50), (Node(2).Name, Node(2).ParentToken, Node(2).Target));
            Ok(_quota.DoLock(_token, 10, true));
            QuotaLock[] locks = null;
            Ok(_quota.GetQuotaLocks(_token, ref locks));
            // The lock is recorded with user id 2 for this login. GetQuotaLock returns that id,
            // and 0 once the lock is released.
            Assert.Contains(locks, l => l.TaskId == 10 && l.UserId == 2);
            Assert.Equal(2, _quota.GetQuotaLock(_token, 10));
            SetTarget(11, 25);
            // The revert discards the unsaved 25, so the target is back at 20.
            Ok(_quota.RevertQuota(_token, 10));
            Assert.Equal(20, Node(11).Target);
            SetTarget(11, 25);
            Ok(_quota.SaveQuota(_token, 10));
            // The value 30 is set but never saved, and releasing the lock drops it, so a fresh
            // login reads the saved 25.
            SetTarget(11, 30);
            Ok(_quota.DoLock(_token, 10, false));
            Assert.Equal(0, _quota.GetQuotaLock(_token, 10));
            Assert.Equal(25, Node(11, _host.LogIn()).Target);
            // Target 20 is saved again so that later tests start from the original value.
            SetTarget(11, 20);
            Ok(_quota.SaveQuota(_token, 10));
        }

        [Fact]
        public void StructureEditsUnderTheLockAndVerify()
        {
            int group = 0, range = 0, broken = 0;
            Ok(_quota.DoLock(_token, 10, true));
            Ok(_quota.AddGroup(_token, 10, 1, "Any", ref group));
            // A group named Any under node 1 and a range 100 to 120 under node 4 are added; the
            // ref arguments receive their new node tokens.
            Ok(_quota.AddRange(_token, 10, 4, 100, 120, ref range));
            // Responses 2 and 3 move from node 1 into the new group, so node 3's parent becomes
            // the group.
            Ok(_quota.MoveResponses(_token, 10, 1, new List<int> { 2, 3 }, group));
            SetTarget(range, 7);
            Assert.Equal((QuotaNodeType.Group, "Any", 1), (Node(group).Type, Node(group).Name, Node(group).ParentToken));
            Assert.Equal((4, 100.0, 120.0, (int?)7), (Node(range).ParentToken, Node(range).Minimum, Node(range).Maximum, Node(range).Target));
            Assert.Equal(group, Node(3).ParentToken);
            Dictionary<int, List<QuotaIssue>> issues = null;
            Assert.False(_quota.QuotaVerify(_token, 10, ref issues));
            // A range target of 7 makes node 4's children exceed its own target, which is reported
            // as the single issue, on node 4.
            Assert.Equal((4, QuotaIssueType.ChildrenTargetsExceedParent), (Assert.Single(issues).Key, Assert.Single(issues[4]).Type));
            Ok(_quota.RemoveQuotaNode(_token, 10, range));
            Assert.Null(Node(range));
            // A minimum of 90 above a maximum of 80 is accepted when added and only flagged later
            // by QuotaVerify.
            Ok(_quota.AddRange(_token, 10, 4, 90, 80, ref broken));
            Assert.False(_quota.QuotaVerify(_token, 10, ref issues));
            Assert.Equal((broken, QuotaIssueType.RangeMinimumAboveMaximum), (Assert.Single(issues).Key, Assert.Single(issues[broken]).Type));
            Ok(_quota.DoLock(_token, 10, false));
            // Releasing the lock without saving removes the added group again.
            Assert.Null(Node(group));
        }

        [Fact]
        public void AvailabilityFollowsSavedTargetsAndAllocationsAreKept()
        {
            Dictionary<int, QuotaAvailabilityDetails> before = null, after = null;
            // Both availability calls take the same arguments, so before and after differ only by
            // node 6's saved target.
            Ok(_quota.GetAvailability(_token, 10, 20, ContactMode.Cati, ref before));
            SetTarget(6, 0);
            Ok(_quota.SaveQuota(_token, 10));
            Ok(_quota.GetAvailability(_token, 10, 20, ContactMode.Cati, ref after));
            SetTarget(6, 60);
            Ok(_quota.SaveQuota(_token, 10));
            // Before the change, node 6 has total 2, needs 60 and has some availability. With
            // target 0 saved, it needs 0 and has none available.
            Assert.Equal((2, (int?)60), (before[6].Total, before[6].Needed));
            Assert.True(before[6].Available > 0);
            Assert.Equal((2, 0, (int?)0), (after[6].Total, after[6].Available, after[6].Needed));

            QuotaAllocationObject allocation = null;
            Ok(_quota.SetAllocationForWebForBroker(_token, 10, 3, 5, new QuotaAllocationObject { Target = 12 }));
            Ok(_quota.GetAllocationForWebForBroker(_token, 10, 3, 5, ref allocation));
            // A web allocation reads back with the target that was set and nothing observed.
            Assert.Equal((12, 0), (allocation.Target, allocation.Observed));
            Ok(_quota.SetAllocationForFaceForAgent(_token, 10, 3, 4, new QuotaAllocationObject { Target = 8 }));
            Dictionary<int, QuotaAllocationObject> face = null;
            Ok(_quota.GetAllocationForFace(_token, 10, 3, ref face));
            Assert.Equal(8, Assert.Single(face, a => a.Key == 4).Value.Target);
            // The face allocation was set for 4, not 5, so asking for 5 with the same other
            // arguments gives NotFound.
            Assert.Equal(NotFound, _quota.GetAllocationForFaceForAgent(_token, 10, 3, 5, ref allocation));
        }

        [Fact]
        public void SubscriberHearsOfAnotherClientsSaveUntilUnsubscribed()
        {
            var events = new Callback();
            var duplex = _host.Duplex<IDuplexCcaQuota>(events);
            // The subscription uses a separate login, so the save made with the test's own token
            // counts as another client's.
            string listener = _host.LogIn();
            Ok(duplex.SubscribeToQuotaUpdateNotifications(listener, "c18", "s18", 10, 0));
            Ok(_quota.SaveQuota(_token, 10));
            // The line holds the subscription id, the task id and the event name, as written by
            // Callback.
            Assert.Equal("s18 10 QuotaUpdate", events.Next());
            Ok(duplex.UnsubscribeFromQuotaUpdateNotifications(listener, "c18", "s18"));
            // Drain removes any late line, so the second save is checked for silence only.
            events.Drain();
            Ok(_quota.SaveQuota(_token, 10));
            Assert.Null(events.Next(1500));
        }

        [Fact]
        public void QuotaLockAndSubscriptionSurviveResetService()
        {
            var events = new Callback();
            Ok(_host.Duplex<IDuplexCcaQuota>(events).SubscribeToQuotaUpdateNotifications(_token, "cr", "sr", 10, 0));
            Ok(_quota.DoLock(_token, 10, true));
            // After ResetService, the lock holder must still be 2 and the subscription must still
            // deliver: a completed-status change afterwards notifies sr.
            _api.ResetService();
            Assert.Equal(2, _quota.GetQuotaLock(_token, 10));
            events.Drain();
            Ok(_api.SetCompletedStatusForInterviews(_token, 10, new[] { 2 }, true));
            Assert.Equal("sr 10 QuotaUpdate", events.Next());
            // The interview status and the lock are put back for other tests.
            Ok(_api.SetCompletedStatusForInterviews(_token, 10, new[] { 2 }, false));
            Ok(_quota.DoLock(_token, 10, false));
        }

        [Fact]
        public void FaceAgentGetsTheSurveyOfItsCapiGroupWithQuota()
        {
            Ok(_host.Http<IAgentService_V1>().GetFaceSurveys(_host.LogIn("agent1", "Face"), out var surveys));
            var task = Assert.Single(surveys);
            byte[] file;
            // The survey bytes are read while holding the server's Lock, then hashed with Crc32
            // and compared with the checksum reported to the face agent.
            lock (_host.CcaServer.Lock)
                file = _host.CcaServer.SurveyFileBytes(10);
            Assert.Equal((10L, 2, new Crc32().ComputeHash(file)), (task.SurveyTask.Id, task.RevisionId, task.Checksum));
            // The returned task carries its quota nodes, including node 5 with minimum 18.
            Assert.Contains(task.Quota.Nodes, n => n.Token == 5 && n.Minimum == 18);
        }

        [Fact]
        public void EditsNeedTheLockAndASecondTokenCannotTakeIt()
        {
            string other = _host.LogIn();
            int added = 0;
            // Without the lock, the add is refused, and added stays 0, which is checked at the
            // end.
            Assert.Equal(ObjectNotLocked, _quota.AddGroup(_token, 10, 1, "No lock", ref added));
            Ok(_quota.DoLock(_token, 10, true));
            // A second login of the same user can neither take the lock held by _token nor edit
            // under it.
            Assert.Equal(ObjectLocked, _quota.DoLock(other, 10, true));
            Assert.Equal(ObjectLocked, _quota.SetQuotaValues(other, 10, new List<QuotaValues> { new QuotaValues { Token = 2, Target = 1 } }));
            Ok(_quota.DoLock(_token, 10, false));
            Assert.Equal(0, added);
        }
    }
}
