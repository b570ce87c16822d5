using AskiaCore;
using CcaAPI.Helpers;
using CcaAPI.Interfaces;
using CcaAPI.Models;
using ContactCenter;
using ContactCenter.Enums;
using ContactCenter.Models.CcaObject.Enums;
using ContactCenter.Models.Quota;
using ContactCenter.Models.Supervisor;
using ContactCenter.SocketBase;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;

namespace CcaAPI
{
    public partial class Service
    {
        #region quota objects

        /// <summary>
        /// What a caller of GetQuotaFactory changes: nothing, values (refused while another user holds the lock) or the
        /// tree (only under the caller's own lock).
        /// </summary>
        public enum QuotaEditType
        {
            none,
            values,
            structure
        }

        /// <summary>
        /// Gives the quota object of a survey task, reading its task file from the server when it is not in memory and
        /// load is set. A session may read and edit, the service token only read; quotaToken must name a node (0: root).
        /// </summary>
        public ResultCode GetQuotaFactory(string token, long taskId, out QuotaObject quotaObject, QuotaEditType editType, int quotaToken, bool load)
        {
            quotaObject = null;
            AuthenticationRuntimeData runtimeData = GetAuthenticationRuntimeData(token);
            if (runtimeData == null && (editType != QuotaEditType.none || string.IsNullOrEmpty(token) || token != _sckHndl.ServiceToken))
                return ResultCode.AuthenticateFailed_InvalidToken;

            QuotaObject found;
            lock (_objectsLock)
            {
                MemoryObject memoryObject = _objects.SingleOrDefault(o => o.ObjectType == typeof(QuotaObject));
                if (memoryObject == null)
                {
                    memoryObject = new MemoryObject() { ObjectType = typeof(QuotaObject), Objects = new List<object>() };
                    _objects.Add(memoryObject);
                }
                found = memoryObject.Objects.Cast<QuotaObject>().SingleOrDefault(o => o.SurveyId == taskId);
                if (found == null)
                {
                    if (!load)
                        return ResultCode.NotFound;
                    found = new QuotaObject() { SurveyId = taskId };
                    memoryObject.Objects = new List<object>(memoryObject.Objects) { found };
                }
            }

            lock (found)
            {
                if (found.Quota == null)
                {
                    if (!load)
                        return ResultCode.NotFound;
                    if (found.SurveyRequestPending)
                        return ResultCode.DownloadInProgress;
                    ResultCode result = LoadQuotaSurvey(token, found);
                    if (result != ResultCode.OK)
                        return result;
                }
                if (editType != QuotaEditType.none)
                {
                    bool own = QuotaLockActive(found) && found.LockUserId == runtimeData.AgentId;
                    if (found.LockToken != null && !own)
                        return ResultCode.ObjectLocked;
                    if (editType == QuotaEditType.structure && !own)
                        return ResultCode.ObjectNotLocked;
                }
                if (found.Quota.Find(quotaToken) == null)
                    return ResultCode.NotFound;
            }
            quotaObject = found;
            return ResultCode.OK;
        }

        /// <summary>
        /// Reads the task file in chunks like DownloadTask and sets it on the quota object, which rebuilds the tree.
        /// </summary>
        private ResultCode LoadQuotaSurvey(string token, QuotaObject quotaObject)
        {
            checkThread();
            quotaObject.SurveyRequestPending = true;
            try
            {
                using (MemoryStream file = new MemoryStream())
                {
                    long size = 1;
                    while (file.Length < size)
                    {
                        SocketRequest req = new SocketRequest(SocketName.REQTSK)
                        {
                            Args = new[] { token, quotaObject.SurveyId.ToString(), file.Length.ToString(), (1024 * 1000).ToString() },
                            CommandType = CommandType.SendAndReceive
                        };
                        ResultCode result = SendQuery(req);
                        if (result != ResultCode.OK)
                            return result;
                        if (req.Bytes == null || req.Bytes.Length == 0)
                            return ResultCode.InconsistentObject;
                        long checksum;
                        long.TryParse(req.Answer[5], out checksum);
                        if (new Crc32().ComputeHash(req.Bytes) != checksum)
                            return ResultCode.ReceivedExceededChunkSize;
                        long.TryParse(req.Answer[3], out size);
                        file.Write(req.Bytes, 0, req.Bytes.Length);
                    }
                    quotaObject.Survey = file.ToArray();
                }
                return quotaObject.Quota != null ? ResultCode.OK : ResultCode.InconsistentObject;
            }
            finally
            {
                quotaObject.SurveyRequestPending = false;
            }
        }

