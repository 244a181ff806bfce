/*
 * Defines a queued message entry that carries a document task, its status text, an optional
 * progress value and a logger, and orders entries by creation time. Entries stamped with the same
 * clock value are ordered by a process-wide sequence number, so any two entries still compare as
 * unequal.
 */
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using BrideRo.Net.Models;
using Microsoft.Extensions.Logging;

namespace BrideRo.Net.Services.RagFlow
{
    /// <summary>
    /// 消息队列项
    /// </summary>
    internal class MessageItem : IComparable<MessageItem>
    {
        /// <summary>
        /// Shared by every instance and advanced with Interlocked.Increment, so concurrent
        /// constructors each get a distinct, increasing number starting at 1.
        /// </summary>
        private static long _globalSequenceCounter = 0;

        public DateTime Timestamp { get; }
        public long SequenceNumber { get; }
        public DocumentTask Task { get; }
        public string StatusMessage { get; }
        public int? Progress { get; }
        public ILogger Logger { get; }

        public MessageItem(DocumentTask task, string statusMessage, int? progress, ILogger logger)
        {
            Timestamp = DateTime.Now;
            SequenceNumber = Interlocked.Increment(ref _globalSequenceCounter);
            Task = task;
            StatusMessage = statusMessage;
            Progress = progress;
            Logger = logger;
        }

        public int CompareTo(MessageItem? other)
        {
            if (other == null) return 1;
            
            // 首先按时间戳排序
            int timeComparison = Timestamp.CompareTo(other.Timestamp);
            if (timeComparison != 0)
                return timeComparison;
                
            // 时间戳相同时按序列号排序
            return SequenceNumber.CompareTo(other.SequenceNumber);
        }
    }
}
