/*
 * Keeps one in-memory quota tree per survey task and lets clients read, lock, edit, save and watch
 * it. GetQuotaFactory finds or creates the task's QuotaObject in the shared _objects store and
 * fills it from the task file, which LoadQuotaSurvey downloads through the file cache. Most public
 * methods go through OpenQuota, which checks the session and supervisor rights, and EditQuota,
 * which runs a callback on one tree node while holding the quota object's monitor. A per-task lock
 * held by one session token decides who may change values and who may change structure, and
 * releasing it drops unsaved edits. After a change, or a server event handled by OnQuotaUpdated,
 * NotifyQuotaUpdate sends the quota as JSON to the subscribed sessions.
 */
using AskiaCore;
using CcaAPI.Helpers;
using CcaAPI.Interfaces;
using CcaAPI.Models;
using ContactCenter;
using ContactCenter.Enums;
using ContactCenter.Models.CcaObject.Enums;
using ContactCenter.Models.Quota;
using ContactCenter.Models.Supervisor;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text;

namespace CcaAPI
{
    public partial class Service
    {
        /// <summary>
        /// What a caller of GetQuotaFactory changes: nothing, values (refused while another user holds the lock) or the
        /// tree (only under the caller's own lock).
        /// </summary>
        public enum QuotaEditType
        {
            /// <summary>
            /// none passes GetQuotaFactory without any lock check, and in OpenQuota it needs only
            /// the View right; values and structure also need the UpdateTask right.
            /// </summary>
            none,
            values,
            structure
        }

        /// <summary>
        /// Gives the quota object of a survey task, read from the server when load is set. The service token may only
        /// read; quotaToken must name a node (0: root).
        /// </summary>
        public ResultCode GetQuotaFactory(string token, long taskId, out QuotaObject quotaObject, QuotaEditType editType, int quotaToken, bool load)
        {
            // quotaObject is null on every failure path, so callers may use it only after OK.
            quotaObject = null;
            // A token without session data is refused unless the request is read-only (none) and
            // the token is the non-empty service token itself. This is how the service token gets
            // read access.
            if (GetAuthenticationRuntimeData(token) == null && (editType != QuotaEditType.none || string.IsNullOrEmpty(token) || token != _sckHndl.ServiceToken))
                return ResultCode.AuthenticateFailed_InvalidToken;

            QuotaObject found;
            // The lookup and the insertion share one _objectsLock block, so concurrent callers for
            // a task not yet in memory end up sharing a single QuotaObject.
            lock (_objectsLock)
            {
                found = QuotaObjects().SingleOrDefault(o => o.SurveyId == taskId);
                if (found == null)
                {
                    // Without load, a task that is not in memory is NotFound; GetQuotaLock relies
                    // on this to answer 0 without loading anything.
                    if (!load)
                        return ResultCode.NotFound;
                    found = new QuotaObject() { SurveyId = taskId };
                    // All quota objects live in the single MemoryObject entry whose ObjectType is
                    // QuotaObject, and the first object creates that entry.
                    MemoryObject memoryObject = _objects.SingleOrDefault(o => o.ObjectType == typeof(QuotaObject));
                    // The list is replaced by a copy with the new object appended, so a List
                    // reference taken from the entry earlier stays unchanged.
                    if (memoryObject == null)
                        _objects.Add(new MemoryObject() { ObjectType = typeof(QuotaObject), Objects = new List<object>() { found } });
                    else
                        memoryObject.Objects = new List<object>(memoryObject.Objects) { found };
                }
            }

            // From here the object's own monitor guards loading, the lock checks and the node
            // lookup, so work on other tasks is not blocked by this one.
            lock (found)
            {
                if (found.Quota == null)
                {
                    if (!load)
                        return ResultCode.NotFound;
                    // A download already marked pending is answered with DownloadInProgress
                    // instead of a second download being started.
                    if (found.SurveyRequestPending)
                        return ResultCode.DownloadInProgress;
                    ResultCode result = LoadQuotaSurvey(token, found);
                    if (result != ResultCode.OK)
                        return result;
                }
                if (editType != QuotaEditType.none)
                {
                    // QuotaLockActive is evaluated first and clears a lock whose session has
                    // ended, so the LockToken tests below see null for it. Example: user A locks
                    // and logs out; B then passes for values and gets ObjectNotLocked for
                    // structure.
                    bool own = QuotaLockActive(found) && found.LockToken == token;
                    // values: refused only while another live session holds the lock.
                    if (found.LockToken != null && !own)
                        return ResultCode.ObjectLocked;
                    // structure: the caller must hold the lock itself.
                    if (editType == QuotaEditType.structure && !own)
                        return ResultCode.ObjectNotLocked;
                }
                // The node is checked even for reads; token 0 names the root.
                if (found.Quota.Find(quotaToken) == null)
                    return ResultCode.NotFound;
            }
            quotaObject = found;
            return ResultCode.OK;
        }

