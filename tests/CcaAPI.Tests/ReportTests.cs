/*
 * Drives the report interface against the hosted service. It uploads XML definitions, then
 * creates, lists, runs and deletes reports, runs a seeded object report, and checks refusals and
 * stopping. A run returns a query id by ref, and the Rows helper polls the download for that id
 * and splits the decoded text into lines, so a run is only checked once its file exists. Each test
 * uses the shared token, except where a second login named limited is made.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CcaAPI.Interfaces;
using CcaAPI.Models;
using ContactCenter.Enums;
using static ContactCenter.Enums.ResultCode;
using ContactCenter.Models.CcaObject;
using Xunit;

namespace CcaAPI.Tests
{
    public class ReportTests : HostTests
    {
        private readonly ICcaReports _reports;

        public ReportTests(HostFixture host) : base(host)
        {
            _reports = host.Http<ICcaReports>();
        }

        /// <summary>
        /// Pairs up alternating name and value strings, so Values("From", "2000-01-01", "To",
        /// "2100-01-01") yields two entries. An odd count throws IndexOutOfRangeException at the
        /// missing value, and no arguments give an empty list.
        /// </summary>
        private static List<ReportParameterValue> Values(params string[] nameValues)
        {
            var list = new List<ReportParameterValue>();
            for (int i = 0; i < nameValues.Length; i += 2)
                list.Add(new ReportParameterValue { Name = nameValues[i], Value = nameValues[i + 1] });
            return list;
        }

        /// <summary>
        /// Polls DownloadReport until it returns a file, then decodes the Base64 body as UTF-8 and
        /// splits it on CRLF. Empty lines are dropped so a trailing newline adds no row, which
        /// means a header-only result gives exactly one row.
        /// </summary>
        private string[] Rows(long qid)
        {
            string file = null;
            Assert.True(Poll(() => (file = _reports.DownloadReport(_token, qid.ToString())) != null));
            return Encoding.UTF8.GetString(Convert.FromBase64String(file)).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void ReportIsCreatedRunWithValuesAndDeleted_ObjectReportsRunForAnAgent()
        {
            // The definition groups by AgentId and declares one Int parameter, MinDuration, bound
            // to a minimum on Duration.
            string file = _api.UploadFile(_token, "long.xml", Encoding.UTF8.GetBytes("<Report GroupBy=\"AgentId\"><ReportParameter Field=\"Duration\" Op=\"Min\">"
                + "<Id>1</Id><Name>MinDuration</Name><Type>Int</Type></ReportParameter></Report>"));
            long id = 0, all = 0, none = 0;
            Ok(_reports.SetReport(_token, new Report { Name = "Long calls" }, null, ref id, file));
            List<Report> reports = null;
            Ok(_reports.GetReports(_token, null, null, null, ref reports));
            Assert.Contains(reports, r => r.Id == id && r.Name == "Long calls");
            List<ReportParameter> parameters = null;
            Ok(_reports.GetReportParameters(_token, id, ref parameters));
            Assert.Equal("MinDuration", Assert.Single(parameters).Name);
            // A minimum of 0 should keep every call and 999999 should keep none, so one run has
            // data rows and the other has only the header.
            Ok(_reports.RunReport(_token, id, Values("MinDuration", "0"), ReportOutputType.CsvFile, ref all));
            Ok(_reports.RunReport(_token, id, Values("MinDuration", "999999"), ReportOutputType.CsvFile, ref none));
            var rows = Rows(all);
            Assert.Equal("AgentId,Calls,Duration", rows[0]);
            Assert.True(rows.Length > 1);
            Assert.Single(Rows(none));
            Ok(_reports.DeleteReport(_token, id));
            Ok(_reports.GetReports(_token, null, null, null, ref reports));
            Assert.DoesNotContain(reports, r => r.Id == id);

            List<ObjectReport> objectReports = null;
            Ok(_reports.GetObjectReports(_token, 1, 4, ref objectReports));
            // Object report 41 is expected among the reports listed for arguments 1 and 4, and to
            // take a From parameter.
            Assert.Contains(objectReports, r => r.Id == 41);
            Ok(_reports.GetObjectReportParameters(_token, 4, 1, 41, ref parameters));
            Assert.Contains(parameters, p => p.Name == "From");
            Ok(_reports.RunObjectReport(_token, 1, 4, 41, Values("From", "2000-01-01"), ReportOutputType.CsvFile, ref all));
            Assert.Equal("Id,Start,Duration,CallResult", Rows(all)[0]);
        }

        [Fact]
        public void DeletedReportTakesItsDefinitionAlong()
        {
            string file = _api.UploadFile(_token, "gone.xml", Encoding.UTF8.GetBytes("<Report Columns=\"Id\"><ReportParameter Field=\"Duration\" Op=\"Min\"><Id>1</Id><Name>Gone</Name><Type>Int</Type></ReportParameter></Report>"));
            long id = 0, next = 0;
            List<ReportParameter> parameters = null;
            Ok(_reports.SetReport(_token, new Report { Name = "gone" }, null, ref id, file));
            Ok(_reports.DeleteReport(_token, id));
            // Created without a file, so GetReportParameters must fail rather than find the
            // deleted report's definition.
            Ok(_reports.SetReport(_token, new Report { Name = "without file" }, null, ref next));
            Assert.Equal(ObjectNotFound, _reports.GetReportParameters(_token, next, ref parameters));
            Ok(_reports.DeleteReport(_token, next));
        }

        [Fact]
        public void RunWithAParameterMissing_UnknownReport_AndAgentNotViewed_AreRefused()
        {
            long qid = 0;
            List<ReportParameter> parameters = null;
            // Report 40 is expected to refuse a run given only From; the later test runs it with
            // both From and To.
            Assert.Equal(ReportNotRun, _reports.RunReport(_token, 40, Values("From", "2000-01-01"), ReportOutputType.CsvFile, ref qid));
            Assert.Equal(ObjectNotFound, _reports.RunReport(_token, 999, Values(), ReportOutputType.CsvFile, ref qid));
            Assert.Equal(ObjectNotFound, _reports.GetReportParameters(_token, 999, ref parameters));
            List<ObjectReport> objectReports = null;
            // A login named limited is expected to be denied the object reports listed for
            // arguments 1 and 5.
            Assert.Equal(WebServiceAccessDenied, _reports.GetObjectReports(_host.LogIn("limited"), 1, 5, ref objectReports));
        }

        [Fact]
        public void StoppedRunCannotBeDownloaded_UnknownQueryCannotBeStopped()
        {
            long stopped = 0, finished = 0;
            var values = Values("From", "2000-01-01", "To", "2100-01-01");
            Ok(_reports.RunReport(_token, 40, values, ReportOutputType.ExcelFile, ref stopped));
            // Stopping straight after starting is expected to leave no file to download for that
            // query id.
            Ok(_reports.StopReport(_token, stopped));
            Ok(_reports.RunReport(_token, 40, values, ReportOutputType.ExcelFile, ref finished));
            Assert.Contains("<Workbook", Rows(finished)[0]);
            Assert.Null(_reports.DownloadReport(_token, stopped.ToString()));
            // An id with no query behind it gives QueryStatusUnavailable rather than
            // ObjectNotFound.
            Assert.Equal(QueryStatusUnavailable, _reports.StopReport(_token, 999999));
        }
    }
}
