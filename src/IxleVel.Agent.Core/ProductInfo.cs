namespace IxleVel.Agent.Core;

/// <summary>
/// Where this user's IxleVel data lives. The dashboard and the agent share the folder:
/// the store, the licence, the endpoint file, the access key and the integration settings.
/// </summary>
public sealed class ProductInfo
{
    public ProductInfo()
    {
        DataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "IxleVel");
        Directory.CreateDirectory(DataRoot);
    }

    /// <summary>Per-user data folder, created if missing.</summary>
    public string DataRoot { get; }
}
