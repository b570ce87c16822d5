// Stand-in for the maker's ContactCenter object model: tasks (surveys and scripts).
using System.IO;

namespace ContactCenter.Models.CcaObject
{
    public class Task : BaseCcaObject
    {
        /// <summary>Name of the task's content file on the server.</summary>
        public string FileName { get; set; }

        /// <summary>The extension of the content file, dot included; empty when it has none.</summary>
        public string GetFileExtension()
        {
            return Path.GetExtension(FileName ?? "");
        }
    }

    public class SurveyTask : Task { }

    public class VBScriptTask : Task { }

    public class CTScriptTask : Task { }

    public class TaskSettings { }
}