        /// <summary>
        /// The server changed the task file (pushed QUOUPD: task id): a survey task in memory is read again.
        /// </summary>
        private void OnQuotaUpdated(string[] answer)
        {
            long taskId = long.Parse(answer[2]);
            QuotaObject quotaObject = QuotaObjects().SingleOrDefault(q => q.SurveyId == taskId);
            if (quotaObject == null)
                return;
            System.Threading.Tasks.Task.Run(() =>
            {
                ResultCode result;
                lock (quotaObject)
                    result = LoadQuotaSurvey(_sckHndl.ServiceToken, quotaObject);
                if (result == ResultCode.OK)
                    NotifyQuotaUpdate(quotaObject);
                else
                    log.Warn("Task file of survey task " + taskId + " not read again: " + result);
            });
        }

        private IEnumerable<QuotaObject> QuotaObjects()
        {
            lock (_objectsLock)
            {
                MemoryObject memoryObject = _objects.SingleOrDefault(o => o.ObjectType == typeof(QuotaObject));
                return memoryObject == null ? new List<QuotaObject>() : memoryObject.Objects.Cast<QuotaObject>().ToList();
            }
        }

        /// <summary>
        /// Whether the quota object is locked; a lock whose session has ended is released first.
        /// </summary>
        private bool QuotaLockActive(QuotaObject quotaObject)
        {
            lock (quotaObject)
            {
                if (quotaObject.LockToken != null && GetAuthenticationRuntimeData(quotaObject.LockToken) == null)
                    ReleaseQuotaLock(quotaObject);
                return quotaObject.LockToken != null;
            }
        }

        /// <summary>
        /// Clears the lock and drops the edits not saved; true when there were some.
        /// </summary>
        private static bool ReleaseQuotaLock(QuotaObject quotaObject)
        {
            quotaObject.LockToken = null;
            quotaObject.LockUserId = 0;
            if (!quotaObject.Modified)
                return false;
            quotaObject.Modified = false;
            quotaObject.Quota = new QuotaTree(quotaObject.Survey);
            return true;
        }

        /// <summary>
        /// Checks that the caller may view the survey (and update it for edits), then gives its quota object.
        /// </summary>
        private ResultCode OpenQuota(string token, long taskId, QuotaEditType editType, int quotaToken, out QuotaObject quotaObject, bool edit = false, bool load = true)
        {
            quotaObject = null;
            var runtimeData = GetAuthenticationRuntimeData(token);
            if (runtimeData == null)
                return ResultCode.AuthenticateFailed_InvalidToken;
            var supRestriction = GetSupervisorRestriction(runtimeData.RestrictionId);
            if (supRestriction == null || !supRestriction.IsAllow(SupervisorRestriction.Option.View, CcaObjectType.Survey, taskId))
                return ResultCode.WebServiceAccessDenied;
            if ((edit || editType != QuotaEditType.none) && !supRestriction.IsAllow(SupervisorRestriction.Option.UpdateTask, CcaObjectType.Survey, taskId))
                return ResultCode.WebServiceAccessNoRightToCommand;
            return GetQuotaFactory(token, taskId, out quotaObject, editType, quotaToken, load);
        }

        /// <summary>
        /// Runs an edit on the quota object under its lock rules; a successful one sets Modified to modifies and is
        /// sent to the subscribers.
        /// </summary>
        private ResultCode EditQuota(string token, long taskId, QuotaEditType editType, int quotaToken, Func<QuotaObject, QuotaTreeNode, ResultCode> edit, bool modifies = true)
        {
            try
            {
                QuotaObject quotaObject;
                ResultCode result = OpenQuota(token, taskId, editType, quotaToken, out quotaObject);
                if (result != ResultCode.OK)
                    return result;
                lock (quotaObject)
                {
                    QuotaTreeNode node = quotaObject.Quota.Find(quotaToken);
                    result = node == null ? ResultCode.NotFound : edit(quotaObject, node);
                    if (result == ResultCode.OK)
                        quotaObject.Modified = modifies;
                }
                if (result == ResultCode.OK)
                    NotifyQuotaUpdate(quotaObject);
                return result;
            }
            catch (Exception e)
            {
                throw new FaultException<Models.Fault>(new Models.Fault("", e.ToString(), ""), e.ToString());
            }
        }

