using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CcaAPI.Helpers;
using CcaAPI.Interfaces;
using CcaAPI.Models;
using ContactCenter.Enums;
using static ContactCenter.Enums.ResultCode;
using ContactCenter.Models.CcaObject;
using ContactCenter.Models.CcaObject.Enums;
using ContactCenter.Models.Shared;
using Xunit;

namespace CcaAPI.Tests
{
    public class CallTests : HostTests
    {
        /// <summary>
        /// Short alias for the result code given when annotation sources must match but some of
        /// them are missing for the call.
        /// </summary>
        private const ResultCode SourcesMissing = XMLFileNotCreatedBecauseAnnotationSourcesMissingOrDontMatchXMLInstanceRecordingIDIsZero;
        /// <summary>
        /// Two proxies are used besides the inherited _api: _objects handles recording files and
        /// deletion, and _agents handles agent-side call control.
        /// </summary>
        private readonly ICcaObjects_V1 _objects;
        private readonly IAgentService_V1 _agents;

        public CallTests(HostFixture host) : base(host)
        {
            _objects = host.Http<ICcaObjects_V1>();
            _agents = host.Http<IAgentService_V1>();
        }

        /// <summary>
        /// Start must be at least after and below before, so the end date is exclusive:
        /// Between("2024-03-04", "2024-03-16") keeps a call starting on 2024-03-04 but drops one
        /// starting at 2024-03-16 00:00.
        /// </summary>
        private static FindCallNestedCondition Between(string after, string before) => new FindCallNestedCondition
        {
            Conditions = new List<FindCallCondition> { new FindCallCondition { Field = "Start", Operator = FindOperator.GreaterOrEqual, Value = after }, new FindCallCondition { Field = "Start", Operator = FindOperator.Less, Value = before } }
        };

        /// <summary>
        /// Logs the agent into the Cati environment and starts a manual call to a fixed number. The
        /// new call id comes back through the ref argument, and the agent's token is handed out so
        /// the same agent can end the call.
        /// </summary>
        private long StartCall(string agent, out string token)
        {
            long id = 0;
            token = _host.LogIn(agent, "Cati");
            Ok(_agents.CatiStartManualCall(token, "0301234567", "manual", ref id));
            return id;
        }

        /// <summary>
        /// Returns the result code instead of asserting on it, so a test can expect a refusal, such
        /// as InvalidAction when a call is ended twice.
        /// </summary>
        private ResultCode EndCall(string token, long callId) => _agents.CatiEndTask(token, callId, CallResult.Completed, 0, new Dictionary<string, string>());

        private byte[] Call101Wav => File.ReadAllBytes(Path.Combine(_host.CcaServer.DataFolder, "recordings", "call101.wav"));

        /// <summary>
        /// Any result other than OK, such as Pending, SourcesMissing or
        /// ANORECRecordingFileNotFound, comes straight back with bytes left null. Only after OK is
        /// the status polled and the file downloaded. The call id is narrowed to int for both
        /// calls.
        /// </summary>
        private ResultCode GetFile(long callId, out byte[] bytes, List<AnnotationSource> sources = null, bool match = false, RecordingRequestType type = RecordingRequestType.Original)
        {
            long recordingId = 0;
            DataTokenInfo info = null;
            bytes = null;
            // A null list becomes an empty one, so the request and the status calls get the same
            // sources object.
            sources = sources ?? new List<AnnotationSource>();
            var res = _objects.GetRecordingFile(_token, (int)callId, Recording.RecordingSource.AllMp3, sources, match, type, ref recordingId);
            if (res == OK)
            {
                // Polling continues while the status is DownloadInProgress; after that, info
                // carries the data token the download needs.
                Poll(() => _objects.GetRecordingFileStatus(_token, (int)callId, Recording.RecordingSource.AllMp3, sources, true, match, type, ref info) != DownloadInProgress);
                bytes = Download(info.DataToken);
            }
            return res;
        }

