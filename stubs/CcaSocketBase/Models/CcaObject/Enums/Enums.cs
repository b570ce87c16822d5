// Stand-in for the maker's ContactCenter object model: enums and the enum entry of the object model.
namespace ContactCenter.Models.CcaObject.Enums
{
    /// <summary>
    /// How an agent ended a CATI call.
    /// </summary>
    public enum CallResult
    {
        Completed = 0,
        NoAnswer = 1,
        Busy = 2,
        AnsweringMachine = 3,
        Appointment = 4,
        Refused = 5,
        WrongNumber = 6,
        Fax = 7
    }

    /// <summary>
    /// The kind of object a calling list feeds.
    /// </summary>
    public enum ListTargetType
    {
        None = 0,
        OutboundGroup = 1,
        IvrJob = 2,
        MessageJob = 3
    }

    public class EnumDefinition
    {
        public string Name { get; set; }
        public int Value { get; set; }
    }
}
