/*
 * Maps the JSON body of one socket request to an object, with only the command and message
 * properties taking part in serialization.
 */
namespace EvteNo.Models
{
    using Newtonsoft.Json;


    [JsonObject(MemberSerialization.OptIn)]
    public class CommunicationData
    {
        /// <summary>
        /// The setter casts any integer without checking, so a number outside AppCommand is stored
        /// as an undefined enum value rather than rejected.
        /// </summary>
        [JsonProperty("command")]
        public int Command { get => (int)CommandEnum; set => CommandEnum = (AppCommand)value; }

        [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Message { get; set; }

        [JsonIgnore]
        public AppCommand CommandEnum { get; set; }
    }
}
