/*
 * Queues document-task status messages and forwards them in batches to FrontendEventQueue as
 * "document-task-update" events. SendStatusUpdateAsync only appends to a shared static list under
 * _queueLock. A timer created in the static constructor fires every 50 ms and runs
 * ProcessQueueAsync on the thread pool. ProcessQueueAsync admits one run at a time through
 * _processingMutex, sorts, copies and clears the list under the lock, then forwards items one by
 * one with a 50 ms pause. A batch of n items therefore holds the mutex for at least n×50 ms, and
 * ticks arriving meanwhile do nothing.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.AI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrideRo.Net.Models;
using BrideRo.Net.Utils;

namespace BrideRo.Net.Services.RagFlow
{
    public static class TaskStatusNotifier
    {
        /// <summary>
        /// Every access goes through _queueLock, including the read-only status methods.
        /// </summary>
        private static readonly List<MessageItem> _messageQueue = new List<MessageItem>();
        private static readonly object _queueLock = new object();
        private static readonly Timer _processingTimer;
        /// <summary>
        /// Separate from _queueLock: the lock guards the list, while this semaphore keeps a single
        /// batch forwarding at a time. It is held across awaits, which a lock statement cannot be.
        /// </summary>
        private static readonly SemaphoreSlim _processingMutex = new(1, 1);

        /// <summary>
        /// A static constructor runs before the first access to any member, so the timer starts
        /// only once the class is first used.
        /// </summary>
        static TaskStatusNotifier()
        {
            // 初始化定时器，每50毫秒处理一次队列
            _processingTimer = new Timer(
                ProcessQueueWrapper,
                null,
                TimeSpan.FromMilliseconds(50),
                TimeSpan.FromMilliseconds(50)
            );
        }

        private static void ProcessQueueWrapper(object? state)
        {
            // The timer callback is synchronous, so the async work is fire-and-forget and its
            // exceptions only reach the console.
            _ = Task.Run(async () =>
            {
                try
                {
                    await ProcessQueueAsync();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"队列处理异常: {ex.Message}");
                }
            });
        }

        private static async Task ProcessQueueAsync()
        {
            // Waits at most 1 ms; if another run holds the mutex, this call returns without work.
            // The return sits before the try, so the finally releases only after a successful
            // acquire.
            if (!await _processingMutex.WaitAsync(1))
                return;

            try
            {
                List<MessageItem> itemsToProcess;

                lock (_queueLock)
                {
                    if (_messageQueue.Count == 0)
                        return;

                    // 按时间戳排序（先进先出）
                    _messageQueue.Sort();

                    // The copy and the clear happen under the same lock, so no item is lost
                    // between them. Items added later wait for the next run.
                    itemsToProcess = new List<MessageItem>(_messageQueue);
                    _messageQueue.Clear();
                }

                if (itemsToProcess.Count == 0)
                    return;

                Console.WriteLine($"开始处理 {itemsToProcess.Count} 个排队消息");

                // 逐个处理消息（保证顺序）
                for (int i = 0; i < itemsToProcess.Count; i++)
                {
                    var item = itemsToProcess[i];

                    try
                    {
                        Console.WriteLine($"处理消息 {i + 1}/{itemsToProcess.Count}: {item.Task.Md5Hash} - {item.Task.Status}");

                        // ProcessSingleMessage catches its own errors. This catch covers the
                        // console write and the delay.
                        ProcessSingleMessage(item);

                        // 消息间延迟，确保消息按顺序处理
                        await Task.Delay(50);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"处理单个消息失败: {ex.Message}");
                        item.Logger?.LogError(ex, "处理消息失败: {Md5Hash}", item.Task.Md5Hash);
                    }
                }

                Console.WriteLine($"完成处理 {itemsToProcess.Count} 个排队消息");
            }
            finally
            {
                _processingMutex.Release();
            }
        }

        private static void ProcessSingleMessage(MessageItem item)
        {
            try
            {
                item.Logger?.LogDebug("处理排队消息: MD5={Md5Hash}, 状态={Status}, 时间戳={Timestamp:HH:mm:ss.fff}",
                    item.Task.Md5Hash, item.Task.Status, item.Timestamp);

                // 构建消息 - 现在通过 DataChannel 发送给前端
                var fileName = Path.GetFileName(item.Task.DocumentPath) ?? "未知文件";
                var message = new
                {
                    md5 = item.Task.Md5Hash,
                    status = item.Task.Status,
                    documentName = fileName,
                    statusMessage = item.StatusMessage ?? GetStatusMessage(item.Task.Status),
                    progress = item.Progress,
                    timestamp = item.Timestamp,
                    documentId = item.Task.RagFlowDocumentId,
                    datasetId = item.Task.DatasetId
                };

                // Enqueueing is the final step, and nothing here waits for the event to be
                // consumed.
                FrontendEventQueue.Enqueue("document-task-update", message);
                Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] 📤 消息已入队: MD5={item.Task.Md5Hash}, 状态={item.Task.Status}, 文件={fileName}");

                item.Logger?.LogDebug("已缓存排队消息供主进程转发: MD5={Md5Hash}, 状态={Status}, 文件={FileName}, 时间戳={Timestamp:HH:mm:ss.fff}",
                    item.Task.Md5Hash, item.Task.Status, fileName, item.Timestamp);
            }
            catch (Exception ex)
            {
                item.Logger?.LogError(ex, "处理排队消息失败: MD5={Md5Hash}", item.Task.Md5Hash);
            }
        }



        /// <summary>
        /// Returns as soon as the item is queued. Forwarding happens on a later timer run, and is
        /// delayed further while a batch is still running.
        /// </summary>
        public static async Task SendStatusUpdateAsync(DocumentTask task, string? statusMessage = null, int? progress = null, ILogger? logger = null)
        {
            var messageItem = new MessageItem(task, statusMessage, progress, logger);

            lock (_queueLock)
            {
                _messageQueue.Add(messageItem);

                var queueLength = _messageQueue.Count;
                Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] 消息已添加到队列: MD5={task.Md5Hash}, 状态={task.Status}, 队列长度={queueLength}");

                logger?.LogDebug("消息已添加到队列: MD5={Md5Hash}, 状态={Status}, 队列长度={QueueLength}, 时间戳={Timestamp:HH:mm:ss.fff}",
                    task.Md5Hash, task.Status, queueLength, messageItem.Timestamp);
            }

            // 不再立即发送，由定时器统一处理
            await Task.CompletedTask;
        }

        private static string GetStatusMessage(string? status)
        {
            // Matching is case-insensitive via ToLower: "Processing" maps to the "processing"
            // text. A null status stays null, hits the default arm and yields the prefix with
            // nothing after it.
            return status?.ToLower() switch
            {
                "pending" => "等待处理",
                "uploading" => "正在上传",
                "ready" => "准备解析",
                "processing" => "正在解析",
                "processed" => "解析完成，等待后处理",
                "completed" => "处理完成",
                "failed" => "处理失败",
                "deleted" => "已删除",
                _ => $"状态: {status}"
            };
        }

        // 获取队列长度
        public static int GetQueueLength()
        {
            lock (_queueLock)
            {
                return _messageQueue.Count;
            }
        }

        // 获取队列状态信息
        public static string GetQueueStatus()
        {
            lock (_queueLock)
            {
                if (_messageQueue.Count == 0)
                    return "队列为空";

                // Orders by Timestamp directly, because the list is only sorted when a batch is
                // taken.
                var oldestMessage = _messageQueue.OrderBy(m => m.Timestamp).FirstOrDefault();
                var newestMessage = _messageQueue.OrderByDescending(m => m.Timestamp).FirstOrDefault();

                return $"队列长度: {_messageQueue.Count}, " +
                       $"最旧消息: {oldestMessage?.Timestamp:HH:mm:ss.fff} ({oldestMessage?.Task.Md5Hash}), " +
                       $"最新消息: {newestMessage?.Timestamp:HH:mm:ss.fff} ({newestMessage?.Task.Md5Hash}), " +
                       $"前端事件缓存数: {FrontendEventQueue.Count}";
            }
        }

        // 清空队列
        public static void ClearQueue()
        {
            lock (_queueLock)
            {
                _messageQueue.Clear();
            }
        }

        // 强制处理队列
        public static async Task ProcessQueueImmediatelyAsync()
        {
            Console.WriteLine("立即处理队列中的消息...");
            // If a timer run holds the mutex, this call returns after the 1 ms wait without
            // processing, and pending items wait for a later tick.
            await ProcessQueueAsync();

            // 只增加短暂延迟，确保消息按顺序处理
            await Task.Delay(200);
        }

        // 释放资源
        public static void Dispose()
        {
            // The timer is disposed first so no new tick starts, then the semaphore. The queue is
            // cleared last, so items still in it are dropped unsent.
            _processingTimer?.Dispose();
            _processingMutex?.Dispose();
            ClearQueue();
        }
    }
}
