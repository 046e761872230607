using BelbeFen;
using Xunit;

namespace FenneRen.Tests;

/// <summary>Tests that sign in share the launcher's one saved session, so they run alone.</summary>
[CollectionDefinition("Signed-in session", DisableParallelization = true)]
public sealed class SignedInSession;

/// <summary>
/// The backend jobs through the launcher's own services, created as LauncherForm creates them,
/// against the backend stand-in: the configuration is the launcher's, with the stand-in's address.
/// </summary>
[Collection("Signed-in session")]
public class BackendJobsTests
{
    /// <summary>
    /// Shared by all tests, so every sign-in uses the same hardware id and saves to the same
    /// session.
    /// </summary>
    static readonly LauncherRuntimeService Runtime = new();
    static readonly string Hwid = Runtime.GetHwid();

    static GameConfig Config(StandIn backend) => Runtime.Config with { ApiBaseUrl = backend.Url };

    /// <summary>Registers a new account with the code the stand-in hands back, and signs it in.</summary>
    static async Task<(LauncherAccountService Service, string Email)> SignInAsync(StandIn backend)
    {
        var service = new LauncherAccountService(Config(backend));
        // A whole GUID makes the address unique, and the .invalid domain can never receive mail.
        var email = Guid.NewGuid().ToString("N") + "@test.invalid";
        var code = await service.SendRegisterCodeAsync(email);
        // The error text becomes the assert message, so a failed step shows what the server said.
        Assert.True(code.Ok, code.Error);
        var registered = await service.RegisterAsync(email, "password1", code.DevCode!, false);
        Assert.True(registered.Ok, registered.Error);
        var (session, error) = await service.LoginAsync(email, "password1", Hwid);
        Assert.True(session is not null, error);
        return (service, email);
    }

    [Fact]
    public async Task A_new_account_registers_signs_in_and_its_session_is_saved()
    {
        using var backend = await StandIn.BackendAsync();
        var (service, email) = await SignInAsync(backend);
        // LoadSession reads back what LoginAsync saved, for the same hardware id.
        Assert.Equal(email, service.LoadSession(Hwid)!.User!.Email);
    }

    [Fact]
    public async Task A_wrong_password_is_refused_and_nothing_is_saved()
    {
        using var backend = await StandIn.BackendAsync();
        var (service, email) = await SignInAsync(backend);
        // The saved session is cleared first, so the null below shows that the failed login saved
        // nothing.
        service.ClearSession();
        var (session, error) = await service.LoginAsync(email, "password2", Hwid);
        Assert.Null(session);
        Assert.Equal("Incorrect email or password.", error);
        Assert.Null(service.LoadSession(Hwid));
    }

    [Fact]
    public async Task The_library_lists_the_catalogues_games()
    {
        using var backend = await StandIn.BackendAsync();
        var (service, _) = await SignInAsync(backend);
        var (library, error) = await service.GetLibraryAsync(Hwid);
        Assert.True(library is not null, error);
        // The slugs must come back in exactly this order, so a change of order fails the test.
        Assert.Equal(["standin-arena", "standin-game", "standin-roblox", "goal-rush"], library!.Games.Select(g => g.Slug));
        Assert.Equal("free", library.Membership.PlanCode);
    }

    [Fact]
    public async Task A_session_the_server_ended_signs_out_on_its_401()
    {
        using var backend = await StandIn.BackendAsync();
        var (service, email) = await SignInAsync(backend);
        // Kept to compare with the id SessionInvalidated reports.
        var userId = service.LoadSession(Hwid)!.User!.Id;
        // A password reset ends the account's sessions on the server.
        var code = await service.SendResetCodeAsync(email);
        // After the reset the saved session's token is no longer valid on the server.
        Assert.True((await service.ResetPasswordAsync(email, code.DevCode!, "password2")).Ok);
        int? signedOut = null;
        // Subscribed after the reset, so only the sign-out caused by the 401 below is recorded.
        service.SessionInvalidated += id => signedOut = id;
        var (library, error) = await service.GetLibraryAsync(Hwid);
        Assert.Null(library);
        Assert.Equal("Your sign-in session has expired. Please sign in again.", error);
        Assert.Equal(userId, signedOut);
        Assert.Null(service.LoadSession(Hwid));
    }

    [Fact]
    public async Task An_unpaid_account_may_not_play_until_it_is_paid()
    {
        using var backend = await StandIn.BackendAsync();
        var (service, email) = await SignInAsync(backend);
        Assert.False((await service.AuthorizePlayAsync(Hwid)).Data!.Allowed);
        await backend.PostAsync($"/__test/accounts/{email}/plan", "{\"plan_code\":\"pro\"}");
        Assert.True((await service.AuthorizePlayAsync(Hwid)).Data!.Allowed);
    }

    [Fact]
    public async Task A_gift_mapping_saved_to_the_cloud_loads_back()
    {
        using var backend = await StandIn.BackendAsync();
        var (service, _) = await SignInAsync(backend);
        const string mapping = "{\"schema_version\":1,\"schema_id\":\"gift-map\",\"presets\":[{\"id\":\"rose\",\"event_type\":\"gift\",\"effect_id\":\"speed_up\"}]}";
        // The checksum is the SHA-256 of the mapping text, and the same value is expected back.
        var (saved, error) = await service.SaveCloudGiftMappingAsync("standin-game", 1, "gift-map", mapping, NativeMethods.Sha256Text(mapping), Hwid);
        Assert.True(saved, error);
        var (cloud, loadError) = await service.GetCloudGiftMappingAsync("standin-game", Hwid);
        Assert.True(cloud is not null, loadError);
        // The mapping comes back byte for byte, not re-serialized.
        Assert.Equal(mapping, cloud!.MappingJson);
        Assert.Equal(NativeMethods.Sha256Text(mapping), cloud.Checksum);
    }
}
