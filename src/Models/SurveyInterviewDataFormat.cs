/*
 * Names the file format, DAT or XML, of a survey's interview data.
 */
namespace CcaAPI.Models
{
    public enum SurveyInterviewDataFormat
    {
        DatFile,
        XmlFile
    }
}
