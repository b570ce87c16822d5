using CcaAPI.Helpers;
using CcaAPI.Models;
using ContactCenter;
using ContactCenter.Enums;
using ContactCenter.Models.Shared;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.ServiceModel;

namespace CcaAPI
{
    public partial class Service
    {
        #region command helpers

        /// <summary>
        /// SendQuery once the communication threads run; socket failures reach the client as a Fault.
        /// </summary>
        private ResultCode SendRequest(SocketRequest req, int timeout = 0, byte[] data = null)
        {
            checkThread();
            try
            {
                return SendQuery(req, timeout, data);
            }
            catch (Exception e)
            {
                throw new FaultException<Models.Fault>(new Models.Fault("", e.ToString(), ""), e.ToString());
            }
        }

        private ResultCode SendCommand(string name, out SocketRequest req, params string[] args)
        {
            req = new SocketRequest(name) { Args = args, ParameterCount = new int[] { args.Length } };
            return SendRequest(req);
        }

        /// <summary>
        /// Sends a command and hands back the answer fields.
        /// </summary>
        private ResultCode SendCommand(string name, out string[] answer, params string[] args)
        {
            SocketRequest req;
            ResultCode res = SendCommand(name, out req, args);
            answer = req.Answer;
            return res;
        }

        private ResultCode SendCommand(string name, params string[] args)
        {
            string[] answer;
            return SendCommand(name, out answer, args);
        }

        private static string JoinIds<T>(IEnumerable<T> ids)
        {
            return ids == null ? "" : string.Join(",", ids);
        }

        /// <summary>
        /// Sends a search that the server answers later (name, result code, request id, XML list under rootName) and
        /// keeps it in results under the request id, pending (StatisticNotUpToDate) until that answer arrives.
        /// args[0] is the token that may poll it.
        /// </summary>
        private ResultCode StartFind<T>(Dictionary<long, Tuple<string, ResultCode, List<T>>> results, string rootName, ref long requestId, string name, params string[] args)
        {
            SocketRequest req;
            ResultCode res = SendCommand(name, out req, args);
            if (res != ResultCode.OK)
                return res;
            lock (results)
                results[req.Id] = Tuple.Create(args[0], ResultCode.StatisticNotUpToDate, (List<T>)null);
            RegisterPendingRequest(req, r =>
            {
                ResultCode final = ResultCodeEnum.Parse(r.Answer[1]);
                FinishFind(results, r.Id, final, final == ResultCode.OK ? CcaObjectSerializer.DeserializeObjects<T>(r.Answer[2], rootName) : null);
            });
            requestId = req.Id;
            return ResultCode.OK;
        }

        /// <summary>
        /// Stores the search's final state under its request id; false while the search is not registered yet.
        /// </summary>
        private static bool FinishFind<T>(Dictionary<long, Tuple<string, ResultCode, T>> results, long requestId, ResultCode result, T found)
        {
            lock (results)
            {
                Tuple<string, ResultCode, T> entry;
                if (!results.TryGetValue(requestId, out entry))
                    return false;
                results[requestId] = Tuple.Create(entry.Item1, result, found);
                return true;
            }
        }

        /// <summary>
        /// 0 while the search runs, 100 once its answer arrived; only the token that started it may ask.
        /// </summary>
        private static ResultCode GetFindStatus<T>(Dictionary<long, Tuple<string, ResultCode, List<T>>> results, string token, long requestId, ref short percentage)
        {
            lock (results)
            {
                Tuple<string, ResultCode, List<T>> entry;
                if (!results.TryGetValue(requestId, out entry))
                    return ResultCode.ObjectNotFound;
                if (entry.Item1 != token)
                    return ResultCode.WebServiceAccessDenied;
                percentage = (short)(entry.Item2 == ResultCode.StatisticNotUpToDate ? 0 : 100);
                return ResultCode.OK;
            }
        }

        /// <summary>
        /// Returns the search's result code (StatisticNotUpToDate while it runs) and, once, its finished result.
        /// </summary>
        private static ResultCode TakeFindResult<T>(Dictionary<long, Tuple<string, ResultCode, List<T>>> results, string token, long requestId, ref List<T> found)
        {
            lock (results)
            {
                Tuple<string, ResultCode, List<T>> entry;
                if (!results.TryGetValue(requestId, out entry))
                    return ResultCode.ObjectNotFound;
                if (entry.Item1 != token)
                    return ResultCode.WebServiceAccessDenied;
                if (entry.Item2 == ResultCode.OK)
                    found = entry.Item3 ?? new List<T>();
                if (entry.Item2 != ResultCode.StatisticNotUpToDate)
                    results.Remove(requestId);
                return entry.Item2;
            }
        }

        #endregion command helpers

        #region Lists

        /// <summary>
        /// Starts (start) or stops the dialing of a calling list.
        /// </summary>
        public ResultCode RequestListChangeState(string token, long listid, bool start)
        {
            return SendCommand("LSTRUN", token, listid.ToString(), start ? "1" : "0");
        }

