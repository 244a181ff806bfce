using BrideRo.Net.Models;

namespace BrideRo.Net.Services;

/// <summary>
/// Service interface for managing Excel storage operations
/// </summary>
public interface IExcelStorageService
{
    /// <summary>
    /// Retrieve all Excel storage items
    /// </summary>
    /// <returns>List of all ExcelStorageItem</returns>
    Task<List<ExcelStorageItem>> GetAllAsync();

    /// <summary>
    /// Retrieve Excel storage items by type
    /// </summary>
    /// <param name="type">Type to filter by</param>
    /// <returns>List of ExcelStorageItem matching the type</returns>
    Task<List<ExcelStorageItem>> GetByTypeAsync(string type);

    /// <summary>
    /// Add or update an Excel storage item
    /// </summary>
    /// <param name="item">The item to add or update</param>
    /// <returns>The added or updated item</returns>
    Task<ExcelStorageItem> AddOrUpdateAsync(ExcelStorageItem item);

    /// <summary>
    /// Delete an Excel storage item
    /// </summary>
    /// <param name="item">The item to delete</param>
    /// <returns>True if deletion succeeded, false if item not found</returns>
    Task<bool> DeleteAsync(ExcelStorageItem item);

    /// <summary>
    /// Delete an Excel storage item by ID
    /// </summary>
    /// <param name="id">The ID of the item to delete</param>
    /// <returns>True if deletion succeeded, false if item not found</returns>
    Task<bool> DeleteByIdAsync(int id);
}
