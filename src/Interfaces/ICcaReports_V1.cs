using System.Collections.Generic;
using System.ServiceModel;
using CcaAPI.Models;
using ContactCenter.Enums;
using ContactCenter.Models.CcaObject;
using ContactCenter.Models.CcaObject.Enums;

namespace CcaAPI.Interfaces
{
	#region version 1.0

    [ServiceContract(Namespace = "http://localhost")]
    public interface ICcaReports_V1
    {
        #region Report

        /// <summary>
        /// Returns one or more reports with specified properties
        /// </summary>
        /// <param name="token">authentication token received when login was performed</param>
        /// <param name="ids">id of reports. If it's null - all reports will be returned</param>
        /// <param name="properties">requested properties. If it's null - all possible properties will be returned</param>
        /// <param name="settings">additional loading settings</param>
        /// <param name="objLst">output list of reports</param>
        /// <returns>resultCode - 0 was loaded successfully,
        ///<para>101 - token is not valid,</para>
        ///<para>109 - no access,</para>
        ///<para>205 - object is not found</para>
        ///<para>개 - otherwise</para></returns>
        /// <version>1.0</version>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode GetReports(string token, long[] ids, string[] properties, ReportSettings settings, ref List<Report> objLst);


        /// <summary>
        /// Saves changes in report (Creates a new one if obj.Id = 0)
        /// </summary>
        /// <param name="token">authentication token received when login was performed</param>
        /// <param name="obj">report</param>
        /// <param name="props">properties which must be saved. If it's null only Name property will be saved</param>
        /// <param name="objid">id of just created new object</param>
        /// <param name="dataToken">tokenId for uploading file. Can be omitted</param>
        /// <returns>resultCode - 0 was loaded successfully,
        ///<para>101 - token is not valid,</para>
        ///<para>109 - no access,</para>
        ///<para>103 - invalid parameter,</para>
        ///<para>204 - such object already exists,</para>
        ///<para>205 - object is not found</para>
        ///<para>other codes - from operating system (if it's variant 2)</para>
        ///<para>개 - otherwise</para></returns>
        /// <version>1.0</version>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode SetReport(string token, Report obj, string[] props, ref long objid, string dataToken = "");


        /// <summary>
        /// Deletes a report
        /// </summary>
        /// <param name="token">authentication token received when login was performed</param>
        /// <param name="id">id of report</param>
        /// <returns>resultCode - 0 was deleted successfully,
        ///<para>101 - token is not valid,</para>
        ///<para>109 - no access,</para>
        ///<para>205 - object is not found</para>
        ///<para>개 - otherwise</para></returns>
        /// <version>1.0</version>
        [OperationContract]
        ResultCode DeleteReport(string token, long id);

        #endregion

        #region Object Report

        /// <summary>
        /// Returns list of reports for specified object which can be used
        /// </summary>
        /// <param name="token">authentication token received when login was performed</param>
        /// <param name="objectType">Can be 1 - Users, 2 - Teams, 3 - Customers</param>
        /// <param name="objectId">id of user/team</param>
        /// <param name="objLst">output list</param>
        /// <returns>resultCode - 0 was loaded successfully,
        ///<para>101 - token is not valid,</para>
        ///<para>109 - no access,</para>
        ///<para>205 - object is not found</para>
        ///<para>개 - otherwise</para></returns>
        /// <version>1.0</version>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode GetObjectReports(string token, short objectType, long objectId, ref List<ObjectReport> objLst);


        /// <summary>
        /// Returns list of parameters for specified object + report
        /// </summary>
        /// <param name="token">authentication token received when login was performed</param>
        /// <param name="objectId">id of user / team</param>
        /// <param name="objectType">Can be 1 - Users, 2 - Teams</param>
        /// <param name="reportId">id of report</param>
        /// <param name="parLst">output list</param>
        /// <returns>resultCode - 0 was loaded successfully,
        ///<para>101 - token is not valid,</para>
        ///<para>109 - no access,</para>
        ///<para>205 - object is not found</para>
        ///<para>개 - otherwise</para></returns>
        /// <version>1.0</version>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode GetObjectReportParameters(string token, long objectId, short objectType, long reportId, ref List<ReportParameter> parLst);


        /// <summary>
        /// Runs object report
        /// </summary>
        /// <param name="token">authentication token received when login was performed</param>
        /// <param name="objectType">Can be 1 - Users, 2 - Teams</param>
        /// <param name="objectId">id of user/team</param>
        /// <param name="reportId">id of report</param>
        /// <param name="prms">parameter values list of object report</param>
        /// <param name="output">Output type of report: exelfile or ... </param>
        /// <param name="qid">output - id of query of running report</param>
        /// <returns>resultCode - 0 was loaded successfully,
        ///<para>101 - token is not valid,</para>
        ///<para>109 - no access,</para>
        ///<para>610 - report was not run</para>
        ///<para>개 - otherwise</para></returns>
        /// <version>1.0</version>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode RunObjectReport(string token, short objectType, long objectId, long reportId, List<ReportParameterValue> prms, ReportOutputType output, ref long qid);

        #endregion

        #region Report

        /// <summary>
        /// Returns report parameters for specific report id
        /// </summary>
        /// <param name="token">authentication token received when login was performed</param>
        /// <param name="id">id of report</param>
        /// <param name="parLst">list of parameters</param>
        /// <returns>resultCode - 0 was loaded successfully,
        ///<para>101 - token is not valid,</para>
        ///<para>109 - no access,</para>
        ///<para>개 - otherwise</para></returns>
        /// <version>1.0</version>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode GetReportParameters(string token, long id, ref List<ReportParameter> parLst);

        /// <summary>
        /// Runs report with specified parameters
        /// </summary>
        /// <param name="token">authentication token received when login was performed</param>
        /// <param name="id">id of report</param>
        /// <param name="prms">list of parameter values</param>
        /// <param name="output">output type (ExcelFile for example)</param>
        /// <param name="qid">running query id will be returned here</param>
        /// <returns>resultCode - 0 was loaded successfully,
        ///<para>101 - token is not valid,</para>
        ///<para>109 - no access,</para>
        ///<para>개 - otherwise</para></returns>
        /// <version>1.0</version>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode RunReport(string token, long id, List<ReportParameterValue> prms, ReportOutputType output, ref long qid);

        /// <summary>
        /// Stops report running
        /// </summary>
        /// <param name="token">authentication token received when login was performed</param>
        /// <param name="qid">id of query which is running report</param>
        /// <returns>resultCode - 0 was loaded successfully,
        ///<para>101 - token is not valid,</para>
        ///<para>109 - no access,</para>
        ///<para>114 - Can't get query status</para>
        ///<para>개 - otherwise</para></returns>
        /// <version>1.0</version>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        ResultCode StopReport(string token, long qid);

        #endregion

        #region Not available

        /// <summary>
        /// Downloads generated report
        /// </summary>
        /// <param name="token">authentication token received when login was performed</param>
        /// <param name="path">report path received from GetReportPath method</param>
        /// <returns>result as string</returns>
        /// <version>1.0</version>
        [OperationContract]
        [FaultContract(typeof(Fault))]
        string DownloadReport(string token, string path);

        #endregion
    }

    #endregion
}
