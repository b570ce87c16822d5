/*
 * Exposes report operations by sending text commands to the server or by delegating to the shared
 * typed-object helpers. Plain reports and object reports share the REPPRM and REPRUN paths through
 * two private helpers, and plain reports pass 0 as both object type and object id. Each command's
 * useful payload is read from the third answer element. Running a report returns a numeric query
 * id, which StopReport later sends back as text.
 */
using System;
using System.Collections.Generic;
using CcaAPI.Models;
using ContactCenter;
using ContactCenter.Enums;
using ContactCenter.Models.CcaObject;

namespace CcaAPI
{
    public partial class Service
    {
        #region Report

        /// <summary>
        /// Passes the ids, property names and settings unchanged to GetTypedObjects with Report as
        /// the element type, so the list and result code come from that shared path.
        /// </summary>
        public ResultCode GetReports(string token, long[] ids, string[] properties, ReportSettings settings, ref List<Report> objLst)
        {
            return GetTypedObjects(token, ids, properties, settings, ref objLst);
        }

        /// <summary>
        /// Creates (obj.Id = 0) or updates a report
        /// </summary>
        public ResultCode SetReport(string token, Report obj, string[] props, ref long objid, string dataToken = "")
        {
            return SetObject(token, obj, props, ref objid, dataToken);
        }

        public ResultCode DeleteReport(string token, long id)
        {
            return DeleteTypedObject<Report>(token, id);
        }

        public ResultCode GetReportParameters(string token, long id, ref List<ReportParameter> parLst)
        {
            // Passes 0 for both object type and object id, which QueryReportParameters sends as
            // the plain report without an object.
            return QueryReportParameters(token, 0, 0, id, ref parLst);
        }

        public ResultCode RunReport(string token, long id, List<ReportParameterValue> prms, ReportOutputType output, ref long qid)
        {
            return StartReport(token, 0, 0, id, prms, output, ref qid);
        }

        public ResultCode StopReport(string token, long qid)
        {
            // The query id goes out as its decimal text, the same number StartReport parsed from
            // the REPRUN answer.
            return SendCommand("REPSTP", token, qid.ToString());
        }

        /// <summary>
        /// Returns the output of a finished report, Base64-encoded, or null if the server has none
        /// </summary>
        public string DownloadReport(string token, string path)
        {
            SocketRequest req;
            // A failed command and an answer without bytes both give null, so callers cannot tell
            // the two apart from the return value.
            if (SendCommand("REPDWN", out req, token, path) != ResultCode.OK || req.Bytes == null)
                return null;
            return Convert.ToBase64String(req.Bytes);
        }

        #endregion

        #region Object Report

        public ResultCode GetObjectReports(string token, short objectType, long objectId, ref List<ObjectReport> objLst)
        {
            string[] answer;
            // On success the list is read from the third answer element under the ObjectReports
            // name; on failure objLst keeps whatever the caller passed in.
            ResultCode res = SendCommand("REPOBJ", out answer, token, objectType.ToString(), objectId.ToString());
            if (res == ResultCode.OK)
                objLst = CcaObjectSerializer.DeserializeObjects<ObjectReport>(answer[2], "ObjectReports");
            return res;
        }

        public ResultCode GetObjectReportParameters(string token, long objectId, short objectType, long reportId, ref List<ReportParameter> parLst)
        {
            // This signature takes objectId before objectType, and the call swaps them back into
            // the helper's order.
            return QueryReportParameters(token, objectType, objectId, reportId, ref parLst);
        }

        public ResultCode RunObjectReport(string token, short objectType, long objectId, long reportId, List<ReportParameterValue> prms, ReportOutputType output, ref long qid)
        {
            return StartReport(token, objectType, objectId, reportId, prms, output, ref qid);
        }

        /// <summary>
        /// objectType 0 (no object) asks for the parameters of the plain report
        /// </summary>
        private ResultCode QueryReportParameters(string token, short objectType, long objectId, long reportId, ref List<ReportParameter> parLst)
        {
            string[] answer;
            // Arguments go out as report id, object type, object id; on failure parLst is left as
            // the caller passed it.
            ResultCode res = SendCommand("REPPRM", out answer, token, reportId.ToString(), objectType.ToString(), objectId.ToString());
            if (res == ResultCode.OK)
                parLst = CcaObjectSerializer.DeserializeObjects<ReportParameter>(answer[2], "ReportParameters");
            return res;
        }

        /// <summary>
        /// The parameter values travel as one PropertyList (name = value); an answer without a
        /// query id means that the report did not run
        /// </summary>
        private ResultCode StartReport(string token, short objectType, long objectId, long reportId, List<ReportParameterValue> prms, ReportOutputType output, ref long qid)
        {
            PropertyList values = new PropertyList();
            // A null list sends an empty PropertyList instead of failing.
            if (prms != null)
                foreach (ReportParameterValue prm in prms)
                    values[prm.Name] = prm.Value;
            string[] answer;
            // The output type travels as its integer value, followed by the parameter values as
            // one PropertyList string.
            ResultCode res = SendCommand("REPRUN", out answer, token, reportId.ToString(), objectType.ToString(), objectId.ToString(), ((int)output).ToString(), values.ToString());
            if (res != ResultCode.OK)
                return res;
            // A successful command whose third element is not a number, such as empty text,
            // becomes ReportNotRun and leaves qid unchanged; qid is written only after parsing
            // succeeds.
            if (!long.TryParse(answer[2], out long id))
                return ResultCode.ReportNotRun;
            qid = id;
            return res;
        }

        #endregion
    }
}
