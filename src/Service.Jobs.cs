using CcaAPI.Models;
using ContactCenter;
using ContactCenter.Enums;
using ContactCenter.Models.CcaObject;
using ContactCenter.Models.Shared;
using ContactCenter.Models.Supervisor;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CcaAPI
{
    public partial class Service
    {
        #region Jobs

        /// <summary>
        /// Starts the job behind a JobLink (ListJob) or a SpeechJobLink (SpeechJob) now.
        /// </summary>
        public ResultCode StartJob(string token, JobType jobtype, long joblinkid)
        {
            return SendCommand("JOBRUN", token, ((int)jobtype).ToString(), joblinkid.ToString(), "1");
        }

        public ResultCode StopJob(string token, JobType jobtype, long joblinkid)
        {
            return SendCommand("JOBRUN", token, ((int)jobtype).ToString(), joblinkid.ToString(), "0");
        }

        /// <summary>
        /// The runs of jobs that the find arguments (JobType, JobLinkId, Running, After, Before) select.
        /// </summary>
        public ResultCode GetJobInstances(string token, List<CcaKeyValuePair<string, string>> lstFindArgs, ref List<JobInstance> outLstResults)
        {
            string[] answer;
            ResultCode res = SendCommand("JOBINS", out answer, token, FindArgs(lstFindArgs));
            if (res == ResultCode.OK)
                outLstResults = CcaObjectSerializer.DeserializeObjects<JobInstance>(answer[2], "JobInstances");
            return res;
        }

        /// <summary>
        /// How far the speech job links that the find arguments (JobLinkId, Running) select have processed the recordings.
        /// </summary>
        public ResultCode GetRecordingProcessingJobLinkState(string token, List<CcaKeyValuePair<string, string>> lstFindArgs, ref List<RecordingProcessingJobLinkState> outLstResults)
        {
            string[] answer;
            ResultCode res = SendCommand("JOBRPS", out answer, token, FindArgs(lstFindArgs));
            if (res == ResultCode.OK)
                outLstResults = CcaObjectSerializer.DeserializeObjects<RecordingProcessingJobLinkState>(answer[2], "States");
            return res;
        }

        /// <summary>
        /// The speech jobs that use the keyword group, and their keyword group entries that refer to it.
        /// </summary>
        public ResultCode GetSpeechKeywordGroupUsedBy(string token, long keywordGroupId, ref List<long> outLstSpeechJobIds, ref List<long> outLstSpeechJobKeywordGroupIds)
        {
            string[] answer;
            ResultCode res = SendCommand("SKGUSE", out answer, token, keywordGroupId.ToString());
            if (res == ResultCode.OK)
            {
                outLstSpeechJobIds = answer[2].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToList();
                outLstSpeechJobKeywordGroupIds = answer[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToList();
            }
            return res;
        }

        #endregion Jobs

        #region Statistics

        /// <summary>
        /// Imports the statistics file uploaded under dataToken into the server's call statistics; with
        /// CreateSimpleObjectsWhenNoMatchFound unknown agents, lists and tasks are created, else such rows are refused.
        /// </summary>
        public ResultCode ImportStatistics(string token, string dataToken, bool CreateSimpleObjectsWhenNoMatchFound)
        {
            byte[] data = null;
            ResultCode res = ReadCachedFile(dataToken, ref data);
            if (res != ResultCode.OK)
                return res;
            SocketRequest req = new SocketRequest("STAIMP") { Args = new string[] { token, CreateSimpleObjectsWhenNoMatchFound ? "1" : "0" }, ParameterCount = new int[] { 2 } };
            return SendRequest(req, -1, data);
        }

        #endregion Statistics

        #region AdminMethods

        /// <summary>
        /// Opens a connection with the connection string; on failure error holds the database driver's message.
        /// </summary>
        public ResultCode TestDatabaseConnectionString(string token, string connectionString, ref string error)
        {
            SupervisorRestriction restriction;
            ResultCode res = GetTokenRestriction(token, out restriction);
            if (res != ResultCode.OK)
                return res;
            try
            {
                using (NpgsqlConnection connection = new NpgsqlConnection(connectionString))
                    connection.Open();
                error = "";
                return ResultCode.OK;
            }
            catch (Exception e)
            {
                error = e.InnerException == null ? e.Message : e.Message + ": " + e.InnerException.Message;
                return ResultCode.Failure;
            }
        }

        /// <summary>
        /// TestDatabaseConnectionString with the connection string (reportsConnectionString: the reports connection
        /// string) of a database connection configuration.
        /// </summary>
        public ResultCode TestDatabaseConnectionConfiguration(string token, long databaseConnectionConfigurationId, bool reportsConnectionString, ref string error)
        {
            List<DatabaseConnectionConfiguration> found = null;
            ResultCode res = GetTypedObjects(token, new[] { databaseConnectionConfigurationId }, null, null, ref found);
            if (res != ResultCode.OK)
                return res;
            DatabaseConnectionConfiguration configuration = found.FirstOrDefault();
            if (configuration == null)
                return ResultCode.ObjectNotFound;
            return TestDatabaseConnectionString(token, reportsConnectionString ? configuration.ReportsConnectionString : configuration.ConnectionString, ref error);
        }

        #endregion AdminMethods
    }
}
