/*
 * Keeps the application's IServiceProvider in a static field, so UI code without constructor
 * injection can resolve the configuration and manual services.
 */
using GTP.Services;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;
using System;

namespace GTP.Config;

/// <summary>
/// Global service locator for accessing services from any UI context
/// This solves the DataContext binding problem for modals and dialogs
/// </summary>
public static class ServiceLocator
{
    /// <summary>
    /// Null until Initialize runs; both service properties dereference it with ! and so fail if
    /// read before that.
    /// </summary>
    private static IServiceProvider? _serviceProvider;

    /// <summary>
    /// Initialize the service locator with the application's service provider
    /// Should be called once at application startup
    /// </summary>
    public static void Initialize(IServiceProvider serviceProvider)
    {
        // A later call replaces the provider for all lookups that follow.
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Get the current service provider
    /// </summary>
    public static IServiceProvider? Current => _serviceProvider;

    /// <summary>
    /// Get the configuration service
    /// </summary>
    public static IConfigurationService ConfigurationService
        => _serviceProvider!.GetRequiredService<IConfigurationService>();

    /// <summary>
    /// Get the manual service
    /// </summary>
    public static IManualService ManualService
        => _serviceProvider!.GetRequiredService<IManualService>();
}
