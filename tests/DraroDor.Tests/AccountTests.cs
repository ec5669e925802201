using DraroDor.Services;
using DraroDor.Stubs;
using Xunit;

namespace DraroDor.Tests;

[Collection("stub")]
public sealed class AccountTests(StubFixture fixture)
{
    /// <summary>
    /// The upper bound is exclusive, so the result runs from 10000000 to 99999999 and always has
    /// eight digits.
    /// </summary>
    private static string NewUsername() => Random.Shared.NextInt64(10_000_000, 99_999_999).ToString();

    /// <summary>
    /// A refused sign-up fails the calling test here, so later asserts always start from a
    /// signed-in service.
    /// </summary>
    private static async Task<SupabaseService> SignedUpAsync(string username, string password = "secret1")
    {
        var service = new SupabaseService();
        Assert.True((await service.SignUpWithNumericCredentialsAsync(username, password)).Success);
        return service;
    }

    [Fact]
    public async Task SignIn_after_sign_up_restores_the_account()
    {
        var username = NewUsername();
        await SignedUpAsync(username);

        var service = new SupabaseService();
        var result = await service.SignInWithNumericCredentialsAsync(username, "secret1");

        Assert.True(result.Success, result.Message);
        Assert.Equal(username, result.NumericUsername);
        // The numeric username is sent as the local part of an e-mail address, and the stub echoes
        // back the address it was given.
        Assert.Equal(username + "@velrorel.local", result.Email);
        Assert.True(service.IsAuthenticated);
    }

    [Fact]
    public async Task SignIn_refusals_keep_the_session_empty()
    {
        var username = NewUsername();
        await SignedUpAsync(username);
        var service = new SupabaseService();

        var wrong = await service.SignInWithNumericCredentialsAsync(username, "wrong");
        Assert.False(wrong.Success);
        // The status code and the server's error text both reach the message; the 400 comes from
        // the stub's invalid_grant answer.
        Assert.Contains("(400)", wrong.Message);
        Assert.Contains("Invalid login credentials", wrong.Message);

        // A whitespace-only username gets a local message rather than a server one, and the
        // earlier refusal also left the session empty.
        var blank = await service.SignInWithNumericCredentialsAsync("  ", "x");
        Assert.False(blank.Success);
        Assert.Equal("أدخل اسم المستخدم وكلمة المرور.", blank.Message);
        Assert.False(service.IsAuthenticated);
    }

    [Fact]
    public async Task SignUp_opens_a_session_and_a_second_sign_up_is_refused()
    {
        var username = NewUsername();
        var service = await SignedUpAsync(username);
        Assert.True(service.IsAuthenticated);
        Assert.Equal(username, service.NumericUsername);

        var again = await new SupabaseService().SignUpWithNumericCredentialsAsync(username, "other");
        Assert.False(again.Success);
        // The stub keys users by e-mail, so a second sign-up with the same username fails there
        // with 422.
        Assert.Contains("(422)", again.Message);
    }

    [Fact]
    public async Task Session_without_expiry_is_refreshed_with_new_tokens()
    {
        var service = await SignedUpAsync(NewUsername());
        var oldAccess = service.AccessToken;
        var oldRefresh = service.RefreshToken;

        // The stub gives each session expires_in 3600 and swaps a refresh token only once, so both
        // tokens must change; 50 minutes leaves room for call time.
        Assert.True(await service.EnsureValidSessionAsync());

        Assert.NotEqual(oldAccess, service.AccessToken);
        Assert.NotEqual(oldRefresh, service.RefreshToken);
        Assert.True(service.TokenExpiresAt > DateTimeOffset.UtcNow.AddMinutes(50));
    }

    [Fact]
    public async Task New_account_has_no_subscription_and_no_remaining_days()
    {
        var service = await SignedUpAsync(NewUsername());

        var status = await service.CheckSubscriptionAsync();
        var device = await service.RegisterOrCheckDeviceAsync();

        Assert.False(status.IsActive);
        Assert.StartsWith("لا يوجد اشتراك", status.Message);
        Assert.Equal(0, device.RemainingDays);
    }

