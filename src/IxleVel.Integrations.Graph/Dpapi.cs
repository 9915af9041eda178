/*
 * Forwards to LocalSecretProtector, turning a null Unprotect result into an
 * InvalidOperationException so callers never receive null.
 */
using IxleVel.Agent.Core.Security;

namespace IxleVel.Integrations.Graph;

internal static class Dpapi
{
    public static byte[] Protect(byte[] data) =>
        LocalSecretProtector.Protect(data);

    public static byte[] Unprotect(byte[] data) =>
        LocalSecretProtector.Unprotect(data) ??
        throw new InvalidOperationException("The Microsoft 365 token cache could not be unprotected.");
}
