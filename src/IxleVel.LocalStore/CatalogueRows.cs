namespace IxleVel.LocalStore;

/// <summary>One row of the saved offline catalogue — a client that time can be tracked against.</summary>
/// <param name="Id">Key for the client (target of <c>project_entry.client_id</c>).</param>
/// <param name="Name">Human-readable client name.</param>
/// <param name="Code">User-facing short/letter code shown on the client chip, distinct from <paramref name="Id"/>.</param>
public sealed record CatalogueClient(string Id, string Name, string Code);

/// <summary>One row of the saved offline catalogue — a project that time can be tracked against.</summary>
/// <param name="Id">Key for the project (target of <c>project_entry.project_id</c>).</param>
/// <param name="Name">Human-readable project name.</param>
/// <param name="ClientId">Owning client's id.</param>
/// <param name="Code">User-facing short/letter code shown on the project chip.</param>
/// <param name="Billable">True when this project is billable; false for internal/non-billable work.</param>
public sealed record CatalogueProject(string Id, string Name, string ClientId, string Code, bool Billable);
