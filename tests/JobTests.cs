/*
 * Runs each provider job once against a scripted panel that answers every command with canned
 * text, then checks both the result and exactly what was posted: command names in order, their
 * arguments, and form fields such as hash and returncode. Users and Packages are shared canned
 * listings in single-quoted JSON. Every job targets the user alice on panel.test, and every login
 * URL is the panel's http address on port 8083 with /login/.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;

namespace Renrelia.Hostpanel.Plugins.HestiaCp.Tests;

/// <summary>Each job of the provider once, on its good path, through the API client and the mappers.</summary>
public class JobTests
{
    /// <summary>
    /// admin has the admin role and is left out of account lists; zed is suspended; only alice
    /// carries usage and limit fields, with U_DISK in fractional megabytes and an unlimited disk
    /// quota.
    /// </summary>
    private const string Users =
        "{'admin':{'ROLE':'admin','PACKAGE':'system'},'zed':{'ROLE':'user','PACKAGE':'large','SUSPENDED':'yes'}," +
        "'alice':{'ROLE':'user','PACKAGE':'default','SUSPENDED':'no','SHELL':'nologin','U_DISK':'1.5','DISK_QUOTA':'unlimited'," +
        "'U_BANDWIDTH':'10','BANDWIDTH':'1000','U_WEB_DOMAINS':'1','WEB_DOMAINS':'5','U_MAIL_ACCOUNTS':'0','MAIL_ACCOUNTS':'10'," +
        "'U_DATABASES':'2','DATABASES':'3'}}";

    /// <summary>
    /// large is unlimited everywhere and listed first, so listing packages has to sort it after
    /// default.
    /// </summary>
    private const string Packages =
        "{'large':{'DISK_QUOTA':'unlimited','BANDWIDTH':'unlimited','WEB_DOMAINS':'unlimited','MAIL_ACCOUNTS':'unlimited','DATABASES':'unlimited'}," +
        "'default':{'DISK_QUOTA':'1000','BANDWIDTH':'2000','WEB_DOMAINS':'1','MAIL_ACCOUNTS':'5','DATABASES':'2'}}";

    private readonly ScriptedPanel _panel = new();
    private readonly PanelAccountContext _account = new() { Server = ScriptedPanel.Server, Service = ScriptedPanel.Service };

    [Fact]
    public async Task CreateAddsUserThenDomainThenShellAndCertificate()
    {
        // The IP and shell listings come first: the create context's options are checked against
        // them before any user is added.
        _panel.On("v-list-sys-ips", "{'192.0.2.10':{'OWNER':'admin','STATUS':'shared','NAT':''}}")
            .On("v-list-sys-shells", "['bash','nologin']")
            .On("v-add-user", "0").On("v-add-domain", "0").On("v-change-user-shell", "0").On("v-schedule-letsencrypt-domain", "0");

        var result = await _panel.Provider().CreateAccountAsync(ScriptedPanel.Create, default);

        Assert.Equal(PanelCreateResult.Created("alice", "http://panel.test:8083/login/"), result);
        Assert.Equal(["v-list-sys-ips", "v-list-sys-shells", "v-add-user", "v-add-domain", "v-change-user-shell", "v-schedule-letsencrypt-domain"],
            _panel.Commands);
        // Posts[2] is v-add-user, the first command that changes anything, and it carries the
        // access key as the hash field.
        Assert.Equal(ScriptedPanel.Key, _panel.Posts[2]["hash"]);
        // The client name Alice Doe is sent as the fifth argument, the display name.
        Assert.Equal(["alice", "s3cret!", "alice@example.com", "default", "Alice Doe"], _panel.Args("v-add-user"));
        Assert.Equal(["alice", "example.com", "192.0.2.10"], _panel.Args("v-add-domain"));
        Assert.Equal(["alice", "bash"], _panel.Args("v-change-user-shell"));
        Assert.Equal(["alice", "example.com"], _panel.Args("v-schedule-letsencrypt-domain"));
    }

    [Fact]
    public async Task SuspendSuspendsTheUser()
    {
        // Commands that change state are posted with returncode=yes and read the bare code; 0
        // gives Done.
        _panel.On("v-suspend-user", "0");
        var result = await _panel.Provider().SuspendAccountAsync(new() { Server = ScriptedPanel.Server, Service = ScriptedPanel.Service }, default);
        Assert.Equal(PanelActionResult.Done(), result);
        Assert.Equal(["alice"], _panel.Args("v-suspend-user"));
        Assert.Equal("yes", _panel.Posts[0]["returncode"]);
    }

    [Fact]
    public async Task UnsuspendOfAnActiveUserIsAlreadyDone()
    {
        // Return code 6 means the user is not suspended, which unsuspend reports as AlreadyDone
        // rather than a refusal.
        _panel.On("v-unsuspend-user", "6");
        Assert.Equal(PanelActionResult.AlreadyDone(), await _panel.Provider().UnsuspendAccountAsync(_account, default));
        Assert.Equal(["alice"], _panel.Args("v-unsuspend-user"));
    }

    [Fact]
    public async Task TerminateDeletesTheUser()
    {
        _panel.On("v-delete-user", "0");
        var result = await _panel.Provider().TerminateAccountAsync(new() { Server = ScriptedPanel.Server, Service = ScriptedPanel.Service }, default);
        Assert.Equal(PanelActionResult.Done(), result);
        Assert.Equal(["alice"], _panel.Args("v-delete-user"));
    }

    [Fact]
    public async Task ChangePackageChangesPackageAndShell()
    {
        // Users[..1] keeps the opening brace, and the slice from 'alice' runs to the end, giving a
        // listing with alice alone.
        _panel.On("v-list-user", Users[..1] + Users[Users.IndexOf("'alice'")..]).On("v-list-sys-shells", "['bash','nologin']")
            .On("v-list-user-packages", Packages).On("v-change-user-package", "0").On("v-change-user-shell", "0");
        var context = new PanelChangePackageContext
        {
            Server = ScriptedPanel.Server, Service = ScriptedPanel.Service, Package = new("large"),
            ProductOptions = new Dictionary<string, string> { ["shell"] = "bash" },
        };

        Assert.Equal(PanelActionResult.Done(), await _panel.Provider().ChangePackageAsync(context, default));
        // Listings carry a trailing json argument, which the panel does not count as an argument
        // of the command.
        Assert.Equal(["alice", "json"], _panel.Args("v-list-user"));
        Assert.Equal(["alice", "large"], _panel.Args("v-change-user-package"));
        Assert.Equal(["alice", "bash"], _panel.Args("v-change-user-shell"));
    }

    [Fact]
    public async Task ChangePasswordSendsTheNewPassword()
    {
        _panel.On("v-change-user-password", "0");
        var context = new PanelChangePasswordContext { Server = ScriptedPanel.Server, Service = ScriptedPanel.Service, NewPassword = "n3w pass" };
        Assert.Equal(PanelActionResult.Done(), await _panel.Provider().ChangePasswordAsync(context, default));
        Assert.Equal(["alice", "n3w pass"], _panel.Args("v-change-user-password"));
    }

    [Fact]
    public async Task SingleSignOnIsNotSupported()
    {
        // Single sign-on is refused up front, so no request reaches the panel.
        var result = await _panel.Provider().CreateSsoLinkAsync(new() { Server = ScriptedPanel.Server, Service = ScriptedPanel.Service }, default);
        Assert.Equal(PanelSsoResult.NotSupported(), result);
        Assert.Empty(_panel.Posts);
    }

    [Fact]
    public async Task UsageReadsTheUserRecord()
    {
        _panel.On("v-list-user", Users[..1] + Users[Users.IndexOf("'alice'")..]);
        var result = await _panel.Provider().GetUsageAsync(_account, default);

        Assert.Equal(PanelOutcome.Read, result.Outcome);
        // 1.5 MB is 1.5 * 1048576 = 1572864 bytes, 10 MB is 10485760 and 1000 MB is 1048576000;
        // the unlimited disk quota becomes null. ReadAt is copied from the result because the read
        // time is not fixed.
        Assert.Equal(new PanelUsage(1572864, null, 10485760, 1048576000, result.Usage!.ReadAt)
        {
            DomainsUsed = 1, DomainsLimit = 5, MailboxesUsed = 0, MailboxesLimit = 10, DatabasesUsed = 2, DatabasesLimit = 3,
        }, result.Usage);
        Assert.Equal(["alice", "json"], _panel.Args("v-list-user"));
    }

    [Fact]
    public async Task TestConnectionCountsUsersAndReadsTheVersion()
    {
        _panel.On("v-list-users", Users).On("v-list-sys-config", "{'config':{'VERSION':'1.9.4'}}");
        var result = await _panel.Provider().TestConnectionAsync(new() { Server = ScriptedPanel.Server }, default);
        // Users lists three users but the count is 2, since the admin is left out; the version
        // comes from config.VERSION.
        Assert.Equal(PanelConnectionTestResult.Connected("1.9.4", 2), result);
        Assert.Equal(["json"], _panel.Args("v-list-sys-config"));
    }

    [Fact]
    public async Task ListAccountsLeavesOutAdministratorsAndSortsByName()
    {
        _panel.On("v-list-users", Users);
        var result = await _panel.Provider().ListAccountsAsync(new() { Server = ScriptedPanel.Server }, default);

        Assert.Equal(PanelOutcome.Page, result.Outcome);
        // zed comes first in the listing but sorts after alice; SUSPENDED yes gives Suspended, and
        // the email is null because the records hold no CONTACT.
        Assert.Equal(
            [
                new PanelAccount("alice", null, PanelAccountStatus.Active, "default", "http://panel.test:8083/login/"),
                new PanelAccount("zed", null, PanelAccountStatus.Suspended, "large", "http://panel.test:8083/login/"),
            ],
            result.Accounts!);
        // A null continuation means the whole list fits in one page.
        Assert.Null(result.Continuation);
        Assert.Equal(["json"], _panel.Args("v-list-users"));
    }

    [Fact]
    public async Task LoginDetailsNameTheFirstDomain()
    {
        _panel.On("v-list-web-domains", "{'example.com':{'IP':'192.0.2.10'},'example.org':{}}");
        IProvisioningPanelLoginPlugin plugin = _panel.Provider();

        var result = await plugin.GetLoginDetailsAsync(_account, default);

        // The first listed domain is named and its IP becomes the server address; no password is
        // returned.
        Assert.Equal(ValueResult<PanelLoginDetails, PanelRefusalReason>.Done(
            new("alice", null, "example.com", "192.0.2.10", "http://panel.test:8083/login/")), result);
        Assert.Equal(["alice", "json"], _panel.Args("v-list-web-domains"));
    }

    [Fact]
    public async Task ListPackagesMapsLimitsInNameOrder()
    {
        _panel.On("v-list-user-packages", Packages);
        IProvisioningPanelPackagesPlugin plugin = _panel.Provider();

        var result = await plugin.ListPackagesAsync(new() { Server = ScriptedPanel.Server }, default);

        Assert.Equal(PanelOutcome.Done, result.Outcome);
        // default's 1000 MB disk and 2000 MB bandwidth become 1048576000 and 2097152000 bytes, and
        // its counts map as mailboxes 5, databases 2, domains 1. All of large's unlimited values
        // become null, and the minimum disk is null for both.
        Assert.Equal(
            [new PanelPackageDetails("default", 1048576000, 2097152000, null, 5, 2, 1), new PanelPackageDetails("large", null, null, null, null, null, null)],
            result.Value!);
        Assert.Equal(["json"], _panel.Args("v-list-user-packages"));
    }
}