        private static Models.Quota QuotaModel(QuotaObject quotaObject, int languageId)
        {
            IContext context = ContextFactory.Create();
            context.LanguageId = languageId != 0 ? languageId : quotaObject.Quota.Survey.DefaultLanguageId;
            return new Models.Quota(quotaObject.Quota, context);
        }

        private static FaultException<Models.Fault> QuotaFault(ResultCode result)
        {
            return new FaultException<Models.Fault>(new Models.Fault(((int)result).ToString(), result.ToString(), ""), result.ToString());
        }

        #endregion quota objects

        #region ICcaQuota reading and locking

        public ResultCode GetQuota(string token, long taskId, int langId, ref Models.Quota quota)
        {
            QuotaObject quotaObject;
            ResultCode result = OpenQuota(token, taskId, QuotaEditType.none, 0, out quotaObject);
            if (result != ResultCode.OK)
                return result;
            lock (quotaObject)
                quota = QuotaModel(quotaObject, langId);
            return ResultCode.OK;
        }

        /// <summary>
        /// The quota locks held on survey tasks that the caller may view.
        /// </summary>
        public ResultCode GetQuotaLocks(string token, ref QuotaLock[] locks)
        {
            var runtimeData = GetAuthenticationRuntimeData(token);
            if (runtimeData == null)
                return ResultCode.AuthenticateFailed_InvalidToken;
            var supRestriction = GetSupervisorRestriction(runtimeData.RestrictionId);
            if (supRestriction == null)
                return ResultCode.WebServiceAccessDenied;
            locks = QuotaObjects()
                .Where(q => supRestriction.IsAllow(SupervisorRestriction.Option.View, CcaObjectType.Survey, q.SurveyId) && QuotaLockActive(q))
                .Select(q => new QuotaLock() { TaskId = q.SurveyId, UserId = q.LockUserId, LockedAt = q.LockedAt })
                .ToArray();
            return ResultCode.OK;
        }

        /// <summary>
        /// The id of the user holding the quota lock of a survey task, 0 when it is not locked or not in memory.
        /// </summary>
        public long GetQuotaLock(string token, long taskId)
        {
            QuotaObject quotaObject;
            ResultCode result = OpenQuota(token, taskId, QuotaEditType.none, 0, out quotaObject, load: false);
            if (result == ResultCode.NotFound)
                return 0;
            if (result != ResultCode.OK)
                throw QuotaFault(result);
            lock (quotaObject)
                return QuotaLockActive(quotaObject) ? quotaObject.LockUserId : 0;
        }

        /// <summary>
        /// Takes or releases the caller's edit lock; releasing drops the edits not saved.
        /// </summary>
        public ResultCode DoLock(string token, long taskId, bool doLock)
        {
            try
            {
                QuotaObject quotaObject;
                ResultCode result = OpenQuota(token, taskId, QuotaEditType.none, 0, out quotaObject, true);
                if (result != ResultCode.OK)
                    return result;
                long userId = GetAuthenticationRuntimeData(token).AgentId;
                bool dropped = false;
                lock (quotaObject)
                {
                    bool locked = QuotaLockActive(quotaObject);
                    if (locked && quotaObject.LockUserId != userId)
                        return ResultCode.ObjectLocked;
                    if (doLock)
                    {
                        quotaObject.LockToken = token;
                        quotaObject.LockUserId = userId;
                        if (!locked)
                            quotaObject.LockedAt = DateTime.Now;
                    }
                    else if (locked)
                        dropped = ReleaseQuotaLock(quotaObject);
                }
                if (dropped)
                    NotifyQuotaUpdate(quotaObject);
                return ResultCode.OK;
            }
            catch (Exception e)
            {
                throw new FaultException<Models.Fault>(new Models.Fault("", e.ToString(), ""), e.ToString());
            }
        }

        /// <summary>
        /// Drops the edits not saved and rebuilds the tree from the task file in memory.
        /// </summary>
        public ResultCode RevertQuota(string token, long taskId)
        {
            return EditQuota(token, taskId, QuotaEditType.values, 0, (quotaObject, root) =>
            {
                quotaObject.Quota = new QuotaTree(quotaObject.Survey);
                return ResultCode.OK;
            }, false);
        }

