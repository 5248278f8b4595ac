/*
 * Describes one message with its status, text, cost and progress counters, and nests child
 * messages in contents, so messages can form a tree.
 */
using System.Collections.Generic;

namespace IXRARIX.ExamServer.Models
{
    public class MessageContent
    {
        public int status { get; set; }
        public string content { get; set; }
        public long cost { get; set; }

        public string messageType { get; set; }

        public string dataId { get; set; }
        public string dataName { get; set; }
        public int step { get; set; }
        public int finish { get; set; }
        public long total { get; set; }
        /// <summary>
        /// Starts as an empty list, so children can be added without a null check.
        /// </summary>
        public List<MessageContent> contents { get; set; } = new List<MessageContent>();
    }
}
