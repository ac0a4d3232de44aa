/*
 * Exercises the HestiaCP provider's own decisions against a scripted panel: each test scripts a
 * reply per panel command with On, runs one provider operation, then checks both the result and
 * the commands the provider actually posted. Because the panel records every post, a test can
 * prove that a refusal came before any call, that a rollback named the right user, or that only
 * differing settings were changed. xUnit builds a new class instance per test, so each test starts
 * with an empty ScriptedPanel, and within one test a later On for the same command takes over from
 * the earlier reply.
 */
using System.Net;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;

namespace Renrelia.Hostpanel.Plugins.HestiaCp.Tests;

/// <summary>The decisions the provider takes before, between and after panel calls.</summary>
public class ProviderRuleTests
{
    /// <summary>
    /// Panel listing for user alice on package default with shell nologin; the package cases
    /// compare against these two values, and terminate reads it as proof the user still exists.
    /// </summary>
    private const string Alice = "{'alice':{'ROLE':'user','PACKAGE':'default','SHELL':'nologin'}}";

    private readonly ScriptedPanel _panel = new();

    [Fact]
    public async Task CreateRefusesAResellerAndABlankEmailBeforeAnyCall()
    {
        var provider = _panel.Provider();
        // A reseller level and a whitespace-only email are both refused as Rejected from the
        // context alone.
        Assert.Equal(PanelCreateResult.Refused(PanelRefusalReason.Rejected),
            await provider.CreateAccountAsync(ScriptedPanel.Create with { Level = PanelAccountLevel.Reseller }, default));
        Assert.Equal(PanelCreateResult.Refused(PanelRefusalReason.Rejected),
            await provider.CreateAccountAsync(ScriptedPanel.Create with { Client = new("Alice Doe", " ") }, default));
        // An empty post log proves both checks run before the provider contacts the panel.
        Assert.Empty(_panel.Posts);
    }

    [Theory]
    [InlineData("{'192.0.2.99':{'OWNER':'admin','STATUS':'shared'}}", PanelRefusalReason.InvalidIpAddress)]
    [InlineData("{'198.51.100.5':{'OWNER':'bob','STATUS':'dedicated','NAT':'192.0.2.10'}}", PanelRefusalReason.IpInUse)]
    [InlineData("{'192.0.2.10':{'OWNER':'bob','STATUS':'shared'}}", PanelRefusalReason.Rejected)]
    public async Task CreateRefusesAnOptionThePanelCannotUseBeforeAddingTheUser(string ips, PanelRefusalReason reason)
    {
        // Shells are scripted alongside so that the IP listing is the only thing that differs
        // between cases, and each listing leads to its own refusal reason.
        _panel.On("v-list-sys-ips", ips).On("v-list-sys-shells", "['sh','nologin']");
        Assert.Equal(PanelCreateResult.Refused(reason), await _panel.Provider().CreateAccountAsync(ScriptedPanel.Create, default));
        // The absence of v-add-user shows option validation finishes before the account exists, so
        // a refused option leaves nothing to undo.
        Assert.DoesNotContain("v-add-user", _panel.Commands);
    }

    [Fact]
    public async Task ARefusedDomainRollsTheNewUserBack()
    {
        // Empty product options mean no option listings are fetched, so v-add-user is the first
        // command posted.
        var context = ScriptedPanel.Create with { ProductOptions = new Dictionary<string, string>() };
        // The v-add-domain reply yields InvalidDomain, after which the provider deletes the user
        // it just added.
        _panel.On("v-add-user", "0").On("v-add-domain", "4").On("v-delete-user", "0");
        Assert.Equal(PanelCreateResult.Refused(PanelRefusalReason.InvalidDomain), await _panel.Provider().CreateAccountAsync(context, default));
        // The rollback names alice as the only argument of v-delete-user.
        Assert.Equal(["alice"], _panel.Args("v-delete-user"));

        // When the rollback itself gets a different reply, the failure surfaces as
        // InvalidOperationException instead of a refusal.
        _panel.On("v-delete-user", "10");
        await Assert.ThrowsAsync<InvalidOperationException>(() => _panel.Provider().CreateAccountAsync(context, default));
    }

    [Theory]
    [InlineData("{}", "example.com", "v-add-user v-list-web-domains v-add-domain v-schedule-letsencrypt-domain")]
    [InlineData("{'old.example.net':{}}", "old.example.net", "v-add-user v-list-web-domains")]
    public async Task AnExistingUserIsCompleted(string domains, string reported, string commands)
    {
        // With this v-add-user reply the provider treats the user as already present and lists its
        // web domains instead of failing.
        _panel.On("v-add-user", "4").On("v-list-web-domains", domains).On("v-add-domain", "0").On("v-schedule-letsencrypt-domain", "0");
        var context = ScriptedPanel.Create with { ProductOptions = new Dictionary<string, string>() };

        // The reported domain is the user's existing one when it has any; with none, the provider
        // adds the requested domain and schedules a Let's Encrypt certificate for it.
        Assert.Equal(PanelCreateResult.AlreadyExists("alice", reported, "http://panel.test:8083/login/"),
            await _panel.Provider().CreateAccountAsync(context, default));
        Assert.Equal(commands, string.Join(' ', _panel.Commands));
    }

