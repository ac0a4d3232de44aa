using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.HestiaCp.Application;
using Renrelia.Hostpanel.Plugins.HestiaCp.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.HestiaCp.Domain;
using Renrelia.Hostpanel.Plugins.HestiaCp.Domain.Enums;
using Renrelia.Hostpanel.Plugins.HestiaCp.Infrastructure.Dtos;
using Renrelia.Hostpanel.Plugins.HestiaCp.Infrastructure.Enums;
using Renrelia.Hostpanel.Plugins.HestiaCp.Infrastructure.Exceptions;

namespace Renrelia.Hostpanel.Plugins.HestiaCp.Infrastructure;

/// <summary>
///     Talks to HestiaCP over the panel's API with the access key saved against the server.
///     Each call is one form-encoded POST on a client made by the transport: commands that act
///     answer with a return code, listings answer with JSON.
///     An action is refused when the value saved against a server does not have the shape of a
///     HestiaCP access key (see <see cref="HestiaCpAccessKey.IsValid" />).
///     An answer that is neither an outcome nor the JSON asked for raises
///     <see cref="HestiaCpProtocolException" />; a refused key raises
///     <see cref="HestiaCpAccessRejectedException" />.
/// </summary>
internal sealed class HestiaCpApiClient : IHestiaCpApi
{
    /// <summary>
    ///     The longest the whole of one call may take.
    /// </summary>
    internal static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    ///     The most an answer may be, as the response is buffered in memory.
    /// </summary>
    internal const int MaxResponseBytes = 16 * 1024 * 1024;

    /// <summary>
    ///     The most of a failed answer that is read to look for a return code.
    /// </summary>
    private const int MaxErrorBodyBytes = 64;

    private const string HashField = "hash";
    private const string ReturnCodeField = "returncode";
    private const string ReturnCodeYes = "yes";
    private const string CommandField = "cmd";
    private const string ArgumentFieldPrefix = "arg";

    private readonly PluginHttp _http;
    private readonly IPanelTransport _transport;

    public HestiaCpApiClient(IPanelTransport transport, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(time);

        _transport = transport;
        _http = new PluginHttp(time);
    }

    /// <summary>The display name is sent only when one is given.</summary>
    public Task<HestiaCpReturnCode> AddUserAsync(PanelServerConnection server, string userName, string password,
        string email, string package, string displayName, CancellationToken ct)
    {
        // The panel reads these by position, so the order must not change. The display name
        // becomes arg5 only when it is not blank.
        var arguments = new List<string> { userName, password, email, package };
        if (!string.IsNullOrWhiteSpace(displayName))
        {
            arguments.Add(displayName);
        }

        return RunAsync(server, HestiaCpCommand.AddUser, arguments, ct);
    }

    /// <summary>An address of the server is given only when one is asked for.</summary>
    public Task<HestiaCpReturnCode> AddWebDomainAsync(PanelServerConnection server, string userName, string domain,
        string? ipAddress, CancellationToken ct)
    {
        var arguments = new[] { userName, domain };
        // Only null leaves the address out. An empty string would still be sent as arg3.
        return RunAsync(server, HestiaCpCommand.AddDomain, ipAddress is null ? arguments : [.. arguments, ipAddress], ct);
    }

    public Task<HestiaCpReturnCode> SuspendUserAsync(PanelServerConnection server, string userName, CancellationToken ct) =>
        RunAsync(server, HestiaCpCommand.SuspendUser, [userName], ct);

    public Task<HestiaCpReturnCode> UnsuspendUserAsync(PanelServerConnection server, string userName, CancellationToken ct) =>
        RunAsync(server, HestiaCpCommand.UnsuspendUser, [userName], ct);

    public Task<HestiaCpReturnCode> DeleteUserAsync(PanelServerConnection server, string userName, CancellationToken ct) =>
        RunAsync(server, HestiaCpCommand.DeleteUser, [userName], ct);

    public Task<HestiaCpReturnCode> ChangePackageAsync(PanelServerConnection server, string userName, string package,
        CancellationToken ct) => RunAsync(server, HestiaCpCommand.ChangeUserPackage, [userName, package], ct);

    public Task<HestiaCpReturnCode> ChangePasswordAsync(PanelServerConnection server, string userName, string password,
        CancellationToken ct) => RunAsync(server, HestiaCpCommand.ChangeUserPassword, [userName, password], ct);

