using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Threading;
using System.Threading.Tasks;

using AskiaCore;

using CcaAPI.Enums;
using CcaAPI.Helpers;
using CcaAPI.Interfaces;
using CcaAPI.Models;

using ContactCenter;
using ContactCenter.Models.CcaObject;
using ContactCenter.Models.Shared;

using Enums = ContactCenter.Enums;
using ResultCode = ContactCenter.Enums.ResultCode;

namespace CcaAPI
{
	/// <summary>
	/// Class implementing the checks and call of user methods
	/// </summary>
	public partial class Service : IAgentService, IAgentService_V1, IDuplexAgentService, IDuplexAgentService_V1, ICcaObjects, ICcaObjects_V1, IDuplexCcaObjects, IDuplexCcaObjects_V1,
						ICcaQuota, ICcaQuota_V1, IDuplexCcaQuota, IDuplexCcaQuota_V1, ICcaReports, ICcaReports_V1, IDuplexCcaReports, IDuplexCcaReports_V1, IService, IService_V1, IDuplexService, IDuplexService_V1
	{
		/// <summary>
		/// Returns a filename (extension inclusive) of a task with a supplied taskId by scanning it's entry in memoryobjects, since the filename could
		/// have been changed since the memory object was created or updated, would be changed if the task type is changed for example
		/// </summary>
		public string GetWorkingCopyFileIdentifierFromMemoryObject(long taskId, int objtype = -1)
		{
			string identifier = null;


			List<int> possibleObjTypes = new List<int>();
			//if we don;t know the objType of the task, we must scan the task list 
			if (objtype <= 0)
			{
				possibleObjTypes.Add((int)CcaObject.ObjectTypes.SurveyTask);
				possibleObjTypes.Add((int)CcaObject.ObjectTypes.VBScriptTask);
				possibleObjTypes.Add((int)CcaObject.ObjectTypes.CTScriptTask);

			}
			else
			{
				possibleObjTypes.Add(objtype);
			}

			//we need to scan the memory objects list to get the correct object diff
			foreach (int possibleObjType in possibleObjTypes)
			{
				switch (possibleObjType)
				{
					case (int)CcaObject.ObjectTypes.SurveyTask:
						{
							List<SurveyTask> objLst = new List<SurveyTask>();
							GetTypedObjectsOnlyFromMemory(new long[] { taskId }, ref objLst);
							if (objLst.Count > 0)
							{
								identifier = typeof(ContactCenter.Models.CcaObject.SurveyTask).Name + "_" + taskId.ToString() + objLst.First().GetFileExtension();
							}
							break;
						}
					case (int)CcaObject.ObjectTypes.VBScriptTask:
						{
							List<VBScriptTask> objLst = new List<VBScriptTask>();
							GetTypedObjectsOnlyFromMemory(new long[] { taskId }, ref objLst);
							if (objLst.Count > 0)
							{
								identifier = typeof(ContactCenter.Models.CcaObject.VBScriptTask).Name + "_" + taskId.ToString() + objLst.First().GetFileExtension();

							}
							break;
						}
					case (int)CcaObject.ObjectTypes.CTScriptTask:
						{
							List<CTScriptTask> objLst = new List<CTScriptTask>();
							GetTypedObjectsOnlyFromMemory(new long[] { taskId }, ref objLst);
							if (objLst.Count > 0)
							{
								identifier = typeof(ContactCenter.Models.CcaObject.CTScriptTask).Name + "_" + taskId.ToString() + objLst.First().GetFileExtension();

							}
							break;
						}
				}
				if(!string.IsNullOrWhiteSpace(identifier))
				{
					break;
				}

			}
			if (string.IsNullOrWhiteSpace(identifier))
			{
				return typeof(ContactCenter.Models.CcaObject.Task).Name + "_" + taskId.ToString();
			}
			else
			{
				return identifier;
			}
		}

		/// <summary>
		/// Trigger a per-session script/workingcopy retrieval in a multi-threaded way, returns an identifier that can be used to query the access progress and resulting Stream
		/// </summary>
		public string GetWorkingCopy(string apiToken, int objtype, long taskId)
		{
			string identifier = typeof(ContactCenter.Models.CcaObject.Task).Name + "_" + taskId.ToString();
			switch (objtype)
			{
				case (int)CcaObject.ObjectTypes.SurveyTask:
					{
						List<SurveyTask> objLst = new List<SurveyTask>();
						GetSurveyTasks(apiToken, new long[] { taskId }, null, null, ref objLst);
						if (objLst.Count > 0)
						{
							identifier = typeof(ContactCenter.Models.CcaObject.SurveyTask).Name + "_" + taskId.ToString() + objLst.First().GetFileExtension();
						}
						break;
					}
				case (int)CcaObject.ObjectTypes.VBScriptTask:
					{
						List<VBScriptTask> objLst = new List<VBScriptTask>();
						GetVBScriptTasks(apiToken, new long[] { taskId }, null, null, ref objLst);
						if (objLst.Count > 0)
						{
							identifier = typeof(ContactCenter.Models.CcaObject.VBScriptTask).Name + "_" + taskId.ToString() + objLst.First().GetFileExtension();

						}
						break;
					}
				case (int)CcaObject.ObjectTypes.CTScriptTask:
					{
						List<CTScriptTask> objLst = new List<CTScriptTask>();
						GetCTScriptTasks(apiToken, new long[] { taskId }, null, null, ref objLst);
						if (objLst.Count > 0)
						{
							identifier = typeof(ContactCenter.Models.CcaObject.CTScriptTask).Name + "_" + taskId.ToString() + objLst.First().GetFileExtension();

						}
						break;
					}
			}

			string resultFileIdentifier = _FileCache.GetDataTokenForString(identifier);
			if (_FileCache.DataTokenAvailableInCache(resultFileIdentifier))
			{
				//the file is in the cache so respond straight away, the download progress will automatically be 100% 
				return resultFileIdentifier;
			}
			else
			{
				//make sure the file is properly flagged for communication to the caller for download progress identification
				_FileCache.GetDataTokenForString(identifier, "", true);
				Thread workingCopyDownload = new Thread(ThreadDownloadTask);
				workingCopyDownload.Start(new object[] { apiToken, taskId, resultFileIdentifier });
				return resultFileIdentifier;
			}

		}

		private void ThreadDownloadTask(object parameter)
		{

			object[] parameters = parameter as object[];
			if (parameters == null || parameters.Length != 3)
			{
				return;
			}

		
			string apiToken = (string)parameters[0];
			long taskId = (long)parameters[1];
			string resultFileIdentifier = (string)parameters[2];


			QuotaObject quotaObject = null;
			MemoryObject memoryObject =
				_objects.Where(o => o.ObjectType == typeof(QuotaObject)).SingleOrDefault();
			if (memoryObject != null)
			{
				quotaObject =
				memoryObject.Objects.Cast<QuotaObject>().Where(o => o.SurveyId == taskId).SingleOrDefault();
			}

			if (quotaObject != null)
			{
				quotaObject.SurveyRequestPending = true;
			}

			DownloadTask(apiToken, taskId, resultFileIdentifier);

			if (quotaObject != null)
			{
				byte[] result = null;
				string message = "";
				int progress = 0;
				ResultCode tmpResultCode = _FileCache.DownloadFileFromCache(resultFileIdentifier, ref result, ref message,ref progress);
				if (tmpResultCode == ResultCode.Success && progress == 100)
				{
					//update when we know the result is valid
					quotaObject.Survey = result;
				}

				quotaObject.SurveyRequestPending = false;
			}
		}

		private ResultCode DownloadTask(string token, long taskId, string strDataToken)
		{
			checkThread();

			long size = 1;
			long position = 0;
			long length = 100;
			ResultCode result = ResultCode.Success;
			while (position < size && result ==  ResultCode.Success)
			{
				SocketRequest req = new SocketRequest(SocketName.REQTSK)
				{
					Args = new[] { token, taskId.ToString(), position.ToString(), length.ToString() },
					CommandType = ContactCenter.SocketBase.CommandType.SendAndReceive
				};
				result = SendQuery(req);
				if (result == ResultCode.Success && req.Bytes != null)
				{
					long receivedBytesCheckSum = 0;
					long.TryParse(req.Answer[5], out receivedBytesCheckSum);
					
					long receivedBytesLength = 0;
					long.TryParse(req.Answer[4], out receivedBytesLength);
					position += receivedBytesLength;


					long.TryParse(req.Answer[3], out size);

					Crc32 crc32 = new Crc32();
					crc32.ComputeHash(req.Bytes);
					if (crc32.CrcValue != receivedBytesCheckSum)
					{
						result = ResultCode.ReceivedExceededChunkSize;
					}
					length = 1024*1000;
					if (length > size - position)
					{
						length = size - position;
					}

					int progress = Convert.ToInt32((double)position / size * 100);
					_FileCache.UploadFileToCache(req.Bytes, strDataToken ,"",  progress);
				}
				else if (result == ResultCode.Success)
				{
					//no bytes: the file ends here
					size = position;
					_FileCache.UploadFileToCache(null, strDataToken, "", 100);
				}
				_FileCache.SetUploadFileToCacheProgressParameters(strDataToken,"", result, size);
			}
			_FileCache.CloseCachedObject(strDataToken);
			return result;
		}

		#region iCcaObject methods

		/// <summary>
		/// Gets a list of CTScript tasks
		/// </summary>
		/// <param name="token">Token chain used for the authentication</param>
		/// <param name="ids">A list of CTScript tasks Id</param>
		/// <param name="properties">A list of properties name</param>
		/// <param name="objLst">OU: A list of CTScript tasks</param>
		/// <returns>Command success state</returns>
		public ResultCode GetCTScriptTasks(string token, long[] ids, string[] properties, TaskSettings settings, ref List<CTScriptTask> objLst){
			return GetTypedObjects(token, ids, properties, settings, ref objLst);
		}

		/// <summary>
		/// Sets a CTScript tasks
		/// </summary>
		/// <param name="token">Token chain used for the authentication</param>
		/// <param name="obj">A CTScript tasks</param>
		/// <param name="props">A list of properties name</param>
		/// <param name="objid">The created or updated CTScript tasks id</param>
		/// <param name="dataToken">The dataToken used to request bytes</param>
		/// <returns>Command success state</returns>
		public ResultCode SetCTScriptTask(string token, CTScriptTask obj, string[] props, ref long objid, string dataToken = "")
		{
			return SetObject(token, obj, props, ref objid, dataToken);
		}

		/// <summary>
		/// Deletes a CTScript tasks
		/// </summary>
		/// <param name="token">Token chain used for the authentication</param>
		/// <param name="id">A CTScript tasks id to delete</param>
		/// <returns>Command success state</returns>
		public ResultCode DeleteCTScriptTask(string token, long id)
		{
			return DeleteTypedObject<CTScriptTask>(token, id);
		}

		/// <summary>
		/// Gets a list of VBScript tasks
		/// </summary>
		/// <param name="token">Token chain used for the authentication</param>
		/// <param name="ids">A list of VBScript tasks Id</param>
		/// <param name="properties">A list of properties name</param>
		/// <param name="objLst">OU: A list of VBScript tasks</param>
		/// <returns>Command success state</returns>
		public ResultCode GetVBScriptTasks(string token, long[] ids, string[] properties, TaskSettings settings, ref List<VBScriptTask> objLst){
			return GetTypedObjects(token, ids, properties, settings, ref objLst);
		}

		/// <summary>
		/// Sets a VBScript tasks
		/// </summary>
		/// <param name="token">Token chain used for the authentication</param>
		/// <param name="obj">A VBScript tasks</param>
		/// <param name="props">A list of properties name</param>
		/// <param name="objid">The created or updated VBScript tasks id</param>
		/// <param name="dataToken">The dataToken used to request bytes</param>
		/// <returns>Command success state</returns>
		public ResultCode SetVBScriptTask(string token, VBScriptTask obj, string[] props, ref long objid, string dataToken = "")
		{
			return SetObject(token, obj, props, ref objid, dataToken);
		}

		/// <summary>
		/// Deletes a VBScript tasks
		/// </summary>
		/// <param name="token">Token chain used for the authentication</param>
		/// <param name="id">A VBScript tasks id to delete</param>
		/// <returns>Command success state</returns>
		public ResultCode DeleteVBScriptTask(string token, long id)
		{
			return DeleteTypedObject<VBScriptTask>(token, id);
		}


		/// <summary>
		/// Gets a list of Survey tasks
		/// </summary>
		/// <param name="token">Token chain used for the authentication</param>
		/// <param name="ids">A list of Survey tasks Id</param>
		/// <param name="properties">A list of properties name</param>
		/// <param name="objLst">OU: A list of Survey tasks</param>
		/// <returns>Command success state</returns>
		public ResultCode GetSurveyTasks(string token, long[] ids, string[] properties, TaskSettings settings, ref List<SurveyTask> objLst){
			return GetTypedObjects(token, ids, properties, settings, ref objLst);
		}

		/// <summary>
		/// Sets a Survey tasks
		/// </summary>
		/// <param name="token">Token chain used for the authentication</param>
		/// <param name="obj">A Survey tasks</param>
		/// <param name="props">A list of properties name</param>
		/// <param name="objid">The created or updated Survey tasks id</param>
		/// <param name="dataToken">The dataToken used to request bytes</param>
		/// <returns>Command success state</returns>
		public ResultCode SetSurveyTask(string token, SurveyTask obj, string[] props, ref long objid, string dataToken = "")
		{
			return SetObject(token, obj, props, ref objid, dataToken);
		}

		/// <summary>
		/// Deletes a Survey tasks
		/// </summary>
		/// <param name="token">Token chain used for the authentication</param>
		/// <param name="id">A Survey tasks id to delete</param>
		/// <returns>Command success state</returns>
		public ResultCode DeleteSurveyTask(string token, long id)
		{
			return DeleteTypedObject<SurveyTask>(token, id);
		}

		/// <summary>
		/// Gets the XML definition of a survey.
		/// </summary>
		/// <param name="token">The authentication token.</param>
		/// <param name="taskId">The task identifier.</param>
		/// <param name="xml">The XML content of a survey definition.</param>
		public ResultCode GetSurveyTaskSurveyXml(string token, long taskId, out string xml)
		{

			ResultCode result = GetQuotaFactory(token, taskId, out QuotaObject quotaObject, QuotaEditType.none, 0, true);
			xml = null;
			if (result != ResultCode.Success)
			{
				return result;
			}
			if (!quotaObject.Quota.Survey.SaveToXML(ref xml))
			{
				return ResultCode.Failure;
			}

			return ResultCode.Success;
		}

		/// <summary>
		/// Returns a list of attachment resource id's for the Survey of a SurveyTask specified by the supplied task id
		/// </summary>
		public ResultCode GetSurveyTaskResources(string token, int taskId, out IEnumerable<ResourceInformation> resources)
		{
			resources = null;

			ResultCode result = GetQuotaFactory(token, taskId, out QuotaObject quotaObject, QuotaEditType.none, 0, true);
			if (result != ResultCode.Success)
			{
				return result;
			}

			ISurvey survey = quotaObject.Quota.Survey;

			resources = survey.Resources.Select(resource => new ResourceInformation() { Id = resource.Id, Name = resource.Name, Checksum = resource.GetChecksum() });

			return ResultCode.Success;
		}

		/// <param name="resourceId">Resource identifier</param>
		/// <param name="dataToken">Download Request token</param>
		public ResultCode GetSurveyTaskResource(string token, int taskId, int resourceId, out string dataToken)
		{
			dataToken = null;

			ResultCode result = GetQuotaFactory(token, taskId, out QuotaObject quotaObject, QuotaEditType.none, 0, true);
			if (result != ResultCode.Success)
			{
				return result;
			}
			IResource resource = quotaObject.Quota.Survey.Resources.FirstOrDefault(res => res.Id == resourceId);
			if (resource == null)
			{
				return ResultCode.ResourceNotFound;
			}

			string fileIdentifier = "SurveyTask_" + taskId.ToString() + "_Resource_" + resource.Name; 
			
			dataToken = _FileCache.GetDataTokenForString(fileIdentifier);
			if (_FileCache.DataTokenAvailableInCache(dataToken))
			{
				//the file is in the cache so respond straight away, the download progress will automatically be 100% 
				return ResultCode.Success;
			}

			Thread resourceDownload = new Thread(DownloadResourceFile(token, quotaObject.Quota.Survey, resource, dataToken));
			resourceDownload.Start();

			return ResultCode.Success;
		}

		private ThreadStart DownloadResourceFile(string token, ISurvey survey, IResource resource, string dataToken)
		{
			return new ThreadStart(() =>
			{
				string destDir = TempFiles.Folder + "\\Survey_" + survey.Id.ToString();
				if (!Directory.Exists(destDir))
				{
					Directory.CreateDirectory(destDir);
				}
				bool extractResult = resource.Extract(destDir);
				string filepath = destDir + "\\" + resource.Name;


				if (File.Exists(filepath) && extractResult)
				{
					FileStream fileStream = File.OpenRead(filepath);

					byte[] buffer = new byte[1048576];
					while (fileStream.Position < fileStream.Length)
					{
						int size = (int)fileStream.Length - (int)fileStream.Position;
						if (size > 1048576)
						{
							size = 1048576;
						}
						fileStream.Read(buffer, 0, size);
						_FileCache.UploadFileToCache(buffer, dataToken, "", (int)((double)fileStream.Position * 100 / fileStream.Length), size, size < 1048576);
					}
					_FileCache.SetUploadFileToCacheProgressParameters(dataToken,"", ResultCode.Success, fileStream.Length);
					fileStream.Close();
					File.Delete(filepath);
				}
				else
				{
					//set information for failure
					_FileCache.SetUploadFileToCacheProgressParameters(dataToken,"", ResultCode.Failure, 0);
				}
				return;
			});
		}

		#endregion

		#region IService methods

		/// <summary>
		/// Push a XMLDocument to a monitored account.
		/// </summary>
		/// <param name="token">The authentication token</param>
		/// <param name="surveyId">The Id of the survey when pushing a SurveyTask, -1 otherwise</param>
		/// <param name="data">The XMLDocument to be pushed</param>
		/// <param name="type">The document type of the data</param>
		/// <returns>Command success state</returns>
		public ResultCode AddOrUpdateInterview(string token, int surveyId, byte[] data, InterviewDataFormat type)
		{
			ResultCode result = GetQuotaFactory(token, surveyId, out QuotaObject quotaObject, QuotaEditType.values, 0, true);

			if (result != ResultCode.Success)
			{
				return result;
			}
			Crc32 crc32 = new Crc32();
			crc32.ComputeHash(quotaObject.Survey);

			if (type == InterviewDataFormat.Dat)
			{
				SocketRequest req = new SocketRequest(SocketName.SNDINT)
				{
					Bytes = data,
					Args = new[] { surveyId.ToString(), "", data.Length.ToString(), crc32.CrcValue.ToString() },
					ParameterCount = new[] { 5 }
				};
				SendQuery(req);
				result = (ResultCode)int.Parse(req.Answer[1]);
			}
			else if (type == InterviewDataFormat.Xml)
			{
				SocketRequest req = new SocketRequest(SocketName.AFCINT)
				{
					Args = new[] { token, surveyId.ToString(), ((int)SurveySendFrom.FromCCAAPI).ToString() }
				};
				SendQuery(req, 1, data);
				result = (ResultCode)int.Parse(req.Answer[1]);
			}
			else
			{
				return ResultCode.ErroneousInterviewFormat_E023;
			}
			return result;
		}

		#endregion

		#region IService_V1 methods
		#region Objects
		#region EmailBoxes
		/// <summary>
		/// Gets a list of emailBoxes
		/// </summary>
		/// <param name="token">Token chain used for the authentication</param>
		/// <param name="ids">A list of emailBoxes Id</param>
		/// <param name="properties">A list of properties name</param>
		/// <param name="objLst">OU: A list of emailBoxes</param>
		/// <returns>Command success state</returns>
		public ResultCode GetEmailBoxes(string token, long[] ids, string[] properties, EmailBoxSettings settings, ref List<EmailBox> objLst)
		{
			return GetTypedObjects(token, ids, properties, settings, ref objLst);
		}

		/// <summary>
		/// Sets an emailBox
		/// </summary>
		/// <param name="token">Token chain used for the authentication</param>
		/// <param name="obj">An emailBox</param>
		/// <param name="props">A list of properties name</param>
		/// <param name="objid">The created or updated emailBox id</param>
		/// <returns>Command success state</returns>
		public ResultCode SetEmailBox(string token, EmailBox obj, string[] props, ref long objid)
		{
			return SetObject(token, obj, props, ref objid);
		}

		/// <summary>
		/// Deletes an emailBox
		/// </summary>
		/// <param name="token">Token chain used for the authentication</param>
		/// <param name="id">An emailBox id to delete</param>
		/// <returns>Command success state</returns>
		public ResultCode DeleteEmailBox(string token, long id)
		{
			return DeleteTypedObject<EmailBox>(token, id);
		}
		#endregion

		#region InboundNumbers
		/// <summary>
		/// Gets a list of inboundNumbers
		/// </summary>
		/// <param name="token">Token chain used for the authentication</param>
		/// <param name="ids">A list of inboundNumbers Id</param>
		/// <param name="properties">A list of properties name</param>
		/// <param name="objLst">OU: A list of inboundNumbers</param>
		/// <returns>Command success state</returns>
		public ResultCode GetInboundNumbers(string token, long[] ids, string[] properties, InboundNumberSettings settings, ref List<InboundNumber> objLst)
		{
			return GetTypedObjects(token, ids, properties, settings, ref objLst);
		}

		/// <summary>
		/// Sets an inboundNumber
		/// </summary>
		/// <param name="token">Token chain used for the authentication</param>
		/// <param name="obj">An inboundNumber</param>
		/// <param name="props">A list of properties name</param>
		/// <param name="objid">The created or updated inboundNumber id</param>
		/// <returns>Command success state</returns>
		public ResultCode SetInboundNumber(string token, InboundNumber obj, string[] props, ref long objid)
		{
			return SetObject(token, obj, props, ref objid);

		}

		/// <summary>
		/// Deletes an inboundNumber
		/// </summary>
		/// <param name="token">Token chain used for the authentication</param>
		/// <param name="id">An inboundNumber id to delete</param>
		/// <returns>Command success state</returns>
		public ResultCode DeleteInboundNumber(string token, long id)
		{
			return DeleteTypedObject<InboundNumber>(token, id);
		}
		#endregion

		#region Lists
		/// <summary>
		/// Gets a list of lists
		/// </summary>
		/// <param name="token">Token chain used for the authentication</param>
		/// <param name="ids">A list of lists Id</param>
		/// <param name="properties">A list of properties name</param>
		/// <param name="settings">Object settings</param>
		/// <param name="objLst">OU: A list of lists</param>
		/// <returns>Command success state</returns>
		public ResultCode GetLists(string token, long[] ids, string[] properties, ListSettings settings, ref List<ContactCenter.Models.CcaObject.List> objLst)
		{
			return GetTypedObjects(token, ids, properties, settings, ref objLst);
		}

		/// <summary>
		/// Sets a list
		/// </summary>
		/// <param name="token">Token chain used for the authentication</param>
		/// <param name="obj">A list</param>
		/// <param name="props">A list of properties name</param>
		/// <param name="objid">The created or updated list id</param>
		/// <returns>Command success state</returns>
		public ResultCode SetList(string token, ContactCenter.Models.CcaObject.List obj, string[] props, ref long objid)
		{

			return SetObject(token, obj, props, ref objid);
		}

		/// <summary>
		/// Deletes a list
		/// </summary>
		/// <param name="token">Token chain used for the authentication</param>
		/// <param name="id">A list id to delete</param>
		/// <returns>Command success state</returns>
		public ResultCode DeleteList(string token, long id)
		{
			return DeleteTypedObject<ContactCenter.Models.CcaObject.List>(token, id);
		}
		#endregion

		#region Locations
		/// <summary>
		/// Gets a list of locations
		/// </summary>
		/// <param name="token">Token chain used for the authentication</param>
		/// <param name="ids">A list of locations Id</param>
		/// <param name="properties">A list of properties name</param>
		/// <param name="settings">Object settings</param>
		/// <param name="objLst">OU: A list of locations</param>
		/// <returns>Command success state</returns>
		public ResultCode GetLocations(string token, long[] ids, string[] properties, LocationSettings settings, ref List<Location> objLst)
		{
			return GetTypedObjects(token, ids, properties, settings, ref objLst);
		}
		#endregion
		#region Recordings
		/// <summary>
		/// Gets a list of Recordings
		/// </summary>
		/// <param name="token">Token chain used for the authentication</param>
		/// <param name="ids">A list of Recordings Id</param>
		/// <param name="properties">A list of properties name</param>
		/// <param name="settings">Object settings</param>
		/// <param name="objLst">OU: A list of Recordings</param>
		/// <returns>Command success state</returns>
		public ResultCode GetRecordings(string token, long[] ids, string[] properties, RecordingSettings settings, ref List<Recording> objLst)
		{
			return GetTypedObjects(token, ids, properties, settings, ref objLst);
		}

		/// <summary>
		/// Sets a Recording
		/// </summary>
		/// <param name="token">Token chain used for the authentication</param>
		/// <param name="obj">A Recording</param>
		/// <param name="props">A list of properties name</param>
		/// <param name="objid">The created or updated Recording id</param>
		/// <returns>Command success state</returns>
		public ResultCode SetRecording(string token, Recording obj, string[] props, ref long objid)
		{
			return SetObject(token, obj, props, ref objid);
		}

		/// <summary>
		/// Gets a recording file
		/// </summary>
		/// <param name="token">The authentication token</param>
		/// <param name="callId">The call identifier</param>
		/// <param name="recordingSource">The recording source</param>
		/// <param name="annotationSource">The annotation sources</param>
		/// <param name="annotationSourcesShouldMatch">The annotation sources shoud match</param>
		/// <param name="recordingRequestType">The recording request type</param>
		/// <param name="recordingId">[OUT] The recording identifier</param>
		/// <returns>Command success state</returns>
		public ResultCode GetRecordingFile(string token, int callId, Recording.RecordingSource recordingSource, List<AnnotationSource> annotationSource, bool annotationSourcesShouldMatch, RecordingRequestType recordingRequestType, ref long recordingId)
		{
			checkThread();
			log.Debug($"GetRecordingFile");

			recordingId = 0;
			ResultCode res = ResultCode.LicenseFailure;


			try
			{
				SocketRequest req = new SocketRequest(SocketName.ANOREC)
				{
					Args = new[] { token, callId.ToString(), ((int)recordingSource).ToString(), string.Join(",", annotationSource.Select(x => ((int)x).ToString())), (annotationSourcesShouldMatch ? 1 : 0).ToString(), (annotationSourcesShouldMatch ? 1 : 0).ToString(), ((int)recordingRequestType).ToString(), (0).ToString() },
					ParameterCount = new[] { 4 }
				};

				res = SendQuery(req);
				log.Debug($"GetRecordingFile - ANOREC result:{res}");

				if (res == ResultCode.Pending || res == ResultCode.Success)
				{
					string filepath = req.Answer[3];


					string fileidentifier = recordingRequestType.ToString() + "_" + Path.GetFileName(filepath);
					string resultFileIdentifier = _FileCache.GetDataTokenForString(fileidentifier, Path.GetFileName(filepath), true);

					// Carrying on the request to the archive only if this request was not already in cache
					short progress = 0;
					string name = "";
					long filesize = 0;
					ResultCode transmissionresult = ResultCode.LicenseFailure;
					if (!_FileCache.GetFileInfo(resultFileIdentifier, ref progress, ref name, ref filesize, ref transmissionresult) || transmissionresult != ResultCode.Success || progress != 100)
					{
						HandleProcessedRecordingFile(filepath, recordingRequestType, res);
					}

					long.TryParse(req.Answer[2], out recordingId);
				}
			}
			catch (Exception e)
			{
				log.Debug($"GetRecordingFile - exception: {e.Message}");
				throw new FaultException<Fault>(new Fault("", e.ToString(), ""), e.ToString());
			}
			return res;
		}

		private string HandleProcessedRecordingFile(string filepath, RecordingRequestType recordingRequestType, ResultCode result, bool bIsUpdate = false)
		{
			log.Debug($"HandleProcessedRecordingFile BEGIN - filepath:{filepath}, recordingRequestType:{recordingRequestType}, result:{result}, bIsUpdate:{bIsUpdate}");

			string fileIdentifier = recordingRequestType.ToString() + "_" + Path.GetFileName(filepath);
			string resultFileIdentifier = _FileCache.GetDataTokenForString(fileIdentifier, Path.GetFileName(filepath), true);

			bool isAvailableInCache = _FileCache.DataTokenAvailableInCache(resultFileIdentifier);
			log.Debug($"HandleProcessedRecordingFile - DataTokenAvailableInCache: {resultFileIdentifier}");

			// Sending the annotated content back to UI - UI retrieves the processed recording through GetFileInfo and GetFileContent
			if (bIsUpdate)
			{
				if (!isAvailableInCache || !_FileCache.ClearCachedFileContents(resultFileIdentifier))
				{
					return "";
				}
				if (result != ResultCode.Success && result != ResultCode.ObjectWasModified)
				{
					switch (result)
					{
						case ResultCode.ANORECRecordingFileNotFound:
							result = ResultCode.Failure;
							break;
						case ResultCode.ANORECInvalidData:
							result = ResultCode.Failure;
							break;
					}
					_FileCache.SetUploadFileToCacheProgressParameters(resultFileIdentifier, "", result, 0);
					_FileCache.CloseCachedObject(resultFileIdentifier);
					log.Debug($"HandleProcessedRecordingFile END - {resultFileIdentifier} ");
					return "";
				}
			}

			// Processing the recording file response from archive transmission manager
			// A request can be received whereas a file is already in cache so to ensure the request is properly forwarded we need to check the parameters.
			short progressState = 0;
			string fileName = "";
			long tmpfilesize = 0;
			ResultCode transmissionresult = ResultCode.LicenseFailure;
			if (!_FileCache.GetFileInfo(resultFileIdentifier, ref progressState, ref fileName, ref tmpfilesize, ref transmissionresult) || transmissionresult != ResultCode.Success || progressState != 100)
			{
				log.Debug($"HandleProcessedRecordingFile - progress:{progressState}, name:{fileName}, size:{tmpfilesize}, downloadresultcode:{transmissionresult}");
				if (File.Exists(filepath))
				{
					log.Debug($"HandleProcessedRecordingFile - File found for download:{filepath}");
					long filesize = 0L;
					using (FileStream binReader = new FileStream(filepath, FileMode.Open, FileAccess.Read))
					{
						filesize = binReader.Length;
						int sizeOfFileBuffer = 512000;
						int iRead = 0;
						byte[] fileBuffer = new byte[sizeOfFileBuffer];

						long offset = 0;
						while (offset < filesize)
						{
							iRead = binReader.Read(fileBuffer, 0, sizeOfFileBuffer);
							offset += iRead;
							_FileCache.UploadFileToCache(fileBuffer, resultFileIdentifier, fileIdentifier, (int)((offset * 100) / filesize), iRead, false);
						}
						_FileCache.CloseCachedObject(resultFileIdentifier);
					}
					_FileCache.SetUploadFileToCacheProgressParameters(resultFileIdentifier, "", ResultCode.Success, filesize);
					log.Debug($"HandleProcessedRecordingFile - Download completed:{filepath}, TotalFileSize:{filesize}");
				}
				else
				{
					log.Debug($"HandleProcessedRecordingFile - File NOT found for download:{filepath}, result:{result}");
					if (result != ResultCode.Pending)
					{
						result = ResultCode.XMLFileNotCreatedBecauseAnnotationSourcesMissingOrDontMatchXMLInstanceRecordingIDIsZero;
					}
					_FileCache.SetUploadFileToCacheProgressParameters(resultFileIdentifier, "", result, 0);
				}
			}
			return resultFileIdentifier;
		}
		#endregion
		#endregion
		#endregion
	}
}