        /// <summary>
        /// Sends the tree to the server (SAVQUO with the &lt;Quota&gt; element as payload) and reads the task file again.
        /// </summary>
        public ResultCode SaveQuota(string token, long taskId)
        {
            checkThread();
            return EditQuota(token, taskId, QuotaEditType.values, 0, (quotaObject, root) =>
            {
                byte[] data = Encoding.UTF8.GetBytes(quotaObject.Quota.ToXml());
                SocketRequest req = new SocketRequest("SAVQUO")
                {
                    Args = new string[] { token, taskId.ToString(), data.Length.ToString(), new Crc32().ComputeHash(data).ToString() }
                };
                ResultCode result = SendQuery(req, timeout: -1, data: data);
                if (result != ResultCode.OK)
                    return result;
                quotaObject.Modified = false;
                result = LoadQuotaSurvey(token, quotaObject);
                if (result != ResultCode.OK)
                    log.Warn("Quota of survey task " + taskId + " saved, task file not read again: " + result);
                return ResultCode.OK;
            }, false);
        }

        #endregion ICcaQuota reading and locking

        #region ICcaQuota editing

        /// <summary>
        /// Sets targets, and the bounds of range nodes; all changes or none are applied.
        /// </summary>
        public ResultCode SetQuotaValues(string token, long taskId, List<QuotaValues> changes)
        {
            return EditQuota(token, taskId, QuotaEditType.values, 0, (quotaObject, root) =>
            {
                List<QuotaTreeNode> nodes = changes.Select(c => quotaObject.Quota.Find(c.Token)).ToList();
                if (nodes.Contains(null))
                    return ResultCode.NotFound;
                for (int i = 0; i < nodes.Count; i++)
                    if (nodes[i] == root || changes[i].Target < 0 || ((changes[i].Minimum.HasValue || changes[i].Maximum.HasValue) && nodes[i].Type != QuotaNodeType.Range))
                        return ResultCode.InvalidAction;
                for (int i = 0; i < nodes.Count; i++)
                {
                    nodes[i].Target = changes[i].Target;
                    nodes[i].Minimum = changes[i].Minimum ?? nodes[i].Minimum;
                    nodes[i].Maximum = changes[i].Maximum ?? nodes[i].Maximum;
                }
                return ResultCode.OK;
            });
        }

        /// <summary>
        /// Adds a range below the node of a numeric question.
        /// </summary>
        public ResultCode AddRange(string token, long taskId, int parentQuotaToken, double min, double max, ref int newQuotaToken)
        {
            return AddQuotaNode(token, taskId, parentQuotaToken, QuotaNodeType.Range, ref newQuotaToken, node =>
            {
                node.Minimum = min;
                node.Maximum = max;
            });
        }

        /// <summary>
        /// Adds an empty named group below the node of a closed question; MoveResponses fills it.
        /// </summary>
        public ResultCode AddGroup(string token, long taskId, int parentQuotaToken, string name, ref int newQuotaToken)
        {
            return AddQuotaNode(token, taskId, parentQuotaToken, QuotaNodeType.Group, ref newQuotaToken, node => node.Name = name);
        }

        private ResultCode AddQuotaNode(string token, long taskId, int parentQuotaToken, QuotaNodeType type, ref int newQuotaToken, Action<QuotaTreeNode> fill)
        {
            int added = 0;
            ResultCode result = EditQuota(token, taskId, QuotaEditType.structure, parentQuotaToken, (quotaObject, parent) =>
            {
                QuestionType? questionType = parent.Type != QuotaNodeType.Question ? (QuestionType?)null
                    : quotaObject.Quota.Survey.Questions.FirstOrDefault(q => q.Id == parent.QuestionId)?.Type;
                if (type == QuotaNodeType.Range ? questionType != QuestionType.Numeric : questionType != QuestionType.Single && questionType != QuestionType.Multiple)
                    return ResultCode.InvalidAction;
                QuotaTreeNode node = quotaObject.Quota.Add(parent, type);
                fill(node);
                added = node.Token;
                return ResultCode.OK;
            });
            if (result == ResultCode.OK)
                newQuotaToken = added;
            return result;
        }

