using Mivatro.Application;
using Mivatro.Infrastructure;

namespace Mivatro.Tests.Cloud;

public sealed class CloudAccountTests
{
    [Fact]
    public async Task SignInThroughTheDeepLinkThenRefreshReplacesTheSession()
    {
        await using var cloud = await CloudFixture.StartAsync();
        var account = await cloud.SignInAsync();
        var signedIn = cloud.Sessions.CurrentSession!;
        var api = new AuthenticationApiClient(cloud.Client(), CloudFixture.Language);

        var refreshed = await cloud.Sessions.ForceRefreshAccessTokenAsync(CancellationToken.None);

        // A refresh must hand out a new access token, not return the one already held.
        Assert.NotEqual(signedIn.AccessToken, refreshed);
        Assert.Equal(account.UserId, await api.ValidateSessionAsync(cloud.Sessions.CurrentSession!, CancellationToken.None));
        // The session from before the refresh is refused, so a refresh replaces the session rather
        // than adding a second valid one.
        var rejected = await Assert.ThrowsAsync<AuthenticationApiException>(() => api.ValidateSessionAsync(signedIn, CancellationToken.None));
        Assert.Equal("invalid_token", rejected.Code);
    }

    [Fact]
    public async Task SignOutRevokesTheSessionOnTheService()
    {
        await using var cloud = await CloudFixture.StartAsync();
        var account = await cloud.SignInAsync();
        var session = cloud.Sessions.CurrentSession!;

        await cloud.Sessions.SignOutAsync(account.UserId, CancellationToken.None);

        Assert.Null(cloud.Sessions.CurrentSession);
        // Refresh with the session captured before sign-out: sign-out has to revoke it on the
        // service, not only clear it locally.
        var refused = await Assert.ThrowsAsync<AuthenticationApiException>(() =>
            new AuthenticationApiClient(cloud.Client(), CloudFixture.Language).RefreshAsync(session, CancellationToken.None));
        Assert.Equal("invalid_token", refused.Code);
    }

    [Fact]
    public async Task MembershipIsUnpaidOnTheFreeQuotaAndARedeemCodeIsRefused()
    {
        // 1800 free-quota seconds is the 30-minute limit asserted below.
        await using var cloud = await CloudFixture.StartAsync("--FreeQuotaSeconds", "1800");
        await cloud.SignInAsync();
        Uri? opened = null;
        // The opener records the URI it is asked to open and reports it as opened.
        var membership = new MembershipApiClient(cloud.Client(), cloud.Sessions, new MembershipSnapshotCache(), CloudFixture.Language,
            uri => (opened = uri) is not null);

        var snapshot = await membership.GetAsync(CancellationToken.None);
        var redeemed = await membership.RedeemAsync("FREE-PRO", CancellationToken.None);
        var checkout = await membership.BeginUpgradeAsync("standin_pro_monthly", CancellationToken.None);

        Assert.Equal((MembershipTier.Free, 0, 30, false), (snapshot.Tier, snapshot.Usage.UsedMinutes, snapshot.Usage.LimitMinutes, snapshot.Quota!.IsExhausted));
        Assert.Equal(MembershipFailure.CodeInvalid, redeemed.Operation.Failure);
        Assert.True(checkout.Succeeded);
        Assert.Equal(cloud.BaseUri.Authority, opened!.Authority);
    }
}