        [Fact]
        public void CallSearchByDateRange_SyncAsyncAndDetails()
        {
            List<StatCall> calls = null, later = null;
            long requestId = 0;
            short percentage = 0;
            CallDetails details = null;
            // The synchronous search returns calls 102, 103 and 104 in that order for the date
            // range.
            Ok(_api.FindCallsByNestedCondition(_token, 0, 0, Between("2024-03-04", "2024-03-16"), ref calls));
            Assert.Equal(new long[] { 102, 103, 104 }, calls.Select(c => c.Id));
            Ok(_api.StartFindCallsByNestedCondition(_token, 0, 0, Between("2024-03-04", "2024-03-16"), ref requestId));
            // The asynchronous search is polled until its status fails or reaches 100 percent, and
            // its result must list the same ids in the same order.
            Poll(() => _api.GetFindCallsByNestedConditionStatus(_token, requestId, ref percentage) != OK || percentage == 100);
            Ok(_api.GetFindCallsByNestedConditionResult(_token, requestId, ref later));
            Assert.Equal(calls.Select(c => c.Id), later.Select(c => c.Id));
            Ok(_api.GetCallDetails(_token, 101, ref details));
            // Call 101 has the number 0201110001, exactly one recording (id 51) and the two steps
            // Start and End.
            Assert.Equal(("0201110001", 51L), (details.Call.Number, Assert.Single(details.RecordingIds)));
            Assert.Equal(new[] { "Start", "End" }, details.Steps.Select(s => s.Event));
        }

        [Fact]
        public void RecordingFileDownloads_ThenDeletedRecordingIsGone()
        {
            Recording recording = null;
            Ok(GetFile(101, out byte[] bytes));
            Assert.Equal(Call101Wav, bytes);
            // The limited user is refused deletion, so recording 53 still exists when the admin
            // token deletes it on the next line.
            Assert.Equal(WebServiceAccessNoRightToCommand, _objects.DeleteRecording(_host.LogIn("limited"), 103, 53));
            Ok(_objects.DeleteRecording(_token, 103, 53));
            // Once deleted, the recording's details give ObjectNotFound and a file request gives
            // ANORECRecordingFileNotFound.
            Assert.Equal(ObjectNotFound, _api.GetRecordingDetails(_token, 103, 53, ref recording));
            Assert.Equal(ANORECRecordingFileNotFound, GetFile(103, out bytes));
        }

        [Fact]
        public void ProcessingStatus_AndDeletionDates()
        {
            List<RecordingProcessingStatus> statuses = null;
            Recording recording = null;
            // Filtering by JobLinkId 32 and an After date leaves exactly one status: recording 52,
            // still Pending.
            Ok(_api.GetRecordingProcessingStatus(_token, Pairs(("JobLinkId", "32"), ("After", "2024-03-04")), ref statuses));
            Assert.Equal(("Pending", 52L), (Assert.Single(statuses).Status, statuses[0].RecordingId));
            var dates = Pairs((52, new DateTime(2024, 4, 1)), (999, new DateTime(2024, 4, 1)));
            // Id 999 is unknown, so with the false flag the whole call is refused. The next line
            // shows recording 52 is still there, meaning nothing was applied.
            Assert.Equal(ObjectNotFound, _api.SetRecordingDeletionDates(_token, dates, false));
            Ok(_api.GetRecordingDetails(_token, 102, 52, ref recording));
            // With the true flag the same batch, unknown id included, gives OK, and recording 52
            // is gone afterwards.
            Ok(_api.SetRecordingDeletionDates(_token, dates, true));
            Assert.Equal(ObjectNotFound, _api.GetRecordingDetails(_token, 102, 52, ref recording));
        }

        [Fact]
        public void AnnotationSavedFoundAndDeleted()
        {
            var annotation = new Annotation { CallId = 104, Source = AnnotationSource.EditTool, AgentId = 2, Start = 100, Length = 50, Text = "Edited out" };
            var condition = new FindAnnotationNestedCondition { Conditions = new List<FindCondition> { new FindCondition { Field = "Text", Operator = FindOperator.Contains, Value = "edited" } } };
            List<Annotation> found = null;
            // Saving through ref fills in annotation.Id, which the lookup and the delete below
            // rely on.
            Ok(_api.SaveAnnotation(_token, ref annotation));
            Ok(_api.GetAnnotationsForCall(_token, 104, condition, new List<AnnotationSource> { AnnotationSource.EditTool }, true, ref found));
            Assert.Equal(annotation.Id, Assert.Single(found).Id);
            Ok(_api.DeleteAnnotation(_token, annotation.Id));
            // No source list and no matching rule, so only the deletion can explain an empty
            // result.
            Ok(_api.GetAnnotationsForCall(_token, 104, condition, null, false, ref found));
            Assert.Empty(found);
        }

