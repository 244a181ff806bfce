using BrideRo.Net.Models;
using System.Threading.Tasks;

namespace BrideRo.Net.Services
{
    /// <summary>
    /// Service interface for TELTAVEX 老板助手 operations
    /// </summary>
    public interface IBrideRoService
    {
        /// <summary>
        /// Get current Date and Time
        /// </summary>
        /// <param name="input">Input data</param>
        /// <returns>Current date and time</returns>
        Task<object> TellMeTimeofNowAsync(object? input);

        /// <summary>
        /// Execute DotNet API method
        /// </summary>
        /// <param name="input">API request containing method name and parameters</param>
        /// <returns>Execution result</returns>
        Task<object> DotNetApiAsync(object input);
    }
}
