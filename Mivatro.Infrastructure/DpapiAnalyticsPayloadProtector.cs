/*
 * Wraps Windows DPAPI in CurrentUser scope with no extra entropy, so only the same Windows user
 * can unprotect the bytes.
 */
using System.Security.Cryptography;
namespace Mivatro.Infrastructure;
public sealed class DpapiAnalyticsPayloadProtector:IAnalyticsPayloadProtector {
    public byte[] Protect(byte[] bytes)=> ProtectedData.Protect(bytes,null,DataProtectionScope.CurrentUser);
    public byte[] Unprotect(byte[] bytes)=> ProtectedData.Unprotect(bytes,null,DataProtectionScope.CurrentUser);
}