        /// <summary>
        /// Reads the list's external database anew: updates the chosen fields of the contacts and adds new rows as contacts.
        /// </summary>
        public ResultCode UpdateListWithCurrentExternalData(string token, long listid, UpdateListWithCurrentExternalDataOptions options)
        {
            options = options ?? new UpdateListWithCurrentExternalDataOptions();
            return SendCommand("LSTEXT", token, listid.ToString(), ((int)options.FieldUpdate).ToString(), JoinIds(options.Fields),
                ((int)options.AddNewContacts).ToString(), options.MaxNewContacts.ToString());
        }

        /// <summary>
        /// Reads the chosen fields of the given contacts anew from the list's external database.
        /// </summary>
        public ResultCode UpdateListContactsWithCurrentExternalData(string token, long listid, long[] contactids, UpdateListContactsWithCurrentExternalDataOptions options)
        {
            options = options ?? new UpdateListContactsWithCurrentExternalDataOptions();
            return SendCommand("LCTEXT", token, listid.ToString(), JoinIds(contactids), ((int)options.FieldUpdate).ToString(), JoinIds(options.Fields));
        }

        /// <summary>
        /// Get the list's external database settings, the password encrypted with rsapublickey.
        /// </summary>
        public ResultCode GetListDatabaseSettings(string token, long listid, string rsapublickey, ref ListDatabaseSettings settings)
        {
            string[] answer;
            ResultCode res = SendCommand("LSTDBS", out answer, token, listid.ToString(), rsapublickey);
            if (res == ResultCode.OK)
                settings = CcaObjectSerializer.DeserializeObject<ListDatabaseSettings>(answer[2]);
            return res;
        }

        #endregion Lists

        #region List contacts

        private readonly Dictionary<long, Tuple<string, ResultCode, List<ListContact>>> _findListContactsResults = new Dictionary<long, Tuple<string, ResultCode, List<ListContact>>>();

        /// <summary>
        /// Starts a search of contacts in the given lists (from contact minimumContactIdOnFirstList on in the first one, at most
        /// maxResults); GetFindListContactsStatus and GetFindListContactsResult follow it by findContactRequestId.
        /// </summary>
        public ResultCode FindListsContactsByNestedCondition(string token, long[] listids, long minimumContactIdOnFirstList, long maxResults, ListContact.FindContactNestedCondition conditions, ref long findContactRequestId)
        {
            return StartFind(_findListContactsResults, "Contacts", ref findContactRequestId, "LCTFND", token, JoinIds(listids), minimumContactIdOnFirstList.ToString(),
                maxResults.ToString(), CcaObjectSerializer.SerializeObject(conditions ?? new ListContact.FindContactNestedCondition()));
        }

        public ResultCode GetFindListContactsStatus(string token, long findContactRequestId, ref short percentage)
        {
            return GetFindStatus(_findListContactsResults, token, findContactRequestId, ref percentage);
        }

        public ResultCode GetFindListContactsResult(string token, long findContactRequestId, ref List<ListContact> contacts)
        {
            return TakeFindResult(_findListContactsResults, token, findContactRequestId, ref contacts);
        }

        /// <summary>
        /// Marks the contacts to be called at once (by agentid when not 0), or clears the mark.
        /// </summary>
        public ResultCode SetListContactsCallNow(string token, long listid, long[] contactids, bool callNow, long agentid)
        {
            return SendCommand("LCTNOW", token, listid.ToString(), JoinIds(contactids), callNow ? "1" : "0", agentid.ToString());
        }

        public ResultCode SetListContactsPriority(string token, long listid, long[] contactids, double prio)
        {
            return SendCommand("LCTPRI", token, listid.ToString(), JoinIds(contactids), prio.ToString(CultureInfo.InvariantCulture));
        }

        public ResultCode SetListContactsField(string token, long listid, long[] contactids, string fieldName, string value)
        {
            return SendCommand("LCTFLD", token, listid.ToString(), JoinIds(contactids), fieldName, value);
        }

        /// <summary>
        /// Writes value to the field that holds fieldRole in the list's settings.
        /// </summary>
        public ResultCode SetListContactsSpecialField(string token, long listid, long[] contactids, ListFieldRoleSetting fieldRole, string value)
        {
            return SendCommand("LCTSPF", token, listid.ToString(), JoinIds(contactids), ((int)fieldRole).ToString(), value);
        }

        /// <summary>
        /// appointment becomes null when the contact has none.
        /// </summary>
        public ResultCode GetListContactAppointment(string token, long listid, long contactid, ref ListContact.AppointmentData appointment)
        {
            string[] answer;
            ResultCode res = SendCommand("LCTAPG", out answer, token, listid.ToString(), contactid.ToString());
            if (res == ResultCode.OK)
                appointment = CcaObjectSerializer.DeserializeObject<ListContact.AppointmentData>(answer[2]);
            return res;
        }

        public ResultCode SetListContactAppointment(string token, long listid, long contactid, ListContact.AppointmentData appointment)
        {
            if (appointment == null)
                return ResultCode.InvalidParameter;
            return SendCommand("LCTAPS", token, listid.ToString(), contactid.ToString(), appointment.Time.ToString("o"), appointment.AgentId.ToString(), appointment.Manual ? "1" : "0");
        }

        public ResultCode DeleteListContactManualAppointment(string token, long listid, long contactid)
        {
            return SendCommand("LCTAPD", token, listid.ToString(), contactid.ToString());
        }

        #endregion List contacts
    }
}