        /// <summary>
        /// Moves response nodes of the question node quotaToken into one of its groups, or back below the question node.
        /// </summary>
        public ResultCode MoveResponses(string token, long taskId, int quotaToken, List<int> responseTokens, int targetToken)
        {
            return EditQuota(token, taskId, QuotaEditType.structure, quotaToken, (quotaObject, question) =>
            {
                QuotaTreeNode target = quotaObject.Quota.Find(targetToken);
                List<QuotaTreeNode> responses = responseTokens.Select(quotaObject.Quota.Find).ToList();
                if (target == null || responses.Contains(null))
                    return ResultCode.NotFound;
                if (question.Type != QuotaNodeType.Question || (target != question && (target.Type != QuotaNodeType.Group || target.Parent != question))
                    || responses.Any(r => r.Type != QuotaNodeType.Response || r.QuestionNode() != question))
                    return ResultCode.InvalidAction;
                responses.ForEach(r => quotaObject.Quota.Move(r, target));
                return ResultCode.OK;
            });
        }

        public ResultCode AddQuestion(string token, long taskId, int parentQuotaToken, int questionId, ref int newQuotaToken)
        {
            List<int> added = null;
            ResultCode result = AddQuestions(token, taskId, parentQuotaToken, new List<int>() { questionId }, ref added);
            if (result == ResultCode.OK)
                newQuotaToken = added[0];
            return result;
        }

        /// <summary>
        /// Adds nodes of closed or numeric questions below a node that is not a question node, with a node per response
        /// of a closed question; a question already above or beside is refused. All or none are added.
        /// </summary>
        public ResultCode AddQuestions(string token, long taskId, int parentQuotaToken, List<int> questionIds, ref List<int> newQuotaTokens)
        {
            List<int> added = new List<int>();
            ResultCode result = EditQuota(token, taskId, QuotaEditType.structure, parentQuotaToken, (quotaObject, parent) =>
            {
                QuotaTree tree = quotaObject.Quota;
                List<IQuestion> questions = questionIds.Select(id => tree.Survey.Questions.FirstOrDefault(q => q.Id == id)).ToList();
                if (questions.Contains(null))
                    return ResultCode.QuestionNotFound;
                List<int> used = parent.Children.Select(c => c.QuestionId).ToList();
                for (QuotaTreeNode above = parent; above != null; above = above.Parent)
                    used.Add(above.QuestionId);
                if (parent.Type == QuotaNodeType.Question || questionIds.Distinct().Count() < questionIds.Count
                    || questions.Any(q => used.Contains(q.Id) || (q.Type != QuestionType.Single && q.Type != QuestionType.Multiple && q.Type != QuestionType.Numeric)))
                    return ResultCode.InvalidAction;
                foreach (IQuestion question in questions)
                {
                    QuotaTreeNode node = tree.Add(parent, QuotaNodeType.Question);
                    node.QuestionId = question.Id;
                    if (question.Type != QuestionType.Numeric)
                        foreach (IResponse response in question.Responses)
                            tree.Add(node, QuotaNodeType.Response).ResponseId = response.Id;
                    added.Add(node.Token);
                }
                return ResultCode.OK;
            });
            if (result == ResultCode.OK)
                newQuotaTokens = added;
            return result;
        }

        public ResultCode RemoveQuotaNode(string token, long taskId, int quotaToken)
        {
            return RemoveQuotaNodes(token, taskId, new[] { quotaToken });
        }

        /// <summary>
        /// Removes nodes with everything below them; all or none are removed.
        /// </summary>
        public ResultCode RemoveQuotaNodes(string token, long taskId, IEnumerable<int> quotaTokens)
        {
            return EditQuota(token, taskId, QuotaEditType.structure, 0, (quotaObject, root) =>
            {
                List<QuotaTreeNode> nodes = quotaTokens.Select(quotaObject.Quota.Find).ToList();
                if (nodes.Contains(null))
                    return ResultCode.NotFound;
                if (nodes.Contains(root))
                    return ResultCode.InvalidAction;
                nodes.Where(n => n.Parent != null).ToList().ForEach(quotaObject.Quota.Remove);
                return ResultCode.OK;
            });
        }

