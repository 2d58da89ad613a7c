/*
 * Builds the desktop app's dependency graph on an IServiceCollection. Configuration and path
 * settings are read first and named HTTP clients are declared. Each concrete service is then
 * registered once, with its interfaces forwarded to that registration. Apart from the
 * configuration objects and a few ready-made instances such as TimeProvider.System and the Default
 * options, objects are created by factories only when the built provider first resolves them, so
 * construction failures surface then rather than during this call. The private helpers supply
 * default per-user paths under LocalApplicationData and the UI language callback that API clients
 * invoke on each use. The enableUiScenarioTestPort flag and whether the update configuration
 * parses both change which registrations exist.
 */
using System.IO;
using System.Net.Http;
using System.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Mivatro.Application;
using Mivatro.Infrastructure;
using Mivatro.Windows.KeyboardProtocol;
using Mivatro.Windows.Platform;

namespace Mivatro.Desktop;

/// <summary>
/// Composition root for the desktop app. Every service is registered as a singleton, so each
/// resolved type has exactly one instance for the life of the host.
/// </summary>
internal static class DesktopServiceCollectionExtensions
{
    /// <summary>
    /// Registers the whole desktop graph on the given collection and returns it for chaining. When
    /// enableUiScenarioTestPort is true, the background session refresh monitor is left out. The
    /// Typeless import coordinator also writes through IDictionaryService instead of the raw
    /// DictionaryApiClient.
    /// </summary>
    internal static IServiceCollection AddMivatroDesktop(
        this IServiceCollection services,
        IConfiguration configuration,
        bool enableUiScenarioTestPort = false)
    {
        // Null arguments fail here, before any registration is added. This avoids leaving a
        // half-filled collection.
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);

        // Configuration is read once, at registration time. Values that change after this point
        // are not seen by the factories below, which capture these locals.
        var authenticationConfiguration = DesktopAuthenticationConfiguration.From(configuration);
        var analyticsSection = configuration.GetSection("Mivatro:Analytics");
        // The IConfiguration indexer returns null for a missing key, so either raw value handed to
        // PostHogAnalyticsConfiguration.From may be null when the section or key is absent.
        var analyticsConfiguration = PostHogAnalyticsConfiguration.From(
            analyticsSection["PostHogHost"],
            analyticsSection["PostHogProjectToken"]);