    public async Task<HestiaCpReply<HestiaCpUser>> GetUserAsync(PanelServerConnection server, string userName,
        CancellationToken ct)
    {
        // The trailing "json" asks the panel for its JSON form instead of a return code.
        var listed = await QueryAsync<Dictionary<string, HestiaCpUserWire>>(server, HestiaCpCommand.ListUser,
            [userName, HestiaCpCommandNames.JsonFormat], ct);
        if (!listed.TryGet(out var answer))
        {
            return HestiaCpReply<HestiaCpUser>.Failure(listed.Code);
        }

        // Only the first entry is read. An empty listing gives a default pair whose Value is null,
        // which is treated as a protocol failure.
        var entry = answer.FirstOrDefault();
        return entry.Value is null
            ? throw new HestiaCpProtocolException("The user listing held no user.")
            : HestiaCpReply<HestiaCpUser>.Success(HestiaCpUserMapper.ToUser(entry.Key, entry.Value));
    }

    public async Task<HestiaCpReply<IReadOnlyList<HestiaCpUser>>> ListUsersAsync(PanelServerConnection server,
        CancellationToken ct)
    {
        var listed = await QueryAsync<Dictionary<string, HestiaCpUserWire>>(server, HestiaCpCommand.ListUsers,
            [HestiaCpCommandNames.JsonFormat], ct);
        if (!listed.TryGet(out var answer))
        {
            return HestiaCpReply<IReadOnlyList<HestiaCpUser>>.Failure(listed.Code);
        }

        // One null entry fails the whole listing; entries are never skipped.
        return HestiaCpReply<IReadOnlyList<HestiaCpUser>>.Success(answer
            .Select(entry => entry.Value is null
                ? throw new HestiaCpProtocolException("The user listing held an empty user.")
                : HestiaCpUserMapper.ToUser(entry.Key, entry.Value)).ToList());
    }

    public async Task<HestiaCpReply<IReadOnlyList<string>>> ListWebDomainsAsync(PanelServerConnection server,
        string userName, CancellationToken ct)
    {
        var listed = await QueryAsync<Dictionary<string, JsonElement>>(server, HestiaCpCommand.ListWebDomains,
            [userName, HestiaCpCommandNames.JsonFormat], ct);
        // Only the keys are kept, so each domain's details are not read into any type.
        return KeysOf(listed);
    }

    public async Task<HestiaCpReply<IReadOnlyList<HestiaCpPackage>>> ListPackagesAsync(PanelServerConnection server,
        CancellationToken ct)
    {
        var listed = await QueryAsync<Dictionary<string, HestiaCpPackageWire>>(server, HestiaCpCommand.ListUserPackages,
            [HestiaCpCommandNames.JsonFormat], ct);
        if (!listed.TryGet(out var answer))
        {
            return HestiaCpReply<IReadOnlyList<HestiaCpPackage>>.Failure(listed.Code);
        }

        return HestiaCpReply<IReadOnlyList<HestiaCpPackage>>.Success(answer
            .Select(entry => entry.Value is null
                ? throw new HestiaCpProtocolException("The package listing held an empty package.")
                : HestiaCpPackageMapper.ToPackage(entry.Key, entry.Value)).ToList());
    }

    public async Task<HestiaCpReply<string>> GetVersionAsync(PanelServerConnection server, CancellationToken ct)
    {
        var listed = await QueryAsync<Dictionary<string, HestiaCpSysConfigWire>>(server, HestiaCpCommand.ListSysConfig,
            [HestiaCpCommandNames.JsonFormat], ct);
        // The first non-blank version among the entries is returned. When none has one, the result
        // is an empty string with Success, not a Failure.
        return !listed.TryGet(out var answer)
            ? HestiaCpReply<string>.Failure(listed.Code)
            : HestiaCpReply<string>.Success(answer.Values
                .Select(config => config?.Version)
                .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty);
    }

    public async Task<HestiaCpReply<IReadOnlyList<HestiaCpSystemIp>>> ListSystemIpsAsync(PanelServerConnection server,
        CancellationToken ct)
    {
        var listed = await QueryAsync<Dictionary<string, HestiaCpSystemIpWire>>(server, HestiaCpCommand.ListSysIps,
            [HestiaCpCommandNames.JsonFormat], ct);
        if (!listed.TryGet(out var answer))
        {
            return HestiaCpReply<IReadOnlyList<HestiaCpSystemIp>>.Failure(listed.Code);
        }

        return HestiaCpReply<IReadOnlyList<HestiaCpSystemIp>>.Success(answer
            .Select(entry => entry.Value is null
                ? throw new HestiaCpProtocolException("The address listing held an empty address.")
                : HestiaCpSystemIpMapper.ToSystemIp(entry.Key, entry.Value)).ToList());
    }

