/*
 * Records one SignalR client by grant type, client id, connection id and server id.
 */
namespace IXRARIX.ExamServer.Models
{
    public class SignalRClient
    {
        public string grant_type { get; set; }
        public string clientid { get; set; }

        public string connid { get; set; }

        public string serverid { get; set; }
    }
}
