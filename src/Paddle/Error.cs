/*
 * JSON data contract for an error, read from the keys "code" and "message".
 */
using System.Runtime.Serialization;

namespace Paddle
{
    [DataContract]
    public class Error
    {
        [DataMember(Name = "code")]
        public int Code { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }
    }
}
