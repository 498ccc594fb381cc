namespace RalteVex.Mikrotik.Provisioning;

/// <summary>The RouterOS API command that effected (or would effect) a single change.</summary>
public enum MikrotikChangeAction
{
    Add,
    Set,
    Remove,
    Move,
}

/// <summary>
/// Outcome of a single provisioning step, including steps that did not run.
/// </summary>
public enum ProvisioningStepStatus
{
    Unchanged,
    Changed,
    Skipped,
    Failed,
    NotRun,
}