        /// <summary>
        /// Downloads the task file via DownloadTask into a fresh cache entry, reads it back and
        /// stores it as Survey. The load counts as OK only if Quota is non-null afterwards, else
        /// InconsistentObject. Every caller shown holds the quota object's monitor.
        /// </summary>
        private ResultCode LoadQuotaSurvey(string token, QuotaObject quotaObject)
        {
            string dataToken = _FileCache.GetDataToken("", true);
            // The pending flag is set before the download and cleared in finally, whatever the
            // outcome.
            quotaObject.SurveyRequestPending = true;
            try
            {
                byte[] file = null;
                string message = "";
                int progress = 0;
                ResultCode result = DownloadTask(token, quotaObject.SurveyId, dataToken);
                if (result == ResultCode.OK)
                    result = _FileCache.DownloadFileFromCache(dataToken, ref file, ref message, ref progress);
                if (result != ResultCode.OK)
                    return result;
                quotaObject.Survey = file;
                // Removes the cache entry keyed "SurveyTask_<id>_Resource_<name>" for each
                // resource of the survey; without a tree the loop runs over an empty array.
                foreach (IResource resource in quotaObject.Quota?.Survey.Resources ?? new IResource[0])
                    _FileCache.RemoveCachedObject(_FileCache.GetDataTokenForString("SurveyTask_" + quotaObject.SurveyId + "_Resource_" + resource.Name));
                return quotaObject.Quota != null ? ResultCode.OK : ResultCode.InconsistentObject;
            }
            finally
            {
                quotaObject.SurveyRequestPending = false;
                // The temporary data token is removed on success and on failure, so afterwards the
                // file bytes remain only in Survey.
                _FileCache.RemoveCachedObject(dataToken);
            }
        }

        private void OnQuotaUpdated(string[] answer)
        {
            // answer[2] carries the survey task id. A task that is not in memory is ignored,
            // because a later GetQuotaFactory with load reads the current file anyway.
            long taskId = long.Parse(answer[2]);
            QuotaObject quotaObject = QuotaObjects().SingleOrDefault(q => q.SurveyId == taskId);
            if (quotaObject == null)
                return;
            // The reload runs on a thread-pool task, so the event handler returns at once. The
            // task holds the quota monitor only while loading and notifies after releasing it.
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
            // Returns a snapshot copied under _objectsLock, so callers can enumerate it and lock
            // single objects without holding the store lock.
            lock (_objectsLock)
                return _objects.Where(o => o.ObjectType == typeof(QuotaObject)).SelectMany(o => o.Objects).Cast<QuotaObject>().ToList();
        }

        /// <summary>
        /// Whether the quota object is locked; a lock whose session has ended is released first.
        /// </summary>
        private bool QuotaLockActive(QuotaObject quotaObject)
        {
            lock (quotaObject)
            {
                // A lock whose token no longer resolves to session data is treated as expired and
                // released, which can discard unsaved edits. Taking the monitor again is fine when
                // the caller already holds it, because monitors are reentrant.
                if (quotaObject.LockToken != null && GetAuthenticationRuntimeData(quotaObject.LockToken) == null)
                    ReleaseQuotaLock(quotaObject);
                return quotaObject.LockToken != null;
            }
        }

        /// <summary>
        /// The caller must hold the object's monitor. Edits flagged Modified are dropped by
        /// rebuilding the tree from the stored Survey bytes; an unmodified tree is kept as it is.
        /// </summary>
        private static void ReleaseQuotaLock(QuotaObject quotaObject)
        {
            quotaObject.LockToken = null;
            quotaObject.LockUserId = 0;
            if (quotaObject.Modified)
                quotaObject.Quota = new QuotaTree(quotaObject.Survey);
            quotaObject.Modified = false;
        }

