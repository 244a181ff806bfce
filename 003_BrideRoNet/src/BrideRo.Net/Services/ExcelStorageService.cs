/*
 * Wraps the ExcelStorageItem operations of WorkspaceDataAccess. Each public method logs an
 * information entry, awaits the matching data-access call, and on any exception logs an error with
 * the same parameters and rethrows with throw;. The constructor runs SqliteInitializer.Initialize
 * for every instance it creates.
 */
using Microsoft.Extensions.Logging;
using BrideRo.Net.Data;
using BrideRo.Net.Models;

namespace BrideRo.Net.Services
{
    /// <summary>
    /// Excel存储服务实现
    /// 
    /// 说明：对 SQLite 数据访问层的一个薄包裹，统一记录日志与错误。
    /// </summary>
    public class ExcelStorageService : IExcelStorageService
	{
        private readonly WorkspaceDataAccess _dataAccess;
		private readonly ILogger<ExcelStorageService> _logger;

		public ExcelStorageService(WorkspaceDataAccess dataAccess, ILogger<ExcelStorageService> logger)
		{
			// Null dependencies fail at construction rather than on first use.
			_dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
			_logger = logger ?? throw new ArgumentNullException(nameof(logger));
			// This runs once per constructed instance, so how often it runs depends on how the
			// service is registered.
			SqliteInitializer.Initialize(_logger);
        }

		/// <summary>
		/// 从 SQLite 获取所有 ExcelStorageItem
		/// </summary>
		public async Task<List<ExcelStorageItem>> GetAllAsync()
		{
			try
			{
				_logger.LogInformation("获取所有 ExcelStorageItem");
				// ToList runs inside the try, so errors raised while the result is enumerated are
				// also logged here.
				var items = (await _dataAccess.GetAllExcelStorageItemsAsync()).ToList();
				return items;
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "获取所有 ExcelStorageItem 时发生错误");
				throw;
			}
		}

		/// <summary>
		/// 从 SQLite 根据类型获取 ExcelStorageItem
		/// </summary>
		public async Task<List<ExcelStorageItem>> GetByTypeAsync(string type)
		{
			try
			{
				_logger.LogInformation("根据类型获取 ExcelStorageItem: {Type}", type);
				var items = (await _dataAccess.GetExcelStorageItemsByTypeAsync(type)).ToList();
				return items;
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "根据类型获取 ExcelStorageItem 时发生错误: {Type}", type);
				throw;
			}
		}

		/// <summary>
		/// 在 SQLite 中添加或更新 ExcelStorageItem
		/// </summary>
		public async Task<ExcelStorageItem> AddOrUpdateAsync(ExcelStorageItem item)
		{
			try
			{
				// A null item throws at this log call, which lands in the catch and is logged and
				// rethrown.
				_logger.LogInformation("添加或更新 ExcelStorageItem: Type={Type}, UserId={UserId}", item.Type, item.UserId);
				var result = await _dataAccess.AddOrUpdateExcelStorageItemAsync(item);
				return result;
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "添加或更新 ExcelStorageItem 时发生错误");
				throw;
			}
		}

		/// <summary>
		/// 从 SQLite 删除 ExcelStorageItem
		/// </summary>
		public async Task<bool> DeleteAsync(ExcelStorageItem item)
		{
			try
			{
				_logger.LogInformation("删除 ExcelStorageItem: Id={Id}", item.Id);
				// Deletes by item.Id, the same data-access call that DeleteByIdAsync uses; no
				// other field of the item is used.
				var success = await _dataAccess.DeleteExcelStorageItemAsync(item.Id);
				// This log is written whether the call returned true or false; only the returned
				// bool tells the caller the outcome.
				_logger.LogInformation("成功删除 ExcelStorageItem: Id={Id}", item.Id);
				return success;
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "删除 ExcelStorageItem 时发生错误: Id={Id}", item.Id);
				throw;
			}
		}

		/// <summary>
		/// 根据ID删除 ExcelStorageItem
		/// </summary>
		public async Task<bool> DeleteByIdAsync(int id)
		{
			try
			{
				_logger.LogInformation("根据ID删除 ExcelStorageItem: Id={Id}", id);
				var success = await _dataAccess.DeleteExcelStorageItemAsync(id);
				_logger.LogInformation("成功删除 ExcelStorageItem: Id={Id}", id);
				return success;
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "根据ID删除 ExcelStorageItem 时发生错误: Id={Id}", id);
				throw;
			}
		}
    }
}
