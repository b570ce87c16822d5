using System.Runtime.Serialization;

namespace CcaAPI.Models
{
    /// <summary>
    /// A parameter that a report (or an object report) asks for before it runs.
    /// </summary>
    [DataContract]
    public class ReportParameter
    {
        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public string DefaultValue { get; set; }
    }

    /// <summary>
    /// The value given to the report parameter of the same name when the report runs.
    /// </summary>
    [DataContract]
    public class ReportParameterValue
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Value { get; set; }
    }

    /// <summary>
    /// A report that can run for one user, team or customer.
    /// </summary>
    [DataContract]
    public class ObjectReport
    {
        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public string Name { get; set; }
    }

    /// <summary>
    /// Sent as its number; append new values.
    /// </summary>
    public enum ReportOutputType
    {
        ExcelFile,
        CsvFile,
        PdfFile
    }
}
