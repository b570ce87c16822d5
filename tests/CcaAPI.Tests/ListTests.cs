/*
 * Drives the list, contact, job and database calls of IService_V1 against seeded lists 20 and 21.
 * Results are checked through the API or directly in the server's XML data. Contact searches run
 * asynchronously: FindContacts starts a search, polls its status until it fails or reaches 100
 * percent, then fetches the result. Find and Fields reduce the found contacts to ids or field
 * values. C and Cond build nested search conditions, and the tests also cover state changes,
 * external data refresh, appointments, jobs, connection tests and refusal of unknown ids or
 * tokens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CcaAPI.Helpers;
using CcaAPI.Interfaces;
using CcaAPI.Models;
using static ContactCenter.Enums.ResultCode;
using ContactCenter.Models.Shared;
using Xunit;
using N = ContactCenter.Models.Shared.ListContact.FindContactNestedCondition;
using AddNew = CcaAPI.Helpers.UpdateListWithCurrentExternalDataAddNewContactsType;
using Update = CcaAPI.Helpers.UpdateListWithCurrentExternalDataFieldUpdateType;

namespace CcaAPI.Tests
{
    public class ListTests : HostTests
    {
        public ListTests(HostFixture host) : base(host)
        {
        }

        private static FindCondition C(string field, FindOperator op, string value) => new FindCondition { Field = field, Operator = op, Value = value };

        /// <summary>
        /// The Or flag decides how a node combines its own conditions with its nested nodes. The
        /// tests expect Cond(false, [a], Cond(true, [b, c])) to match a and (b or c).
        /// </summary>
        private static N Cond(bool or, FindCondition[] conditions, params N[] nested) => new N { Or = or, Conditions = conditions.ToList(), NestedConditions = nested.ToList() };

        /// <summary>
        /// min and max are passed through as the search range; (0, 0) is used for a plain search,
        /// and in one test (2, 2) returns ids 2 and 3.
        /// </summary>
        private long[] Find(N condition, long list, long min = 0, long max = 0) => FindContacts(condition, list, min, max).Select(c => c.Id).ToArray();

        private List<ListContact> FindContacts(N condition, long list, long min = 0, long max = 0)
        {
            long id = 0;
            short percentage = 0;
            List<ListContact> found = null;
            Ok(_api.FindListsContactsByNestedCondition(_token, new[] { list }, min, max, condition, ref id));
            // Waiting stops when the status call returns anything but OK or the percentage reaches
            // 100. The outcome is then judged by the result call that follows.
            Poll(() => _api.GetFindListContactsStatus(_token, id, ref percentage) != OK || percentage == 100);
            Ok(_api.GetFindListContactsResult(_token, id, ref found));
            return found;
        }

        /// <summary>
        /// Returns one value per requested name, in the same order, with null for any field the
        /// contact lacks.
        /// </summary>
        private static string[] Fields(ListContact c, params string[] names) => names.Select(n => c.Fields.FirstOrDefault(f => f.Name == n)?.Value).ToArray();

        [Fact]
        public void ListStateExternalDataAndDatabaseSettings()
        {
            // Reads list 21's Running attribute straight from the server's XML, so the state
            // change is checked at the server rather than echoed back by the API.
            Func<string> running = () => (string)_host.CcaServer.Data.Element("Lists").Elements("List").Single(l => (string)l.Attribute("Id") == "21").Attribute("Running");
            Ok(_api.RequestListChangeState(_token, 21, true));
            Assert.Equal("true", running());
            Ok(_api.RequestListChangeState(_token, 21, false));
            Assert.Equal("false", running());

            Ok(_api.UpdateListContactsWithCurrentExternalData(_token, 21, new long[] { 11 }, new UpdateListContactsWithCurrentExternalDataOptions { FieldUpdate = Update.Dynamic }));
            // The Specific mode limits the refresh to the Score field, and Limited with
            // MaxNewContacts = 1 lets at most one new contact in.
            var scoreAndOneNew = new UpdateListWithCurrentExternalDataOptions { FieldUpdate = Update.Specific, Fields = new[] { "Score" }, AddNewContacts = AddNew.Limited, MaxNewContacts = 1 };
            Ok(_api.UpdateListWithCurrentExternalData(_token, 21, scoreAndOneNew));
            var found = FindContacts(new N(), 21);
            // Contact 13 is the one new contact allowed by the limit; the AddNew.All call below
            // then adds 14 as well.
            Assert.Equal(new long[] { 11, 12, 13 }, found.Select(c => c.Id));
            // Name, Status and Score of the first two contacts are flattened in that order into
            // six values.
            Assert.Equal(new[] { "Eve", "done", "5", "Flo", "new", "7" }, found.Take(2).SelectMany(c => Fields(c, "Name", "Status", "Score")));
            Ok(_api.UpdateListWithCurrentExternalData(_token, 21, new UpdateListWithCurrentExternalDataOptions { AddNewContacts = AddNew.All }));
            Assert.Equal(new long[] { 11, 12, 13, 14 }, Find(new N(), 21));

            // A fresh 1024-bit key pair is created and only its public half is sent. The service
            // returns the password encrypted with that key as Base64.
            var rsa = new RSACryptoServiceProvider(1024);
            ListDatabaseSettings settings = null;
            Ok(_api.GetListDatabaseSettings(_token, 21, rsa.ToXmlString(false), ref settings));
            Assert.Equal("contacts21", settings.Table);
            // Decrypt with true uses OAEP padding, so the password reads back only if the service
            // encrypted it with OAEP.
            Assert.Equal("ccaapi", Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(settings.EncryptedPassword), true)));
        }

        [Fact]
        public void ContactSettersChangeWhatFindReturns()
        {
            // Matches priority below 5 and a name that contains bob or equals Di; at first,
            // contacts 2 and 4 are expected to match.
            N bobOrDi = Cond(false, new[] { C("Priority", FindOperator.Less, "5") }, Cond(true, new[] { C("Name", FindOperator.Contains, "bob"), C("Name", FindOperator.Equal, "Di") }));
            Assert.Equal(new long[] { 2, 4 }, Find(bobOrDi, 20));
            // Raising contact 2 to 7.5 takes it out of Priority < 5. Renaming contact 4 to Dora
            // below then removes the last match.
            Ok(_api.SetListContactsPriority(_token, 20, new long[] { 2 }, 7.5));
            Assert.Equal(new long[] { 4 }, Find(bobOrDi, 20));
            Ok(_api.SetListContactsField(_token, 20, new long[] { 4 }, "Name", "Dora"));
            Assert.Empty(Find(bobOrDi, 20));
            Ok(_api.SetListContactsCallNow(_token, 20, new long[] { 2 }, true, 4));
            Ok(_api.SetListContactsSpecialField(_token, 20, new long[] { 2 }, ListFieldRoleSetting.PhoneNumber, "0999"));
            ListContact bob = FindContacts(Cond(false, new[] { C("Id", FindOperator.Equal, "2") }), 20).Single();
            // After the four setters, the priority, call-now flag, call-now agent and Phone field
            // are compared as one tuple.
            Assert.Equal((7.5, true, 4L, "0999"), (bob.Priority, bob.CallNow, bob.CallNowAgentId, Fields(bob, "Phone")[0]));

            var appointment = new ListContact.AppointmentData { Time = new DateTime(2031, 3, 4, 15, 30, 0, DateTimeKind.Utc), AgentId = 5, Manual = true };
            ListContact.AppointmentData read = null;
            Ok(_api.SetListContactAppointment(_token, 20, 3, appointment));
            Ok(_api.GetListContactAppointment(_token, 20, 3, ref read));
            // The time is sent as UTC and compared after ToUniversalTime, so a reply in local time
            // still matches.
            Assert.Equal((appointment.Time, 5L, true), (read.Time.ToUniversalTime(), read.AgentId, read.Manual));
            Ok(_api.DeleteListContactManualAppointment(_token, 20, 3));
            Ok(_api.GetListContactAppointment(_token, 20, 3, ref read));
            // Once the manual appointment is deleted, the read returns OK with null, and a second
            // delete reports ObjectNotFound.
            Assert.Null(read);
            Assert.Equal(ObjectNotFound, _api.DeleteListContactManualAppointment(_token, 20, 3));
        }

        [Fact]
        public void JobsStartStopAndReport()
        {
            List<JobInstance> runs = null;
            Ok(_api.StartJob(_token, JobType.ListJob, 30));
            Ok(_api.GetJobInstances(_token, Pairs(("Running", "true")), ref runs));
            // Starting list job link 30 must give exactly one running instance. Stopping it leaves
            // none, and a second stop is InvalidAction.
            Assert.Equal(30, Assert.Single(runs).JobLinkId);
            Ok(_api.StopJob(_token, JobType.ListJob, 30));
            Ok(_api.GetJobInstances(_token, Pairs(("Running", "true")), ref runs));
            Assert.Empty(runs);
            Assert.Equal(InvalidAction, _api.StopJob(_token, JobType.ListJob, 30));

            List<RecordingProcessingJobLinkState> states = null;
            Ok(_api.StartJob(_token, JobType.SpeechJob, 32));
            Ok(_api.GetRecordingProcessingJobLinkState(_token, Pairs(("JobLinkId", "32")), ref states));
            // Running, Processed and Pending for speech job link 32 are expected to be true, 1 and
            // 1.
            Assert.Equal((true, 1L, 1L), (states.Single().Running, states[0].Processed, states[0].Pending));
            Ok(_api.StopJob(_token, JobType.SpeechJob, 32));

            List<long> jobs = null, entries = null;
            Ok(_api.GetSpeechKeywordGroupUsedBy(_token, 33, ref jobs, ref entries));
            // Job ids and entry ids are concatenated, so keyword group 33 must be used by job 31
            // alone and by entry 1 alone.
            Assert.Equal(new long[] { 31, 1 }, jobs.Concat(entries));
        }

        [Fact]
        public void DatabaseConnectionTests()
        {
            string error = null;
            Ok(_api.TestDatabaseConnectionString(_token, "Host=127.0.0.1;Username=ccaapi;Password=ccaapi;Database=ccaapi", ref error));
            // A working connection string yields OK with an empty error text, not null.
            Assert.Equal("", error);
            Ok(_api.TestDatabaseConnectionConfiguration(_token, 1, false, ref error));
            // The same configuration 1 passes with false and fails with true, and the error text
            // must mention password.
            Assert.Equal(Failure, _api.TestDatabaseConnectionConfiguration(_token, 1, true, ref error));
            Assert.Contains("password", error);
        }

        [Fact]
        public void NestedConditionsCombineOrWithAnd()
        {
            // The outer node uses Or and the nested one uses And, so a contact matches either
            // through the City condition alone or through both nested conditions.
            N niceOrParisUnder30 = Cond(true, new[] { C("City", FindOperator.Equal, "Nice") }, Cond(false, new[] { C("City", FindOperator.Equal, "paris"), C("Age", FindOperator.Less, "30") }));
            Assert.Equal(new long[] { 3, 4 }, Find(niceOrParisUnder30, 20));
            Assert.Equal(new long[] { 2, 3 }, Find(new N(), 20, 2, 2));
        }

        [Fact]
        public void UnknownListContactOrTokenIsRefused()
        {
            long id = 0;
            // Unknown list 999 gives ObjectNotFound. So does a search or an update where only one
            // of several ids is unknown.
            Assert.Equal(ObjectNotFound, _api.RequestListChangeState(_token, 999, true));
            Assert.Equal(ObjectNotFound, _api.FindListsContactsByNestedCondition(_token, new long[] { 20, 999 }, 0, 0, new N(), ref id));
            Assert.Equal(ObjectNotFound, _api.SetListContactsPriority(_token, 20, new long[] { 1, 999 }, 2));
            // A bad token is rejected as InvalidToken even when the list exists.
            Assert.Equal(InvalidToken, _api.RequestListChangeState("nope", 20, true));
        }
    }
}
