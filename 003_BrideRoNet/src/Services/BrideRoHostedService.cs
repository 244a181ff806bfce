using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BrideRo.Net.Configuration;
using RenreZa.AccountDb;

namespace BrideRo.Net.Services
{
    /// <summary>
    /// Background service for TELTAVEX Edge.Net.
    /// Manages service lifecycle and provides background processing capabilities.
    /// </summary>
    public class BrideRoHostedService : BackgroundService
    {
        private readonly ILogger<BrideRoHostedService> _logger;
        private readonly BrideRoOptions _options;
        private readonly IBrideRoService _edgeService;
        /// <summary>
        /// Static, so every instance shares one factory and each new instance overwrites it; the
        /// direct vector store fallback reads it from here.
        /// </summary>
        private static ILoggerFactory? _loggerFactory;
        
        /// <summary>
        /// Initializes a new instance of BrideRoHostedService
        /// </summary>
        /// <param name="logger">Logger instance</param>
        /// <param name="options">Service configuration options</param>
        /// <param name="edgeService">TELTAVEX Edge service instance</param>
        /// <param name="loggerFactory">Logger factory for creating service-specific loggers</param>
        public BrideRoHostedService(
            ILogger<BrideRoHostedService> logger,
            IOptions<BrideRoOptions> options,
            IBrideRoService edgeService,
            ILoggerFactory loggerFactory)
        {
            // Checked first because the logger fallback on the next line depends on it.
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            _logger = logger ?? _loggerFactory.CreateLogger<BrideRoHostedService>();
            // Throws when either the options wrapper or its Value is null.
            _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
            _edgeService = edgeService ?? throw new ArgumentNullException(nameof(edgeService));
        }
        
        /// <summary>
        /// Execute background processing tasks
        /// </summary>
        /// <param name="stoppingToken">Cancellation token to signal service shutdown</param>
        /// <returns>Task representing the background operation</returns>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("TELTAVEX Edge.Net background service started");
            _logger.LogInformation("Configuration - Timeout: {TimeoutSeconds}s, LogLevel: {LogLevel}, MaxConcurrentTasks: {MaxConcurrentTasks}", 
                _options.TimeoutSeconds, _options.LogLevel, _options.MaxConcurrentTasks);
            
            // OperationCanceledException from any awaited step, including startup, is treated as a
            // normal stop. Any other exception is logged and rethrown so the background task
            // faults.
            try
            {
                // Initialize service components
                await InitializeServiceAsync(stoppingToken);
                
                // Main service loop
                while (!stoppingToken.IsCancellationRequested)
                {
                    // Perform periodic health checks
                    if (_options.EnablePerformanceMonitoring)
                    {
                        // Runs only when performance monitoring is enabled; the one-minute wait
                        // runs on every cycle either way.
                        await PerformHealthCheckAsync(stoppingToken);
                    }
                    // Wait before next check cycle
                    await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("TELTAVEX Edge.Net background service received stop signal");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error occurred during TELTAVEX Edge.Net background service execution");
                throw;
            }
        }
        
        /// <summary>
        /// Start the background service
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Task representing the start operation</returns>
        public override async Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Starting TELTAVEX Edge.Net background service...");
            
            // Calls ExecuteAsync and returns once it reaches its first incomplete await.
            await base.StartAsync(cancellationToken);
        }
        
        /// <summary>
        /// Stop the background service
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Task representing the stop operation</returns>
        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Stopping TELTAVEX Edge.Net background service...");
            
            // Signals the stopping token and waits until ExecuteAsync finishes or this token is
            // cancelled, so the next message follows the loop's exit.
            await base.StopAsync(cancellationToken);
            
