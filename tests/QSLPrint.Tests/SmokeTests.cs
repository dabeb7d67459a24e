namespace QSLPrint.Tests;

public class SmokeTests
{
    [Fact]
    public void MainFormStarts()
    {
        TestHome.Fresh();
        MainForm.SkipUpdateCheckAtStart = true;
        using var f = new MainForm();
        Assert.Equal(13, f.Grid.Columns.Count);
    }
}
