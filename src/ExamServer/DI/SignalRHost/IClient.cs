using IXRARIX.ExamServer.Models;

namespace IXRARIX.ExamServer.DI.SignalRHost
{
    /// <summary>
    /// Typed client of the exam and notify hubs.
    /// </summary>
    public interface IClient
    {
        Task ReceiveConnection(ConnectionMessageBody msg);
    }
}