        /// <summary>
        /// Checks the tree in memory: ranges whose minimum is above their maximum, and nodes whose children's targets add
        /// up to more than their own target (for a question node without one, the target of the node it splits).
        /// True when nothing was found.
        /// </summary>
        public bool QuotaVerify(string token, long taskId, ref Dictionary<int, List<QuotaIssue>> QuotaIssuesPerTokenFound)
        {
            QuotaObject quotaObject;
            ResultCode result = OpenQuota(token, taskId, QuotaEditType.none, 0, out quotaObject);
            if (result != ResultCode.OK)
                throw QuotaFault(result);
            Dictionary<int, List<QuotaIssue>> issues = new Dictionary<int, List<QuotaIssue>>();
            Action<QuotaTreeNode, QuotaIssueType, string> add = (node, type, message) =>
            {
                if (!issues.ContainsKey(node.Token))
                    issues[node.Token] = new List<QuotaIssue>();
                issues[node.Token].Add(new QuotaIssue() { Type = type, Message = message });
            };
            lock (quotaObject)
            {
                foreach (QuotaTreeNode node in quotaObject.Quota.Root.Descendants())
                {
                    if (node.Type == QuotaNodeType.Range && node.Minimum > node.Maximum)
                        add(node, QuotaIssueType.RangeMinimumAboveMaximum, "Minimum " + node.Minimum + " is above maximum " + node.Maximum);
                    int? limit = node.Type == QuotaNodeType.Question ? node.Target ?? node.Parent.Target : node.Type == QuotaNodeType.Group ? node.Target : null;
                    int sum = node.Children.Sum(c => c.Target ?? 0);
                    if (sum > limit)
                        add(node, QuotaIssueType.ChildrenTargetsExceedParent, "Targets below add up to " + sum + ", above the target " + limit);
                }
            }
            QuotaIssuesPerTokenFound = issues;
            return issues.Count == 0;
        }

        #endregion ICcaQuota editing

        #region ICcaQuota availability and allocation

        /// <summary>
        /// Per quota node, the contacts of a calling list in a contact mode (QUOAVL): records of three little-endian
        /// Int32, quota token, contacts in the node, contacts still callable.
        /// </summary>
        public ResultCode GetAvailabilityRaw(string token, long taskId, long listId, ContactMode cm, ref byte[] availability)
        {
            checkThread();
            try
            {
                QuotaObject quotaObject;
                ResultCode result = OpenQuota(token, taskId, QuotaEditType.none, 0, out quotaObject);
                if (result != ResultCode.OK)
                    return result;
                SocketRequest req = new SocketRequest("QUOAVL") { Args = new string[] { token, taskId.ToString(), listId.ToString(), ((int)cm).ToString() } };
                result = SendQuery(req);
                if (result == ResultCode.OK)
                    availability = req.Bytes ?? new byte[0];
                return result;
            }
            catch (Exception e)
            {
                throw new FaultException<Models.Fault>(new Models.Fault("", e.ToString(), ""), e.ToString());
            }
        }

        /// <summary>
        /// GetAvailabilityRaw by quota token, with the completes each node with a target still needs.
        /// </summary>
        public ResultCode GetAvailability(string token, long taskId, long listId, ContactMode cm, ref Dictionary<int, QuotaAvailabilityDetails> availability)
        {
            byte[] raw = null;
            ResultCode result = GetAvailabilityRaw(token, taskId, listId, cm, ref raw);
            QuotaObject quotaObject;
            if (result != ResultCode.OK || (result = GetQuotaFactory(token, taskId, out quotaObject, QuotaEditType.none, 0, true)) != ResultCode.OK)
                return result;
            Dictionary<int, QuotaAvailabilityDetails> details = new Dictionary<int, QuotaAvailabilityDetails>();
            lock (quotaObject)
            {
                for (int i = 0; i + 12 <= raw.Length; i += 12)
                {
                    QuotaTreeNode node = quotaObject.Quota.Find(BitConverter.ToInt32(raw, i));
                    details[BitConverter.ToInt32(raw, i)] = new QuotaAvailabilityDetails()
                    {
                        Total = BitConverter.ToInt32(raw, i + 4),
                        Available = BitConverter.ToInt32(raw, i + 8),
                        Needed = node?.Target == null ? (int?)null : Math.Max(0, node.Target.Value - node.Observed)
                    };
                }
            }
            availability = details;
            return ResultCode.OK;
        }