        [Fact]
        public void AnnotationIsSavedOnceEveryOneWasDeleted()
        {
            List<Annotation> all = null;
            Ok(_api.GetAnnotationsForCall(_token, 101, null, null, false, ref all));
            // Deletes every annotation of call 101. A new one is then saved and deleted on call
            // 104 while 101 has none.
            all.ForEach(n => Ok(_api.DeleteAnnotation(_token, n.Id)));
            var annotation = new Annotation { CallId = 104, Source = AnnotationSource.EditTool, AgentId = 2, Text = "first" };
            Ok(_api.SaveAnnotation(_token, ref annotation));
            Ok(_api.DeleteAnnotation(_token, annotation.Id));
            // Each original is saved again with Id reset to 0, so it is stored as new. This puts
            // call 101's annotations back for the source-matching test below, which expects an
            // Agent annotation on call 101.
            all.ForEach(n => { n.Id = 0; Ok(_api.SaveAnnotation(_token, ref n)); });
        }

        [Fact]
        public void SeeInListenInAndMessages_UnknownAgentRefused()
        {
            string host = null;
            int port = 0;
            long pass = 0, callId = StartCall("agent1", out string agentToken);
            Ok(_api.SeeIn(_token, 4, false, ref host, ref port, ref pass));
            Assert.Equal(("10.0.0.21", 5900), (host, port));
            Assert.Equal(WebServiceAccessNoRightToCommand, _api.SeeIn(_host.LogIn("limited"), 5, false, ref host, ref port, ref pass));
            Ok(_api.ListenIn(_token, 4, 2));
            Ok(_api.SendMessage(_token, "Break at three", new[] { 4, 5 }));
            Assert.Equal(ObjectNotFound, _api.SendMessage(_token, "Lost", new[] { 4, 99 }));
            Assert.Equal(ObjectNotFound, _api.ListenIn(_token, 99, 2));
            lock (_host.CcaServer.Lock)
            {
                var calls = _host.CcaServer.Data.Element("Calls");
                // The message to agents 4 and 5 is stored once, with To holding "4,5".
                Assert.Equal("4,5", (string)Assert.Single(calls.Elements("Message"), m => m.Value == "Break at three").Attribute("To"));
                Assert.DoesNotContain(calls.Elements("Message"), m => m.Value == "Lost");
                Assert.Contains(calls.Elements("ListenIn"), l => (string)l.Attribute("Call") == callId.ToString());
            }
            Ok(EndCall(agentToken, callId));
        }

        [Fact]
        public void SubscriberGetsCallEventsOfNamedAgentOnly_NoneAfterUnsubscribe()
        {
            var events = new Callback();
            var duplex = _host.Duplex<IDuplexService>(events);
            Ok(duplex.SubscribeToCallEventNotifications(_token, "conn", "sub", new long[] { 4 }));
            // agent2's call starts first, so the first event received shows that its call produced
            // none.
            long other = StartCall("agent2", out string otherToken), mine = StartCall("agent1", out string token);
            // Each event arrives as the subscription name, a space, and the call id.
            Assert.Equal("sub " + mine, events.Next());
            Ok(duplex.UnsubscribeFromCallEventNotifications(_token, "conn", "sub"));
            Ok(EndCall(token, mine));
            long after = StartCall("agent1", out token);
            // Any events left must still name the first call, so neither agent2's call nor the
            // call started after unsubscribing reached the subscriber.
            Assert.All(events.Drain(1000), s => Assert.Equal("sub " + mine, s));
            Ok(EndCall(token, after));
            Ok(EndCall(otherToken, other));
        }

