/*
 * Wraps a RouterOS API connection to read menus and to add, set, remove and move rows. Each write
 * is first appended to Changes, tagged with the current Step, and logged; only then is it
 * executed, and in dry run mode it is not executed at all. EnsureSingletonAsync and EnsureAsync
 * compare the current records with the desired properties through Diff and send only the values
 * that differ. A router whose rows already match therefore records no change. Callers set Step
 * before each step so that its changes are attributed to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalteVex.Mikrotik.Api;
using Microsoft.Extensions.Logging;

namespace RalteVex.Mikrotik.Provisioning;

/// <summary>
/// Reads and writes RouterOS configuration, recording every change. In dry run mode changes are
/// only recorded, never executed.
/// </summary>
internal sealed class RouterOsStateWriter
{
    public const string CommentPrefix = "raltevex:";

    private readonly IRouterOsApiConnection _api;
    private readonly ILogger _logger;
    /// <summary>
    /// Counter for synthetic dry run ids. It is never reset, so every dry run add on one writer
    /// gets a distinct id.
    /// </summary>
    private int _dryRunIds;

    public RouterOsStateWriter(IRouterOsApiConnection api, bool dryRun, ILogger logger)
    {
        _api = api;
        DryRun = dryRun;
        _logger = logger;
    }

    /// <summary>
    /// Name of the step the recorded changes belong to.
    /// </summary>
    public string Step { get; set; } = string.Empty;

    /// <summary>
    /// Every change recorded so far.
    /// </summary>
    public List<MikrotikConfigurationChange> Changes { get; } = new();

    public bool DryRun { get; }

    public IRouterOsApiConnection Api => _api;

    /// <summary>
    /// Each where tuple becomes a filter on the print command. With no tuples, every row of the
    /// menu is returned.
    /// </summary>
    public async Task<IReadOnlyList<RouterOsRecord>> PrintAsync(string menu, CancellationToken cancellationToken, params (string, string)[] where)
    {
        var command = new RouterOsCommand(menu + "/print");
        foreach (var (key, value) in where)
        {
            command.Where(key, value);
        }

        var response = await _api.ExecuteAsync(command, cancellationToken).ConfigureAwait(false);
        return response.Records;
    }

    public async Task<RouterOsRecord?> GetSingletonAsync(string menu, CancellationToken cancellationToken)
    {
        var records = await PrintAsync(menu, cancellationToken).ConfigureAwait(false);
        // Null when the menu prints no rows.
        return records.FirstOrDefault();
    }

    public async Task<string> AddAsync(string menu, Props values, string description, CancellationToken cancellationToken)
    {
        var command = new RouterOsCommand(menu + "/add").With(values);
        // The change is recorded before it is executed, so it stays in Changes even if
        // ExecuteAsync then throws.
        Record(MikrotikChangeAction.Add, menu, description, command);
        if (DryRun)
        {
            // Pre-increment: the first dry run add returns "*dry1" and the next returns "*dry2".
            // Later Set or Move calls that use this id record commands that contain it.
            return $"*dry{++_dryRunIds}";
        }

        var response = await _api.ExecuteAsync(command, cancellationToken).ConfigureAwait(false);
        // A response without a ret value yields an empty string, not null.
        return response.Ret ?? string.Empty;
    }

    public async Task SetAsync(string menu, string id, Props values, string description, CancellationToken cancellationToken)
    {
        // An empty property set records nothing and sends no command.
        if (values.Count == 0)
        {
            return;
        }

        var command = new RouterOsCommand(menu + "/set").With(".id", id).With(values);
        Record(MikrotikChangeAction.Set, menu, description, command);
        if (!DryRun)
        {
            await _api.ExecuteAsync(command, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task RemoveAsync(string menu, string id, string description, CancellationToken cancellationToken)
    {
        var command = new RouterOsCommand(menu + "/remove").With(".id", id);
        Record(MikrotikChangeAction.Remove, menu, description, command);
        if (!DryRun)
        {
            await _api.ExecuteAsync(command, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sends numbers=id and destination=beforeId, which places row id before row beforeId.
    /// </summary>
    public async Task MoveAsync(string menu, string id, string beforeId, string description, CancellationToken cancellationToken)
    {
        var command = new RouterOsCommand(menu + "/move").With("numbers", id).With("destination", beforeId);
        Record(MikrotikChangeAction.Move, menu, description, command);
        if (!DryRun)
        {
            await _api.ExecuteAsync(command, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Brings a singleton menu to the desired values. Returns whether anything had to change.
    /// </summary>
    public async Task<bool> EnsureSingletonAsync(string menu, Props desired, string description, CancellationToken cancellationToken)
    {
        var current = await GetSingletonAsync(menu, cancellationToken).ConfigureAwait(false);
        var diff = Diff(current, desired);
        if (diff.Count == 0)
        {
            return false;
        }

        // A singleton set carries no .id, only the properties that differ.
        var command = new RouterOsCommand(menu + "/set").With(diff);
        Record(MikrotikChangeAction.Set, menu, description, command);
        if (!DryRun)
        {
            await _api.ExecuteAsync(command, cancellationToken).ConfigureAwait(false);
        }

        return true;
    }

    /// <summary>
    /// Makes sure exactly one static row matching <paramref name="match"/> exists with the desired
    /// values: adds it when missing, updates it when it differs and removes duplicates. Returns the
    /// row's id.
    /// </summary>
    public async Task<string> EnsureAsync(
        string menu,
        (string, string)[] match,
        Props desired,
        string description,
        CancellationToken cancellationToken,
        Props? addOnly = null,
        bool removeDuplicates = true)
    {
        var records = await PrintAsync(menu, cancellationToken, match).ConfigureAwait(false);
        // Only static rows count. Dynamic rows that match the filter are never updated or removed,
        // and they do not stop an add.
        var rows = records.Where(r => !r.IsDynamic).ToList();
        if (rows.Count == 0)
        {
            var values = new Props();
            values.AddRange(desired);
            if (addOnly != null)
            {
                // addOnly values are used only when a row is created, and a key that is also in
                // desired keeps the desired value. For example, desired {disabled=no} with addOnly
                // {disabled=yes, comment=x} adds disabled=no and comment=x.
                values.AddRange(addOnly.Where(kv => desired.Get(kv.Key) == null));
            }

            return await AddAsync(menu, values, description, cancellationToken).ConfigureAwait(false);
        }

        // The first static row is the one that is kept, updated and whose id is returned.
        var row = rows[0];
        var diff = Diff(row, desired);
        if (diff.Count > 0)
        {
            await SetAsync(menu, row.Id, diff, description, cancellationToken).ConfigureAwait(false);
        }

        if (removeDuplicates)
        {
            // When removeDuplicates is false, the extra matching rows are left as they are.
            foreach (var duplicate in rows.Skip(1))
            {
                await RemoveAsync(menu, duplicate.Id, description + " (duplicate)", cancellationToken).ConfigureAwait(false);
            }
        }

        return row.Id;
    }

    /// <summary>
    /// Removes the static rows whose comment starts with <paramref name="commentPrefix"/> but is
    /// not in <paramref name="keep"/>. Returns how many were removed.
    /// </summary>
    public async Task<int> RemoveStaleAsync(string menu, string commentPrefix, IReadOnlyCollection<string> keep, string description, CancellationToken cancellationToken)
    {
        var removed = 0;
        var records = await PrintAsync(menu, cancellationToken).ConfigureAwait(false);
        foreach (var record in records)
        {
            var comment = record.Comment;
            // Rows without a comment are never removed. The prefix test is ordinal, and a row is
            // kept when its whole comment is in keep.
            if (!record.IsDynamic && comment != null && comment.StartsWith(commentPrefix, StringComparison.Ordinal) && !keep.Contains(comment))
            {
                await RemoveAsync(menu, record.Id, description + " (" + comment + ")", cancellationToken).ConfigureAwait(false);
                removed++;
            }
        }

        return removed;
    }

    /// <summary>
    /// The desired values that differ from the current record (all of them when there is none).
    /// </summary>
    public static Props Diff(RouterOsRecord? current, Props desired)
    {
        var diff = new Props();
        foreach (var (name, value) in desired)
        {
            // The order of desired is preserved. With no current record every desired value is
            // included. For example, if current has mtu=1420, and desired mtu=1420 compares
            // equivalent, then desired {mtu=1420, comment=x} yields {comment=x}.
            if (current == null || !RouterOsValues.AreEquivalent(current.Get(name), value))
            {
                diff.Add(name, value);
            }
        }

        return diff;
    }

    private void Record(MikrotikChangeAction action, string menu, string description, RouterOsCommand command)
    {
        var change = new MikrotikConfigurationChange(Step, action, menu, description, command.ToCliString());
        Changes.Add(change);
        // In dry run mode the log line starts with "[dry run] ", so log output shows which changes
        // were not applied.
        _logger.LogInformation("{Prefix}{Change}", DryRun ? "[dry run] " : string.Empty, change);
    }
}
