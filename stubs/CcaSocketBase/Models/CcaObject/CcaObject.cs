// Stand-in for the maker's ContactCenter object model: the roots of the configuration objects.
using ContactCenter.Models.CcaObject.Enums;

namespace ContactCenter.Models.CcaObject
{
    public class CcaObject
    {
        /// <summary>
        /// Task kinds by their CcaObjectType code.
        /// </summary>
        public enum ObjectTypes
        {
            SurveyTask = (int)CcaObjectType.SurveyTask,
            VBScriptTask = (int)CcaObjectType.VBScriptTask,
            CTScriptTask = (int)CcaObjectType.CTScriptTask
        }
    }

    public class BaseCcaObject : CcaObject
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }
}
