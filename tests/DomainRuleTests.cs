/*
 * Checks the plug-in's pure rules with no panel behind them: reading order options, validating
 * domain names and access keys, converting panel quantities, parsing return codes and building
 * panel addresses. Each test pairs good values with the nearest bad ones, so a rule that loosens
 * or tightens fails here first.
 */
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.HestiaCp.Domain;
using Renrelia.Hostpanel.Plugins.HestiaCp.Domain.Enums;
using Renrelia.Hostpanel.Plugins.HestiaCp.Domain.Exceptions;
using ApplicationAddress = Renrelia.Hostpanel.Plugins.HestiaCp.Application.HestiaCpAddress;

namespace Renrelia.Hostpanel.Plugins.HestiaCp.Tests;

/// <summary>The rules that decide what is sent to the panel and how its answers read.</summary>
public class DomainRuleTests
{
    /// <summary>
    /// A dotted address with a leading zero, any IPv6 address, a shell given as a path, a blank
    /// shell and a letsEncrypt value such as maybe are each refused.
    /// </summary>
    [Theory]
    [InlineData("ipAddress", "192.0.2.010", HestiaCpOptionProblem.IpAddress)]
    [InlineData("ipAddress", "2001:db8::1", HestiaCpOptionProblem.IpAddress)]
    [InlineData("shell", "/bin/bash", HestiaCpOptionProblem.Shell)]
    [InlineData("shell", " ", HestiaCpOptionProblem.Shell)]
    [InlineData("letsEncrypt", "maybe", HestiaCpOptionProblem.LetsEncrypt)]
    public void OrderOptionsRefuseAnUnusableValue(string key, string value, HestiaCpOptionProblem problem)
    {
        Assert.Equal(problem, HestiaCpOrderOptions.Read(new Dictionary<string, string> { [key] = value }, out var options));
        // On any problem the out value is the shared Default instance itself, not a partly read
        // copy.
        Assert.Same(HestiaCpOrderOptions.Default, options);
    }

    [Fact]
    public void OrderOptionsTrimValuesAndReportTheFirstOffendingKey()
    {
        var read = HestiaCpOrderOptions.Read(
            new Dictionary<string, string> { ["ipAddress"] = " 192.0.2.1 ", ["shell"] = "bash", ["letsEncrypt"] = " YES " }, out var options);
        // Values are trimmed, and YES is read case-insensitively as true.
        Assert.Equal((HestiaCpOptionProblem.None, new HestiaCpOrderOptions("192.0.2.1", "bash", true)), (read, options));

        // Keys are checked in a fixed order, ipAddress then shell then letsEncrypt, whatever the
        // dictionary's insertion order: with all three bad the IP is named, and without it the
        // shell.
        var bad = new Dictionary<string, string> { ["letsEncrypt"] = "maybe", ["shell"] = "/bin/sh", ["ipAddress"] = "::1" };
        Assert.Equal(HestiaCpOptionProblem.IpAddress, HestiaCpOrderOptions.Read(bad, out _));
        bad.Remove("ipAddress");
        Assert.Equal(HestiaCpOptionProblem.Shell, HestiaCpOrderOptions.Read(bad, out _));
    }

    [Fact]
    public void DomainNamesNeedTwoWellFormedLabelsWithinTheLength()
    {
        Assert.True(HestiaCpDomainName.IsValid("a-b.example.com"));
        // Four 63-character labels and three dots make 255 characters, over the length limit
        // though every label is legal; a single label, a trailing dot, or a hyphen at a label's
        // edge also fail.
        Assert.All(["localhost", "example.com.", "-a.example.com", "a-.example.com", string.Join('.', Enumerable.Repeat(new string('a', 63), 4))],
            name => Assert.False(HestiaCpDomainName.IsValid(name)));
    }

    [Fact]
    public void AccessKeysAreTwentyColonForty()
    {
        Assert.True(HestiaCpAccessKey.IsValid(ScriptedPanel.Key));
        // Dropping the first character and adding one at the end keeps the length but moves the
        // colon to 19:41; the next line replaces the 31st character with a second colon.
        Assert.False(HestiaCpAccessKey.IsValid(ScriptedPanel.Key[1..] + "x"));
        Assert.False(HestiaCpAccessKey.IsValid(ScriptedPanel.Key[..30] + ":" + ScriptedPanel.Key[31..]));
    }

    [Fact]
    public void QuantitiesReadMegabytesAndCounts()
    {
        // 0.5 gives 524288, so a megabyte is 1048576 bytes. 8796093022208 is 2^43 megabytes, and
        // 2^43 * 2^20 = 2^63 overflows a long, so it gives null; one less is the largest that
        // converts. Negative values, a leading plus sign and unlimited give null.
        Assert.Null(HestiaCpQuantity.BytesFromMegabytes("unlimited"));
        Assert.Equal(524288, HestiaCpQuantity.BytesFromMegabytes("0.5"));
        Assert.Null(HestiaCpQuantity.BytesFromMegabytes("-1"));
        Assert.Null(HestiaCpQuantity.BytesFromMegabytes("8796093022208"));
        Assert.Equal(8796093022207L * HestiaCpQuantity.BytesPerMegabyte, HestiaCpQuantity.BytesFromMegabytes("8796093022207"));
        Assert.Null(HestiaCpQuantity.CountFrom("+3"));
        Assert.Null(HestiaCpQuantity.CountFrom("unlimited"));
    }

    [Fact]
    public void ReturnCodesKeepTheRawValueOfAnUnknownCode()
    {
        // Surrounding whitespace is trimmed and a negative value is no code; 7 and 1000 both read
        // as UpstreamFailure but keep their raw value.
        Assert.Equal((HestiaCpReturnCode.Exists, 4), HestiaCpReturnCodes.TryParse(" 4\n"));
        Assert.Null(HestiaCpReturnCodes.TryParse("-1"));
        Assert.Equal((HestiaCpReturnCode.UpstreamFailure, 7), HestiaCpReturnCodes.TryParse("7"));
        Assert.Equal((HestiaCpReturnCode.UpstreamFailure, 1000), HestiaCpReturnCodes.TryParse("1000"));
    }

    [Fact]
    public void PanelAddressesRefuseAServerThatCannotNameAPanel()
    {
        // An SSL server gets an https API address ending in api/, and the login URL uses the
        // server's own port and login/. A blank host, a URL in place of a host and port 65536 each
        // throw the plug-in's server setting exception.
        Assert.Equal("https://panel.test:8083/api/", ApplicationAddress.ApiUri(ScriptedPanel.Server with { UseSsl = true }).AbsoluteUri);
        Assert.Equal("http://panel.test:2083/login/", ApplicationAddress.LoginUrl(ScriptedPanel.Server with { Port = 2083 }));
        Assert.All(
            [ScriptedPanel.Server with { Hostname = " " }, ScriptedPanel.Server with { Hostname = "http://panel.test" }, ScriptedPanel.Server with { Port = 65536 }],
            server => Assert.Throws<HestiaCpServerSettingException>(() => ApplicationAddress.ApiUri(server)));
    }
}