    [Fact]
    public async Task TerminateTakesAnAbsentUserAsAlreadyDone()
    {
        var context = new PanelTerminateContext { Server = ScriptedPanel.Server, Service = ScriptedPanel.Service };
        // The delete reply alone does not decide the outcome; the provider follows with
        // v-list-user, and this listing shows no user, giving AlreadyDone.
        _panel.On("v-delete-user", "10").On("v-list-user", "3");
        Assert.Equal(PanelActionResult.AlreadyDone(), await _panel.Provider().TerminateAccountAsync(context, default));

        // When the listing still shows alice, the failed delete becomes a Rejected refusal.
        _panel.On("v-list-user", Alice);
        Assert.Equal(PanelActionResult.Refused(PanelRefusalReason.Rejected), await _panel.Provider().TerminateAccountAsync(context, default));
    }

    [Fact]
    public async Task AReferenceThatCannotNameAUserIsNeverSent()
    {
        var provider = _panel.Provider();
        // A reference containing a newline cannot be passed as a user name.
        var unsendable = new PanelService("svc-1", "ali\nce");

        // A blank reference is thrown as an argument error rather than reported as a result.
        await Assert.ThrowsAsync<ArgumentException>(() => provider.TerminateAccountAsync(
            new() { Server = ScriptedPanel.Server, Service = unsendable with { ProvisioningRef = " " } }, default));
        // For the newline reference, terminate reports AlreadyDone while suspend and usage report
        // NotFound, all without posting.
        Assert.Equal(PanelActionResult.AlreadyDone(),
            await provider.TerminateAccountAsync(new() { Server = ScriptedPanel.Server, Service = unsendable }, default));
        Assert.Equal(PanelActionResult.NotFound(),
            await provider.SuspendAccountAsync(new() { Server = ScriptedPanel.Server, Service = unsendable }, default));
        Assert.Equal(PanelUsageResult.NotFound(), await provider.GetUsageAsync(new() { Server = ScriptedPanel.Server, Service = unsendable }, default));
        Assert.Empty(_panel.Posts);
    }

    [Theory]
    [InlineData("default", "nologin", PanelOutcome.AlreadyDone, "v-list-user")]
    [InlineData("gold", null, PanelOutcome.Refused, "v-list-user v-list-user-packages")]
    [InlineData("default", "bash", PanelOutcome.Done, "v-list-user v-list-sys-shells v-change-user-shell")]
    public async Task ChangePackageChangesOnlyWhatDiffers(string package, string? shell, PanelOutcome outcome, string commands)
    {
        // The packages listing knows only default and the shells listing only bash.
        _panel.On("v-list-user", Alice).On("v-list-user-packages", "{'default':{}}").On("v-list-sys-shells", "['bash']")
            .On("v-change-user-shell", "0");
        var context = new PanelChangePackageContext
        {
            Server = ScriptedPanel.Server, Service = ScriptedPanel.Service, Package = new(package),
            ProductOptions = shell is null ? new Dictionary<string, string>() : new Dictionary<string, string> { ["shell"] = shell },
        };

        var result = await _panel.Provider().ChangePackageAsync(context, default);

        // Only the refused case carries a reason, InvalidPackage, because gold is not in the
        // package listing.
        Assert.Equal(new PanelActionResult(outcome, outcome == PanelOutcome.Refused ? PanelRefusalReason.InvalidPackage : null), result);
        // The trails show the provider stopping after v-list-user when nothing differs, and
        // validating bash against the shell listing before changing only the shell.
        Assert.Equal(commands, string.Join(' ', _panel.Commands));
    }

    [Fact]
    public async Task TestConnectionTellsWhyItFailed()
    {
        var provider = _panel.Provider();
        var context = new PanelTestConnectionContext { Server = ScriptedPanel.Server };
        // A server without an AccessHash fails as NotConfigured.
        Assert.Equal(PanelConnectionTestResult.Failed(PanelConnectionOutcome.NotConfigured),
            await provider.TestConnectionAsync(context with { Server = ScriptedPanel.Server with { AccessHash = null } }, default));

        // A 401 reply to v-list-users maps to NotAuthenticated.
        _panel.On("v-list-users", _ => ScriptedPanel.Reply(HttpStatusCode.Unauthorized, ""));
        Assert.Equal(PanelConnectionTestResult.Failed(PanelConnectionOutcome.NotAuthenticated), await provider.TestConnectionAsync(context, default));

        // A thrown HttpRequestException maps to ConnectionFailed instead of escaping the call.
        _panel.On("v-list-users", _ => throw new HttpRequestException("Connection refused"));
        Assert.Equal(PanelConnectionTestResult.Failed(PanelConnectionOutcome.ConnectionFailed), await provider.TestConnectionAsync(context, default));
    }

    [Fact]
    public async Task AResellerListingIsAnEmptyPage()
    {
        var result = await _panel.Provider().ListAccountsAsync(new() { Server = ScriptedPanel.Server, Level = PanelAccountLevel.Reseller }, default);
        // A reseller listing returns a Page with zero accounts and no continuation, and the empty
        // post log shows the panel is never asked.
        Assert.Equal((PanelOutcome.Page, 0, null), (result.Outcome, result.Accounts!.Count, result.Continuation));
        Assert.Empty(_panel.Posts);
    }
}
