using System.Net;
using Hostpanel.Sdk.Plugins.Provisioning;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.HestiaCp.Application;

namespace Renrelia.Hostpanel.Plugins.HestiaCp.Tests;

/// <summary>
/// A panel transport whose client answers from a script, one answer per <c>cmd</c>, and records every
/// posted form. An answer that is a number is a return code: a listing asked for JSON then fails
/// with HTTP 400. An answer that is JSON (written with ' for ") answers a listing, and 0 when a return
/// code is asked for. A command with no answer fails the test.
/// </summary>
internal sealed class ScriptedPanel : HttpMessageHandler, IPanelTransport
{
    public const string Key = "ABCDEFGHIJKLMNOPQRST:abcdefghijklmnopqrstuvwxyz0123456789ABCD";

    private readonly Dictionary<string, Func<Dictionary<string, string>, HttpResponseMessage>> _answers = new();

    public List<Dictionary<string, string>> Posts { get; } = [];

    public static PanelServerConnection Server { get; } =
        new() { ServerId = "s1", Hostname = "panel.test", IpAddress = "192.0.2.10", AccessHash = Key };

    public static PanelService Service { get; } = new("svc-1", "alice");

    public static PanelCreateAccountContext Create { get; } = new()
    {
        Server = Server,
        Service = Service with { ProvisioningRef = null },
        Client = new("Alice Doe", "alice@example.com"),
        Package = new("default"),
        Username = "alice",
        Password = "s3cret!",
        DomainName = "example.com",
        ProductOptions = new Dictionary<string, string> { ["ipAddress"] = "192.0.2.10", ["shell"] = "bash", ["letsEncrypt"] = "yes" },
    };

    public HestiaCpProvisioningProvider Provider() =>
        new(new ConfigurationBuilder().Build(), NullLogger<HestiaCpProvisioningProvider>.Instance, this);

    public ScriptedPanel On(string cmd, string answer) => On(cmd, form =>
        int.TryParse(answer, out _)
            ? form.ContainsKey("returncode") ? Reply(HttpStatusCode.OK, answer) : Reply(HttpStatusCode.BadRequest, "Error: " + answer)
            : Reply(HttpStatusCode.OK, form.ContainsKey("returncode") ? "0" : answer.Replace('\'', '"')));

    public ScriptedPanel On(string cmd, Func<Dictionary<string, string>, HttpResponseMessage> answer)
    {
        _answers[cmd] = answer;
        return this;
    }

    public static HttpResponseMessage Reply(HttpStatusCode status, string body) => new(status) { Content = new StringContent(body) };

    public IEnumerable<string> Commands => Posts.Select(form => form["cmd"]);

    /// <summary>The arguments of the last post of <paramref name="cmd"/>, in order.</summary>
    public string[] Args(string cmd)
    {
        var form = Posts.Last(post => post["cmd"] == cmd);
        return Enumerable.Range(1, form.Count).Select(n => "arg" + n).TakeWhile(form.ContainsKey).Select(name => form[name]).ToArray();
    }

    public HttpClient CreateClient(PanelServerConnection server) => new(this, disposeHandler: false);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var form = (await request.Content!.ReadAsStringAsync(ct)).Split('&')
            .Select(pair => pair.Split('='))
            .ToDictionary(pair => WebUtility.UrlDecode(pair[0]), pair => WebUtility.UrlDecode(pair[1]));
        Posts.Add(form);
        return _answers[form["cmd"]](form);
    }
}
