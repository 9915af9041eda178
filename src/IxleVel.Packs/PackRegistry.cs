using System.Collections.Generic;
using System.Linq;

namespace IxleVel.Packs;

/// <summary>
/// The shipped packs. Adding a pack is this one line — plus its
/// project reference.
/// </summary>
public static class PackRegistry
{
    public static IReadOnlyList<IIndustryPack> All { get; } =
        [new Legal.LegalPack(), new Msp.MspPack()];

    /// <summary>
    /// Ids match ignoring case, so "MSP" finds MspPack; an unknown id gives null.
    /// </summary>
    public static IIndustryPack? Find(string id) =>
        All.FirstOrDefault(p => string.Equals(p.Id, id, System.StringComparison.OrdinalIgnoreCase));
}
