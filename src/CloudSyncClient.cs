using System.Threading.Tasks;

namespace ZenmeDex
{
    public sealed class CloudMemberLoginResult
    {
        public bool Success { get; set; }
        public bool Active { get; set; }
        public string LicenseKey { get; set; } = "";
        public string Message { get; set; } = "";
    }

    public static class CloudSyncClient
    {
        public static Task<CloudMemberLoginResult> MemberLoginAsync(string user, string pass) => Task.FromResult(new CloudMemberLoginResult());
        public static Task<string> LicenseCheckAsync() => Task.FromResult("");
        public static Task<string> RefreshProvisionAsync() => Task.FromResult("");
        public static Task<string> PullProductsAsync() => Task.FromResult("");
        public static Task<string> PushDirtyClientProductsAsync() => Task.FromResult("");
        public static bool TryNormalizeApiBaseUrl(string text, out string url, out string message) { url = ""; message = ""; return false; }
    }
}
