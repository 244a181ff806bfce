using System;

namespace BrideRo.Net.Services.FileMonitor;

/// <summary>
/// 监控统计信息
/// </summary>
public class MonitoringStats
{
    /// <summary>
    /// 实时监控是否活跃
    /// </summary>
    public bool IsRealTimeMonitoringActive { get; set; }

    /// <summary>
    /// 实时监控事件计数
    /// </summary>
    public int RealTimeEventsCount { get; set; }

    /// <summary>
    /// 备用扫描事件计数
    /// </summary>
    public int BackupScanEventsCount { get; set; }

    /// <summary>
    /// 最后一次实时事件时间
    /// </summary>
    public DateTime LastRealTimeEvent { get; set; }

    /// <summary>
    /// 最后一次备用扫描时间
    /// </summary>
    public DateTime LastBackupScan { get; set; }

    /// <summary>
    /// Watcher重试次数
    /// </summary>
    public int WatcherRetryCount { get; set; }

    /// <summary>
    /// 待处理的事件数量
    /// </summary>
    public int PendingChangesCount { get; set; }
}