    [Fact]
    public async Task Subscription_rows_turn_into_day_counts()
    {
        var service = await SignedUpAsync(NewUsername());
        var now = DateTimeOffset.UtcNow;

        // Only the tests add rows; the stand-in leaves every account unpaid.
        fixture.Stub.Subscriptions.Add(new SubscriptionRow(service.UserId!, true, now.AddDays(1.2)));
        // An expiry 1.2 days away counts as 2 days, so part of a day is rounded up; the device
        // check reports the same count.
        var active = await service.CheckSubscriptionAsync();
        Assert.True(active.IsActive);
        Assert.Equal(2, active.RemainingDays);
        Assert.Equal(2, (await service.RegisterOrCheckDeviceAsync()).RemainingDays);

        fixture.Stub.Subscriptions.Add(new SubscriptionRow(service.UserId!, true, null));
        // The stub puts open-ended rows first, and 999 is the count the service gives for a
        // subscription with no expiry.
        Assert.Equal(999, (await service.CheckSubscriptionAsync()).RemainingDays);

        var expired = await SignedUpAsync(NewUsername());
        fixture.Stub.Subscriptions.Add(new SubscriptionRow(expired.UserId!, true, now.AddMinutes(-5)));
        // The row is still flagged active, yet an expiry five minutes in the past makes the
        // service report it as expired.
        var expiredStatus = await expired.CheckSubscriptionAsync();
        Assert.False(expiredStatus.IsActive);
        Assert.Equal("انتهت صلاحية الاشتراك.", expiredStatus.Message);

        var disabled = await SignedUpAsync(NewUsername());
        fixture.Stub.Subscriptions.Add(new SubscriptionRow(disabled.UserId!, false, now.AddDays(30)));
        // An inactive flag wins over an expiry 30 days away and gives 0 days.
        var disabledStatus = await disabled.CheckSubscriptionAsync();
        Assert.False(disabledStatus.IsActive);
        Assert.Equal(0, disabledStatus.RemainingDays);
    }

    [Fact]
    public async Task Subscription_check_needs_a_signed_in_user()
    {
        var status = await new SupabaseService().CheckSubscriptionAsync();

        Assert.False(status.IsActive);
        Assert.Equal("يجب تسجيل الدخول أولاً.", status.Message);
    }

    [Fact]
    public async Task Redeem_is_refused_and_leaves_the_account_unpaid()
    {
        var service = await SignedUpAsync(NewUsername());

        // The padded code still reaches the server, which refuses every code with 400, so no days
        // are added.
        var result = await service.RedeemCodeAsync(" ABCD-1234 ");

        Assert.False(result.Success);
        Assert.StartsWith("فشل تفعيل الكود (400)", result.Message);
        Assert.Equal(0, (await service.RegisterOrCheckDeviceAsync()).RemainingDays);
    }

    [Fact]
    public async Task Redeem_checks_its_input_before_any_call()
    {
        var signedOut = await new SupabaseService().RedeemCodeAsync("CODE");
        Assert.Equal("يجب تسجيل الدخول أولاً.", signedOut.Message);

        var service = await SignedUpAsync(NewUsername());
        var blank = await service.RedeemCodeAsync("   ");
        Assert.Equal("أدخل كود التفعيل أولاً.", blank.Message);
    }

    [Fact]
    public async Task Favourites_toggle_and_set_the_shared_list()
    {
        var service = new SupabaseService();

        // No one signs in here, and a second instance sees the change, so the list is not held per
        // instance; the call returns the new state.
        Assert.True(await service.ToggleFavoriteAsync(4242));
        Assert.Contains(4242, await new SupabaseService().GetFavoritesAsync());
        // desiredState true leaves an existing favourite set instead of flipping it.
        Assert.True(await service.ToggleFavoriteAsync(4242, "movie", desiredState: true));
        Assert.Contains(4242, await service.GetFavoritesAsync());

        Assert.False(await service.ToggleFavoriteAsync(4242));
        Assert.DoesNotContain(4242, await service.GetFavoritesAsync());
    }

    [Fact]
    public async Task Sign_out_ends_the_session_and_no_saved_session_means_no_auto_login()
    {
        var service = await SignedUpAsync(NewUsername());
        await service.SignOutAsync();
        Assert.False(service.IsAuthenticated);

        // A new instance finds nothing to restore after sign-out, and it reports this with an
        // empty message.
        var auto = await new SupabaseService().TryAutoLoginAsync();
        Assert.False(auto.Success);
        Assert.Equal(string.Empty, auto.Message);
    }
}
