using System;
using ContactCenter.Models.Quota;
using log4net;

namespace CcaAPI.Helpers
{
    /// <summary>
    /// The task file of one survey task held in memory, its quota tree with unsaved edits, and the edit lock on it.
    /// </summary>
    public class QuotaObject
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(QuotaObject));
        private byte[] _survey;

        public long SurveyId { get; set; }

        /// <summary>
        /// The task file. Setting it rebuilds Quota unless it holds unsaved edits or the file does not parse.
        /// </summary>
        public byte[] Survey
        {
            get { return _survey; }
            set
            {
                lock (this)
                {
                    _survey = value;
                    if (!Modified)
                    {
                        try
                        {
                            Quota = new QuotaTree(value);
                        }
                        catch (Exception e)
                        {
                            log.Error("Task file of survey task " + SurveyId + " unreadable", e);
                        }
                    }
                }
            }
        }

        public bool SurveyRequestPending { get; set; }

        public QuotaTree Quota { get; set; }

        public bool Modified { get; set; }

        public string LockToken { get; set; }

        public long LockUserId { get; set; }

        public DateTime LockedAt { get; set; }
    }

    public class QuotaUpdateSubscription : Subscription
    {
        public Interfaces.ICcaObjectsCallback ObjectsCallbackProxy { get; set; }
        public long SurveyId { get; set; }
        public int LanguageId { get; set; }
    }
}
