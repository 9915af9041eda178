namespace IxleVel.LocalStore;

/// <summary>A task from the cloud sync payload, for cloud task sync.</summary>
public sealed record CatalogueTask(string Id, string Name, string ProjectId, string Code);