        public ResultCode GetAllocationForWeb(string token, long taskId, int quotaToken, ref Dictionary<int, QuotaAllocationObject> allocation)
        {
            return GetQuotaAllocations(token, taskId, quotaToken, ContactMode.Web, 0, ref allocation);
        }

        public ResultCode GetAllocationForFace(string token, long taskId, int quotaToken, ref Dictionary<int, QuotaAllocationObject> allocation)
        {
            return GetQuotaAllocations(token, taskId, quotaToken, ContactMode.Face, 0, ref allocation);
        }

        public ResultCode GetAllocationForWebForBroker(string token, long taskId, int quotaToken, int agentId, ref QuotaAllocationObject allocation)
        {
            return GetQuotaAllocation(token, taskId, quotaToken, ContactMode.Web, agentId, ref allocation);
        }

        public ResultCode SetAllocationForWebForBroker(string token, long taskId, int quotaToken, int agentId, QuotaAllocationObject allocation)
        {
            return SetQuotaAllocation(token, taskId, quotaToken, ContactMode.Web, agentId, allocation);
        }

        public ResultCode GetAllocationForFaceForAgent(string token, long taskId, int quotaToken, int agentId, ref QuotaAllocationObject allocation)
        {
            return GetQuotaAllocation(token, taskId, quotaToken, ContactMode.Face, agentId, ref allocation);
        }

        public ResultCode SetAllocationForFaceForAgent(string token, long taskId, int quotaToken, int agentId, QuotaAllocationObject allocation)
        {
            return SetQuotaAllocation(token, taskId, quotaToken, ContactMode.Face, agentId, allocation);
        }

        /// <summary>
        /// The allocations of a quota node per web broker or face-to-face agent (QUOALG, agentId 0 for all): Answer[2]
        /// lists agentId:target:observed, comma-separated.
        /// </summary>
        private ResultCode GetQuotaAllocations(string token, long taskId, int quotaToken, ContactMode mode, int agentId, ref Dictionary<int, QuotaAllocationObject> allocation)
        {
            checkThread();
            try
            {
                QuotaObject quotaObject;
                ResultCode result = OpenQuota(token, taskId, QuotaEditType.none, quotaToken, out quotaObject);
                if (result != ResultCode.OK)
                    return result;
                SocketRequest req = new SocketRequest("QUOALG") { Args = new string[] { token, taskId.ToString(), quotaToken.ToString(), ((int)mode).ToString(), agentId.ToString() } };
                result = SendQuery(req);
                if (result == ResultCode.OK)
                    allocation = req.Answer[2].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(entry => entry.Split(':'))
                        .ToDictionary(f => int.Parse(f[0]), f => new QuotaAllocationObject() { Target = int.Parse(f[1]), Observed = int.Parse(f[2]) });
                return result;
            }
            catch (Exception e)
            {
                throw new FaultException<Models.Fault>(new Models.Fault("", e.ToString(), ""), e.ToString());
            }
        }

        private ResultCode GetQuotaAllocation(string token, long taskId, int quotaToken, ContactMode mode, int agentId, ref QuotaAllocationObject allocation)
        {
            Dictionary<int, QuotaAllocationObject> allocations = null;
            ResultCode result = GetQuotaAllocations(token, taskId, quotaToken, mode, agentId, ref allocations);
            if (result == ResultCode.OK && !allocations.TryGetValue(agentId, out allocation))
                return ResultCode.NotFound;
            return result;
        }

        /// <summary>
        /// Gives a web broker or face-to-face agent a target on a quota node (QUOALS); refused while another user holds the lock.
        /// </summary>
        private ResultCode SetQuotaAllocation(string token, long taskId, int quotaToken, ContactMode mode, int agentId, QuotaAllocationObject allocation)
        {
            checkThread();
            try
            {
                if (allocation == null || allocation.Target < 0 || agentId <= 0)
                    return ResultCode.InvalidParameter;
                QuotaObject quotaObject;
                ResultCode result = OpenQuota(token, taskId, QuotaEditType.values, quotaToken, out quotaObject);
                if (result != ResultCode.OK)
                    return result;
                SocketRequest req = new SocketRequest("QUOALS") { Args = new string[] { token, taskId.ToString(), quotaToken.ToString(), ((int)mode).ToString(), agentId.ToString(), allocation.Target.ToString() } };
                return SendQuery(req);
            }
            catch (Exception e)
            {
                throw new FaultException<Models.Fault>(new Models.Fault("", e.ToString(), ""), e.ToString());
            }
        }

