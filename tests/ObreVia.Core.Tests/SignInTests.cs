/*
 * Exercises ApiClient.LoginAsync against the fixture's two seed users. It covers password
 * failures, a two-factor account that needs a code and then signs in with a remembered secret, and
 * a client that recovers after the server drops its sessions but stays out once it logs out. Alice
 * has no two-factor secret and Bob has one.
 */
using ObreVia.Core.API;
using OtpNet;

namespace ObreVia.Core.Tests
{
    [Collection("backend")]
    public class SignInTests
    {
        private readonly BackendFixture _fixture;

        public SignInTests(BackendFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task PasswordSignInSucceedsOrReportsTheServersError()
        {
            var client = new ApiClient();
            var requestsBefore = _fixture.Backend.RequestCount;
            var empty = await client.LoginAsync(_fixture.Alice.Login, string.Empty);
            Assert.False(empty.Success);
            // An empty password is refused on the client: the server's request counter does not
            // move.
            Assert.Equal(requestsBefore, _fixture.Backend.RequestCount);

            var wrong = await client.LoginAsync(_fixture.Alice.Login, "not-the-password");
            Assert.False(wrong.Success);
            // A wrong password comes back as a failure carrying the server's message word for
            // word.
            Assert.Equal("Invalid login or password.", wrong.ErrorMessage);

            var right = await client.LoginAsync(_fixture.Alice.Login, _fixture.Alice.Password);
            Assert.True(right.Success);
            Assert.True(client.IsAuthorized);
            Assert.Equal(_fixture.Alice.Login, client.LastLogin);
        }

        [Fact]
        public async Task TwoFactorAccountNeedsACodeThenSignsInWithTheRememberedSecret()
        {
            var bob = _fixture.Bob;
            var client = new ApiClient();
            var first = await client.LoginAsync(bob.Login, bob.Password);
            Assert.False(first.Success);
            Assert.True(first.TFARequired);

            // A wrong code still reports TFARequired, so the caller can ask for another code.
            var wrongCode = await client.LoginAsync(bob.Login, bob.Password, "000000");
            Assert.False(wrongCode.Success);
            Assert.True(wrongCode.TFARequired);

            // Computes the current time-based code from Bob's Base32 secret with OtpNet, as an
            // authenticator app would.
            var code = new Totp(Base32Encoding.ToBytes(bob.TwoFactorSecret)).ComputeTotp();
            var second = await client.LoginAsync(bob.Login, bob.Password, code);
            Assert.True(second.Success);
            // A successful code sign-in hands the secret back as NewTFAKey. A fresh client given
            // that key as TwoFASecret then signs in with the password alone.
            Assert.Equal(bob.TwoFactorSecret, second.NewTFAKey);

            var remembered = new ApiClient { TwoFASecret = second.NewTFAKey };
            Assert.True((await remembered.LoginAsync(bob.Login, bob.Password)).Success);
        }

        [Fact]
        public async Task DroppedSessionSignsInAgainAndLogOutEndsIt()
        {
            var (client, _) = await _fixture.SignInAsync();
            // After the server forgets every session, the next call still succeeds, so the client
            // signs in again on its own.
            _fixture.Backend.DropSessions();
            var settings = await client.GetCurrentUserSettings(CancellationToken.None);
            Assert.NotNull(settings.FESettings.caseTenantId);

            client.LogOut();
            var loginRequired = false;
            // The handler is attached after LogOut. The call must both throw
            // ApiAuthenticationException and raise LoginRequired, which shows that LogOut leaves
            // nothing to sign in again with.
            client.LoginRequired += () => loginRequired = true;
            await Assert.ThrowsAsync<ApiAuthenticationException>(() => client.GetCurrentUserSettings(CancellationToken.None));
            Assert.True(loginRequired);
        }
    }
}
