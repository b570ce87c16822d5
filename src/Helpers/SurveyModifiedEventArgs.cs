/*
 * Event data holding a task identifier given at construction.
 */
using System;

namespace CcaAPI.Helpers
{
    public class SurveyModifiedEventArgs : EventArgs
    {
        public SurveyModifiedEventArgs(long idTask)
        {
            TaskId = idTask;
        }

        /// <summary>
        /// Protected setter lets only derived classes change it afterwards.
        /// </summary>
        public long TaskId { get; protected set; }
    }
}