    /// <summary>Lists the shells the panel offers its accounts.</summary>
    public async Task<HestiaCpReply<IReadOnlyList<string>>> ListShellsAsync(PanelServerConnection server, CancellationToken ct)
    {
        // The answer is a bare JSON array of shell names, not a dictionary keyed by name.
        var listed = await QueryAsync<List<string>>(server, HestiaCpCommand.ListSysShells, [HestiaCpCommandNames.JsonFormat], ct);
        return listed.TryGet(out var answer)
            ? HestiaCpReply<IReadOnlyList<string>>.Success(answer)
            : HestiaCpReply<IReadOnlyList<string>>.Failure(listed.Code);
    }

    public Task<HestiaCpReturnCode> ChangeUserShellAsync(PanelServerConnection server, string userName, string shell,
        CancellationToken ct) => RunAsync(server, HestiaCpCommand.ChangeUserShell, [userName, shell], ct);

    /// <summary>Asks the panel to issue a Let's Encrypt certificate for the domain.</summary>
    public Task<HestiaCpReturnCode> ScheduleLetsEncryptAsync(PanelServerConnection server, string userName, string domain,
        CancellationToken ct) => RunAsync(server, HestiaCpCommand.ScheduleLetsEncryptDomain, [userName, domain], ct);

    /// <summary>The domain names are the keys of the listing.</summary>
    private static HestiaCpReply<IReadOnlyList<string>> KeysOf(HestiaCpReply<Dictionary<string, JsonElement>> reply) =>
        !reply.TryGet(out var answer)
            ? HestiaCpReply<IReadOnlyList<string>>.Failure(reply.Code)
            : HestiaCpReply<IReadOnlyList<string>>.Success(answer.Keys.ToList());

    /// <summary>
    ///     Runs a command that answers with a return code alone and names its outcome.
    ///     An answer that is not a return code is a protocol failure.
    /// </summary>
    private async Task<HestiaCpReturnCode> RunAsync(PanelServerConnection server, HestiaCpCommand command,
        IReadOnlyList<string> arguments, CancellationToken ct)
    {
        // A body that cannot be parsed as a return code is a protocol failure, whatever the HTTP
        // status was.
        var code = HestiaCpReturnCodes.TryParse(await SendAsync(server, command, arguments, true, ct));
        if (code is null)
        {
            throw new HestiaCpProtocolException($"The answer to {HestiaCpCommandNames.For(command)} is not a HestiaCP return code.");
        }

        // The number is passed alongside the parsed code so the failure message can quote it as
        // the panel sent it.
        return Classify(command, code.Value.Code, code.Value.Raw);
    }

    /// <summary>
    ///     Runs a command that answers with JSON. When the answer is not JSON, the command is run again
    ///     for its return code alone: a failing code is given back, while success without the JSON is a
    ///     protocol failure.
    /// </summary>
    private async Task<HestiaCpReply<T>> QueryAsync<T>(PanelServerConnection server, HestiaCpCommand command,
        IReadOnlyList<string> arguments, CancellationToken ct)
        where T : class
    {
        var value = TryRead<T>(await SendAsync(server, command, arguments, false, ct));
        if (value is not null)
        {
            return HestiaCpReply<T>.Success(value);
        }

        // The same command is sent a second time, now for its return code alone, so a listing that
        // fails costs two requests. A failing code comes back as a Failure. Ok without JSON means
        // the panel answered in neither form.
        var code = await RunAsync(server, command, arguments, ct);
        return code is not HestiaCpReturnCode.Ok
            ? HestiaCpReply<T>.Failure(code)
            : throw new HestiaCpProtocolException($"The answer to {HestiaCpCommandNames.For(command)} is not the JSON that was asked for.");
    }

    /// <summary>A code that names an outcome is given back; any other raises an access or protocol failure.</summary>
    private static HestiaCpReturnCode Classify(HestiaCpCommand command, HestiaCpReturnCode code, int number)
    {
        // Outcome codes, such as Ok or a failure that concerns the account, are handed back to the
        // caller. Every other code ends the call with an exception.
        if (HestiaCpReturnCodes.IsOutcome(code))
        {
            return code;
        }

        var reason = $"{HestiaCpCommandNames.For(command)} was answered with return code {number}, which is not an outcome for an account.";
        return HestiaCpReturnCodes.IsAccessRejected(code)
            ? throw new HestiaCpAccessRejectedException(reason)
            : throw new HestiaCpProtocolException(reason);
    }

