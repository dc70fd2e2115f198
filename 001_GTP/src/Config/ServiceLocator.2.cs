/*
 * Keeps one process-wide IServiceProvider and resolves services from it on every property read.
 * Initialize must run first, because reading ConfigurationService or ManualService before then
 * uses a null provider and fails.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using GTP.Services;

namespace GTP.Config
{
    /// <summary>
    /// Simple service locator for accessing services from non-DI contexts
    /// </summary>
    public static class ServiceLocator
    {
        private static IServiceProvider _serviceProvider;

        public static void Initialize(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public static IServiceProvider Current => _serviceProvider;

        /// <summary>
        /// Throws if IConfigurationService is not registered in the container.
        /// </summary>
        public static IConfigurationService ConfigurationService => 
            _serviceProvider.GetRequiredService<IConfigurationService>();

        public static IManualService ManualService =>
            _serviceProvider.GetRequiredService<IManualService>();
    }
}
