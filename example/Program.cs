// The host's part, and no more: makes the provider, reads the context of one job from a JSON file,
// runs the job and prints its result as JSON. The provider's log goes to standard error.
//   dotnet run --project example -- JOB CONTEXT.json
using System.Text.Json;
using System.Text.Json.Serialization;
using Hostpanel.Sdk.Plugins.Provisioning;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.HestiaCp.Application;

// Web defaults read property names case-insensitively and write camelCase; the converter reads and
// writes enums by name, so a context file can spell a level as text.
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
// Both a job name and a context file that exists are required; anything else prints the usage and
// exits with 2 before the provider is made.
if (args.Length != 2 || !File.Exists(args[1]))
{
    return Usage();
}

// A threshold of Trace sends every log level to standard error, which keeps standard output to the
// result JSON alone.
using var loggers = LoggerFactory.Create(logging => logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace));
// The configuration is built from no sources and so holds no settings.
var provider = new HestiaCpProvisioningProvider(
    new ConfigurationBuilder().Build(), loggers.CreateLogger<HestiaCpProvisioningProvider>(), new PlainTransport());
var ct = CancellationToken.None;

// The context type read from the file follows the job, and an unknown job falls to null, which
// gives the usage and exit code 2. The last two jobs are reached through their own plug-in
// interfaces, and the cast throws if the provider lacks one.
object? result = args[0] switch
{
    "create" => await provider.CreateAccountAsync(Read<PanelCreateAccountContext>(), ct),
    "suspend" => await provider.SuspendAccountAsync(Read<PanelSuspendContext>(), ct),
    "unsuspend" => await provider.UnsuspendAccountAsync(Read<PanelAccountContext>(), ct),
    "terminate" => await provider.TerminateAccountAsync(Read<PanelTerminateContext>(), ct),
    "change-package" => await provider.ChangePackageAsync(Read<PanelChangePackageContext>(), ct),
    "change-password" => await provider.ChangePasswordAsync(Read<PanelChangePasswordContext>(), ct),
    "sso" => await provider.CreateSsoLinkAsync(Read<PanelSsoContext>(), ct),
    "usage" => await provider.GetUsageAsync(Read<PanelAccountContext>(), ct),
    "test-connection" => await provider.TestConnectionAsync(Read<PanelTestConnectionContext>(), ct),
    "list-accounts" => await provider.ListAccountsAsync(Read<PanelListAccountsContext>(), ct),
    "login-details" => await ((IProvisioningPanelLoginPlugin)provider).GetLoginDetailsAsync(Read<PanelAccountContext>(), ct),
    "list-packages" => await ((IProvisioningPanelPackagesPlugin)provider).ListPackagesAsync(Read<PanelListPackagesContext>(), ct),
    _ => null,
};
if (result is null)
{
    return Usage();
}

// The runtime type is passed so the serializer writes the result record's own properties, indented
// and in camelCase.
Console.WriteLine(JsonSerializer.Serialize(result, result.GetType(), json));
return 0;

// Each call reads and parses the file afresh; a file holding the JSON literal null deserializes to
// null and becomes a JsonException rather than a null context.
TContext Read<TContext>() => JsonSerializer.Deserialize<TContext>(File.ReadAllText(args[1]), json)
    ?? throw new JsonException($"{args[1]} holds no context.");

static int Usage()
{
    Console.Error.WriteLine("""
        usage: dotnet run --project example -- JOB CONTEXT.json
          JOB: create, suspend, unsuspend, terminate, change-package, change-password, sso, usage,
               test-connection, list-accounts, login-details, list-packages
        """);
    return 2;
}

/// <summary>The host's transport: a plain HTTP client for each call.</summary>
internal sealed class PlainTransport : IPanelTransport
{
    /// <summary>
    /// Every call gets a new default client; the server connection is not read.
    /// </summary>
    public HttpClient CreateClient(PanelServerConnection server) => new();
}
