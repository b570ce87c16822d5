using System;
using System.ServiceModel;
using System.Linq;
using System.Security.Authentication;
using System.Xml;
using System.IO;
using System.IO.Compression;
using System.Data;
using System.Diagnostics;
using System.Dynamic;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using CcaAPI.Models;
using Newtonsoft.Json;
using ContactCenter;
using AskiaCore;
using KellermanSoftware.CompareNetObjects;
using ComparisonResult = KellermanSoftware.CompareNetObjects.ComparisonResult;
using CcaAPI.Helpers;
using ContactCenter.Enums;
using log4net;
using ContactCenter.Models;
using ContactCenter.Models.Shared;
using CcaAPI.Interfaces;
using SocketRequest = ContactCenter.SocketRequest;
using Newtonsoft.Json.Linq;
using System.Web;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using static System.Net.Mime.MediaTypeNames;
using static System.Net.WebRequestMethods;
using CcaObjects = ContactCenter.Models.CcaObject;
using ContactCenter.Models.CcaObject;
using Fault = CcaAPI.Models.Fault;
using File = System.IO.File;
using CcaAPI.Enums;

namespace CcaAPI
{
    public partial class Service : IAgentService, IAgentService_V1, IDuplexAgentService, IDuplexAgentService_V1, ICcaObjects, ICcaObjects_V1, IDuplexCcaObjects, IDuplexCcaObjects_V1, ICcaQuota, ICcaQuota_V1, IDuplexCcaQuota, IDuplexCcaQuota_V1, ICcaReports, ICcaReports_V1, IDuplexCcaReports, IDuplexCcaReports_V1, IService, IService_V1, IDuplexService, IDuplexService_V1
    {
        #region Recording files


