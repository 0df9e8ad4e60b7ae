// SKELETON: replaced by the shared UI pieces (issue 6). Delete once the real types exist.
using Valnovik.Common;

namespace KBackupBasic
{
    public static class Locked
    {
        public static LockedFeature UnlimitedFolders { get; } = new("unlimited-folders", "", "");
        public static LockedFeature RepairTools { get; } = new("repair-tools", "", "");
        public static LockedFeature FixNames { get; } = new("fix-names", "", "");
        public static LockedCatalog Catalog { get; } = new(Identity.Product, [UnlimitedFolders, RepairTools, FixNames]);
    }
}

namespace Valnovik.Common
{
    public sealed record LockedFeature(string Id, string Title, string Description);
    public sealed record LockedCatalog(ProductInfo Product, IReadOnlyList<LockedFeature> Features);

    public static class ValnovikApp { public static void Initialize() => throw new NotImplementedException(); }

    public static class ValnovikDialogs
    {
        public static void Note(IWin32Window? owner, string caption, string heading, string text, TaskDialogIcon icon) => throw new NotImplementedException();
        public static TaskDialogButton? Show(IWin32Window? owner, TaskDialogPage page) => throw new NotImplementedException();
        public static void ShowLocked(IWin32Window? owner, LockedCatalog catalog, string featureId) => throw new NotImplementedException();
    }

    public static class ValnovikTheme
    {
        public static void FollowInTitleBar(Form form) => throw new NotImplementedException();
        public static void StyleAccentButton(Button button) => throw new NotImplementedException();
    }

    public static class LockedUi
    {
        public static Control Tag() => throw new NotImplementedException();
        public static Image LockImage(Color color, int size) => throw new NotImplementedException();
    }

    public static class Wording
    {
        public static string LockedTooltip(ProductInfo product, LockedFeature feature) => throw new NotImplementedException();
    }

    public static class AppIcon
    {
        public static Icon? Get(int size) => throw new NotImplementedException();
        public static Icon ForWindow() => throw new NotImplementedException();
    }

    public static class RtlText { public static void Follow(TextBox box) => throw new NotImplementedException(); }

    public static class Browser { public static void OpenSupport(IWin32Window? owner) => throw new NotImplementedException(); }
}