        /// <summary>
        /// Unlike GetQuotaFactory, this method accepts no token without session data. It requires
        /// the View right on the survey for every edit type and UpdateTask for values and
        /// structure, then loads through GetQuotaFactory unless load is false.
        /// </summary>
        private ResultCode OpenQuota(string token, long taskId, QuotaEditType editType, int quotaToken, out QuotaObject quotaObject, bool load = true)
        {
            checkThread();
            quotaObject = null;
            var runtimeData = GetAuthenticationRuntimeData(token);
            if (runtimeData == null)
                return ResultCode.AuthenticateFailed_InvalidToken;
            var supRestriction = GetSupervisorRestriction(runtimeData.RestrictionId);
            // A session with no supervisor restriction is denied outright.
            if (supRestriction == null || !supRestriction.IsAllow(SupervisorRestriction.Option.View, CcaObjectType.Survey, taskId))
                return ResultCode.WebServiceAccessDenied;
            if (editType != QuotaEditType.none && !supRestriction.IsAllow(SupervisorRestriction.Option.UpdateTask, CcaObjectType.Survey, taskId))
                return ResultCode.WebServiceAccessNoRightToCommand;
            return GetQuotaFactory(token, taskId, out quotaObject, editType, quotaToken, load);
        }

        /// <summary>
        /// Runs an edit or a server request on the node quotaToken under the lock rules of editType. A successful edit
        /// that modifies sets Modified; one that modifies or replaced the tree is sent to the subscribers.
        /// </summary>
        private ResultCode EditQuota(string token, long taskId, QuotaEditType editType, int quotaToken, Func<QuotaObject, QuotaTreeNode, ResultCode> edit, bool modifies = true)
        {
            try
            {
                QuotaObject quotaObject;
                ResultCode result = OpenQuota(token, taskId, editType, quotaToken, out quotaObject);
                if (result != ResultCode.OK)
                    return result;
                // tree keeps the reference from before the callback, so a callback that replaces
                // quotaObject.Quota (RevertQuota, or a lock release that drops edits) is detected
                // below.
                QuotaTree tree;
                lock (quotaObject)
                {
                    tree = quotaObject.Quota;
                    QuotaTreeNode node = tree.Find(quotaToken);
                    result = node == null ? ResultCode.NotFound : edit(quotaObject, node);
                    // Only an OK result with modifies set marks the object Modified; callbacks
                    // that manage the flag themselves pass modifies false.
                    if (result == ResultCode.OK && modifies)
                        quotaObject.Modified = true;
                }
                // Notification happens after the monitor is released. Example: RevertQuota passes
                // modifies false but replaces the tree, so subscribers are still told; a DoLock
                // that only records the lock notifies nobody.
                if (result == ResultCode.OK && (modifies || quotaObject.Quota != tree))
                    NotifyQuotaUpdate(quotaObject);
                return result;
            }
            catch (Exception e)
            {
                // Any exception from OpenQuota or the callback reaches the client as a Fault
                // carrying the exception text.
                throw new FaultException<Models.Fault>(new Models.Fault("", e.ToString(), ""), e.ToString());
            }
        }

        private static Models.Quota QuotaModel(QuotaObject quotaObject, int languageId)
        {
            IContext context = ContextFactory.Create();
            // languageId 0 selects the survey's default language. The tree must be loaded and the
            // caller must hold the monitor.
            context.LanguageId = languageId != 0 ? languageId : quotaObject.Quota.Survey.DefaultLanguageId;
            return new Models.Quota(quotaObject.Quota, context);
        }

        private static FaultException<Models.Fault> QuotaFault(ResultCode result)
        {
            // The fault code is the numeric value of the ResultCode and the message is its name;
            // methods that return no ResultCode report failures this way.
            return new FaultException<Models.Fault>(new Models.Fault(((int)result).ToString(), result.ToString(), ""), result.ToString());
        }

        public ResultCode GetQuota(string token, long taskId, int langId, ref Models.Quota quota)
        {
            QuotaObject quotaObject;
            ResultCode result = OpenQuota(token, taskId, QuotaEditType.none, 0, out quotaObject);
            if (result != ResultCode.OK)
                return result;
            // The model is built under the monitor, so edits, which run under the same monitor,
            // are not seen halfway.
            lock (quotaObject)
                quota = QuotaModel(quotaObject, langId);
            return ResultCode.OK;
        }

        public ResultCode GetQuotaLocks(string token, ref QuotaLock[] locks)
        {
            var runtimeData = GetAuthenticationRuntimeData(token);
            if (runtimeData == null)
                return ResultCode.AuthenticateFailed_InvalidToken;
            var supRestriction = GetSupervisorRestriction(runtimeData.RestrictionId);
            if (supRestriction == null)
                return ResultCode.WebServiceAccessDenied;
            // Only surveys already in memory are listed. Surveys outside the caller's View right
            // are filtered out before QuotaLockActive runs, and QuotaLockActive may release
            // expired locks as a side effect.
            locks = QuotaObjects()
                .Where(q => supRestriction.IsAllow(SupervisorRestriction.Option.View, CcaObjectType.Survey, q.SurveyId) && QuotaLockActive(q))
                .Select(q => new QuotaLock() { TaskId = q.SurveyId, UserId = q.LockUserId, LockedAt = q.LockedAt })
                .ToArray();
            return ResultCode.OK;
        }

