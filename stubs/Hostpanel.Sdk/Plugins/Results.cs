// A stand-in of the host's SDK: the results a provisioning plug-in answers with. Each keeps the
// factory that made it (Outcome) and what was passed to it.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Hostpanel.Sdk.Plugins.Results;

public enum PanelOutcome
{
    Created,
    AlreadyExists,
    Done,
    AlreadyDone,
    NotFound,
    Refused,
    Read,
    Connected,
    Failed,
    Page,
    NotSupported,
}

public sealed record PanelCreateResult(PanelOutcome Outcome, string? Username = null, string? Domain = null, string? LoginUrl = null,
    PanelRefusalReason? Reason = null)
{
    public static PanelCreateResult Created(string username, string loginUrl) => new(PanelOutcome.Created, username, null, loginUrl);
    public static PanelCreateResult AlreadyExists(string username, string domain, string loginUrl) =>
        new(PanelOutcome.AlreadyExists, username, domain, loginUrl);
    public static PanelCreateResult Refused(PanelRefusalReason reason) => new(PanelOutcome.Refused, Reason: reason);
}

public sealed record PanelActionResult(PanelOutcome Outcome, PanelRefusalReason? Reason = null)
{
    public static PanelActionResult Done() => new(PanelOutcome.Done);
    public static PanelActionResult AlreadyDone() => new(PanelOutcome.AlreadyDone);
    public static PanelActionResult NotFound() => new(PanelOutcome.NotFound);
    public static PanelActionResult Refused(PanelRefusalReason reason) => new(PanelOutcome.Refused, reason);
}

public sealed record PanelUsageResult(PanelOutcome Outcome, PanelUsage? Usage = null, PanelRefusalReason? Reason = null)
{
    public static PanelUsageResult Read(PanelUsage usage) => new(PanelOutcome.Read, usage);
    public static PanelUsageResult NotFound() => new(PanelOutcome.NotFound);
    public static PanelUsageResult Refused(PanelRefusalReason reason) => new(PanelOutcome.Refused, Reason: reason);
}

public sealed record PanelConnectionTestResult(PanelOutcome Outcome, string? PanelVersion = null, int? AccountCount = null,
    PanelConnectionOutcome? Failure = null)
{
    public static PanelConnectionTestResult Connected(string? panelVersion, int accountCount) =>
        new(PanelOutcome.Connected, panelVersion, accountCount);
    public static PanelConnectionTestResult Failed(PanelConnectionOutcome failure) => new(PanelOutcome.Failed, Failure: failure);
}

public sealed record PanelAccountListResult(PanelOutcome Outcome, IReadOnlyList<PanelAccount>? Accounts = null,
    string? Continuation = null, PanelRefusalReason? Reason = null)
{
    public static PanelAccountListResult Page(IReadOnlyList<PanelAccount> accounts, string? continuation) =>
        new(PanelOutcome.Page, accounts, continuation);
    public static PanelAccountListResult Refused(PanelRefusalReason reason) => new(PanelOutcome.Refused, Reason: reason);
}

public sealed record PanelSsoResult(PanelOutcome Outcome)
{
    public static PanelSsoResult NotSupported() => new(PanelOutcome.NotSupported);
}

public sealed record ValueResult<TValue, TReason>(PanelOutcome Outcome, TValue? Value = default, TReason? Reason = null)
    where TReason : struct
{
    public static ValueResult<TValue, TReason> Done(TValue value) => new(PanelOutcome.Done, value);
    public static ValueResult<TValue, TReason> NotFound() => new(PanelOutcome.NotFound);
    public static ValueResult<TValue, TReason> Refused(TReason reason) => new(PanelOutcome.Refused, Reason: reason);
}