        /// <summary>
        /// Get the status of a recording file, this is a more dynamic version of GetRecordingFile.
        /// </summary>
        /// <param name="token">If valid the return contains information</param>
        /// <param name="callId">The identifier of the call</param>
        /// <param name="recordingSource">The source of the recording (should always be AllMp3</param>
        /// <param name="annotationSource">The annotations requested in the file</param>
        /// <param name="requestDataToken">Should a data token be requested for the file as part of this request</param>
        /// <param name="annotationSourcesShouldMatch">Should the sources found in the file be the near match or the exact match</param>
        /// <param name="recordingRequestType">Should the file be Copied/Jumbled or orginal </param>
        /// <param name="info">An accompanying data token and other information about the file request</param>
        /// <returns>The status of the requested file</returns>
        public ResultCode GetRecordingFileStatus(string token, int callId, ContactCenter.Models.CcaObject.Recording.RecordingSource recordingSource
            , List<AnnotationSource> annotationSource, bool requestDataToken, bool annotationSourcesShouldMatch, RecordingRequestType recordingRequestType
            , ref DataTokenInfo info)
        {
            checkThread();
            log.Debug(String.Format("GetRecordingFileStatus"));
            ResultCode retVal = ResultCode.RequestNotAvailable;

            string strOriginalFilePath = "";
            try
            {
                // Generate the recording file
                SocketRequest req = new SocketRequest("ANOREC");
                // The arguments are positional: token, call id, source as its enum number,
                // annotation sources as comma-joined enum numbers, the match flag written twice as
                // 1 or 0, the request type number, then a constant 1. A null annotationSource list
                // throws here and comes back as a Fault.
                req.Args = new string[] {
                    token,
                    callId.ToString(),
                    ((int)recordingSource).ToString(),
                    string.Join(",", annotationSource.Select(x => ((int)x).ToString())),
                    (annotationSourcesShouldMatch?1:0).ToString(),
                    (annotationSourcesShouldMatch?1:0).ToString(),
                    ((int)recordingRequestType).ToString(),
                    (1).ToString()
                };
                req.ParameterCount = new int[] { 4 };
                retVal = SendQuery(req);
                log.Debug(String.Format("GetRecordingFileStatus - ANOREC result:{0}", retVal));

                // Get the file path returned
                if (retVal == ResultCode.RequestHandled || retVal == ResultCode.DownloadInProgress)
                {
                    // Index 3 of the answer holds the file path, read only when the query was
                    // handled or the download is still in progress. For any other result the path
                    // stays empty and the method still goes on to the token steps below.
                    strOriginalFilePath = req.Answer[3];
                }

            }
            catch (System.Exception ex)
            {
                log.Debug(string.Format("GetRecordingFile - exception: {0}", ex.Message));
                // Any failure in the ANOREC exchange, including a null source list, reaches the
                // client as a Fault carrying the full exception text. The token and restriction
                // checks below are not reached in that case.
                throw new FaultException<Models.Fault>(new Models.Fault("", ex.ToString(), ""), ex.ToString());
            }

            // Get the token data
            AuthenticationRuntimeData auth = GetAuthenticationRuntimeData(token);
            // The token is looked up only after ANOREC has been sent. An unknown token returns
            // UnknownToken and leaves info as the caller passed it.
            if (auth == null)
            {
                return ResultCode.UnknownToken;
            }
            // A token whose restriction id does not resolve to a supervisor restriction stops
            // here. No data token is looked up and no playback is logged.
            if (GetSupervisorRestriction(auth.RestrictionId) == null)
            {
                return ResultCode.RestrictionRequired;
            }

            // Update the data token
            string strRelativeFilePath = _FileCache.GetDataTokenForString(recordingRequestType.ToString() + "_" + Path.GetFileName(strOriginalFilePath), Path.GetFileName(strOriginalFilePath));
            // The cache key was built from the request type name, an underscore and the bare file
            // name, so a path ending "123.mp3" gives "<type>_123.mp3". Only the file name, never
            // its directory, goes into the key and the stored name. With no path from ANOREC both
            // are empty strings.
            info = GetDataTokenInfo(token, strRelativeFilePath);

            // Without a requested data token the rest of the info is kept, but the token text is
            // blanked. No supervisor action is logged on this branch.
            if (!requestDataToken)
            {
                if (info != null)
                {
                    info.DataToken = "";
                }
            }
            // Log play action
            else
            {
                // Construct XmlDocument
                string strDetails = null;
                // The writer targets a StringWriter, so the XML declaration names utf-16 as its
                // encoding.
                using (StringWriter sw = new StringWriter())
                {
                    XmlTextWriter tx = new XmlTextWriter(sw);
                    tx.Formatting = System.Xml.Formatting.Indented;

                    //Start the Document
                    tx.WriteStartDocument();

                    tx.WriteStartElement("Details");
                    tx.WriteStartElement("RecordingSource");
                    tx.WriteString(recordingSource.ToString());
                    tx.WriteEndElement();

                    tx.WriteStartElement("RequestedAnnotationSources");
                    // Sources are written in the caller's order, and duplicates are written once
                    // per occurrence.
                    foreach (AnnotationSource src in annotationSource)
                    {
                        tx.WriteStartElement("annotationSource");
                        tx.WriteString(src.ToString());
                        tx.WriteEndElement();
                    }
                    tx.WriteEndElement();

                    tx.WriteStartElement("AnnotationSourcesShouldMatch");
                    tx.WriteString(annotationSourcesShouldMatch.ToString());
                    tx.WriteEndElement();

                    //File Xml elem
                    tx.WriteStartElement("FilePath");
                    tx.WriteString(strOriginalFilePath);
                    tx.WriteEndElement();

                    //token Xml elem
                    tx.WriteStartElement("DataToken");
                    tx.WriteString(strRelativeFilePath);
                    tx.WriteEndElement();

                    tx.WriteEndElement();

                    tx.WriteEndDocument();
                    strDetails = sw.ToString();
                }

                // Playback is logged only when a data token is requested. The details hold the
                // full original path alongside the data token name.
                AddSupervisorAction(token, 1001, callId, Enums.SupervisorAction.PlayRecording, strDetails);
            }

            // The ANOREC result held in retVal is not what gets returned. The caller receives the
            // data token info's own result code, or RequestNotAvailable when there is no info.
            if (info != null)
                return info.ResultCode;
            else
                return ResultCode.RequestNotAvailable;
        }