        public long GetQuotaLock(string token, long taskId)
        {
            QuotaObject quotaObject;
            // load is false: a task that is not in memory cannot be locked, so NotFound maps to 0
            // instead of loading the task file.
            ResultCode result = OpenQuota(token, taskId, QuotaEditType.none, 0, out quotaObject, false);
            if (result == ResultCode.NotFound)
                return 0;
            if (result != ResultCode.OK)
                throw QuotaFault(result);
            lock (quotaObject)
                return QuotaLockActive(quotaObject) ? quotaObject.LockUserId : 0;
        }

        public ResultCode DoLock(string token, long taskId, bool doLock)
        {
            // DoLock uses values, so GetQuotaFactory already refuses with ObjectLocked when
            // another live session holds the lock; the callback checks again under the monitor.
            return EditQuota(token, taskId, QuotaEditType.values, 0, (quotaObject, root) =>
            {
                bool locked = QuotaLockActive(quotaObject);
                if (locked && quotaObject.LockToken != token)
                    return ResultCode.ObjectLocked;
                if (doLock)
                {
                    // When the holder locks again, token and user id are refreshed but LockedAt
                    // keeps the time of the first lock.
                    quotaObject.LockToken = token;
                    // The stored user id is the AgentId of the locking session.
                    quotaObject.LockUserId = GetAuthenticationRuntimeData(token).AgentId;
                    if (!locked)
                        quotaObject.LockedAt = DateTime.Now;
                }
                else if (locked)
                    ReleaseQuotaLock(quotaObject);
                // Releasing when no lock is held still returns OK. Releasing a modified tree
                // rebuilds it, and EditQuota passes that change on to the subscribers.
                return ResultCode.OK;
            }, false);
        }

        public ResultCode RevertQuota(string token, long taskId)
        {
            return EditQuota(token, taskId, QuotaEditType.values, 0, (quotaObject, root) =>
            {
                // Runs while the task is unlocked or under the caller's own lock. It discards
                // unsaved edits from the Survey bytes and keeps the lock.
                quotaObject.Quota = new QuotaTree(quotaObject.Survey);
                quotaObject.Modified = false;
                return ResultCode.OK;
            }, false);
        }

        public ResultCode SaveQuota(string token, long taskId)
        {
            return EditQuota(token, taskId, QuotaEditType.values, 0, (quotaObject, root) =>
            {
                // The tree is sent as UTF-8 XML. Its byte count and CRC32 travel as request
                // arguments next to the payload.
                byte[] data = Encoding.UTF8.GetBytes(quotaObject.Quota.ToXml());
                SocketRequest req = new SocketRequest("SAVQUO")
                {
                    Args = new string[] { token, taskId.ToString(), data.Length.ToString(), new Crc32().ComputeHash(data).ToString() }
                };
                ResultCode result = SendQuery(req, timeout: -1, data: data);
                if (result != ResultCode.OK)
                    return result;
                // Modified is cleared once the server accepts the save. A failed reload afterwards
                // is only logged, and the save is still reported as OK.
                quotaObject.Modified = false;
                result = LoadQuotaSurvey(token, quotaObject);
                if (result != ResultCode.OK)
                    log.Warn("Quota of survey task " + taskId + " saved, task file not read again: " + result);
                return ResultCode.OK;
            }, false);
        }

        public ResultCode SetQuotaValues(string token, long taskId, List<QuotaValues> changes)
        {
            return EditQuota(token, taskId, QuotaEditType.values, 0, (quotaObject, root) =>
            {
                // All tokens are resolved first; a single unknown token gives NotFound and no node
                // is changed.
                List<QuotaTreeNode> nodes = changes.Select(c => quotaObject.Quota.Find(c.Token)).ToList();
                if (nodes.Contains(null))
                    return ResultCode.NotFound;
                // A full validation pass runs before any write, so the change is all-or-nothing.
                // It refuses the root, a negative Target, and Minimum or Maximum on a node that is
                // not a Range.
                for (int i = 0; i < nodes.Count; i++)
                    if (nodes[i] == root || changes[i].Target < 0 || ((changes[i].Minimum.HasValue || changes[i].Maximum.HasValue) && nodes[i].Type != QuotaNodeType.Range))
                        return ResultCode.InvalidAction;
                for (int i = 0; i < nodes.Count; i++)
                {
                    // Target is overwritten, and a null Minimum or Maximum keeps the current
                    // value. Example: Range 18–30 with {Target 40, Minimum 21, Maximum null}
                    // becomes target 40, range 21–30. With duplicate tokens the later entry wins.
                    nodes[i].Target = changes[i].Target;
                    nodes[i].Minimum = changes[i].Minimum ?? nodes[i].Minimum;
                    nodes[i].Maximum = changes[i].Maximum ?? nodes[i].Maximum;
                }
                // modifies keeps its default true, so even an empty list sets Modified and
                // notifies.
                return ResultCode.OK;
            });
        }

