/*
 * Registers BrideRoOptions, a singleton IBrideRoService and BrideRoHostedService in a service
 * collection. The options can come from a code delegate, from a named configuration section, or
 * from the fixed "BrideRo" section followed by a delegate. Each overload returns the same
 * collection so that calls can be chained.
 */
using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BrideRo.Net.Configuration;
using BrideRo.Net.Services;

namespace BrideRo.Net.Extensions
{
    /// <summary>
    /// 服务集合扩展方法
    /// </summary>
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// 添加BrideRo服务到服务集合
        /// </summary>
        /// <param name="services">服务集合</param>
        /// <param name="configureOptions">配置选项委托</param>
        /// <returns>服务集合</returns>
        public static IServiceCollection AddBrideRoServices(
            this IServiceCollection services,
            Action<BrideRoOptions>? configureOptions = null)
        {
            // 配置选项
            if (configureOptions != null)
            {
                services.Configure(configureOptions);
            }
            else
            {
                // An empty delegate still registers the options services, so
                // IOptions<BrideRoOptions> resolves with the type's default values when no
                // delegate is given.
                services.Configure<BrideRoOptions>(options => { });
            }

            // 注册服务
            services.AddSingleton<IBrideRoService, BrideRoService>();
            // BrideRoService is one shared instance for the whole container, while the hosted
            // service is started and stopped together with the host.
            services.AddHostedService<BrideRoHostedService>();

            return services;
        }

        /// <summary>
        /// 使用配置文件添加BrideRo服务
        /// </summary>
        /// <param name="services">服务集合</param>
        /// <param name="configuration">配置</param>
        /// <param name="sectionName">配置节名称</param>
        /// <returns>服务集合</returns>
        public static IServiceCollection AddBrideRoServices(
            this IServiceCollection services,
            IConfiguration configuration,
            string sectionName = "BrideRo")
        {
            var section = configuration.GetSection(sectionName);
            // The section is bound by its name. A section that does not exist is returned as empty
            // rather than null, which leaves every option at its default.
            services.Configure<BrideRoOptions>(section);

            // 注册服务
            services.AddSingleton<IBrideRoService, BrideRoService>();
            services.AddHostedService<BrideRoHostedService>();

            return services;
        }

        /// <summary>
        /// 添加BrideRo服务到服务集合（支持配置和日志）
        /// </summary>
        /// <param name="services">服务集合</param>
        /// <param name="configuration">配置</param>
        /// <param name="configureOptions">配置选项委托</param>
        /// <param name="configureLogging">日志配置委托</param>
        /// <returns>服务集合</returns>
        public static IServiceCollection AddBrideRoServices(
            this IServiceCollection services,
            IConfiguration configuration,
            Action<BrideRoOptions>? configureOptions = null,
            Action<ILoggingBuilder>? configureLogging = null)
        {
            // 配置选项 - 直接使用 IConfiguration
            services.Configure<BrideRoOptions>(
                configuration.GetSection("BrideRo")
            );

            // 应用额外的配置选项
            if (configureOptions != null)
            {
                // PostConfigure runs after every Configure call, so any property the delegate sets
                // keeps the delegate's value even when the "BrideRo" section also supplies one.
                services.PostConfigure(configureOptions);
            }

            // 配置日志
            if (configureLogging != null)
            {
                // Logging is added only when a delegate is given. Without one, the logging
                // registered elsewhere is left unchanged.
                services.AddLogging(configureLogging);
            }

            // 注册服务
            services.AddSingleton<IBrideRoService, BrideRoService>();
            services.AddHostedService<BrideRoHostedService>();

            return services;
        }
    }
}