        private static string GetSourcePrefix(AnnotationSource src)
        {
            string strRet = "";

            // A source not listed here yields an empty prefix, so the suffix gains a lone "-" for
            // it.
            switch (src)
            {
                case AnnotationSource.Agent:
                    strRet = "Man";
                    break;
                case AnnotationSource.AutoEncryption:
                    strRet = "Auto";
                    break;
                case AnnotationSource.Script:
                    strRet = "Script";
                    break;
                case AnnotationSource.EditTool:
                    strRet = "Edit";
                    break;
            }
            return strRet;
        }

        private static string GetSuffixForSources(List<AnnotationSource> sources)
        {
            string strRet = "";
            // The loop walks the numeric enum values from 0 up to the largest defined value. The
            // suffix order therefore follows enum values, not the order of the list. Negative
            // values are never matched.
            for (int src = 0; src <= Enum.GetValues(typeof(AnnotationSource)).Cast<int>().Max(); src++)
            {
                if (sources.Contains((AnnotationSource)src))
                {
                    strRet += "-" + GetSourcePrefix((AnnotationSource)src);
                    // This removes matched entries from the caller's list. Only the first
                    // occurrence is removed, so a duplicate stays in the list while its prefix is
                    // still added only once.
                    sources.Remove((AnnotationSource)src);
                }
            }

            return strRet;
        }

        private static string AppendSuffixToFile(string strFileName, string strSuffix)
        {
            string strExtension = Path.GetExtension(strFileName);
            // remove the extension
            string newFileName = Path.GetFileNameWithoutExtension(strFileName);

            // add the new suffix
            newFileName = newFileName + strSuffix + strExtension;

            // For example, "C:\rec\123.mp3" with "-Man" gives "C:\rec\123-Man.mp3". A bare file
            // name gets no directory. A path with no directory part, such as a root, or a null
            // name makes Path.Combine throw.
            return Path.Combine(Path.GetDirectoryName(strFileName), newFileName);
        }


        /// <summary>
        /// Delete a recording of a given call
        /// </summary>
        /// <param name="token">A validity token for making a call (Login)</param>
        /// <param name="callid">The call id</param>
        /// <param name="recordingid">The reference of the recording</param>
        /// <returns>See <see cref="ResultCode"/>.</returns>
        public ResultCode DeleteRecording(string token, long callid, long recordingid)
        {
            checkThread();
            try
            {
                // Send a DELREC query to the socket
                SocketRequest req = new SocketRequest("DELREC");
                // DELREC takes the token, call id and recording id in this order. Socket or
                // conversion failures are returned as a Fault with the exception text.
                req.Args = new string[] { token, callid.ToString(), recordingid.ToString() };
                req.ParameterCount = new int[] { 2 };
                return SendQuery(req);
            }
            catch (System.Exception ex)
            {
                throw new FaultException<Models.Fault>(new Models.Fault("", ex.ToString(), ""), ex.ToString());
            }
        }
        #endregion
        #region "Pause"
        /// <summary>
        /// Gets the <see cref="Pause"/>s is the given list.
        /// </summary>
        /// <param name="token">A text identifying the API session.</param>
        /// <param name="ids">A list of ids refering to an or more Pauses objects.</param>
        /// <param name="properties">An array of property names to be retrieved from the database.</param>
        /// <param name="settings">Settings defining the order and filtering of returned Pauses objects.</param>
        /// <param name="objLst">A reference to list of <see cref="Pause"/>s</param>
        /// <returns>See <see cref="ResultCode"/></returns>
        public ResultCode GetPauses(string token, long[] ids, string[] properties, PauseSettings settings, ref List<Pause> objLst)
        {
            // The element type of objLst selects which kind of object the shared typed query
            // reads.
            return GetTypedObjects(token, ids, properties, settings, ref objLst);
        }

