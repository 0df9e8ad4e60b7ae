namespace KBackupBasic.Tests;

public class SmokeTests
{
    [Fact]
    public void TriggerHasTitle() => Assert.Equal("Manual", TriggerText.Title(SyncTrigger.Manual));
}
