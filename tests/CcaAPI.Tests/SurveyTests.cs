/*
 * Tests the hosted service's survey operations against survey data that the server keeps under its
 * Surveys element. The areas covered are task working copies and survey XML, content updates,
 * online state, questions, interview searches and data, supervisor actions, feedback, and access
 * refusals. File-like results come back as data tokens that Download turns into bytes. Long
 * searches are started, polled to 100 percent and then collected. Server state is read directly
 * under the server's lock to confirm that each call changed what it claims.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using CcaAPI.Interfaces;
using CcaAPI.Models;
using ContactCenter.Enums;
using static ContactCenter.Enums.ResultCode;
using ContactCenter.Models.CcaObject;
using Xunit;

namespace CcaAPI.Tests
{
    public class SurveyTests : HostTests
    {
        public SurveyTests(HostFixture host) : base(host)
        {
        }

        /// <summary>
        /// Downloads the data token's bytes and parses them as UTF-8 XML.
        /// </summary>
        private XElement DownloadXml(string dataToken) => XElement.Parse(Encoding.UTF8.GetString(Download(dataToken)));

        /// <summary>
        /// Finds an element by its Id attribute. With surveyId 0 it searches the direct children of
        /// Surveys; otherwise it searches the children of the Survey with that Id, which must exist
        /// or First throws. Returns null when no element has the id.
        /// </summary>
        private XElement Stored(string element, long id, long surveyId = 0)
        {
            var surveys = _host.CcaServer.Data.Element("Surveys");
            lock (_host.CcaServer.Lock)
                return (surveyId == 0 ? surveys : surveys.Elements("Survey").First(e => (long)e.Attribute("Id") == surveyId)).Elements(element).FirstOrDefault(e => (long)e.Attribute("Id") == id);
        }

        /// <summary>
        /// Starts an interview id search on survey 10 and polls until the status call succeeds at
        /// 100 percent, then returns the request id so the result can be fetched or tested.
        /// </summary>
        private long Find(FindSurveyInterviewsFilter filter)
        {
            long requestId = 0;
            short percentage = 0;
            Ok(_api.FindSurveyInterviewIds(_token, 10, filter, ref requestId));
            Assert.True(Poll(() => _api.GetFindSurveyInterviewIdsStatus(_token, requestId, ref percentage) == OK && percentage == 100));
            return requestId;
        }

        [Fact]
        public void WorkingCopyDownloadsTaskFileAndSurveyXmlAndResourceAreRead()
        {
            var objects = _host.Http<ICcaObjects>();
            // The downloaded working copy of survey task 11 must equal the file bytes the server
            // holds for it, read under the lock.
            byte[] file = Download(objects.GetWorkingCopy(_token, (int)CcaObject.ObjectTypes.SurveyTask, 11));
            lock (_host.CcaServer.Lock)
                Assert.Equal(_host.CcaServer.SurveyFileBytes(11), file);
            Ok(objects.GetSurveyTaskSurveyXml(_token, 11, out string xml));
            Assert.Equal("Brand test", (string)XElement.Parse(xml).Attribute("Name"));
            Ok(objects.GetSurveyTaskResource(_token, 11, 1, out string resourceToken));
            // The resource downloaded through its token must match the Base64 text of the Resource
            // element in the survey XML.
            Assert.Equal((string)XElement.Parse(xml).Element("Resource"), Convert.ToBase64String(Download(resourceToken)));
        }

        [Fact]
        public void WorkingCopyOfAScriptTaskIsTheFileGivenWithIt()
        {
            var objects = _host.Http<ICcaObjects>();
            byte[] script = Encoding.UTF8.GetBytes("MsgBox \"mine\"");
            long id = 0;
            Ok(objects.SetVBScriptTask(_token, new VBScriptTask { Name = "mine", FileName = "mine.vbs" }, null, ref id, _api.UploadFile(_token, "mine.vbs", script)));
            Assert.Equal(script, Download(objects.GetWorkingCopy(_token, (int)CcaObject.ObjectTypes.VBScriptTask, id)));
            // Passing no file here and then blanking File on the server checks that an empty file
            // downloads as zero bytes.
            Ok(objects.SetVBScriptTask(_token, new VBScriptTask { Name = "empty", FileName = "empty.vbs" }, null, ref id, null));
            lock (_host.CcaServer.Lock)
                _host.CcaServer.FindObject("VBScriptTask", id).SetElementValue("File", "");
            Assert.Empty(Download(objects.GetWorkingCopy(_token, (int)CcaObject.ObjectTypes.VBScriptTask, id)));
        }

        [Fact]
        public void ResourceChangedByUpdateTaskContentIsDownloadedAnew()
        {
            string message = null;
            var objects = _host.Http<ICcaObjects>();
            Ok(objects.GetSurveyTaskResource(_token, 11, 1, out string resourceToken));
            // Downloading once first means the later check must see the new resource, not one kept
            // from this download.
            Download(resourceToken);
            Ok(objects.GetSurveyTaskSurveyXml(_token, 11, out string xml));
            var survey = XElement.Parse(xml);
            // AQID is the Base64 form of the bytes 1, 2, 3, which the final download must return.
            survey.Element("Resource").Value = "AQID";
            Ok(_api.UpdateTaskContent(_token, 11, true, _api.UploadFile(_token, "survey11.xml", Encoding.UTF8.GetBytes(survey.ToString())), ref message));
            // The new content is polled for until the survey XML shows the changed resource.
            Assert.True(Poll(() => objects.GetSurveyTaskSurveyXml(_token, 11, out xml) == OK && xml.Contains("AQID")));
            Ok(objects.GetSurveyTaskResource(_token, 11, 1, out resourceToken));
            Assert.Equal(new byte[] { 1, 2, 3 }, Download(resourceToken));
        }

        [Fact]
        public void UpdateTaskContentWarningIsDroppedOrConfirmed()
        {
            string message = null;
            var objects = _host.Http<ICcaObjects>();
            Ok(objects.GetSurveyTaskSurveyXml(_token, 11, out string xml));
            var survey = XElement.Parse(xml);
            string Upload() => _api.UploadFile(_token, "survey11.xml", Encoding.UTF8.GetBytes(survey.ToString()));
            survey.Add(new XElement("Question", new XAttribute("Id", 9), new XAttribute("Type", "Open")));
            // Adding a question without confirmation raises no warning and is accepted.
            Ok(_api.UpdateTaskContent(_token, 11, false, Upload(), ref message));
            survey.Elements("Question").Last().Remove();
            // Removing question 9 again without confirmation is refused with the removed ids in
            // the message, and the server file keeps its three questions.
            Assert.Equal(ErrorUpdatingSurtFileInSurveyCenter, _api.UpdateTaskContent(_token, 11, false, Upload(), ref message));
            Assert.Equal("questions removed: 9", message);
            lock (_host.CcaServer.Lock)
                Assert.Equal(3, _host.CcaServer.SurveyFile(11).Elements("Question").Count());
            // Confirming with true applies the same removal.
            Ok(_api.UpdateTaskContent(_token, 11, true, Upload(), ref message));
            Assert.True(Poll(() => objects.GetSurveyTaskSurveyXml(_token, 11, out xml) == OK && !xml.Contains("Id=\"9\"")));
        }

        [Fact]
        public void SetSurveyOnlineAndReloadChangeServerStateAndDatabaseSettingsDecrypt()
        {
            string message = null;
            // Before the survey is put on web connection 1, this call is refused with a message
            // naming that connection. After the two accepted calls, the stored survey has Web 1,
            // Online 0 and a lists reload time.
            Assert.Equal(ObjectNotFound, _api.SetSurveyOnline(_token, 10, 1, false, true, ref message));
            Assert.Contains("not on web connection 1", message);
            Ok(_api.SetSurveyOnline(_token, 10, 1, true, true, ref message));
            Ok(_api.SetSurveyOnline(_token, 10, 1, false, false, ref message));
            Ok(_api.ReloadSurvey(_token, 10, true, ref message));
            var survey = Stored("Survey", 10);
            Assert.Equal(("1", "0", true), ((string)survey.Attribute("Web"), (string)survey.Attribute("Online"), survey.Attribute("ListsReloadedAt") != null));

            // A fresh RSA key's public XML is sent, and the returned password must decrypt with
            // the private key using PKCS#1 v1.5 padding, since fOAEP is false.
            using (var rsa = new RSACryptoServiceProvider())
            {
                SurveyDatabaseSettings settings = null;
                Ok(_api.GetSurveyDatabaseSettings(_token, 10, rsa.ToXmlString(false), ref settings));
                Assert.Equal(("Survey10", "pw-10"), (settings.Database, Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(settings.EncryptedPassword), false))));
            }
        }

        [Fact]
        public void SurveyQuestionsReadAndUpdatedQuestionShownAfterwards()
        {
            Survey survey = null;
            IEnumerable<Question> questions = null;
            Ok(_api.GetSurvey(_token, 10, ref survey));
            Ok(_api.GetSurveyQuestions(_token, 10, ref questions));
            Assert.Equal(("Omnibus", "gender,age,brands"), (survey.Name, string.Join(",", questions.Select(q => q.Shortcut))));

            // Only the caption for language 2057 is changed, and the shown question is polled for
            // until it carries the new caption.
            var update = new Question { Shortcut = "age", Type = AskiaCore.QuestionType.Numeric, Captions = new Dictionary<int, string> { { 2057, "Age in years" } } };
            Ok(_api.UpdateSurveyQuestion(_token, 10, 2, ref update));
            Question shown = null;
            Assert.True(Poll(() => _api.GetSurveyQuestion(_token, 10, 2, ref shown) == OK && shown.Captions[2057] == "Age in years"));
        }

        [Fact]
        public void InterviewSearchesEndWithTheMatchingInterviews()
        {
            List<long> ids = null;
            // The After filter is expected to match interviews 2 and 3 of survey 10.
            Ok(_api.GetFindSurveyInterviewIdsResult(_token, Find(new FindSurveyInterviewsFilter { After = new DateTime(2024, 5, 2, 12, 0, 0) }), ref ids));
            Assert.Equal(new List<long> { 2, 3 }, ids);

            long queryId = 0;
            short percentage = 0;
            IEnumerable<Helpers.SurveyInterviewData> found = null;
            // A phone number search across all surveys follows the same start, poll and fetch
            // steps and must find only interview 2 of survey 11.
            Ok(_api.FindInterviewsInAllSurveys(_token, Service.FindInterviewsInAllSurveysField.PhoneNumber, Service.FindInterviewsInAllSurveysOperator.Equal, "0409992102", ref queryId));
            Assert.True(Poll(() => _api.GetFindInterviewsInAllSurveysStatus(_token, queryId, ref percentage) == OK && percentage == 100));
            Ok(_api.GetFindInterviewsInAllSurveysResult(_token, queryId, ref found));
            Assert.Equal("11/2", string.Join(",", found.Select(i => i.SurveyId + "/" + i.InterviewId)));
        }

        [Fact]
        public void InterviewsAddedAsDatAndXmlAreReadUpdatedAndDeleted()
        {
            var service = _host.Http<IService>();
            // One interview is added as XML and one as Dat text, then a response to question 1 is
            // added to interview 22. The data read back therefore lists both sources and the
            // update.
            Ok(service.AddOrUpdateInterview(_token, 11, Encoding.UTF8.GetBytes("<Interview Id=\"21\" Completed=\"0\"><R Q=\"2\">by xml</R></Interview>"), InterviewDataFormat.Xml));
            Ok(service.AddOrUpdateInterview(_token, 11, Encoding.UTF8.GetBytes("Id=22\nCompleted=1\nQ2=by dat"), InterviewDataFormat.Dat));
            Ok(_api.UpdateSurveyInterviewData(_token, 11, 22, new[] { new QuestionResponseData { QuestionId = 1, Value = "2" } }));
            QuestionData[] data = null;
            Ok(_api.GetSurveyQuestionData(_token, 11, null, new long[] { 21, 22 }, null, null, null, null, ref data));
            Assert.Equal("21:2=by xml,22:2=by dat,22:1=2", string.Join(",", data.Select(d => d.InterviewId + ":" + d.QuestionId + "=" + d.Value)));

            string dataToken = null;
            // Reading interview 21 is expected to return StatisticNotUpToDate yet still hand out a
            // usable data token.
            Assert.Equal(StatisticNotUpToDate, _api.GetSurveyInterviewData(_token, 11, 21, SurveyInterviewDataFormat.XmlFile, false, ref dataToken));
            Assert.Equal("by xml", (string)DownloadXml(dataToken).Element("R"));

            Ok(_api.DeleteSurveyInterview(_token, 11, 21));
            // The result code is not checked here; the test polls until the data token reports
            // ObjectNotFound.
            _api.GetSurveyInterviewData(_token, 11, 21, SurveyInterviewDataFormat.XmlFile, false, ref dataToken);
            Assert.True(Poll(() => _api.GetDataTokenInfo(_token, dataToken).ResultCode == ObjectNotFound));
        }

        [Fact]
        public void SupervisorActionsAreLoggedByTheServer()
        {
            // A unique comment lets the test pick out only this run's actions from the server's
            // records.
            string comment = "audit " + Guid.NewGuid();
            Ok(_api.AddSupervisorActionGetSurveyInterviewData(_token, 11, 1, comment));
            Ok(_api.AddSupervisorActionGetSurveyQuestionData(_token, 11, 2, comment));
            Ok(_api.AddSupervisorActionUpdateSurveyInterviews(_token, 11, new long[] { 1, 2 }, comment));
            Ok(_api.AddSupervisorActionDeleteSurveyInterviews(_token, 11, new long[] { 1 }, comment));
            lock (_host.CcaServer.Lock)
                Assert.Equal("SVAGID:1,SVAQDT:2,SVAUPI:1,2,SVADEI:1", string.Join(",", _host.CcaServer.Data.Element("Surveys").Elements("Action")
                    .Where(a => (string)a.Attribute("Comment") == comment).Select(a => a.Attribute("Name").Value + ":" + a.Attribute("Ids").Value)));
            Assert.Equal("1", (string)Stored("Interview", 1, 11).Attribute("Deleted"));
        }

        [Fact]
        public void FeedbackFoundByConditionsWithScreenshotAndInterview()
        {
            List<SurveyFeedback> feedback = null;
            // Feedback by agent 4 before the given day is expected to be item 1, for survey 10
            // interview 1, with a screenshot.
            Ok(_api.FindSurveyFeedback(_token, 0, 10, new FindSurveyFeedbackConditions { AgentId = 4, Before = new DateTime(2024, 6, 1) }, ref feedback));
            Assert.Equal("1:10:1:True", string.Join(",", feedback.Select(f => f.Id + ":" + f.SurveyId + ":" + f.InterviewId + ":" + f.HasScreenshot)));
            // The screenshot and the interview are fetched as data tokens and compared with what
            // the server stores.
            Assert.Equal((string)Stored("Feedback", 1).Element("Screenshot"), Convert.ToBase64String(Download(_api.FindSurveyFeedbackScreenshot(_token, 10, 1))));
            Assert.Equal("2001", (string)DownloadXml(_api.FindSurveyFeedbackInterview(_token, 10, 1)).Attribute("ContactId"));
        }

        [Fact]
        public void SurveyWithoutViewIsDeniedAndInterviewDataWithoutRightRefused()
        {
            string limited = _host.LogIn("limited"), dataToken = null;
            Survey survey = null;
            QuestionData[] data = null;
            // The limited login is denied survey 12 outright. For survey 11 it is only refused the
            // data commands, and interview 2 must survive the refused delete.
            Assert.Equal(WebServiceAccessDenied, _api.GetSurvey(limited, 12, ref survey));
            Assert.Equal(WebServiceAccessDenied, _api.GetSurveyInterviewData(limited, 12, 1, SurveyInterviewDataFormat.XmlFile, false, ref dataToken));
            Assert.Equal(WebServiceAccessNoRightToCommand, _api.GetSurveyInterviewData(limited, 11, 2, SurveyInterviewDataFormat.XmlFile, false, ref dataToken));
            Assert.Equal(WebServiceAccessNoRightToCommand, _api.GetSurveyQuestionData(limited, 11, null, null, null, null, null, null, ref data));
            Assert.Equal(WebServiceAccessNoRightToCommand, _api.DeleteSurveyInterview(limited, 11, 2));
            Assert.NotNull(Stored("Interview", 2, 11));
        }

        [Fact]
        public void FindResultIsHandedOutOnceAndOnlyToItsToken()
        {
            string other = _host.LogIn("limited");
            long requestId = Find(new FindSurveyInterviewsFilter { Completed = true });
            short percentage = 0;
            List<long> ids = null;
            // Another login is denied both the status and the result of a search it did not start.
            Assert.Equal(WebServiceAccessDenied, _api.GetFindSurveyInterviewIdsStatus(other, requestId, ref percentage));
            Assert.Equal(WebServiceAccessDenied, _api.GetFindSurveyInterviewIdsResult(other, requestId, ref ids));
            Ok(_api.GetFindSurveyInterviewIdsResult(_token, requestId, ref ids));
            Assert.Equal(new List<long> { 1, 3 }, ids);
            // The result is handed out once, so a second fetch finds nothing.
            Assert.Equal(ObjectNotFound, _api.GetFindSurveyInterviewIdsResult(_token, requestId, ref ids));
        }

        [Fact]
        public void UpdateSurveyQuestionReturnsTheServersVersion()
        {
            // Only a caption is sent, yet the ref question comes back filled with the server's
            // shortcut, type and responses.
            var update = new Question { Captions = new Dictionary<int, string> { { 2057, "Sex" } } };
            Ok(_api.UpdateSurveyQuestion(_token, 10, 1, ref update));
            Assert.Equal(("gender", AskiaCore.QuestionType.Single, "Sex", "Male,Female"),
                (update.Shortcut, update.Type, update.Captions[2057], string.Join(",", update.Responses.Select(r => r.Captions[2057]))));
            Assert.Equal(QuestionNotFound, _api.UpdateSurveyQuestion(_token, 10, 99, ref update));
        }
    }
}
