/*
 * Registers the updater and its collaborators as singletons in a dependency-injection container
 * and binds MagicWandOptions from the caller's delegate. Platform services are picked by operating
 * system when the container first resolves them. The archive compressor is built on top of the
 * platform services so it can look up a 7-Zip executable. A named HttpClient gets a fixed
 * User-Agent and an AuthenticationHandler fed from the same options.
 */
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using MagicWand.Core.Configuration;
using MagicWand.Compression;
using MagicWand.Compression.Compressors;
using MagicWand.Compression.Extractors;
using MagicWand.Core.Helper;
using MagicWand.Core.Services;
using MagicWand.Core.Services.Platform;
using MagicWand.Core.Validation;

namespace MagicWand.Core;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddMagicWand(
        this IServiceCollection services,
        Action<MagicWandOptions> configure)
    {
        // Binds the delegate to IOptions<MagicWandOptions>, which the services registered below
        // read.
        services.Configure(configure);
        services.AddSingleton<IMagicWand, MagicWandUpdater>();
        services.AddSingleton<IManifestProvider, ManifestProvider>();
        services.AddSingleton<IUpdateDownloader, UpdateDownloader>();
        services.AddSingleton<IBackupService, BackupService>();
        services.AddSingleton<IUpdateApplier, UpdateApplier>();
        services.AddSingleton<IChecksumValidator, ChecksumValidator>();
        services.AddSingleton<IUpdatePreferencesStore, JsonFilePreferencesStore>();
        services.AddSingleton<IVersionComparer, SystemVersionComparer>();
        services.AddSingleton<DifferentialAnalyzer>();
        services.AddSingleton<IHelperLauncher, HelperLauncher>();

        // Platform-specific services
        services.AddSingleton<IPlatformServices>(sp =>
        {
#pragma warning disable CA1416 // Platform-specific API analysed here
            // Any operating system other than Windows gets the Linux implementation. The check
            // runs once, when the singleton is first resolved.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return new WindowsPlatformServices(sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<WindowsPlatformServices>>());
            else
                return new LinuxPlatformServices(sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<LinuxPlatformServices>>());
#pragma warning restore CA1416
        });

        // Register compression library services with platform-specific 7-Zip discovery
        services.AddSingleton<IArchiveExtractor>(sp =>
            new CompositeArchiveExtractor(
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<CompositeArchiveExtractor>>()));

        services.AddSingleton<IArchiveCompressor>(sp =>
        {
            var platformServices = sp.GetRequiredService<IPlatformServices>();
            var magicWandOptions = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<MagicWandOptions>>();

            // A configured 7-Zip path takes precedence over the discovered one
            platformServices.Is7ZipAvailable(out var discovered7ZipPath);

            // The boolean result of Is7ZipAvailable is ignored and only its out path is used. That
            // path counts only when Backup.SevenZipExecutablePath is null, so a configured path
            // always wins.
            return new TieredArchiveCompressor(
                magicWandOptions.Value.Backup.SevenZipExecutablePath ?? discovered7ZipPath,
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<TieredArchiveCompressor>>());
        });

        // Configure HttpClient with authentication
        services.AddHttpClient("MagicWand", client =>
        {
            client.DefaultRequestHeaders.UserAgent.ParseAdd("MagicWand/1.0");
        }).AddHttpMessageHandler(sp =>
        {
            // Options are resolved when the client factory builds the handler pipeline, not at
            // registration.
            var options = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<MagicWandOptions>>();
            return new AuthenticationHandler(options.Value.Authentication);
        });

        // Returns the same collection so calls can be chained.
        return services;
    }
}
