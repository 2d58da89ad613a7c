using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Mivatro.Application;
using Mivatro.CloudStandIn;
using Mivatro.Infrastructure;
using Mivatro.Windows.Platform;

namespace Mivatro.Tests.Cloud;

/// <summary>
/// The cloud stand-in started on a free loopback port, with the app's cloud clients joined to it the
/// way DesktopServiceCollectionExtensions joins them (API and web base URI both point at it). The
/// DPAPI session store is Windows-only, so the session service keeps its state in memory.
/// </summary>
internal sealed class CloudFixture : IAsyncDisposable
{
    private readonly WebApplication _server;

    private CloudFixture(WebApplication server)
    {
        _server = server;
        BaseUri = new Uri(server.Urls.Single() + "/");
        Sessions = new AuthenticationSessionService(new MemorySessionStore(), new AuthenticationApiClient(Client(), Language));
    }

    public Uri BaseUri { get; }
    public CloudState State => _server.Services.GetRequiredService<CloudState>();
    public AuthenticationSessionService Sessions { get; }

    public static async Task<CloudFixture> StartAsync(params string[] settings)
    {
        var server = CloudStandInHost.Create(["--port", "0", .. settings]);
        await server.StartAsync();
        return new CloudFixture(server);
    }

    public static string Language() => "en-US";

    public HttpClient Client() => new() { BaseAddress = BaseUri };

    public DictionaryApiClient Dictionary() => new(Client(), Sessions, Language, new DictionaryChanges());

    public TranscriptionV1WebSocketClient Transcription() => new(Sessions, BaseUri, Language);

    /// <summary>
    /// Opens the login address the app builds, does what the browser does with the page (posts its
    /// form) and hands the callback deep link it answers to the app's parser and session service, as
    /// BrowserAuthenticationService does.
    /// </summary>
    public async Task<AuthenticationAccountBinding> SignInAsync(string email = "ada@example.com")
    {
        var login = new AuthenticationLoginUriFactory(BaseUri, "mivatro")
            .Create(AuthenticationProvider.Email, new AuthenticationLoginContext(Guid.NewGuid().ToString("D")));
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = email });
        using var answer = await browser.PostAsync(login.BrowserUri, form);
        Assert.True(new AuthenticationDeepLinkParser("mivatro").TryParse(answer.Headers.Location!.OriginalString, out var callback));
        await Sessions.UpdateAsync(callback!.Session, CancellationToken.None);
        return Sessions.CurrentAccount.AuthenticatedAccount!;
    }

    /// <summary>Sends PCM through a fresh transcription connection and returns what the service answered.</summary>
    public async Task<List<TranscriptionEvent>> TranscribeAsync(AuthenticationAccountBinding account, byte[] pcm)
    {
        var open = await Transcription().ConnectAsync(new TranscriptionConnectionRequest(
            new VoiceOperationIdentity(new VoiceAttemptId(Guid.NewGuid()), 1, account), 1, "en", Guid.NewGuid().ToString("D")),
            CancellationToken.None);
        await using var connection = open.Connection!;
        foreach (var frame in pcm.Chunk(3200)) await connection.SendAudioAsync(frame, CancellationToken.None);
        await connection.SendFinishAsync(CancellationToken.None);
        var events = new List<TranscriptionEvent>();
        while (events.LastOrDefault() is not (TranscriptionSessionFinishedEvent or TranscriptionClosedEvent or TranscriptionServerErrorEvent))
            events.Add(await connection.ReceiveAsync(CancellationToken.None));
        await connection.CloseAsync(CancellationToken.None);
        return events;
    }

    public async ValueTask DisposeAsync()
    {
        Sessions.Dispose();
        await _server.StopAsync();
        await _server.DisposeAsync();
    }

    /// <summary>Keeps the session state the way DpapiAuthenticationSessionStore does, without DPAPI.</summary>
    private sealed class MemorySessionStore : IAuthenticationSessionStore
    {
        private AuthenticationState _state = new(null!);

        public Task<AuthenticationSession?> LoadAsync(CancellationToken cancellationToken) => Task.FromResult<AuthenticationSession?>(_state.Session);
        public Task<AuthenticationState> LoadStateAsync(CancellationToken cancellationToken) => Task.FromResult(_state);
        public Task SaveAsync(AuthenticationSession session, CancellationToken cancellationToken) => SaveStateAsync(_state with { Session = session }, cancellationToken);

        public Task SaveStateAsync(AuthenticationState state, CancellationToken cancellationToken)
        {
            _state = state;
            return Task.CompletedTask;
        }

        public Task ClearAsync(CancellationToken cancellationToken) => SaveStateAsync(new AuthenticationState(null!), cancellationToken);
    }
}