        public ResultCode AddRange(string token, long taskId, int parentQuotaToken, double min, double max, ref int newQuotaToken)
        {
            // min and max are stored without being compared; QuotaVerify reports a minimum above
            // the maximum.
            return AddQuotaNode(token, taskId, parentQuotaToken, QuotaNodeType.Range, ref newQuotaToken, node =>
            {
                node.Minimum = min;
                node.Maximum = max;
            });
        }

        public ResultCode AddGroup(string token, long taskId, int parentQuotaToken, string name, ref int newQuotaToken)
        {
            return AddQuotaNode(token, taskId, parentQuotaToken, QuotaNodeType.Group, ref newQuotaToken, node => node.Name = name);
        }

        private ResultCode AddQuotaNode(string token, long taskId, int parentQuotaToken, QuotaNodeType type, ref int newQuotaToken, Action<QuotaTreeNode> fill)
        {
            int added = 0;
            ResultCode result = EditQuota(token, taskId, QuotaEditType.structure, parentQuotaToken, (quotaObject, parent) =>
            {
                // questionType stays null unless the parent is a Question node whose question
                // exists in the survey.
                QuestionType? questionType = parent.Type != QuotaNodeType.Question ? (QuestionType?)null
                    : quotaObject.Quota.Survey.Questions.FirstOrDefault(q => q.Id == parent.QuestionId)?.Type;
                // A Range needs a Numeric question and a Group needs a Single or Multiple one; a
                // null type fails both tests. Example: a Group under a Numeric question gives
                // InvalidAction.
                if (type == QuotaNodeType.Range ? questionType != QuestionType.Numeric : questionType != QuestionType.Single && questionType != QuestionType.Multiple)
                    return ResultCode.InvalidAction;
                QuotaTreeNode node = quotaObject.Quota.Add(parent, type);
                fill(node);
                // The token goes through the captured local because a lambda cannot write a ref
                // parameter; newQuotaToken is set only on OK.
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
                // Target and all responses are resolved before any check; any unknown token gives
                // NotFound.
                QuotaTreeNode target = quotaObject.Quota.Find(targetToken);
                List<QuotaTreeNode> responses = responseTokens.Select(quotaObject.Quota.Find).ToList();
                if (target == null || responses.Contains(null))
                    return ResultCode.NotFound;
                // The node must be a Question node, and the target must be that node itself or a
                // Group directly under it. Every response must be a Response node of that
                // question, and everything is checked before anything moves.
                if (question.Type != QuotaNodeType.Question || (target != question && (target.Type != QuotaNodeType.Group || target.Parent != question))
                    || responses.Any(r => r.Type != QuotaNodeType.Response || r.QuestionNode() != question))
                    return ResultCode.InvalidAction;
                // Responses are moved in the order of responseTokens.
                responses.ForEach(r => quotaObject.Quota.Move(r, target));
                return ResultCode.OK;
            });
        }

        public ResultCode AddQuestion(string token, long taskId, int parentQuotaToken, int questionId, ref int newQuotaToken)
        {
            List<int> added = null;
            // The single id goes through AddQuestions, and the token of its new Question node is
            // returned.
            ResultCode result = AddQuestions(token, taskId, parentQuotaToken, new List<int>() { questionId }, ref added);
            if (result == ResultCode.OK)
                newQuotaToken = added[0];
            return result;
        }

