using IxleVel.Agent.Core.Labelling;
using Microsoft.Data.Sqlite;

namespace IxleVel.LocalStore;

/// <summary>
/// Result of applying a label import. A report of what happened — never a throw
/// for bad data, since one bad row in a file must not discard the rest.
/// </summary>
public sealed record LabelImportResult(
    int Clients,
    int Projects,
    int Tasks,
    int ActivityTypes,
    int Skipped,
    IReadOnlyList<string> Errors)
{
    /// <summary>
    /// Skipped rows are not counted: 2 clients, 3 projects, 0 tasks and 1 activity type give 6.
    /// </summary>
    public int Created => Clients + Projects + Tasks + ActivityTypes;
}
