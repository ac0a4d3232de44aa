/*
 * Drives the provider's jobs against a scripted panel to pin down how the API client judges raw
 * HTTP answers. A malformed key never leaves the process. Answers that are no known outcome become
 * access or protocol exceptions. A failed listing is asked again for its bare code, and oversized
 * or redirected replies are refused. The last test checks which commands and arguments creation
 * sends when the options and the client name are empty.
 */
using System.Net;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Hostpanel.Plugins.HestiaCp.Infrastructure.Exceptions;

namespace Renrelia.Hostpanel.Plugins.HestiaCp.Tests;

/// <summary>How the API client reads the panel's answers over HTTP, seen through the provider's jobs.</summary>
public class ApiClientTests
{
    private readonly ScriptedPanel _panel = new();
    private readonly PanelSuspendContext _suspend = new() { Server = ScriptedPanel.Server, Service = ScriptedPanel.Service };
    private readonly PanelAccountContext _account = new() { Server = ScriptedPanel.Server, Service = ScriptedPanel.Service };

    [Fact]
    public async Task AMalformedAccessKeyIsRefusedBeforeAnyRequest()
    {
        // key:secret lacks the 20:40 shape the key check wants, so the call throws before anything
        // is posted.
        var context = _suspend with { Server = ScriptedPanel.Server with { AccessHash = "key:secret" } };
        await Assert.ThrowsAsync<HestiaCpAccessRejectedException>(() => _panel.Provider().SuspendAccountAsync(context, default));
        Assert.Empty(_panel.Posts);
    }

    /// <summary>
    /// Status 401 or 403 means rejected access whatever the body. Otherwise the body decides: 11 or
    /// 21 reads as rejected access even under status 500 or 200, while 5 under 500, 12, an HTML
    /// error page and plain text are protocol failures.
    /// </summary>
    [Theory]
    [InlineData(401, "", true)]
    [InlineData(403, "", true)]
    [InlineData(500, "11", true)]
    [InlineData(500, "21", true)]
    [InlineData(500, "5", false)]
    [InlineData(502, "<html><body><h1>502 Bad Gateway</h1><p>The panel did not answer.</p></body></html>", false)]
    [InlineData(200, "21", true)]
    [InlineData(200, "12", false)]
    [InlineData(200, "OK", false)]
    public async Task AnAnswerThatIsNoOutcomeFailsTheCall(int status, string body, bool accessRejected)
    {
        _panel.On("v-suspend-user", _ => ScriptedPanel.Reply((HttpStatusCode)status, body));
        var failure = await Record.ExceptionAsync(() => _panel.Provider().SuspendAccountAsync(_suspend, default));
        Assert.IsType(accessRejected ? typeof(HestiaCpAccessRejectedException) : typeof(HestiaCpProtocolException), failure);
    }

    [Fact]
    public async Task AFailedListingIsAskedAgainForItsReturnCode()
    {
        // The body 3 is no JSON listing, so the client posts again with returncode and reads 3 as
        // NotExist, which usage reports as NotFound.
        _panel.On("v-list-user", "3");
        Assert.Equal(PanelUsageResult.NotFound(), await _panel.Provider().GetUsageAsync(_account, default));
        Assert.Equal([false, true], _panel.Posts.Select(form => form.ContainsKey("returncode")));

        // Here the second answer is no return code either, so the call fails.
        _panel.On("v-list-user", "not json");
        await Assert.ThrowsAsync<HestiaCpProtocolException>(() => _panel.Provider().GetUsageAsync(_account, default));
    }

    [Fact]
    public async Task AnOversizedOrRedirectedAnswerIsAProtocolFailure()
    {
        // One byte past 16 MiB (16 * 1024 * 1024 + 1 = 16777217) is too large even with status
        // 200.
        _panel.On("v-suspend-user", _ => ScriptedPanel.Reply(HttpStatusCode.OK, new string(' ', 16 * 1024 * 1024 + 1)));
        await Assert.ThrowsAsync<HestiaCpProtocolException>(() => _panel.Provider().SuspendAccountAsync(_suspend, default));

        // A reply whose request went to another host than the panel's API address is refused, even
        // though its body, 0, would mean success.
        _panel.On("v-suspend-user", _ => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent("0"), RequestMessage = new HttpRequestMessage(HttpMethod.Post, "http://elsewhere.test:8083/api/"),
        });
        await Assert.ThrowsAsync<HestiaCpProtocolException>(() => _panel.Provider().SuspendAccountAsync(_suspend, default));
    }

    [Fact]
    public async Task CreateLeavesOutABlankNameAndAnAbsentAddressAndIsNotHeldUpByTheCertificate()
    {
        // The certificate command answers 3, yet creation still reports Created.
        _panel.On("v-add-user", "0").On("v-add-domain", "0").On("v-schedule-letsencrypt-domain", "3");
        var context = ScriptedPanel.Create with { Client = new(" ", "alice@example.com"), ProductOptions = new Dictionary<string, string>() };

        Assert.Equal(PanelOutcome.Created, (await _panel.Provider().CreateAccountAsync(context, default)).Outcome);
        // The blank client name is left off, giving four arguments; with no ipAddress option the
        // domain goes without an address, and no IP or shell listing is posted.
        Assert.Equal(["alice", "s3cret!", "alice@example.com", "default"], _panel.Args("v-add-user"));
        Assert.Equal(["alice", "example.com"], _panel.Args("v-add-domain"));
        Assert.Equal(["v-add-user", "v-add-domain", "v-schedule-letsencrypt-domain"], _panel.Commands);
    }
}