        public ResultCode AddQuestions(string token, long taskId, int parentQuotaToken, List<int> questionIds, ref List<int> newQuotaTokens)
        {
            List<int> added = new List<int>();
            ResultCode result = EditQuota(token, taskId, QuotaEditType.structure, parentQuotaToken, (quotaObject, parent) =>
            {
                QuotaTree tree = quotaObject.Quota;
                // An id that is not in the survey gives QuestionNotFound before any other check.
                List<IQuestion> questions = questionIds.Select(id => tree.Survey.Questions.FirstOrDefault(q => q.Id == id)).ToList();
                if (questions.Contains(null))
                    return ResultCode.QuestionNotFound;
                // used holds the question ids on the parent's children, on the parent and on each
                // node above it. This keeps a question off both its own path and its siblings.
                List<int> used = parent.Children.Select(c => c.QuestionId).ToList();
                for (QuotaTreeNode above = parent; above != null; above = above.Parent)
                    used.Add(above.QuestionId);
                // The request is refused if the parent is a Question node, if ids repeat (for
                // example [7, 7] has one distinct id for two entries), if a question is already
                // used, or if a question is not Single, Multiple or Numeric.
                if (parent.Type == QuotaNodeType.Question || questionIds.Distinct().Count() < questionIds.Count
                    || questions.Any(q => used.Contains(q.Id) || (q.Type != QuestionType.Single && q.Type != QuestionType.Multiple && q.Type != QuestionType.Numeric)))
                    return ResultCode.InvalidAction;
                foreach (IQuestion question in questions)
                {
                    QuotaTreeNode node = tree.Add(parent, QuotaNodeType.Question);
                    node.QuestionId = question.Id;
                    // Single and Multiple questions get one Response node per response. Numeric
                    // ones start without children, and AddRange adds ranges to them.
                    if (question.Type != QuestionType.Numeric)
                        foreach (IResponse response in question.Responses)
                            tree.Add(node, QuotaNodeType.Response).ResponseId = response.Id;
                    // The new tokens follow the order of questionIds.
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

        public ResultCode RemoveQuotaNodes(string token, long taskId, IEnumerable<int> quotaTokens)
        {
            // The structure lock is checked on the root (token 0); the nodes to remove are taken
            // from quotaTokens.
            return EditQuota(token, taskId, QuotaEditType.structure, 0, (quotaObject, root) =>
            {
                // All tokens are resolved before anything is removed; one unknown token gives
                // NotFound.
                List<QuotaTreeNode> nodes = quotaTokens.Select(quotaObject.Quota.Find).ToList();
                if (nodes.Contains(null))
                    return ResultCode.NotFound;
                if (nodes.Contains(root))
                    return ResultCode.InvalidAction;
                // Nodes are removed in the given order, and nodes whose Parent is null are
                // skipped. An empty list still returns OK and marks the tree Modified.
                nodes.Where(n => n.Parent != null).ToList().ForEach(quotaObject.Quota.Remove);
                return ResultCode.OK;
            });
        }

        public bool QuotaVerify(string token, long taskId, ref Dictionary<int, List<QuotaIssue>> QuotaIssuesPerTokenFound)
        {
            QuotaObject quotaObject;
            ResultCode result = OpenQuota(token, taskId, QuotaEditType.none, 0, out quotaObject);
            // Failures are thrown as a Fault, because this method returns a bool.
            if (result != ResultCode.OK)
                throw QuotaFault(result);
            // Collects, per node token, the issues of each node from Root.Descendants() that has
            // at least one; the method returns true when none was found.
            lock (quotaObject)
                QuotaIssuesPerTokenFound = quotaObject.Quota.Root.Descendants().Select(node => new { node.Token, Issues = QuotaIssues(node).ToList() })
                    .Where(n => n.Issues.Count > 0).ToDictionary(n => n.Token, n => n.Issues);
            return QuotaIssuesPerTokenFound.Count == 0;
        }

        private static IEnumerable<QuotaIssue> QuotaIssues(QuotaTreeNode node)
        {
            if (node.Type == QuotaNodeType.Range && node.Minimum > node.Maximum)
                yield return new QuotaIssue() { Type = QuotaIssueType.RangeMinimumAboveMaximum, Message = "Minimum " + node.Minimum + " is above maximum " + node.Maximum };
            // The limit is a Question node's Target, or its parent's Target when its own is unset;
            // for a Group it is the Group's Target. Other types get null, and comparing with null
            // is false, so they get no target issue.
            int? limit = node.Type == QuotaNodeType.Question ? node.Target ?? node.Parent.Target : node.Type == QuotaNodeType.Group ? node.Target : null;
            // Unset child targets count as 0. Example: a Group with Target 100 and children 60, 50
            // and unset sums to 110, which is reported.
            int sum = node.Children.Sum(c => c.Target ?? 0);
            if (sum > limit)
                yield return new QuotaIssue() { Type = QuotaIssueType.ChildrenTargetsExceedParent, Message = "Targets below add up to " + sum + ", above the target " + limit };
        }

        /// <summary>
        /// Per quota node, the contacts of a calling list in a contact mode (QUOAVL): records of three little-endian
        /// Int32, quota token, contacts in the node, contacts still callable.
        /// </summary>
        public ResultCode GetAvailabilityRaw(string token, long taskId, long listId, ContactMode cm, ref byte[] availability)
        {
            SocketRequest req = new SocketRequest("QUOAVL") { Args = new string[] { token, taskId.ToString(), listId.ToString(), ((int)cm).ToString() } };
            // The callback sends the request under the monitor, after access and node 0 have been
            // checked. With none and modifies false, no notification is sent.
            ResultCode result = EditQuota(token, taskId, QuotaEditType.none, 0, (quotaObject, root) => SendQuery(req), false);
            // A reply without bytes becomes an empty array.
            if (result == ResultCode.OK)
                availability = req.Bytes ?? new byte[0];
            return result;
        }

        public ResultCode GetAvailability(string token, long taskId, long listId, ContactMode cm, ref Dictionary<int, QuotaAvailabilityDetails> availability)
        {
            byte[] raw = null;
            ResultCode result = GetAvailabilityRaw(token, taskId, listId, cm, ref raw);
            QuotaObject quotaObject;
            // The quota object is fetched again through GetQuotaFactory; OpenQuota in
            // GetAvailabilityRaw has already loaded it. A failure in either step returns its code.
            if (result != ResultCode.OK || (result = GetQuotaFactory(token, taskId, out quotaObject, QuotaEditType.none, 0, true)) != ResultCode.OK)
                return result;
            availability = new Dictionary<int, QuotaAvailabilityDetails>();
            lock (quotaObject)
            {
                // The loop reads whole 12-byte records and ignores a shorter tail. Example: 30
                // bytes give records at 0 and 12, and the loop stops at 24 because 36 > 30.
                for (int i = 0; i + 12 <= raw.Length; i += 12)
                {
                    QuotaTreeNode node = quotaObject.Quota.Find(BitConverter.ToInt32(raw, i));
                    // Needed is Target minus Observed and never below 0, or null for an unknown
                    // token or a node without target. Example: target 50 and observed 38 give 12;
                    // observed 55 gives 0. A repeated token keeps its last record.
                    availability[BitConverter.ToInt32(raw, i)] = new QuotaAvailabilityDetails()
                    {
                        Total = BitConverter.ToInt32(raw, i + 4),
                        Available = BitConverter.ToInt32(raw, i + 8),
                        Needed = node?.Target == null ? (int?)null : Math.Max(0, node.Target.Value - node.Observed)
                    };
                }
            }
            return ResultCode.OK;
        }

        public ResultCode GetAllocationForWeb(string token, long taskId, int quotaToken, ref Dictionary<int, QuotaAllocationObject> allocation)
        {
            // The per-mode wrappers pass agent 0 to get the whole map, or a single agent id to get
            // or set one entry.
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

        private ResultCode GetQuotaAllocations(string token, long taskId, int quotaToken, ContactMode mode, int agentId, ref Dictionary<int, QuotaAllocationObject> allocation)
        {
            SocketRequest req = new SocketRequest("QUOALG") { Args = new string[] { token, taskId.ToString(), quotaToken.ToString(), ((int)mode).ToString(), agentId.ToString() } };
            // With none, the node quotaToken must exist, and the request is sent under the monitor
            // without a notification.
            ResultCode result = EditQuota(token, taskId, QuotaEditType.none, quotaToken, (quotaObject, node) => SendQuery(req), false);
            // answer[2] is a comma-separated list of agent:target:observed. Example:
            // "3:10:4,7:5:5" gives 3→(10, 4) and 7→(5, 5); an empty answer gives an empty map.
            if (result == ResultCode.OK)
                allocation = req.Answer[2].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(entry => entry.Split(':'))
                    .ToDictionary(f => int.Parse(f[0]), f => new QuotaAllocationObject() { Target = int.Parse(f[1]), Observed = int.Parse(f[2]) });
            return result;
        }

        private ResultCode GetQuotaAllocation(string token, long taskId, int quotaToken, ContactMode mode, int agentId, ref QuotaAllocationObject allocation)
        {
            Dictionary<int, QuotaAllocationObject> allocations = null;
            ResultCode result = GetQuotaAllocations(token, taskId, quotaToken, mode, agentId, ref allocations);
            // An agent missing from the server's answer gives NotFound, and TryGetValue leaves
            // allocation null.
            if (result == ResultCode.OK && !allocations.TryGetValue(agentId, out allocation))
                return ResultCode.NotFound;
            return result;
        }

        private ResultCode SetQuotaAllocation(string token, long taskId, int quotaToken, ContactMode mode, int agentId, QuotaAllocationObject allocation)
        {
            // Refused inputs are a null allocation, a negative target and an agent id of 0 or
            // less.
            if (allocation == null || allocation.Target < 0 || agentId <= 0)
                return ResultCode.InvalidParameter;
            SocketRequest req = new SocketRequest("QUOALS")
            {
                Args = new string[] { token, taskId.ToString(), quotaToken.ToString(), ((int)mode).ToString(), agentId.ToString(), allocation.Target.ToString() }
            };
            // values refuses with ObjectLocked while another session holds the quota lock. The
            // local tree is not touched, so there is no Modified flag and no notification.
            return EditQuota(token, taskId, QuotaEditType.values, quotaToken, (quotaObject, node) => SendQuery(req), false);
        }

        public ResultCode SubscribeToQuotaUpdateNotifications(string token, string connectionId, string subscriptionId, long surveyId, int languageId)
        {
            QuotaObject quotaObject;
            ResultCode result = OpenQuota(token, surveyId, QuotaEditType.none, 0, out quotaObject);
            if (result != ResultCode.OK)
                return result;
            ICcaObjectsCallback callback = null;
            try
            {
                // The callback channel of the current WCF call is used. A channel that does not
                // fit ICcaObjectsCallback throws InvalidCastException, which leaves callback null,
                // and a missing channel gives InvalidAction.
                callback = OperationContext.Current?.GetCallbackChannel<ICcaObjectsCallback>();
            }
            catch (InvalidCastException)
            {
            }
            if (callback == null)
                return ResultCode.InvalidAction;
            List<Subscription> subscriptions = GetAuthenticationRuntimeData(token).Subscriptions;
            lock (subscriptions)
            {
                // Subscribing again with the same connection and subscription id replaces the old
                // entry, so the survey or language can change without creating duplicates.
                subscriptions.RemoveAll(s => s is QuotaUpdateSubscription && s.ConnectionId == connectionId && s.Id == subscriptionId);
                subscriptions.Add(new QuotaUpdateSubscription()
                {
                    ConnectionId = connectionId,
                    Id = subscriptionId,
                    ConnectionValid = true,
                    ObjectsCallbackProxy = callback,
                    SurveyId = surveyId,
                    LanguageId = languageId
                });
            }
            return ResultCode.OK;
        }

        public ResultCode UnsubscribeFromQuotaUpdateNotifications(string token, string connectionId, string subscriptionId)
        {
            AuthenticationRuntimeData authenticationData = GetAuthenticationRuntimeData(token);
            if (authenticationData == null)
                return ResultCode.AuthenticateFailed_InvalidToken;
            // NotFound when no matching subscription was removed.
            lock (authenticationData.Subscriptions)
                return authenticationData.Subscriptions.RemoveAll(s => s is QuotaUpdateSubscription && s.ConnectionId == connectionId && s.Id == subscriptionId) == 0 ? ResultCode.NotFound : ResultCode.OK;
        }

        /// <summary>
        /// The subscriptions are collected first, so no quota object is locked while the sessions are.
        /// </summary>
        private void NotifyQuotaUpdate(QuotaObject quotaObject)
        {
            List<QuotaUpdateSubscription> subscriptions = new List<QuotaUpdateSubscription>();
            // The locks nest in one order, _authenticationRuntimeData first and then each
            // session's Subscriptions list; no quota monitor is held at this point.
            lock (_authenticationRuntimeData)
            {
                foreach (AuthenticationRuntimeData authObj in _authenticationRuntimeData.Where(s => s.HasActiveSubscriptions))
                    lock (authObj.Subscriptions)
                        subscriptions.AddRange(authObj.Subscriptions.OfType<QuotaUpdateSubscription>().Where(s => s.ConnectionValid && s.SurveyId == quotaObject.SurveyId));
            }
            // The JSON is built once per language. Example: subscribers with languages 0, 0 and 2
            // cause two serializations, and language 0 uses the survey's default.
            foreach (var language in subscriptions.GroupBy(s => s.LanguageId))
            {
                string quota;
                // The quota monitor is held only while serializing, not during the callbacks.
                lock (quotaObject)
                    quota = JsonConvert.SerializeObject(QuotaModel(quotaObject, language.Key));
                foreach (QuotaUpdateSubscription subscription in language)
                {
                    try
                    {
                        subscription.ObjectsCallbackProxy.NotifyObjectEvent(subscription.ConnectionId, subscription.Id, CcaObjectType.Survey, quotaObject.SurveyId, "QuotaUpdate", quota);
                    }
                    catch (Exception e) when (e is CommunicationException || e is TimeoutException || e is ObjectDisposedException)
                    {
                        // After a communication, timeout or disposal failure the subscription is
                        // marked invalid, so later notifications skip it; it stays in the list
                        // until it is unsubscribed. Other exceptions propagate.
                        subscription.ConnectionValid = false;
                    }
                }
            }
        }
    }
}
