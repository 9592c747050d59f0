using System;

namespace Common.Model
{
    // An event for the operators: header/body are resource keys with their format parameters.
    public class EventModel
    {
        public string HeaderKey { get; set; }
        public string[] HeaderParams { get; set; }
        public string BodyKey { get; set; }
        public string[] BodyParams { get; set; }
        public Common.Enum.Priority Priority { get; set; }
        public bool Checked { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
