/*
 * Checks a configuration package, stops if the check fails, resolves it, and then hands the work
 * to a run object that applies the package to the router. The run object receives the client, the
 * package, the resolved form, the options, a shared result and the logger, and it records its work
 * in that result. The caller gets the result back only after the run finishes and the outcome has
 * been logged.
 */
using RalteVex.Mikrotik.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace RalteVex.Mikrotik.Provisioning;

/// <summary>
/// Applies a <see cref="MikrotikConfigurationPackage"/> to a Mikrotik router over its API.
/// </summary>
public sealed class MikrotikProvisioner
{
    private readonly ILogger _logger;

    public MikrotikProvisioner(ILogger<MikrotikProvisioner>? logger = null)
    {
        // Falling back to the null logger lets every later logging call skip a null check.
        _logger = logger ?? NullLogger<MikrotikProvisioner>.Instance;
    }

    /// <summary>
    /// Validates the package and applies it to the connected router.
    /// </summary>
    public async Task<MikrotikProvisioningResult> ApplyAsync(
        IMikrotikClient client,
        MikrotikConfigurationPackage package,
        MikrotikProvisioningOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(package);
        // Options left out act like a default instance, so DryRun and the other settings take
        // their default values.
        options ??= new MikrotikProvisioningOptions();

        MikrotikValidationResult validation = package.Validate();
        // Resolution happens only after this check, so Resolve never receives a package that
        // failed validation.
        validation.ThrowIfInvalid();

        ResolvedPackage resolved = MikrotikConfigurationValidator.Resolve(package);

        MikrotikProvisioningResult result = new() { DryRun = options.DryRun };
        // Validation warnings are copied into the result, so callers see them next to whatever the
        // run adds later.
        result.Warnings.AddRange(validation.Warnings);

        ProvisioningRun run = new(client, package, resolved, options, result, _logger);
        await run.ExecuteAsync(cancellationToken).ConfigureAwait(false);

        _logger.LogInformation("Provisioning of {Host} finished: {Result}", client.Host, result);
        return result;
    }
}
