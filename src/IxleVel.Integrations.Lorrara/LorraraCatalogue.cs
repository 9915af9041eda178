/*
 * Immutable records describe clients, projects and tasks, each with an Id, a Name and a Code, and
 * gather all three into one catalogue.
 */
using System.Collections.Generic;
using System.Net.Http.Json;

namespace IxleVel.Integrations.Lorrara;

public sealed record LorraraClientDto(string Id, string Name, string Code);
public sealed record LorraraProjectDto(string Id, string Name, string ClientId, string Code, bool Billable);
public sealed record LorraraTaskDto(string Id, string Name, string ProjectId, string Code);
/// <summary>
/// The catalogue exposes its three lists only through read-only list interfaces.
/// </summary>
public sealed record LorraraCatalogue(
    IReadOnlyList<LorraraClientDto>  Clients,
    IReadOnlyList<LorraraProjectDto> Projects,
    IReadOnlyList<LorraraTaskDto>    Tasks);