        /// <summary>
        /// To create a new <see cref="Pause"/> object in the CCA database.
        /// </summary>
        /// <param name="token">A text identifying the API session.</param>
        /// <param name="obj">An <see cref="Pause"/> object.</param>
        /// <param name="props">An array of property names defining what data is to be used to the database.</param>
        /// <param name="objid">A reference for receiving the assigned identity of the object.</param>
        /// <returns>See <see cref="ResultCode"/>.</returns>
        public ResultCode
        SetPause(string token, Pause obj, string[] props, ref long objid)
        {
            return SetObject(token, obj, props, ref objid, "");
        }

        /// <summary>
        /// To delete a <see cref="Pause"/> object in the database.
        /// </summary>
        /// <param name="token">A text identifying the API session.</param>
        /// <param name="id">The id of the <see cref="Pause"/></param>
        /// <returns>See <see cref="ResultCode"/>.</returns>
        public ResultCode DeletePause(string token, long id)
        {
            // The type argument selects the object kind. Only the id identifies the row to delete.
            return DeleteTypedObject<Pause>(token, id);
        }
        #endregion
        #region "Module"
        /// <summary>
        /// Gets the Modules in the given list.
        /// </summary>
        /// <param name="token">A text identifying the API session.</param>
        /// <param name="ids">A list of ids refering to an or more Modules objects.</param>
        /// <param name="properties">An array of property names to be retrieved from the database.</param>
        /// <param name="settings">Settings defining the order and filtering of returned Modules objects.</param>
        /// <param name="objLst">A reference to list of <see cref="Module"/>s</param>
        /// <returns>See <see cref="ResultCode"/></returns>
        public ResultCode GetModules(string token, long[] ids, string[] properties, ModuleSettings settings, ref List<Module> objLst)
        {
            return GetTypedObjects(token, ids, properties, settings, ref objLst);
        }

        /// <summary>
        /// To create a new <see cref="Module"/> object in the CCA database.
        /// </summary>
        /// <param name="token">A text identifying the API session.</param>
        /// <param name="obj">An <see cref="Module"/> object.</param>
        /// <param name="props">An array of property names defining what data is to be used to the database.</param>
        /// <param name="objid">A reference for receiving the assigned identity of the object.</param>
        /// <returns>See <see cref="ResultCode"/>.</returns>
        public ResultCode SetModule(string token, Module obj, string[] props, ref long objid)
        {
            return SetObject(token, obj, props, ref objid, "");
        }
        /// <summary>
        /// To delete a <see cref="Module"/> object in the database.
        /// </summary>
        /// <param name="token">A text identifying the API session.</param>
        /// <param name="id">The id of the <see cref="Module"/></param>
        /// <returns>See <see cref="ResultCode"/>.</returns>
        public ResultCode DeleteModule(string token, long id)
        {
            return DeleteTypedObject<Module>(token, id);
        }
        #endregion
        #region "DatabaseConnectionConfiguration"
        /// <summary>
        /// Gets the Database connection configurations in the given list.
        /// </summary>
        /// <param name="token">A text identifying the API session.</param>
        /// <param name="ids">A list of ids refering to an or more Databaseconnection configurations objects.</param>
        /// <param name="properties">An array of property names to be retrieved from the database.</param>
        /// <param name="settings">Settings defining the order and filtering of returned Database connection configurations objects.</param>
        /// <param name="objLst">A reference to list of <see cref="DatabaseConnectionConfiguration"/>s</param>
        /// <returns>See <see cref="ResultCode"/></returns>
        public ResultCode GetDatabaseConnectionConfigurations(string token, long[] ids, string[] properties, DatabaseConnectionConfigurationSettings settings, ref List<DatabaseConnectionConfiguration> objLst)
        {
            return GetTypedObjects(token, ids, properties, settings, ref objLst);
        }

