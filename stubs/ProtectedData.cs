// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled only where the
// build is not on Windows, where the real package throws PlatformNotSupportedException. It keeps
// the data as it is: the secret in key.dat is not tied to the user here. On Windows the real
// package is referenced instead.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) => (byte[])userData.Clone();
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope) => (byte[])encryptedData.Clone();
}