    /// <summary>
    ///     Raises the failure for an unsuccessful HTTP status. For a return-code call, a short beginning
    ///     of the body is read to tell a disabled API apart.
    /// </summary>
    private async Task ThrowForErrorStatusAsync(HttpResponseMessage response, HestiaCpCommand command, bool returnCodeOnly,
        CancellationToken ct)                                                           //NOSONAR
    {
        var detail = $"{HestiaCpCommandNames.For(command)} was answered with HTTP {(int)response.StatusCode}.";
        // A JSON query has no return-code body to look for, so any failing status other than 400
        // or 422 is a protocol failure straight away.
        if (!returnCodeOnly)
        {
            throw new HestiaCpProtocolException(detail);
        }

        try
        {
            // At most 64 bytes are read, enough for a bare return code, so an error page is never
            // buffered whole.
            var raw = await _http.ReadBoundedAsync(response, MaxErrorBodyBytes, CallTimeout, ct);
            var code = HestiaCpReturnCodes.TryParse(Encoding.UTF8.GetString(raw));
            // These two codes mean the API is turned off on the panel, so the access rejection is
            // raised, not a protocol failure. Other codes fall through to the status-based
            // failure.
            if (code is { Code: HestiaCpReturnCode.Disabled or HestiaCpReturnCode.ApiDisabled })
            {
                throw new HestiaCpAccessRejectedException($"{detail} The API is disabled on the panel.");
            }
        }
        catch (PluginHttpException exception) when (exception.Fault == PluginHttpFault.ResponseTooLarge)
        { // A body too large to be a return code says nothing more; the status is the reason.
        }

        // Reached when the short body held no return code, or held one other than the two disabled
        // codes.
        throw new HestiaCpProtocolException(detail);
    }

    private static T? TryRead<T>(string body)
        where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(body);
        }
        catch (JsonException)
        {
            // Null tells QueryAsync the body was not JSON. A body that is the JSON literal null
            // also ends up here and is treated the same way.
            return null;
        }
    }

    /// <summary>
    ///     Posts one command, form-url encoded, with the access key on a client made by the transport.
    ///     With the return code alone the panel is asked for its return code only. HTTP 401 and 403 are
    ///     an access rejection; 400 and 422 on a JSON query are read as an answer.
    /// </summary>
    private async Task<string> SendAsync(PanelServerConnection server, HestiaCpCommand command,
        IReadOnlyList<string> arguments, bool returnCodeOnly, CancellationToken ct)
    {
        // The key's shape is checked before any request is built, so a malformed saved value is
        // never sent.
        if (!HestiaCpAccessKey.IsValid(server.AccessHash))
        {
            throw new HestiaCpAccessRejectedException("The server has no usable access key saved: it must be ACCESS_KEY_ID:SECRET_KEY.");
        }

        // The extra capacity of 3 is for hash, cmd and the optional returncode field.
        var fields = new List<KeyValuePair<string, string>>(arguments.Count + 3)
        {
            new(HashField, server.AccessHash!),
            new(CommandField, HestiaCpCommandNames.For(command))
        };
        if (returnCodeOnly)
        {
            fields.Add(new KeyValuePair<string, string>(ReturnCodeField, ReturnCodeYes));
        }

        for (var index = 0; index < arguments.Count; index++)
        {
            // Arguments are positional and numbered from 1. For AddUser, userName goes as arg1 and
            // package as arg4.
            fields.Add(new KeyValuePair<string, string>($"{ArgumentFieldPrefix}{index + 1}", arguments[index]));
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, Application.HestiaCpAddress.ApiUri(server))
        {
            Content = new FormUrlEncodedContent(fields)
        };

        try
        {
            // A new client is made for each call and disposed with it.
            using var client = _transport.CreateClient(server);               //NOSONAR
            using var response = await _http.SendAsync(client, request, CallTimeout, ct);
            // This check runs before the status or body is acted on.
            PluginHttp.EnsureFinalHost(response, request.RequestUri);

            // An access rejection is raised for 401 and 403 whether or not the call asked for a
            // return code.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                throw new HestiaCpAccessRejectedException(
                    $"{HestiaCpCommandNames.For(command)} was refused with HTTP {(int)response.StatusCode}.");
            }

            // On a JSON query, 400 and 422 are let through so the body is read like any answer.
            // QueryAsync then finds it is not JSON and asks again for the return code. With
            // returnCodeOnly true these statuses go to ThrowForErrorStatusAsync instead.
            var rejection = !returnCodeOnly && response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity;
            if (!response.IsSuccessStatusCode && !rejection)
            {
                await ThrowForErrorStatusAsync(response, command, returnCodeOnly, ct);
            }

            // The whole of the answer, bounded.
            var answer = await _http.ReadBoundedAsync(response, MaxResponseBytes, CallTimeout, ct);
            return Encoding.UTF8.GetString(answer);
        }
        catch (PluginHttpException exception)
        {
            // Timeouts, oversized answers and other transport faults all surface as a protocol
            // failure that names the fault.
            throw new HestiaCpProtocolException($"{HestiaCpCommandNames.For(command)} did not complete: {exception.Fault}.");
        }
    }
}
