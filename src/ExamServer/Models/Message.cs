/*
 * Message payloads exchanged over the server's connections: an abstract base carries sender ids,
 * status, text, a list of content items, a grant type, a type tag and a creation timestamp, and
 * the subclasses either add nothing and serve only as distinct types, or add transfer size and
 * cost, or file-check progress.
 */
using System.Reflection;

namespace IXRARIX.ExamServer.Models
{
    [System.Reflection.Obfuscation(Exclude = false)]
    public abstract class MessageBody
    {
        public virtual string connid { get; set; }
        public virtual string clientid { get; set; }
        public int status { get; set; }
        public string content { get; set; }
        /// <summary>
        /// Defaults to the Unix time in milliseconds at construction; virtual, like connid,
        /// clientid and grant_type, so a subclass may override it.
        /// </summary>
        public virtual long time { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        public List<MessageContent> contents { get; set; } = new List<MessageContent>();
        public virtual string grant_type { get; set; }
        public string type { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = false)]
    public class ConnectionMessageBody : MessageBody
    {

    }

    [System.Reflection.Obfuscation(Exclude = false)]
    public class DisConnectionMessageBody : MessageBody
    {

    }

    [System.Reflection.Obfuscation(Exclude = false)]
    public class NotifyMessageBody : MessageBody
    {

    }

    [System.Reflection.Obfuscation(Exclude = false)]
    public class DownloadUplodaFileMessageBody : MessageBody
    {
        /// <summary>
        /// 文件大小
        /// </summary>
        public long size { get; set; }

        /// <summary>
        /// 耗时
        /// </summary>
        public long cost { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = false)]
    public class CheckFileMessageBody : MessageBody
    {
        public int step { get; set; }

        public int finish { get; set; }

        public long total { get; set; }
    }
}