            _logger.LogInformation("TELTAVEX Edge.Net background service stopped");
        }
        
        /// <summary>
        /// Initialize service components
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Task representing the initialization operation</returns>
        private async Task InitializeServiceAsync(CancellationToken cancellationToken)
        {
            _logger.LogDebug("Initializing service components...");
            
            // Explicitly configure SQLite native library path during host service startup
            try
            {
               _logger.LogDebug("Configuring SQLite native library path during host initialization...");
               // If this throws, the AccountDb bootstrap assignment below is skipped and the
               // failure is only a warning, so startup continues with that delegate left as it
               // was.
               Data.SqliteInitializer.ConfigureLibraryPath(_logger);
               _logger.LogDebug("SQLite native library path configuration completed during host initialization");

               // Wire AccountDb's bootstrap to the SQLite initializer.
               AccountDbBootstrap.Bootstrap = () => Data.SqliteInitializer.Initialize(_logger, false);
            }
            catch (Exception ex)
            {
                // Only the message is logged, not the exception, so no stack trace is recorded.
                _logger.LogWarning("Failed to configure SQLite library path during host initialization: {ErrorMessage}", ex.Message);
            }
            
            // Initialize vector store infrastructure if needed
            try
            {
                _logger.LogInformation("Initializing vector store infrastructure...");
                // This method catches its own exceptions, so vector store problems never stop
                // startup.
                await InitializeVectorStoreInfrastructureAsync(cancellationToken);
                _logger.LogInformation("Vector store infrastructure initialization completed");
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Failed to initialize vector store infrastructure: {ErrorMessage}", ex.Message);
            }
            
            // Observes the stopping token, so a stop requested during initialization ends
            // ExecuteAsync through its cancellation handler.
            await Task.Delay(100, cancellationToken);
            
            _logger.LogDebug("Service components initialization completed");
        }
        
        /// <summary>
        /// Initialize vector store infrastructure
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Task representing the initialization operation</returns>
        private async Task InitializeVectorStoreInfrastructureAsync(CancellationToken cancellationToken)
        {
            try
            {
                // 检查是否启用向量存储
                if (!_options.EnableVectorStore)
                {
                    _logger.LogInformation("Vector store is disabled in configuration");
                    return;
                }
                
                // 获取工作根目录，未配置时使用当前目录
                var workroot = _options.DefaultWorkroot ?? Environment.CurrentDirectory;
                
                
                // 尝试直接初始化向量存储服务
                try
                {
                    var vectorSearchApi = new BrideRo.Net.ApiMethods.VectorSearchApiMethod(null);
                    var initializeResult = vectorSearchApi.Execute(workroot, ("initialize", "false"));
                    
                    // Only an exception from Execute triggers the direct fallback; a null result
                    // is logged and nothing else is tried.
                    if (initializeResult != null)
                    {
                        _logger.LogInformation("Vector store infrastructure initialized successfully");
                    }
                    else
                    {
                        _logger.LogWarning("Vector store infrastructure initialization returned null");
                    }
                }
                catch (Exception ex)
                {
                    // The direct fallback runs only after an exception from the API path.
                    _logger.LogWarning("Vector search API initialization failed: {Error}", ex.Message);
                    
                    // 备用方案：直接初始化向量存储服务
                    await InitializeVectorStoreDirectlyAsync(workroot, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                // Logged with the full exception. Nothing here is rethrown, so a disabled or
                // failed vector store leaves the service running.
                _logger.LogError(ex, "Critical error during vector store infrastructure initialization");
            }
        }
        
        /// <summary>
        /// Directly initialize vector store service as fallback
        /// </summary>
        /// <param name="workroot">Working root directory</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Task representing the initialization operation</returns>
        private async Task InitializeVectorStoreDirectlyAsync(string workroot, CancellationToken cancellationToken)
        {
            try
            {
                // 获取安全的数据目录路径
                string dataDir = Utils.PathUtils.GetSafePath(workroot, ".workdata");
                // The directory must exist before SQLite opens the file. If dataDir were
                // "/srv/app/.workdata", the connection string would be "Data
                // Source=/srv/app/.workdata/workspace.db".
                Utils.PathUtils.EnsureDirectoryExists(dataDir);
                
                // 构建数据库文件路径
                string dbPath = Path.Combine(dataDir, "workspace.db");
                string connectionString = $"Data Source={dbPath}";
                
                // 直接创建向量存储服务
                var vectorStore = new Services.VectorStore.RagFlowVectorStoreService(
                    _loggerFactory!.CreateLogger<Services.VectorStore.RagFlowVectorStoreService>(),
                    connectionString,
                    null);
                
                // Takes no cancellation token, so a stop request is not observed while it runs.
                await vectorStore.InitializeAsync();
                _logger.LogInformation("Vector store service initialized directly");
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Direct vector store service initialization failed: {Error}", ex.Message);
            }
        }
        
        /// <summary>
        /// Perform health check on the service
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Task representing the health check operation</returns>
        private async Task PerformHealthCheckAsync(CancellationToken cancellationToken)
        {
            try
            {
                _logger.LogTrace("Performing health check...");
                
                // Cancellation here throws, and the catch below logs it as a failed health check
                // instead of passing it up; the main loop then ends at its next token check or
                // delay.
                await Task.Delay(10, cancellationToken);
                
                // Get memory usage information
                var memoryUsage = GC.GetTotalMemory(forceFullCollection: false);
                
                // Managed heap size without forcing a collection, so the figure is approximate and
                // does not include native memory.
                _logger.LogTrace("Health check completed - Memory usage: {MemoryUsage} bytes", memoryUsage);
                
                // If performance monitoring is enabled, output more detailed information
                if (_options.EnablePerformanceMonitoring)
                {
                    _logger.LogDebug("Performance metrics - Memory usage: {MemoryUsage} bytes", memoryUsage);
                }
            }
            catch (Exception ex)
            {
                // Keeps the logged value non-null.
                string exceptionMessage = ex.Message ?? "Unknown error";
                _logger.LogWarning("Health check execution failed: {exmessage} ", exceptionMessage);
            }
        }
    }
}
