// SKELETON: replaced by the install layer (issue 7). Delete once the real types exist.
using Valnovik.Common;

namespace KBackupBasic
{
    internal static class SignInStartup
    {
        public static bool IsLoginLaunch(string[] args) => throw new NotImplementedException();
        public static bool PointsTo(string? command, string path) => throw new NotImplementedException();
        public static string Command(string exe) => throw new NotImplementedException();
        public static bool IsApproved(byte[] value) => throw new NotImplementedException();
    }
}

namespace Valnovik.Common
{
    public static class SelfInstall
    {
        public static bool Run(ProductInfo product, string[] args) => throw new NotImplementedException();
        public static void SetAppUserModelId(ProductInfo product) => throw new NotImplementedException();
    }

    public static class ValnovikNative
    {
        public static bool AllowSetForegroundWindow(int processId) => throw new NotImplementedException();
        public static bool IsIconic(IntPtr window) => throw new NotImplementedException();
        public static bool ShowWindow(IntPtr window, int command) => throw new NotImplementedException();
        public static bool SetForegroundWindow(IntPtr window) => throw new NotImplementedException();
    }
}
