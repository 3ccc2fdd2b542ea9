using System;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using MagicWand.Core.Configuration;
using MagicWand.Core.Services;

namespace MagicWand.Core;

/// <summary>
/// Fluent builder for creating a standalone <see cref="IMagicWand"/> client instance
/// without an existing dependency injection container.
/// </summary>
public sealed class MagicWandBuilder
{
    /// <summary>
    /// Every With method writes into this one instance, and Build registers the same instance as
    /// IOptions&lt;MagicWandOptions&gt;.
    /// </summary>
    private readonly MagicWandOptions _options = new();
    private Microsoft.Extensions.Logging.ILoggerFactory? _loggerFactory;
    private HttpClient? _httpClient;

    // Custom service overrides
    private IManifestProvider? _manifestProvider;
    private IUpdatePreferencesStore? _preferencesStore;
    private IVersionComparer? _versionComparer;

    /// <summary>
    /// Sets the URL of the update manifest (JSON or YAML).
    /// </summary>
    public MagicWandBuilder WithManifestUrl( string url )
    {
        _options.ManifestUrl = url;
        return this;
    }

    /// <summary>
    /// Sets the current application version. Used to check if an update is newer.
    /// </summary>
    public MagicWandBuilder WithCurrentVersion( Version version )
    {
        _options.CurrentVersion = version;
        return this;
    }

    /// <summary>
    /// Configures the installation directory for updates.
    /// </summary>
    public MagicWandBuilder WithInstallDirectory( string dir )
    {
        _options.InstallDirectory = dir;
        return this;
    }

    /// <summary>
    /// Configures backup options.
    /// </summary>
    public MagicWandBuilder WithBackup( Action<BackupOptions> configure )
    {
        // The delegate mutates the shared Backup instance in place, so repeated calls build on
        // earlier ones instead of replacing them.
        configure( _options.Backup );
        return this;
    }

    /// <summary>
    /// Configures download options.
    /// </summary>
    public MagicWandBuilder WithDownload( Action<DownloadOptions> configure )
    {
        configure( _options.Download );
        return this;
    }

    /// <summary>
    /// Configures helper process options.
    /// </summary>
    public MagicWandBuilder WithHelper( Action<HelperOptions> configure )
    {
        configure( _options.Helper );
        return this;
    }

    /// <summary>
    /// Configures authentication options (basic, api key, bearer).
    /// </summary>
    public MagicWandBuilder WithAuthentication( Action<AuthenticationOptions> configure )
    {
        configure( _options.Authentication );
        return this;
    }

    /// <summary>
    /// Uses the specified <see cref="HttpClient"/> instead of creating one.
    /// </summary>
    public MagicWandBuilder WithHttpClient( HttpClient client )
    {
        // Build registers a client factory that hands out this client, so downloads and manifest
        // fetches go through it.
        _httpClient = client;
        return this;
    }

    /// <summary>
    /// Sets the logger factory for diagnostic output.
    /// </summary>
    public MagicWandBuilder WithLoggerFactory( Microsoft.Extensions.Logging.ILoggerFactory factory )
    {
        _loggerFactory = factory;
        return this;
    }

    /// <summary>
    /// Allows insecure HTTP downloads (not recommended for production).
    /// </summary>
    public MagicWandBuilder AllowInsecureHttp()
    {
        // Only this call sets the flag; the builder has no way to clear it again.
        _options.AllowInsecureHttp = true;
        return this;
    }

    /// <summary>
    /// Overrides the manifest provider service. Useful for testing or custom manifest sources.
    /// </summary>
    public MagicWandBuilder WithManifestProvider( IManifestProvider provider )
    {
        _manifestProvider = provider;
        return this;
    }

    /// <summary>
    /// Overrides the update preferences store. Useful for testing or custom persistence.
    /// </summary>
    public MagicWandBuilder WithPreferencesStore( IUpdatePreferencesStore store )
    {
        _preferencesStore = store;
        return this;
    }

    /// <summary>
    /// Overrides the version comparer. Useful for testing or custom version schemes.
    /// </summary>
    public MagicWandBuilder WithVersionComparer( IVersionComparer comparer )
    {
        _versionComparer = comparer;
        return this;
    }

    /// <summary>
    /// Builds and returns a fully configured <see cref="IMagicWand"/> instance.
    /// All service dependencies are resolved through an internal <see cref="ServiceCollection"/>.
    /// </summary>
    public IMagicWand Build()
    {
        // Only the manifest URL is checked here; the other settings are passed on as they are,
        // including null or default values.
        if (string.IsNullOrWhiteSpace(_options.ManifestUrl))
        {
            throw new ArgumentException("ManifestUrl must be configured.");
        }

        // Build the service collection manually
        var services = new ServiceCollection();

        // Register options
        services.AddSingleton<Microsoft.Extensions.Options.IOptions<MagicWandOptions>>(
            Microsoft.Extensions.Options.Options.Create(_options));

        // Logger factory - use provided or a NullLoggerFactory
        var loggerFactory = _loggerFactory ?? NullLoggerFactory.Instance;
        // Registered as the concrete ILoggerFactory type, so when no factory is given the
        // NullLoggerFactory is used and diagnostic output is discarded.
        services.AddSingleton(loggerFactory);
        services.AddSingleton(typeof(Microsoft.Extensions.Logging.ILogger<>), typeof(Microsoft.Extensions.Logging.Logger<>));

        // Register the full MagicWand services (these will be overridden below if custom ones are provided)
        services.AddMagicWand(opts =>
        {
            // AddMagicWand configures its own options instance, so every builder setting has to be
            // copied here. A new property on MagicWandOptions that is not listed is silently lost
            // for services that read options through this configuration.
            opts.ManifestUrl = _options.ManifestUrl;
            opts.CurrentVersion = _options.CurrentVersion;
            opts.InstallDirectory = _options.InstallDirectory;
            opts.ExecutablePath = _options.ExecutablePath;
            opts.AllowInsecureHttp = _options.AllowInsecureHttp;
            opts.RestartArgs = _options.RestartArgs;
            opts.PreferredChecksumAlgorithm = _options.PreferredChecksumAlgorithm;
            // The nested option objects are passed by reference, so the builder and the built
            // client share them, and later changes through the builder show up in the client.
            opts.Backup = _options.Backup;
            opts.Download = _options.Download;
            opts.Helper = _options.Helper;
            opts.Authentication = _options.Authentication;
            opts.CodeSigning = _options.CodeSigning;
        });

        // Override with custom services if provided
        if (_manifestProvider is not null)
            services.AddSingleton(_manifestProvider);
        // These overrides work because the container resolves the last registration for a service
        // type; if they were added before AddMagicWand, the default services would win.
        if (_preferencesStore is not null)
            services.AddSingleton(_preferencesStore);
        if (_versionComparer is not null)
            services.AddSingleton(_versionComparer);
        if (_httpClient is not null)
            services.AddSingleton<IHttpClientFactory>(new SuppliedHttpClientFactory(_httpClient));

        // The provider is never disposed here and lives as long as the returned client; disposable
        // singletons it creates are released only when the provider is disposed.
        var provider = services.BuildServiceProvider();
        return provider.GetRequiredService<IMagicWand>();
    }

    private sealed class SuppliedHttpClientFactory(HttpClient client) : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => client;
    }
}