        [Fact]
        public void ManualCallEndsWithResultAndFields()
        {
            CallDetails details = null;
            long callId = StartCall("agent1", out string token);
            Ok(_agents.CatiEndTask(token, callId, CallResult.Appointment, 3, new Dictionary<string, string> { { "Q=1", "a\\b\nc" } }));
            // A call already ended cannot be ended again.
            Assert.Equal(InvalidAction, EndCall(token, callId));
            Ok(_api.GetCallDetails(_token, callId, ref details));
            Assert.Equal((4L, "0301234567", (int)CallResult.Appointment), (details.Call.AgentId, details.Call.Number, details.Call.CallResult));
            // Ending a manual call adds the TaskStart and TaskEnd steps between Start and End.
            Assert.Equal(new[] { "Start", "TaskStart", "TaskEnd", "End" }, details.Steps.Select(s => s.Event));
            lock (_host.CcaServer.Lock)
                Assert.Equal("a\\b\nc", _host.CcaServer.Data.Element("Calls").Elements("StatCall").Single(c => (long)c.Element("Id") == callId).Element("Fields").Element("Field").Value);
        }

        [Fact]
        public void ImportedStatisticsShowUpInCallSearch()
        {
            List<StatCall> calls = null;
            // The upload returns a handle string that is passed to ImportStatistics. Its one row
            // is call 9001 by agent 77, starting 2023-06-01 at 08:00.
            string data = _api.UploadFile(_token, "stats.csv", Encoding.UTF8.GetBytes("Id;AgentId;ListId;ContactId;Number;Start;Duration;CallResult\n9001;77;20;1;0309999;2023-06-01T08:00:00;30;0\n"));
            // With the false flag the import is refused. The search that follows finds nothing, so
            // no row was written.
            Assert.Equal(ObjectNotFound, _api.ImportStatistics(_token, data, false));
            Ok(_api.FindCallsByNestedCondition(_token, 0, 0, Between("2023-06-01", "2023-06-02"), ref calls));
            Assert.Empty(calls);
            Ok(_api.ImportStatistics(_token, data, true));
            Ok(_api.FindCallsByNestedCondition(_token, 0, 0, Between("2023-06-01", "2023-06-02"), ref calls));
            Assert.Equal((9001L, 77L, 30), (Assert.Single(calls).Id, calls[0].AgentId, calls[0].Duration));
            Assert.NotNull(_host.CcaServer.FindObject("Agent", 77));
        }

        [Fact]
        public void UnknownCallIdIsRefused()
        {
            CallDetails details = null;
            List<Annotation> found = null;
            // An unknown call id gives ObjectNotFound for details and annotations, but a file
            // request answers with ANORECRecordingFileNotFound instead.
            Assert.Equal(ObjectNotFound, _api.GetCallDetails(_token, 999, ref details));
            Assert.Equal(ObjectNotFound, _api.GetAnnotationsForCall(_token, 999, null, null, false, ref found));
            Assert.Equal(ANORECRecordingFileNotFound, GetFile(999, out _));
        }

        [Fact]
        public void AnnotationSourcesThatMustMatch_RefuseMissingOnes_FilterOtherwise()
        {
            List<Annotation> found = null;
            var sources = new List<AnnotationSource> { AnnotationSource.Agent, AnnotationSource.EditTool };
            // Call 101 has no EditTool annotation, so requiring both sources refuses the
            // annotation lookup and the Copy file request alike.
            Assert.Equal(SourcesMissing, _api.GetAnnotationsForCall(_token, 101, null, sources, true, ref found));
            Assert.Equal(SourcesMissing, GetFile(101, out byte[] bytes, sources, true, RecordingRequestType.Copy));
            // Without the matching rule, the sources only filter the results, leaving the one
            // Agent annotation.
            Ok(_api.GetAnnotationsForCall(_token, 101, null, sources, false, ref found));
            Assert.Equal(AnnotationSource.Agent, Assert.Single(found).Source);
            var agent = new List<AnnotationSource> { AnnotationSource.Agent };
            // The first Copy request answers Pending with no bytes, and the repeated request on
            // the next line gets OK. The downloaded copy must equal the original file.
            Assert.Equal(Pending, GetFile(101, out bytes, agent, true, RecordingRequestType.Copy));
            Ok(GetFile(101, out bytes, agent, true, RecordingRequestType.Copy));
            Assert.Equal(Call101Wav, bytes);
        }
    }
}