        #endregion ICcaQuota availability and allocation

        #region ICcaQuota notifications

        /// <summary>
        /// Sends the quota of a survey, with captions in languageId, to the duplex caller whenever it changes in memory.
        /// </summary>
        public ResultCode SubscribeToQuotaUpdateNotifications(string token, string connectionId, string subscriptionId, long surveyId, int languageId)
        {
            QuotaObject quotaObject;
            ResultCode result = OpenQuota(token, surveyId, QuotaEditType.none, 0, out quotaObject);
            if (result != ResultCode.OK)
                return result;
            ICcaObjectsCallback callback = null;
            try
            {
                callback = OperationContext.Current?.GetCallbackChannel<ICcaObjectsCallback>();
            }
            catch (InvalidCastException)
            {
            }
            if (callback == null)
                return ResultCode.InvalidAction;
            AuthenticationRuntimeData authenticationData = GetAuthenticationRuntimeData(token);
            lock (authenticationData.Subscriptions)
            {
                QuotaUpdateSubscription subscription = authenticationData.Subscriptions.OfType<QuotaUpdateSubscription>().SingleOrDefault(s => s.ConnectionId == connectionId && s.Id == subscriptionId);
                if (subscription == null)
                {
                    subscription = new QuotaUpdateSubscription() { ConnectionId = connectionId, Id = subscriptionId };
                    authenticationData.Subscriptions.Add(subscription);
                }
                subscription.ConnectionValid = true;
                subscription.ObjectsCallbackProxy = callback;
                subscription.SurveyId = surveyId;
                subscription.LanguageId = languageId;
            }
            return ResultCode.OK;
        }

        public ResultCode UnsubscribeFromQuotaUpdateNotifications(string token, string connectionId, string subscriptionId)
        {
            AuthenticationRuntimeData authenticationData = GetAuthenticationRuntimeData(token);
            if (authenticationData == null)
                return ResultCode.AuthenticateFailed_InvalidToken;
            lock (authenticationData.Subscriptions)
            {
                QuotaUpdateSubscription subscription = authenticationData.Subscriptions.OfType<QuotaUpdateSubscription>().SingleOrDefault(s => s.ConnectionId == connectionId && s.Id == subscriptionId);
                if (subscription == null)
                    return ResultCode.NotFound;
                subscription.ConnectionValid = false;
                authenticationData.Subscriptions.Remove(subscription);
            }
            return ResultCode.OK;
        }

        /// <summary>
        /// Sends the quota of a survey as JSON to its subscribers, as object event "QuotaUpdate" of the Survey. The
        /// subscriptions are collected first, so no quota object is locked while the sessions are.
        /// </summary>
        private void NotifyQuotaUpdate(QuotaObject quotaObject)
        {
            List<QuotaUpdateSubscription> subscriptions = new List<QuotaUpdateSubscription>();
            lock (_authenticationRuntimeData)
            {
                foreach (AuthenticationRuntimeData authObj in _authenticationRuntimeData.Where(s => s.HasActiveSubscriptions))
                    lock (authObj.Subscriptions)
                        subscriptions.AddRange(authObj.Subscriptions.OfType<QuotaUpdateSubscription>().Where(s => s.ConnectionValid && s.SurveyId == quotaObject.SurveyId));
            }
            foreach (var language in subscriptions.GroupBy(s => s.LanguageId))
            {
                string quota;
                lock (quotaObject)
                    quota = JsonConvert.SerializeObject(QuotaModel(quotaObject, language.Key));
                foreach (QuotaUpdateSubscription subscription in language)
                {
                    try
                    {
                        subscription.ObjectsCallbackProxy.NotifyObjectEvent(subscription.ConnectionId, subscription.Id, CcaObjectType.Survey, quotaObject.SurveyId, "QuotaUpdate", quota);
                    }
                    catch (CommunicationException)
                    {
                        subscription.ConnectionValid = false;
                    }
                    catch (TimeoutException)
                    {
                        subscription.ConnectionValid = false;
                    }
                }
            }
        }

        #endregion ICcaQuota notifications
    }
}
