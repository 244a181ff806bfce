/*
 * Lets a generic host register the BrideRo services from its own configuration with a single call
 * on IHostBuilder. Both overloads defer the work to ConfigureServices, so the host's
 * IConfiguration is read only when the host is being built.
 */
using System;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using BrideRo.Net.Configuration;

namespace BrideRo.Net.Extensions
{
    /// <summary>
    /// 主机构建器扩展方法
    /// </summary>
    public static class HostBuilderExtensions
    {
        /// <summary>
        /// 配置BrideRo服务
        /// </summary>
        /// <param name="hostBuilder">主机构建器</param>
        /// <param name="configureOptions">配置选项委托</param>
        /// <returns>主机构建器</returns>
        public static IHostBuilder ConfigureBrideRoServices(
            this IHostBuilder hostBuilder,
            Action<BrideRoOptions>? configureOptions = null)
        {
            return hostBuilder.ConfigureServices((context, services) =>
            {
                // With only an options delegate, this call binds to the AddBrideRoServices
                // overload that reads the "BrideRo" configuration section and then
                // post-configures. As a result, values set by the delegate override the configured
                // ones.
                services.AddBrideRoServices(context.Configuration, configureOptions);
            });
        }

        /// <summary>
        /// 配置BrideRo服务（支持日志配置）
        /// </summary>
        /// <param name="hostBuilder">主机构建器</param>
        /// <param name="configureOptions">配置选项委托</param>
        /// <param name="configureLogging">日志配置委托</param>
        /// <returns>主机构建器</returns>
        public static IHostBuilder ConfigureBrideRoServices(
            this IHostBuilder hostBuilder,
            Action<BrideRoOptions>? configureOptions = null,
            Action<ILoggingBuilder>? configureLogging = null)
        {
            return hostBuilder
                .ConfigureServices((context, services) =>
                {
                    services.AddBrideRoServices(context.Configuration, configureOptions, configureLogging);
                })
                .ConfigureLogging(builder =>
                {
                    // The same logging delegate was already passed to AddBrideRoServices above, so
                    // it is applied through both the service collection and the host's logging
                    // setup.
                    configureLogging?.Invoke(builder);
                });
        }
    }
}
