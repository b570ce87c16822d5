// Stand-in for the maker's ContactCenter socket library: one command to the CCA server and its answer.
using System.Runtime.Serialization;
using System.Threading;
using ContactCenter.SocketBase;

namespace ContactCenter
{
    public enum SocketName
    {
        REQTSK,
        SNDINT,
        AFCINT,
        ANOREC
    }

    [DataContract]
    public class SocketRequest
    {
        private const int MinAnswerFields = 10;
        private static long _lastId;

        public SocketRequest(string name)
        {
            Id = Interlocked.Increment(ref _lastId);
            Name = name;
            Answer = PadAnswer(null);
            CommandType = CommandType.SendAndReceive;
        }

        public SocketRequest(SocketName name) : this(name.ToString()) { }

        [DataMember]
        public long Id { get; set; }

        /// <summary>The six-letter command.</summary>
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string[] Args { get; set; }

        [DataMember]
        public int[] ParameterCount { get; set; }

        /// <summary>Answer[0] the command, Answer[1] its result code, Answer[2..] its fields.</summary>
        [DataMember]
        public string[] Answer { get; set; }

        /// <summary>Binary payload: sent with the request when no other data is given, replaced by the answer's payload.</summary>
        [DataMember]
        public byte[] Bytes { get; set; }

        [DataMember]
        public CommandType CommandType { get; set; }

        /// <summary>Wait for the answer without a time limit.</summary>
        [DataMember]
        public bool WaitFor { get; set; }

        internal static string[] PadAnswer(string[] fields)
        {
            int n = fields == null ? 0 : fields.Length;
            string[] answer = new string[n < MinAnswerFields ? MinAnswerFields : n];
            for (int i = 0; i < answer.Length; i++)
                answer[i] = i < n && fields[i] != null ? fields[i] : "";
            return answer;
        }
    }
}
