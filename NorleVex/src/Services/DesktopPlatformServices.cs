/*
 * Builds the desktop set of platform services around one AppConfig. Each service gets its desktop
 * implementation, and the config is shared with the configuration provider and proxy storage.
 */
using NorleVex.Models;

namespace NorleVex.Services;

public static class DesktopPlatformServices
{
    public static IPlatformServices Create(AppConfig? config = null)
    {
        // Configuration is read from ConfigurationService only when the caller passes none.
        config ??= new ConfigurationService().Load();
        return new PlatformServicesImpl(config);
    }

    private sealed class PlatformServicesImpl : IPlatformServices
    {
        public IGalleryStore GalleryStore { get; }
        public IFileStore FileStore { get; }
        public IAppLogger Logger { get; }
        public IConfigurationProvider Config { get; }
        public IFileStorage Storage { get; }
        public IVoiceRecorder VoiceRecorder { get; }

        public PlatformServicesImpl(AppConfig config)
        {
            Config = new StaticConfigProvider(config);
            GalleryStore = new DesktopGalleryStore();
            Logger = new DesktopLogger();
            FileStore = new DesktopFileStore();
            Storage = new ProxyFileStorage(config);
            VoiceRecorder = new DesktopVoiceRecorder();
        }
    }

    private sealed class StaticConfigProvider : IConfigurationProvider
    {
        private readonly AppConfig _config;
        public StaticConfigProvider(AppConfig config) => _config = config;
        /// <summary>
        /// Returns the same instance on every call and never rereads configuration.
        /// </summary>
        public AppConfig Load() => _config;
    }
}