        /// <summary>
        /// To create a new <see cref="DatabaseConnectionConfiguration"/> object in the CCA database.
        /// </summary>
        /// <param name="token">A text identifying the API session.</param>
        /// <param name="obj">An <see cref="DatabaseConnectionConfiguration"/> object.</param>
        /// <param name="props">An array of property names defining what data is to be used to the database.</param>
        /// <param name="objid">A reference for receiving the assigned identity of the object.</param>
        /// <returns>See <see cref="ResultCode"/>.</returns>
        public ResultCode SetDatabaseConnectionConfiguration(string token, DatabaseConnectionConfiguration obj, string[] props, ref long objid)
        {
            return SetObject(token, obj, props, ref objid, "");
        }
        /// <summary>
        /// To delete a <see cref="DatabaseConnectionConfiguration"/> object in the database.
        /// </summary>
        /// <param name="token">A text identifying the API session.</param>
        /// <param name="id">The id of the <see cref="DatabaseConnectionConfiguration"/></param>
        /// <returns>See <see cref="ResultCode"/>.</returns>
        public ResultCode DeleteDatabaseConnectionConfiguration(string token, long id)
        {
            return DeleteTypedObject<DatabaseConnectionConfiguration>(token, id);
        }
        #endregion
        #region "IVRProject"
        /// <summary>
        /// Gets the IVR projects in the given list.
        /// </summary>
        /// <param name="token">A text identifying the API session.</param>
        /// <param name="ids">A list of ids refering to an or more IVR project objects.</param>
        /// <param name="properties">An array of property names to be retrieved from the database.</param>
        /// <param name="settings">Settings defining the order and filtering of returned IVR project objects.</param>
        /// <param name="objLst">A reference to list of <see cref="IVRProject"/>s</param>
        /// <returns>See <see cref="ResultCode"/></returns>
        public ResultCode GetIVRProjects(string token, long[] ids, string[] properties, IVRProjectSettings settings, ref List<IVRProject> objLst)
        {
            return GetTypedObjects(token, ids, properties, settings, ref objLst);
        }

        /// <summary>
        /// To create a new <see cref="IVRProject"/> object in the CCA database.
        /// </summary>
        /// <param name="token">A text identifying the API session.</param>
        /// <param name="obj">An <see cref="IVRProject"/> object.</param>
        /// <param name="props">An array of property names defining what data is to be used to the database.</param>
        /// <param name="objid">A reference for receiving the assigned identity of the object.</param>
        /// <returns>See <see cref="ResultCode"/>.</returns>
        public ResultCode SetIVRProject(string token, IVRProject obj, string[] props, ref long objid)
        {
            return SetObject(token, obj, props, ref objid, "");
        }
        #endregion
        #region "Restriction"

        /// <summary>
        /// Gets the restrictions in the given list.
        /// </summary>
        /// <param name="token">A text identifying the API session.</param>
        /// <param name="ids">A list of ids refering to an or more Restriction objects.</param>
        /// <param name="properties">An array of property names to be retrieved from the database.</param>
        /// <param name="settings">Settings defining the order and filtering of returned Restriction objects.</param>
        /// <param name="objLst">A reference to list of <see cref="Restriction"/>s</param>
        /// <returns>See <see cref="ResultCode"/></returns>
        public ResultCode GetRestrictions(string token, long[] ids, string[] properties, RestrictionSettings settings, ref List<Restriction> objLst)
        {
            return GetTypedObjects(token, ids, properties, settings, ref objLst);
        }

        /// <summary>
        /// To create a new <see cref="Restriction"/> object in the CCA database.
        /// </summary>
        /// <param name="token">A text identifying the API session.</param>
        /// <param name="obj">An <see cref="Restriction"/> object.</param>
        /// <param name="props">An array of property names defining what data is to be used to the database.</param>
        /// <param name="objid">A reference for receiving the assigned identity of the object.</param>
        /// <returns>See <see cref="ResultCode"/>.</returns>
        public ResultCode SetRestriction(string token, Restriction obj, string[] props, ref long objid)
        {
            return SetObject(token, obj, props, ref objid, "");
        }

        /// <summary>
        /// To delete a <see cref="Restriction"/> object in the database.
        /// </summary>
        /// <param name="token">A text identifying the API session.</param>
        /// <param name="id">The id of the <see cref="Restriction"/></param>
        /// <returns>See <see cref="ResultCode"/>.</returns>
        public ResultCode DeleteRestriction(string token, long id)
        {
            return DeleteTypedObject<Restriction>(token, id);
        }
        #endregion
    }
}