        // The concrete type is registered first and the interface forwards to it. Both resolve to
        // the same instance. Registering the interface with its own implementation type would
        // create a second, separate singleton. The same forwarding pattern is used throughout this
        // method.
        services.AddSingleton(_ => new AppTransitionService());
        services.AddSingleton<IAppTransitionService>(provider => provider.GetRequiredService<AppTransitionService>());
        // Objects passed in directly are registered as they are; the provider did not create them,
        // so it does not dispose them when it is disposed.
        services.AddSingleton(authenticationConfiguration);
        services.AddSingleton(analyticsConfiguration);
        // Each of these paths is null when the setting is missing or blank. A relative path makes
        // startup throw here instead of at first use.
        var sessionFilePath = ReadOptionalAbsolutePath(
            configuration["Mivatro:Authentication:SessionFilePath"],
            "Mivatro:Authentication:SessionFilePath");
        var settingsFilePath = ReadOptionalAbsolutePath(
            configuration["Mivatro:DeviceSettingsFilePath"],
            "Mivatro:DeviceSettingsFilePath");
        // With no configured path, history lives under the per-user LocalApplicationData folder
        // (see DefaultHistoryDatabasePath).
        var historyDatabasePath = ReadOptionalAbsolutePath(configuration["Mivatro:History:DatabasePath"], "Mivatro:History:DatabasePath")
            ?? DefaultHistoryDatabasePath();
        // The session store receives sessionFilePath even when it is null. Unlike
        // JsonSettingsStore further down, no other constructor is chosen for the missing-setting
        // case, so the store itself decides what a null path means.
        services.AddSingleton(provider => new DpapiAuthenticationSessionStore(
            sessionFilePath,
            "com.mivatro.windows"));
        services.AddSingleton<IAuthenticationSessionStore>(provider => provider.GetRequiredService<DpapiAuthenticationSessionStore>());
        // IHttpClientFactory runs this configure delegate on every CreateClient call for this
        // name, so each client it hands out carries ApiBaseUri and accepts relative request paths.
        services.AddHttpClient(
            "Mivatro.Authentication",
            client => client.BaseAddress = authenticationConfiguration.ApiBaseUri);
        // CreateClient runs once, when this singleton is built, so the authentication API client
        // keeps one HttpClient for the life of the host. CurrentUiLanguage is passed as a method
        // group, not called here, so the language is looked up on each use rather than fixed at
        // startup.
        services.AddSingleton<IAuthenticationApiClient>(provider => new AuthenticationApiClient(
            provider.GetRequiredService<IHttpClientFactory>().CreateClient("Mivatro.Authentication"),
            CurrentUiLanguage));
        // The container builds AuthenticationSessionService through its constructor. The browser
        // login, dictionary, home, membership, transcription and WAV export services below all
        // receive this same instance through IAuthenticationSessionService.
        services.AddSingleton<AuthenticationSessionService>();
        services.AddSingleton<IAuthenticationSessionService>(provider =>
            provider.GetRequiredService<AuthenticationSessionService>());
        // In UI scenario test mode no refresh monitor is registered or started. Sessions are then
        // only refreshed by explicit calls.
        if (!enableUiScenarioTestPort)
        {
            // Registered by concrete type first so that the hosted-service factory just below can
            // resolve it and hand the host that very object.
            services.AddSingleton<AuthenticationRefreshMonitor>();
            // The hosted-service registration resolves the singleton above. That makes the running
            // background service the same object other code can resolve as
            // AuthenticationRefreshMonitor.
            services.AddHostedService(provider => provider.GetRequiredService<AuthenticationRefreshMonitor>());
        }
        // A null path selects the parameterless constructor, so the store uses its own default
        // location instead of being handed a null path.
        services.AddSingleton(provider => settingsFilePath is null
            ? new JsonSettingsStore()
            : new JsonSettingsStore(settingsFilePath));
        // Six stores in this method wrap ISettingsStore: preferences, device settings, community
        // welcome, microphone preference, keyboard configuration and dictionary learning
        // disclosure. All of them reach this one JsonSettingsStore and the path chosen above.
        services.AddSingleton<ISettingsStore>(provider => provider.GetRequiredService<JsonSettingsStore>());
        services.AddSingleton<ISettingsPreferencesStore>(provider =>
            new JsonSettingsPreferencesStore(provider.GetRequiredService<ISettingsStore>()));
        services.AddSingleton<WindowsVoiceContextService>();
        services.AddSingleton<IVoiceContextService>(provider =>
            provider.GetRequiredService<WindowsVoiceContextService>());
        // The audio preferences provider resolved through its interface is the same instance later
        // passed to WindowsVoiceInputAudioEffectsFactory.Create for voice capture.
        services.AddSingleton<DesktopVoiceInputAudioPreferencesProvider>();
        services.AddSingleton<IVoiceInputAudioPreferencesProvider>(provider =>
            provider.GetRequiredService<DesktopVoiceInputAudioPreferencesProvider>());
        // One JsonDeviceSettingsStore instance backs both the onboarding-completion store and the
        // installation-identity store. Both read and write through the shared ISettingsStore.
        services.AddSingleton(provider =>
            new JsonDeviceSettingsStore(provider.GetRequiredService<ISettingsStore>()));
        // The welcome state store is registered only under its interface, so it cannot be resolved
        // as JsonCommunityWelcomeStateStore; HomeViewModel receives it through
        // ICommunityWelcomeStateStore.
        services.AddSingleton<ICommunityWelcomeStateStore>(provider =>
            new JsonCommunityWelcomeStateStore(provider.GetRequiredService<ISettingsStore>()));
        services.AddSingleton<IDeviceOnboardingCompletionStore>(provider =>
            provider.GetRequiredService<JsonDeviceSettingsStore>());
        // Browser login and analytics both call GetOrCreateAppInstanceIdAsync through
        // IInstallationIdentityStore, so both reach this one shared device settings store.
        services.AddSingleton<IInstallationIdentityStore>(provider =>
            provider.GetRequiredService<JsonDeviceSettingsStore>());
        services.AddSingleton(provider =>
            new JsonMicrophonePreferenceStore(provider.GetRequiredService<ISettingsStore>()));
        services.AddSingleton<IMicrophonePreferenceStore>(provider =>
            provider.GetRequiredService<JsonMicrophonePreferenceStore>());
        services.AddSingleton(provider =>
            new JsonKeyboardConfigurationStore(provider.GetRequiredService<ISettingsStore>()));
        services.AddSingleton<IKeyboardConfigurationStore>(provider =>
            provider.GetRequiredService<JsonKeyboardConfigurationStore>());
        // This is the only named client in the method with a custom primary handler. With
        // AllowAutoRedirect off, a 3xx response is returned to the analytics client as it is
        // instead of being followed.
        services.AddHttpClient(
            "Mivatro.Analytics",
            client =>
            {
                client.BaseAddress = analyticsConfiguration.Host;
                // Analytics requests give up after 10 seconds instead of the HttpClient default of
                // 100 seconds.
                client.Timeout = TimeSpan.FromSeconds(10);
            })
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            {
                AllowAutoRedirect = false
            });
        // The storage directory and installation id are worked out lazily, on first resolution of
        // the analytics client, not at registration.
        services.AddSingleton(provider =>
        {
            // Unlike the session, settings and history paths, this directory setting is read
            // inside the factory. A relative value therefore throws InvalidOperationException on
            // first resolution of PostHogAnalyticsClient, not while this method runs.
            string analyticsStorageDirectory = AnalyticsStorageDirectory(configuration, settingsFilePath);
            // Construction also calls TryGetAnalyticsInstallationId, which resolves the identity
            // store and, through it, the settings store. The first analytics resolution can
            // therefore build those stores. The diagnostic callback resolves the logger on each
            // invocation rather than once.
            return new PostHogAnalyticsClient(
            provider.GetRequiredService<IHttpClientFactory>().CreateClient("Mivatro.Analytics"),
            analyticsConfiguration,
            null,
            new AnalyticsOutboxOptions
            {
                // An explicit Mivatro:Analytics:StorageDirectory provides isolation
                // for UI scenarios and tests.
                StorageDirectory = analyticsStorageDirectory
            },
            null,
            provider.GetRequiredService<TimeProvider>(),
            DesktopAnalyticsLifecycle.EnvironmentSnapshot(),
            (code, id) => provider
                .GetRequiredService<ILogger<PostHogAnalyticsClient>>()
                .LogWarning(
                    "Analytics diagnostic {Code} event {EventId}",
                    code,
                    id),
            TryGetAnalyticsInstallationId(provider),
            provider.GetRequiredService<AnalyticsClock>());
        });
        // Four interfaces forward to the one analytics client, so account, delivery and
        // update-tracking lifecycle calls act on the same object that is served as
        // IAnalyticsClient.
        services.AddSingleton<IAnalyticsClient>(provider => provider.GetRequiredService<PostHogAnalyticsClient>());
        services.AddSingleton<IAnalyticsAccountLifecycle>(provider => provider.GetRequiredService<PostHogAnalyticsClient>());
        services.AddSingleton<IAnalyticsDeliveryLifecycle>(provider => provider.GetRequiredService<PostHogAnalyticsClient>());
        services.AddSingleton<IAnalyticsUpdateTracking>(provider => provider.GetRequiredService<PostHogAnalyticsClient>());
        services.AddSingleton<DesktopAnalyticsLifecycle>();
        // The adapter wraps IAnalyticsClient, which resolves to the PostHogAnalyticsClient
        // singleton above, so voice attempt events go through that same client.
        services.AddSingleton<IVoiceAttemptAnalytics>(provider =>
            new VoiceAttemptAnalyticsAdapter(provider.GetRequiredService<IAnalyticsClient>()));
        services.AddSingleton<OnboardingAnalyticsService>();
        services.AddSingleton<IOnboardingAnalytics>(provider =>
            provider.GetRequiredService<OnboardingAnalyticsService>());
        // The deep-link parser and the login URI factory are both built from the same
        // CallbackScheme value. Changing that setting changes both together.
        services.AddSingleton(_ => new AuthenticationDeepLinkParser(
            authenticationConfiguration.CallbackScheme));
        services.AddSingleton<IAuthenticationDeepLinkParser>(provider =>
            provider.GetRequiredService<AuthenticationDeepLinkParser>());
        services.AddSingleton(_ => new AuthenticationLoginUriFactory(
            authenticationConfiguration.WebBaseUri,
            authenticationConfiguration.CallbackScheme));
        // The two-type form lets the container construct SystemBrowserLauncher. It is resolvable
        // only as ISystemBrowserLauncher, the one instance shared by browser login, home and
        // membership.
        services.AddSingleton<ISystemBrowserLauncher, SystemBrowserLauncher>();
        // The login context callback resolves the identity store each time
        // BrowserAuthenticationService invokes it, and awaits the app instance id with the token
        // it is given. ILocalDiagnostics is fetched with GetService, so it is null when no such
        // service is registered.
        services.AddSingleton(provider => new BrowserAuthenticationService(
            sessionService: provider.GetRequiredService<IAuthenticationSessionService>(),
            loginUriFactory: provider.GetRequiredService<AuthenticationLoginUriFactory>(),
            browserLauncher: provider.GetRequiredService<ISystemBrowserLauncher>(),
            loginContextProvider: async cancellationToken => new AuthenticationLoginContext(
                await provider.GetRequiredService<IInstallationIdentityStore>().GetOrCreateAppInstanceIdAsync(cancellationToken)),
            analyticsClient: provider.GetRequiredService<IAnalyticsClient>(),
            localDiagnostics: provider.GetService<ILocalDiagnostics>()));
        // Authentication and callback handling resolve to one object, so a deep-link callback
        // reaches the same instance that started the browser login.
        services.AddSingleton<IAuthenticationService>(provider =>
            provider.GetRequiredService<BrowserAuthenticationService>());
        services.AddSingleton<IAuthenticationCallbackHandler>(provider =>
            provider.GetRequiredService<BrowserAuthenticationService>());
        // Services registered with the two-type form in this block are built by the container and
        // are resolvable only through their interface, not by concrete type.
        services.AddSingleton<IMicrophonePlatform, NAudioMicrophonePlatform>();
        services.AddSingleton<IOnboardingMicrophonePreviewMeter, NAudioMicrophoneLevelMeter>();
        services.AddSingleton<IMicrophoneLevelMeterFactory, NAudioMicrophoneLevelMeterFactory>();
        services.AddSingleton<SettingsMicrophonePreview>();
        services.AddSingleton<ISystemSettingsLauncher, WindowsSystemSettingsLauncher>();
        services.AddSingleton<ILaunchAtLoginService, WindowsLaunchAtLoginService>();
        services.AddSingleton<IEnvironmentChangeSource, WindowsEnvironmentChangeSource>();

        // One TimeProvider instance is shared by the analytics client and AnalyticsClock, the
        // history store and its maintenance, the keyboard helper supervisor, the text delivery
        // platform and island presentation.
        services.AddSingleton(TimeProvider.System);
        // AnalyticsClock wraps the same TimeProvider singleton, so replacing TimeProvider in tests
        // moves both.
        services.AddSingleton(provider => new AnalyticsClock(provider.GetRequiredService<TimeProvider>()));
        // Registered as an existing instance, so every consumer of HostShutdownOptions gets the
        // same Default object.
        services.AddSingleton(HostShutdownOptions.Default);
        services.AddSingleton<HostShutdownOrchestrator>();

        // EnvironmentReadinessCoordinator serves three interfaces, so readiness state, microphone
        // readiness actions and the voice readiness gate all act on one object.
        // EnvironmentReadinessMonitor is started as a hosted service near the end.
        services.AddSingleton(EnvironmentReadinessOptions.Default);
        services.AddSingleton<EnvironmentReadinessCoordinator>();
        services.AddSingleton<IEnvironmentReadinessStateSource>(provider =>
            provider.GetRequiredService<EnvironmentReadinessCoordinator>());
        services.AddSingleton<IMicrophoneReadinessActions>(provider =>
            provider.GetRequiredService<EnvironmentReadinessCoordinator>());
        services.AddSingleton<IVoiceReadinessGate>(provider =>
            provider.GetRequiredService<EnvironmentReadinessCoordinator>());

        // Capability state and the runtime base mode sink are one KeyboardCapabilityCoordinator.
        // Likewise, the session service, session sink and configuration actions below are one
        // KeyboardInteractionSessionCoordinator.
        services.AddSingleton<KeyboardCapabilityCoordinator>();
        services.AddSingleton<IKeyboardDiagnostics, DesktopKeyboardDiagnostics>();
        services.AddSingleton<IKeyboardCapabilityStateSource>(provider =>
            provider.GetRequiredService<KeyboardCapabilityCoordinator>());
        services.AddSingleton<IKeyboardRuntimeBaseModeSink>(provider =>
            provider.GetRequiredService<KeyboardCapabilityCoordinator>());
        services.AddSingleton<KeyboardInteractionSessionCoordinator>();
        services.AddSingleton<IKeyboardInteractionSessionService>(provider =>
            provider.GetRequiredService<KeyboardInteractionSessionCoordinator>());
        services.AddSingleton<IKeyboardInteractionSessionSink>(provider =>
            provider.GetRequiredService<KeyboardInteractionSessionCoordinator>());
        services.AddSingleton<IKeyboardConfigurationActions>(provider =>
            provider.GetRequiredService<KeyboardInteractionSessionCoordinator>());
        // Consumer registration and the command queue are the same
        // RuntimeKeyboardDeliveryCoordinator, so commands queued through one interface reach the
        // consumers registered through the other.
        services.AddSingleton<RuntimeKeyboardDeliveryCoordinator>();
        services.AddSingleton<IRuntimeKeyboardConsumerRegistration>(provider =>
            provider.GetRequiredService<RuntimeKeyboardDeliveryCoordinator>());
        services.AddSingleton<IRuntimeKeyboardCommandQueue>(provider =>
            provider.GetRequiredService<RuntimeKeyboardDeliveryCoordinator>());
        services.AddSingleton<NAudioVoiceCaptureAdapter>();
        // The capture factory comes from a static Create call over the NAudio adapter and the
        // audio preferences provider. The adapter stays resolvable on its own as the same
        // instance.
        services.AddSingleton<IVoiceCaptureFactory>(provider =>
            WindowsVoiceInputAudioEffectsFactory.Create(
                provider.GetRequiredService<NAudioVoiceCaptureAdapter>(),
                provider.GetRequiredService<IVoiceInputAudioPreferencesProvider>()));
        // The dictionary, home and membership clients point at the same ApiBaseUri as
        // authentication. They are separate names, so each can get its own handlers and settings
        // without affecting the others.
        services.AddHttpClient(
            "Mivatro.Dictionary",
            client => client.BaseAddress = authenticationConfiguration.ApiBaseUri);
        services.AddHttpClient(
            "Mivatro.Home",
            client => client.BaseAddress = authenticationConfiguration.ApiBaseUri);
        services.AddHttpClient(
            "Mivatro.Membership",
            client => client.BaseAddress = authenticationConfiguration.ApiBaseUri);
        // This client has no BaseAddress, so callers must use absolute URIs. It allows up to 30
        // seconds per request.
        services.AddHttpClient("Typeless.Dictionary", client => client.Timeout = TimeSpan.FromSeconds(30));
        // One DictionaryChanges instance is passed to DictionaryApiClient; any other consumer
        // resolving DictionaryChanges gets that same object.
        services.AddSingleton<DictionaryChanges>();
        // DictionaryApiClient is registered only by concrete type. IDictionaryService,
        // IAutomaticDictionaryService and, outside UI scenario test mode, the dictionary import
        // coordinator all wrap or use this one instance.
        services.AddSingleton(provider => new DictionaryApiClient(
            provider.GetRequiredService<IHttpClientFactory>().CreateClient("Mivatro.Dictionary"),
            provider.GetRequiredService<IAuthenticationSessionService>(),
            CurrentUiLanguage,
            provider.GetRequiredService<DictionaryChanges>()));
        services.AddSingleton<IHomeUsageRecordsService>(provider => new HomeUsageRecordsClient(
            provider.GetRequiredService<IHttpClientFactory>().CreateClient("Mivatro.Home"),
            provider.GetRequiredService<IAuthenticationSessionService>(),
            CurrentUiLanguage));
        services.AddSingleton<IDictionaryLearningDisclosureStore>(provider =>
            new DictionaryLearningDisclosureStore(provider.GetRequiredService<ISettingsStore>()));
        services.AddSingleton<UiCultureController>();
        services.AddSingleton<IUiCultureController>(provider => provider.GetRequiredService<UiCultureController>());
        services.AddSingleton<UiCultureBootstrapper>();
        services.AddSingleton<IUiCultureBootstrapper>(provider => provider.GetRequiredService<UiCultureBootstrapper>());
        // The ObserverBudgets value is registered as a ready-made instance of its type, so any
        // consumer of that type receives exactly this profile.
        services.AddSingleton(DictionaryLearningValidationProfile.ObserverBudgets);
        services.AddSingleton<WindowsDictionaryObserverFactory>();
        services.AddSingleton<IDictionaryLearningObserverFactory>(provider =>
            provider.GetRequiredService<WindowsDictionaryObserverFactory>());
        // KeyboardHelperProcessSupervisor is registered further down. Registration order does not
        // matter for resolution, only that it exists before the provider is built.
        services.AddSingleton<IDictionaryKeyboardActivitySource>(provider =>
            provider.GetRequiredService<KeyboardHelperProcessSupervisor>());
        // The automatic dictionary service wraps the shared DictionaryApiClient with the analytics
        // client and optional local diagnostics. IDictionaryLearningSubmissionService is then
        // served by casting this same object.
        services.AddSingleton<IAutomaticDictionaryService>(provider => new AnalyticsAutomaticDictionaryService(
            provider.GetRequiredService<DictionaryApiClient>(),
            provider.GetRequiredService<IAnalyticsClient>(),
            provider.GetService<ILocalDiagnostics>()));
        // The cast requires the IAutomaticDictionaryService implementation to also implement this
        // interface. Otherwise resolution throws InvalidCastException.
        services.AddSingleton<IDictionaryLearningSubmissionService>(provider =>
            (IDictionaryLearningSubmissionService)provider.GetRequiredService<IAutomaticDictionaryService>());
        // Same cast rule as above, against the IDictionaryService registered further down.
        services.AddSingleton<IDictionaryReceiptDeletionService>(provider =>
            (IDictionaryReceiptDeletionService)provider.GetRequiredService<IDictionaryService>());
        services.AddSingleton<DictionaryLearningPresentationAdapter>();
        services.AddSingleton<IDictionaryLearningPresentationSink>(provider =>
            provider.GetRequiredService<DictionaryLearningPresentationAdapter>());
        // Lifecycle control and admission from text delivery act on one
        // DictionaryLearningCoordinator. A dictionary learning shutdown participant is registered
        // further down.
        services.AddSingleton<DictionaryLearningCoordinator>();
        services.AddSingleton<IDictionaryLearningLifecycle>(provider =>
            provider.GetRequiredService<DictionaryLearningCoordinator>());
        services.AddSingleton<ITextDeliveryLearningAdmissionSink>(provider =>
            provider.GetRequiredService<DictionaryLearningCoordinator>());

        // Here the context upload configuration is read from IConfiguration inside the factory,
        // when the WebSocket client is first resolved, not during registration. The client
        // receives ApiBaseUri directly rather than a named HttpClient.
        services.AddSingleton<TranscriptionV1WebSocketClient>(provider =>
            new TranscriptionV1WebSocketClient(
                provider.GetRequiredService<IAuthenticationSessionService>(),
                authenticationConfiguration.ApiBaseUri,
                CurrentUiLanguage,
                provider.GetService<ILocalDiagnostics>(),
                DesktopContextUploadConfiguration.Read(configuration)));
        services.AddSingleton<ITranscriptionConnectionFactory>(provider =>
            provider.GetRequiredService<TranscriptionV1WebSocketClient>());
        // Both option sets are registered as their shared Default instances, so every consumer
        // sees the same values.
        services.AddSingleton(VoiceAttemptOptions.Default);
        services.AddSingleton(VoiceAttemptDeadlineOptions.Default);
        services.AddSingleton<VoiceAttemptDeadlineFactory>();
        services.AddSingleton<IVoiceAttemptDeadlineFactory>(provider =>
            provider.GetRequiredService<VoiceAttemptDeadlineFactory>());
        services.AddSingleton<DesktopVoiceLanguagePreferenceProvider>();
        services.AddSingleton<IVoiceLanguagePreferenceProvider>(provider =>
            provider.GetRequiredService<DesktopVoiceLanguagePreferenceProvider>());
        services.AddSingleton<VoiceAttemptSnapshotPublisherBridge>();
        services.AddSingleton<IVoiceAttemptSnapshotPublisher>(provider =>
            provider.GetRequiredService<VoiceAttemptSnapshotPublisherBridge>());

        // One gate serves both the history retry and the live voice priority interfaces, so both
        // sides coordinate through the same object.
        services.AddSingleton<HistoryRetryPriorityGate>();
        services.AddSingleton<IHistoryRetryPriorityGate>(provider =>
            provider.GetRequiredService<HistoryRetryPriorityGate>());
        services.AddSingleton<IHistoryLiveVoicePriorityGate>(provider =>
            provider.GetRequiredService<HistoryRetryPriorityGate>());

        // The database is opened synchronously on first resolution. Any open failure surfaces as
        // an exception from whichever GetRequiredService first needs the store.
        services.AddSingleton(provider => SqliteHistoryStore.OpenAsync(
            historyDatabasePath,
            provider.GetRequiredService<TimeProvider>()).GetAwaiter().GetResult());
        // Repository and audio store are the one opened SqliteHistoryStore. Whichever is resolved
        // first runs the synchronous open.
        services.AddSingleton<IHistoryRepository>(provider => provider.GetRequiredService<SqliteHistoryStore>());
        services.AddSingleton<IHistoryAudioStore>(provider => provider.GetRequiredService<SqliteHistoryStore>());
        services.AddSingleton(HistoryCoordinatorOptions.Default);
        // HistoryCoordinator serves four interfaces: canonical PCM publisher, attempt history
        // publisher, ingress control and, further down, text delivery result observer. All of them
        // are this single instance.
        services.AddSingleton<HistoryCoordinator>();
        services.AddSingleton<IVoiceCanonicalPcmPublisher>(provider =>
            provider.GetRequiredService<HistoryCoordinator>());
        services.AddSingleton<IVoiceAttemptHistoryPublisher>(provider =>
            provider.GetRequiredService<HistoryCoordinator>());
        services.AddSingleton<IHistoryIngressControl>(provider =>
            provider.GetRequiredService<HistoryCoordinator>());
        // Maintenance receives the HistoryCoordinator through its ingressControl parameter,
        // alongside the same store and TimeProvider the rest of history uses.
        services.AddSingleton(provider => new Mivatro.Infrastructure.SqliteHistoryMaintenanceCoordinator(
            provider.GetRequiredService<SqliteHistoryStore>(),
            provider.GetRequiredService<TimeProvider>(),
            ingressControl: provider.GetRequiredService<IHistoryIngressControl>()));
        services.AddSingleton<HistoryUserOperationGate>();
        // The composite takes its parts in this order. HistoryRetryCoordinator and
        // WindowsHistoryWavExportCoordinator are registered further down.
        services.AddSingleton<HistoryLifecycleComposite>(provider => new HistoryLifecycleComposite(
            provider.GetRequiredService<HistoryUserOperationGate>(),
            provider.GetRequiredService<HistoryRetryCoordinator>(),
            provider.GetRequiredService<WindowsHistoryWavExportCoordinator>(),
            provider.GetRequiredService<HistoryCoordinator>(),
            provider.GetRequiredService<Mivatro.Infrastructure.SqliteHistoryMaintenanceCoordinator>()));
        // IHistoryLifecycle resolves to the composite. Each of its five parts is a singleton that
        // other services can also resolve directly.
        services.AddSingleton<IHistoryLifecycle>(provider => provider.GetRequiredService<HistoryLifecycleComposite>());
        // The retry client and retry coordinator follow the forwarding pattern, and the
        // coordinator instance here is the one given to the history lifecycle composite.
        services.AddSingleton(HistoryRetryClientOptions.Default);
        services.AddSingleton<HistoryRetryClient>();
        services.AddSingleton<IHistoryRetryClient>(provider => provider.GetRequiredService<HistoryRetryClient>());
        services.AddSingleton<HistoryRetryCoordinator>();
        services.AddSingleton<IHistoryRetryCoordinator>(provider => provider.GetRequiredService<HistoryRetryCoordinator>());
        // Both bridges are registered by concrete type with one interface each, so the
        // presentation sink and the result reporter are shared single objects.
        services.AddSingleton<VoiceDeliveryPresentationBridge>();
        services.AddSingleton<IVoiceDeliveryPresentationSink>(provider =>
            provider.GetRequiredService<VoiceDeliveryPresentationBridge>());
        services.AddSingleton<VoiceDeliveryResultReporterBridge>();
        services.AddSingleton<ITextDeliveryResultReporter>(provider =>
            provider.GetRequiredService<VoiceDeliveryResultReporterBridge>());
        // Text delivery results are observed by the same HistoryCoordinator that publishes attempt
        // history.
        services.AddSingleton<ITextDeliveryResultObserver>(provider =>
            provider.GetRequiredService<HistoryCoordinator>());
        services.AddSingleton(TextDeliveryOptions.Default);
        services.AddSingleton<ITextDeliveryDiagnostics, TextDeliveryDiagnostics>();
        // The text delivery platform is built over KeyboardHelperProcessSupervisor and also serves
        // as IVoiceRecoveryClipboard, as one object.
        services.AddSingleton(provider => new WindowsTextDeliveryPlatform(
            provider.GetRequiredService<KeyboardHelperProcessSupervisor>(),
            provider.GetRequiredService<TimeProvider>(),
            provider.GetRequiredService<ITextDeliveryDiagnostics>()));
        services.AddSingleton<ITextDeliveryPlatform>(provider => provider.GetRequiredService<WindowsTextDeliveryPlatform>());
        services.AddSingleton<IVoiceRecoveryClipboard>(provider =>
            provider.GetRequiredService<WindowsTextDeliveryPlatform>());
        services.AddSingleton<IVoiceRecoveryHistoryReader, VoiceRecoveryHistoryReader>();
        // TextDeliveryCoordinator serves three interfaces. Its ITextDeliveryRootLifecycle form is
        // the second part of VoiceRootLifecycleComposite.
        services.AddSingleton<TextDeliveryCoordinator>();
        services.AddSingleton<IVoiceFinalTextPublisher>(provider =>
            provider.GetRequiredService<TextDeliveryCoordinator>());
        services.AddSingleton<ITextDeliveryLifecycle>(provider =>
            provider.GetRequiredService<TextDeliveryCoordinator>());
        services.AddSingleton<ITextDeliveryRootLifecycle>(provider =>
            provider.GetRequiredService<TextDeliveryCoordinator>());
        // The tutorial session and the attempt tutorial observer are the same coordinator, so
        // attempt events observed during onboarding reach the active tutorial session object.
        services.AddSingleton<OnboardingVoiceTutorialCoordinator>();
        services.AddSingleton<IOnboardingVoiceTutorialSession>(provider =>
            provider.GetRequiredService<OnboardingVoiceTutorialCoordinator>());
        services.AddSingleton<IVoiceAttemptTutorialObserver>(provider =>
            provider.GetRequiredService<OnboardingVoiceTutorialCoordinator>());
        // VoiceAttemptCoordinator serves five interfaces: lifecycle, state source, commands,
        // delivery result sink and overlay keyboard bridge. All resolve to this one object.
        services.AddSingleton<VoiceAttemptCoordinator>();
        services.AddSingleton<IVoiceAttemptLifecycle>(provider =>
            provider.GetRequiredService<VoiceAttemptCoordinator>());
        services.AddSingleton<IVoiceAttemptStateSource>(provider =>
            provider.GetRequiredService<VoiceAttemptCoordinator>());
        services.AddSingleton<IVoiceAttemptCommands>(provider =>
            provider.GetRequiredService<VoiceAttemptCoordinator>());
        services.AddSingleton<IVoiceDeliveryResultSink>(provider =>
            provider.GetRequiredService<VoiceAttemptCoordinator>());
        services.AddSingleton<IVoiceOverlayKeyboardBridge>(provider =>
            provider.GetRequiredService<VoiceAttemptCoordinator>());
        // IslandPresentationCoordinator is built by hand from TimeProvider alone, and its four
        // interfaces all resolve to that instance.
        services.AddSingleton<IslandPresentationCoordinator>(provider =>
            new IslandPresentationCoordinator(provider.GetRequiredService<TimeProvider>()));
        services.AddSingleton<IIslandPresentationSink>(provider =>
            provider.GetRequiredService<IslandPresentationCoordinator>());
        services.AddSingleton<IIslandSceneSource>(provider =>
            provider.GetRequiredService<IslandPresentationCoordinator>());
        services.AddSingleton<IIslandActionRegistration>(provider =>
            provider.GetRequiredService<IslandPresentationCoordinator>());
        services.AddSingleton<IIslandDismissRequestSink>(provider =>
            provider.GetRequiredService<IslandPresentationCoordinator>());
        services.AddSingleton<VoiceDeliveryPresentationAdapter>();
        services.AddSingleton<WindowsIslandDisplayService>();
        services.AddSingleton<IWindowsIslandDisplayService>(provider => provider.GetRequiredService<WindowsIslandDisplayService>());
        services.AddSingleton<WindowsIslandDesktopStateSource>();
        services.AddSingleton<IIslandDesktopStateSource>(provider =>
            provider.GetRequiredService<WindowsIslandDesktopStateSource>());
        // The settings-side controller and the island-side preference source are one object, so
        // settings and island presentation use the same preference source.
        services.AddSingleton<SettingsIslandPositionPreferenceSource>();
        services.AddSingleton<ISettingsIslandPositionPreferenceController>(provider =>
            provider.GetRequiredService<SettingsIslandPositionPreferenceSource>());
        services.AddSingleton<IIslandPositionPreferenceSource>(provider =>
            provider.GetRequiredService<SettingsIslandPositionPreferenceSource>());
        services.AddSingleton<DesktopVoiceRootLifecycle>();
        // The composite receives DesktopVoiceRootLifecycle first and the text delivery root
        // lifecycle second. IVoiceRootLifecycle and IOnboardingVoiceRuntimeLifecycle both resolve
        // to it.
        services.AddSingleton<VoiceRootLifecycleComposite>(provider => new VoiceRootLifecycleComposite(
            provider.GetRequiredService<DesktopVoiceRootLifecycle>(),
            provider.GetRequiredService<ITextDeliveryRootLifecycle>()));
        services.AddSingleton<IVoiceRootLifecycle>(provider => provider.GetRequiredService<VoiceRootLifecycleComposite>());
        services.AddSingleton<IOnboardingVoiceRuntimeLifecycle>(provider =>
            provider.GetRequiredService<VoiceRootLifecycleComposite>());
        // The supervisor is built by hand from TimeProvider and keyboard diagnostics. The keyboard
        // platform listener, the dictionary keyboard activity source and the text delivery
        // platform's dependency all resolve to this one instance.
        services.AddSingleton(provider => new KeyboardHelperProcessSupervisor(
            provider.GetRequiredService<TimeProvider>(),
            provider.GetRequiredService<IKeyboardDiagnostics>()));
        services.AddSingleton<IKeyboardPlatformListener>(provider =>
            provider.GetRequiredService<KeyboardHelperProcessSupervisor>());
        services.AddSingleton<WindowsKeyboardBindingDisplayService>();
        services.AddSingleton<IKeyboardBindingDisplayService>(provider =>
            provider.GetRequiredService<WindowsKeyboardBindingDisplayService>());
        services.AddSingleton<KeyboardSubsystemCoordinator>();
        services.AddSingleton<IKeyboardSubsystemLifecycle>(provider =>
            provider.GetRequiredService<KeyboardSubsystemCoordinator>());
        services.AddSingleton<IKeyboardRecoveryActions>(provider =>
            provider.GetRequiredService<KeyboardSubsystemCoordinator>());
        // KeyboardRuntimeEligibilityCoordinator is registered only by concrete type, with no
        // interface forwarding to it.
        services.AddSingleton<KeyboardRuntimeEligibilityCoordinator>();

        // Seven IHostShutdownParticipant registrations follow, in this order: keyboard subsystem,
        // voice attempt, text delivery, dictionary learning, context, voice island and history.
        services.AddSingleton<KeyboardSubsystemShutdownParticipant>();
        // Several IHostShutdownParticipant registrations are added. GetServices returns them in
        // registration order, so reordering these blocks changes the order participants are
        // enumerated.
        services.AddSingleton<IHostShutdownParticipant>(provider =>
            provider.GetRequiredService<KeyboardSubsystemShutdownParticipant>());
        services.AddSingleton<VoiceAttemptShutdownParticipant>();
        services.AddSingleton<IHostShutdownParticipant>(provider =>
            provider.GetRequiredService<VoiceAttemptShutdownParticipant>());
        services.AddSingleton<TextDeliveryShutdownParticipant>();
        services.AddSingleton<IHostShutdownParticipant>(provider =>
            provider.GetRequiredService<TextDeliveryShutdownParticipant>());
        services.AddSingleton<DictionaryLearningShutdownParticipant>();
        services.AddSingleton<IHostShutdownParticipant>(provider =>
            provider.GetRequiredService<DictionaryLearningShutdownParticipant>());
        services.AddSingleton<ContextShutdownParticipant>();
        services.AddSingleton<IHostShutdownParticipant>(provider =>
            provider.GetRequiredService<ContextShutdownParticipant>());
        // The dispatcher, attempt adapter and presenter are registered by concrete type. The
        // adapter and presenter are also started as hosted services near the end, using these same
        // instances.
        services.AddSingleton<VoiceIslandActionDispatcher>();
        services.AddSingleton<VoiceIslandAttemptAdapter>();
        services.AddSingleton<VoiceIslandPresenter>();
        services.AddSingleton<VoiceIslandShutdownParticipant>();
        services.AddSingleton<IHostShutdownParticipant>(provider =>
            provider.GetRequiredService<VoiceIslandShutdownParticipant>());
        services.AddSingleton<HistoryShutdownParticipant>();
        services.AddSingleton<IHostShutdownParticipant>(provider =>
            provider.GetRequiredService<HistoryShutdownParticipant>());
        services.AddSingleton<OnboardingCoordinator>();
        services.AddSingleton<IOnboardingCoordinator>(provider =>
            provider.GetRequiredService<OnboardingCoordinator>());
        services.AddSingleton<WindowsHistoryCopyCoordinator>();
        services.AddSingleton<IHistoryCopyCoordinator>(provider =>
            provider.GetRequiredService<WindowsHistoryCopyCoordinator>());
        services.AddSingleton<IHistoryWavSaveFileDialog, WindowsHistoryWavSaveFileDialog>();
        // The WAV export directory is the history database's parent folder. Path.GetDirectoryName
        // returns null for a root path such as "C:\", which fails here with the message below.
        services.AddSingleton(provider => new WindowsHistoryWavExportCoordinator(
            provider.GetRequiredService<IHistoryRepository>(),
            provider.GetRequiredService<IHistoryAudioStore>(),
            provider.GetRequiredService<IAuthenticationSessionService>(),
            provider.GetRequiredService<IHistoryWavSaveFileDialog>(),
            Path.GetDirectoryName(historyDatabasePath)
                ?? throw new InvalidOperationException("The History database must have a managed parent directory.")));
        services.AddSingleton<IHistoryWavExportCoordinator>(provider =>
            provider.GetRequiredService<WindowsHistoryWavExportCoordinator>());
        // HistoryUserService stays resolvable undecorated. IHistoryUserService returns the
        // analytics wrapper around it, so only calls made through the interface pass through that
        // wrapper.
        services.AddSingleton<HistoryUserService>();
        services.AddSingleton<IHistoryUserService>(provider => new AnalyticsHistoryUserService(
            provider.GetRequiredService<HistoryUserService>(),
            provider.GetRequiredService<IAnalyticsClient>(),
            provider.GetService<ILocalDiagnostics>()));
        // IDictionaryService is the analytics wrapper around the shared DictionaryApiClient and
        // also receives the session service. IDictionaryReceiptDeletionService is obtained by
        // casting this object.
        services.AddSingleton<IDictionaryService>(provider => new AnalyticsDictionaryService(
            provider.GetRequiredService<DictionaryApiClient>(),
            provider.GetRequiredService<IAnalyticsClient>(),
            provider.GetRequiredService<IAuthenticationSessionService>(),
            provider.GetService<ILocalDiagnostics>()));
        services.AddSingleton<DesktopSettingsService>();
        services.AddSingleton<ISettingsService>(provider => provider.GetRequiredService<DesktopSettingsService>());
        // The one MembershipSnapshotCache is also passed into MembershipApiClient below, so the
        // cache interface and the client share its contents.
        services.AddSingleton<MembershipSnapshotCache>();
        services.AddSingleton<IMembershipSnapshotCache>(provider =>
            provider.GetRequiredService<MembershipSnapshotCache>());
        // The browser opener is bound as a method group on the launcher resolved here. Copying
        // goes through the WPF System.Windows.Clipboard. Membership and quota state are both
        // served by this one client.
        services.AddSingleton<MembershipApiClient>(provider => new MembershipApiClient(
            provider.GetRequiredService<IHttpClientFactory>().CreateClient("Mivatro.Membership"),
            provider.GetRequiredService<IAuthenticationSessionService>(),
            provider.GetRequiredService<IMembershipSnapshotCache>(),
            CurrentUiLanguage,
            provider.GetRequiredService<ISystemBrowserLauncher>().Open,
            value => global::System.Windows.Clipboard.SetText(value),
            localDiagnostics: provider.GetService<ILocalDiagnostics>()));
        services.AddSingleton<IMembershipService>(provider => provider.GetRequiredService<MembershipApiClient>());
        services.AddSingleton<IMembershipQuotaStateSource>(provider => provider.GetRequiredService<MembershipApiClient>());
        services.AddSingleton<IExternalNavigationService, ExternalNavigationService>();
        // The membership refresh service is forwarded as an IHostedService to the same instance.
        // It is registered before the update and tray hosted services, so it is enumerated before
        // them.
        services.AddSingleton<MembershipBackgroundRefreshHostedService>();
        services.AddSingleton<IHostedService>(provider =>
            provider.GetRequiredService<MembershipBackgroundRefreshHostedService>());
        // Update services are registered only when the update configuration parses. Otherwise
        // IUpdateService and its background service are absent, and consumers must tolerate that.
        if (VelopackUpdateConfiguration.TryFrom(
            configuration,
            out VelopackUpdateConfiguration? updateConfiguration) &&
            updateConfiguration is not null)
        {
            // The parsed update configuration is registered as an instance. VelopackUpdateClient
            // is built from its FeedUri when first resolved, through the captured local.
            services.AddSingleton(updateConfiguration);
            services.AddSingleton<IVelopackUpdateClient>(_ => new VelopackUpdateClient(
                updateConfiguration.FeedUri));
            // The recovery and prompt state files use fixed paths from the helpers below, with no
            // configuration override.
            services.AddSingleton<IUpdateRecoveryStore>(_ => new JsonUpdateRecoveryStore(
                DefaultUpdateRecoveryPath()));
            services.AddSingleton<IUpdatePromptStateStore>(_ => new JsonUpdatePromptStateStore(
                DefaultUpdatePromptStatePath()));
            // VelopackUpdateService serves both IUpdateService and IUpdateBackgroundCoordinator,
            // so foreground and background update work share one object.
            services.AddSingleton<VelopackUpdateService>();
            services.AddSingleton<IUpdateService>(provider =>
                provider.GetRequiredService<VelopackUpdateService>());
            services.AddSingleton<IUpdateBackgroundCoordinator>(provider =>
                provider.GetRequiredService<VelopackUpdateService>());
            // AddHostedService builds VoiceIslandUpdatePresenter itself and exposes it only as
            // IHostedService. Unlike the other hosted services in this method, it cannot be
            // resolved by its own type.
            services.AddHostedService<VoiceIslandUpdatePresenter>();
            services.AddSingleton<VelopackUpdateBackgroundService>();
            services.AddSingleton<IHostedService>(provider =>
                provider.GetRequiredService<VelopackUpdateBackgroundService>());
        }
        services.AddSingleton<AppOverlayService>();
        services.AddSingleton<IAppOverlayService>(provider =>
            provider.GetRequiredService<AppOverlayService>());
        services.AddSingleton<AppToastService>();
        services.AddSingleton<IAppToastService>(provider =>
            provider.GetRequiredService<AppToastService>());
        // GetService returns null when no FileLocalDiagnostics is registered, which selects
        // UnavailableLocalDiagnosticExportService. The choice is made once, at first resolution.
        services.AddSingleton<ILocalDiagnosticExportService>(provider =>
            provider.GetService<FileLocalDiagnostics>() is { } logs
                ? new LocalDiagnosticExportService(logs)
                : new UnavailableLocalDiagnosticExportService());
        services.AddSingleton<DiagnosticFeatureAccessStore>();
        services.AddSingleton<AppNavigationService>();
        services.AddSingleton<IAppNavigationService>(provider =>
            provider.GetRequiredService<AppNavigationService>());
        // DesktopApplicationName receives the whole IConfiguration rather than a value read at the
        // top of this method.
        services.AddSingleton(provider => new DesktopApplicationName(configuration));
        services.AddSingleton<MainWindowTaskbarVisibilityController>();
        services.AddSingleton<IMainWindowTaskbarVisibilityController>(provider =>
            provider.GetRequiredService<MainWindowTaskbarVisibilityController>());
        services.AddSingleton<DesktopWindowController>();
        services.AddSingleton<IDesktopWindowController>(provider =>
            provider.GetRequiredService<DesktopWindowController>());
        services.AddSingleton<TrayIconService>();
        // The generic host starts hosted services in registration order and by default stops them
        // in reverse. Moving these lines changes startup and shutdown order.
        services.AddSingleton<IHostedService>(provider => provider.GetRequiredService<TrayIconService>());
        // The voice island attempt adapter is registered right after the tray icon, using the
        // instance registered by concrete type earlier.
        services.AddSingleton<IHostedService>(provider => provider.GetRequiredService<VoiceIslandAttemptAdapter>());
        services.AddSingleton<EnvironmentReadinessMonitor>();
        services.AddSingleton<IHostedService>(provider => provider.GetRequiredService<EnvironmentReadinessMonitor>());
        services.AddSingleton<KeyboardSubsystemHostedService>();
        services.AddSingleton<IHostedService>(provider => provider.GetRequiredService<KeyboardSubsystemHostedService>());
        services.AddSingleton<VoiceAttemptHostedService>();
        services.AddSingleton<IHostedService>(provider => provider.GetRequiredService<VoiceAttemptHostedService>());
        // DesktopVoiceRootLifecycle runs as a hosted service and is also the first part of
        // VoiceRootLifecycleComposite; both are the same object.
        services.AddSingleton<IHostedService>(provider => provider.GetRequiredService<DesktopVoiceRootLifecycle>());
        services.AddSingleton<IHostedService>(provider => provider.GetRequiredService<VoiceIslandPresenter>());
        // The import source gets the named client with no BaseAddress and the 30-second timeout.
        services.AddSingleton<ITypelessDictionarySource>(provider => new TypelessDictionaryImportSource(
            provider.GetRequiredService<IHttpClientFactory>().CreateClient("Typeless.Dictionary")));
        // In UI scenario test mode the import goes through IDictionaryService, including its
        // analytics wrapper. Otherwise it writes straight to DictionaryApiClient.
        services.AddSingleton(provider => new TypelessDictionaryImportCoordinator(
            provider.GetRequiredService<ITypelessDictionarySource>(),
            enableUiScenarioTestPort
                ? provider.GetRequiredService<IDictionaryService>()
                : provider.GetRequiredService<DictionaryApiClient>(),
            provider.GetRequiredService<IAnalyticsClient>(),
            provider.GetService<ILocalDiagnostics>()));
        // View models are singletons, so each one and its state lives as long as the host does.
        services.AddSingleton<LoginViewModel>();
        services.AddSingleton<OnboardingViewModel>();
        services.AddSingleton<HistoryViewModel>();
        services.AddSingleton<DictionaryLearningDisclosureViewModel>();
        services.AddSingleton<DictionaryViewModel>();
        services.AddSingleton<SettingsViewModel>();
        // The leading slash in "/use-cases/" replaces the base path. For a WebBaseUri whose path
        // is "/app/", the link's path becomes "/use-cases/", not "/app/use-cases/".
        services.AddSingleton(provider => new HomeViewModel(
            provider.GetRequiredService<IHomeUsageRecordsService>(),
            provider.GetRequiredService<ISystemBrowserLauncher>(),
            new Uri(authenticationConfiguration.WebBaseUri, "/use-cases/"),
            provider.GetRequiredService<ICommunityWelcomeStateStore>(),
            provider.GetService<ILocalDiagnostics>(),
            provider.GetRequiredService<IKeyboardCapabilityStateSource>(),
            provider.GetRequiredService<IKeyboardBindingDisplayService>()));
        services.AddSingleton<ShellExperienceViewModel>();
        services.AddSingleton<VoiceIslandViewModel>();
        services.AddSingleton<MainWindowViewModel>();
        services.AddSingleton<IHomepageShortcutReminderStore, HomepageShortcutReminderStore>();
        services.AddSingleton<HomepageShortcutReminder>();
        // MainWindow and VoiceIslandWindow are singletons, so this provider creates each window
        // object at most once.
        services.AddSingleton<MainWindow>();
        services.AddSingleton<VoiceIslandWindow>();
        // Consumers holding Lazy<VoiceIslandWindow> create the window only on first .Value. It is
        // still the same singleton as a direct resolution.
        services.AddSingleton(provider => new Lazy<VoiceIslandWindow>(
            provider.GetRequiredService<VoiceIslandWindow>));
        // Returning the same collection lets the caller chain further registrations.
        return services;
    }

    /// <summary>
    /// Returns null for null, empty or whitespace input. Surrounding whitespace is trimmed. The
    /// result is normalised with GetFullPath, so "C:\a\..\b" becomes "C:\b".
    /// </summary>
    private static string? ReadOptionalAbsolutePath(string? value, string settingName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Trimming happens before the check, so " C:\data " is accepted and treated as "C:\data".
        string trimmed = value.Trim();
        // Drive-relative forms such as "C:foo" and rooted-but-driveless forms such as "\foo" are
        // not fully qualified and are rejected.
        if (!Path.IsPathFullyQualified(trimmed))
        {
            // The message carries the setting name passed in, so the exception identifies which
            // key held the relative path.
            throw new InvalidOperationException(settingName + " must be an absolute path.");
        }

        // Example: "C:\data\.\logs\..\session.bin" becomes "C:\data\session.bin".
        return Path.GetFullPath(trimmed);
    }

    /// <summary>
    /// Builds the default history database file path: the current user's LocalApplicationData
    /// folder, then fixed app, Production and History folders, then history.sqlite.
    /// </summary>
    private static string DefaultHistoryDatabasePath()
    {
        var parts = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Mivatro",
            "Production",
            "History",
            "history.sqlite"
        };
        return Path.Combine(parts);
    }

    /// <summary>
    /// Returns the installation id, or null if the identity store throws. Every exception is
    /// caught, so analytics construction never fails on identity. The async call is blocked on
    /// synchronously.
    /// </summary>
    private static string? TryGetAnalyticsInstallationId(IServiceProvider provider)
    {
        // The try also covers resolving the store, so a failure while building the device settings
        // store or the settings store beneath it also ends in a null result.
        try
        {
            return provider.GetRequiredService<IInstallationIdentityStore>()
                .GetOrCreateAppInstanceIdAsync(CancellationToken.None)
                .GetAwaiter()
                .GetResult();
        }
        catch (Exception)
        {
            // Only a warning is logged here. The caller gets null and passes it on to
            // PostHogAnalyticsClient as the installation id.
            provider
                .GetRequiredService<ILogger<PostHogAnalyticsClient>>()
                .LogWarning("Analytics installation identity is unavailable; using the isolated outbox identity.");
            return null;
        }
    }

    /// <summary>
    /// An explicit Mivatro:Analytics:StorageDirectory wins and must be absolute. Otherwise the
    /// path is LocalApplicationData\Mivatro\Production\Analytics.
    /// </summary>
    private static string AnalyticsStorageDirectory(
        IConfiguration configuration,
        string? settingsPath)
    {
        // The property pattern takes the configured path only when it is non-null. A blank setting
        // falls through to the default, while a relative one throws from ReadOptionalAbsolutePath.
        if (ReadOptionalAbsolutePath(
                configuration["Mivatro:Analytics:StorageDirectory"],
                "Mivatro:Analytics:StorageDirectory") is { } directory)
        {
            return directory;
        }

        // The default path is LocalApplicationData, then the fixed app folder, Production and
        // Analytics.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Mivatro",
            "Production",
            "Analytics");
    }

    /// <summary>
    /// Updates folder path ending in ready.json, used as the update recovery file.
    /// </summary>
    private static string DefaultUpdateRecoveryPath()
    {
        // A fixed path with no configuration override, unlike the history, session and settings
        // paths.
        var parts = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Mivatro",
            "Production",
            "Updates",
            "ready.json"
        };
        return Path.Combine(parts);
    }

    /// <summary>
    /// Sibling of the recovery file in the same Updates folder, ending in prompted.json.
    /// </summary>
    private static string DefaultUpdatePromptStatePath()
    {
        // Differs from DefaultUpdateRecoveryPath only in the file name, so both update files end
        // up in one directory.
        var parts = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Mivatro",
            "Production",
            "Updates",
            "prompted.json"
        };
        return Path.Combine(parts);
    }

    /// <summary>
    /// Evaluated on every call, not captured, so clients pick up a UI culture change on their next
    /// request. A culture with a blank name falls back to "en-US".
    /// </summary>
    private static string CurrentUiLanguage()
        => !string.IsNullOrWhiteSpace(UiCultureState.CurrentUICulture.Name) ? UiCultureState.CurrentUICulture.Name : "en-US";
}
