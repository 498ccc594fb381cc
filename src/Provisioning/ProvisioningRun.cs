using RalteVex.Mikrotik.Api;
using RalteVex.Mikrotik.Configuration;
using Microsoft.Extensions.Logging;

namespace RalteVex.Mikrotik.Provisioning;

/// <summary>
/// One application of a package: runs the steps in order through one
/// <see cref="RouterOsStateWriter"/>, so the change report of a dry run and of a real run are
/// made the same way. A failed step stops the run, since later steps build on earlier ones.
/// </summary>
internal sealed class ProvisioningRun
{
    private readonly IMikrotikClient _client;
    private readonly MikrotikConfigurationPackage _package;
    private readonly ResolvedPackage _resolved;
    private readonly MikrotikProvisioningOptions _options;
    private readonly MikrotikProvisioningResult _result;
    private readonly ILogger _logger;
    private readonly RouterOsStateWriter _writer;

    public ProvisioningRun(
        IMikrotikClient client,
        MikrotikConfigurationPackage package,
        ResolvedPackage resolved,
        MikrotikProvisioningOptions options,
        MikrotikProvisioningResult result,
        ILogger logger)
    {
        _client = client;
        _package = package;
        _resolved = resolved;
        _options = options;
        _result = result;
        _logger = logger;
        _writer = new RouterOsStateWriter(client.Api, options.DryRun, logger);
    }

    /// <summary>
    /// Set by a step after which the session cannot go on (the LAN switch cut it); the steps after
    /// it do not run.
    /// </summary>
    private bool _stop;

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // Each step returns why it was skipped, or null when it ran.
        (string Name, Func<CancellationToken, Task<string?>> Run)[] steps =
        [
            ("device", DeviceAsync),
            ("password", PasswordAsync),
        ];

        foreach (var (name, run) in steps)
        {
            if (_stop)
            {
                _result.Steps.Add(new ProvisioningStepResult(name, ProvisioningStepStatus.NotRun, 0, null));
                continue;
            }

            _writer.Step = name;
            var before = _writer.Changes.Count;
            try
            {
                var skipped = await run(cancellationToken).ConfigureAwait(false);
                var count = _writer.Changes.Count - before;
                var status = skipped is not null ? ProvisioningStepStatus.Skipped
                    : count > 0 ? ProvisioningStepStatus.Changed
                    : ProvisioningStepStatus.Unchanged;
                _result.Steps.Add(new ProvisioningStepResult(name, status, count, skipped));
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                _logger.LogError(ex, "Provisioning step {Step} failed", name);
                _result.Steps.Add(new ProvisioningStepResult(name, ProvisioningStepStatus.Failed, _writer.Changes.Count - before, ex.Message));
                _result.Error = $"{name}: {ex.Message}";
                _stop = true;
            }
        }

        _result.Changes.AddRange(_writer.Changes);
        _result.Success = _result.Steps.All(s => s.Status is not (ProvisioningStepStatus.Failed or ProvisioningStepStatus.NotRun));
    }

    private async Task<string?> DeviceAsync(CancellationToken cancellationToken)
    {
        _result.Device = await _client.RefreshDeviceInfoAsync(cancellationToken).ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// Sets the admin password of the session's user. With <see cref="MikrotikProvisioningOptions.VerifyNewPassword"/>
    /// a second login proves the router took it before the caller forgets the old one.
    /// </summary>
    private async Task<string?> PasswordAsync(CancellationToken cancellationToken)
    {
        var password = _package.AdminPassword;
        if (password is null)
        {
            return "No admin password given.";
        }

        var session = (_client as MikrotikClient)?.Options;
        if (session?.Password == password)
        {
            return null;
        }

        var user = (await _writer.PrintAsync("/user", cancellationToken, ("name", _client.Username)).ConfigureAwait(false)).FirstOrDefault()
            ?? throw new MikrotikException(_client.Host, $"The router has no user {_client.Username}.");
        await _writer.SetAsync("/user", user.Id, new Props { { "password", password } }, $"password of {_client.Username}", cancellationToken).ConfigureAwait(false);
        if (_options.DryRun)
        {
            return null;
        }

        _result.PasswordChanged = true;
        if (_options.VerifyNewPassword && session is not null)
        {
            await using var verified = await MikrotikClient.ConnectAsync(new MikrotikConnectionOptions
            {
                Host = session.Host,
                Username = session.Username,
                Password = password,
                Port = session.Port,
                UseTls = session.UseTls,
                ConnectTimeout = session.ConnectTimeout,
                CommandTimeout = session.CommandTimeout,
            }, cancellationToken).ConfigureAwait(false);
        }

        return null;
    }
}
