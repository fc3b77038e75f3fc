/*
 * Result of one HTTP call: success flag, body text or reason.
 */
namespace MelveFen.Http
{
    public class HttpClientResponse
    {
        public bool IsSuccess { get; set; }
        public dynamic SuccessContentObject { get; set; }
        public string FailedReason { get; set; }
    }
}
