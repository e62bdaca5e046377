using TalviVel;

namespace ScreenShare.Tests;

public class IniFileTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own folder, removed in Dispose.
    /// </summary>
    readonly string _folder = Directory.CreateTempSubdirectory("ini").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void MissingFileSectionAndKeyGiveTheDefaults()
    {
        // A file that does not exist gives the defaults instead of throwing.
        var missing = new GetIniFile(Path.Combine(_folder, "none.ini"));
        Assert.Equal("def", missing.GetStrValue("Information", "Product", "def"));
        Assert.Equal(7, missing.GetIntValue("Information", "Count", 7));

        var path = Path.Combine(_folder, "Info.ini");
        File.WriteAllLines(path, ["[Information]", "Product=DraveRia", "Count=12", "Width=wide"]);
        var ini = new GetIniFile(path);
        // Section and key names match regardless of case.
        Assert.Equal("DraveRia", ini.GetStrValue("information", "PRODUCT", ""));
        Assert.Equal(12, ini.GetIntValue("Information", "Count", 0));
        Assert.Equal("x", ini.GetStrValue("Other", "Product", "x"));
        Assert.Equal("y", ini.GetStrValue("Information", "Company", "y"));
        // A value that is not a whole number gives the int default.
        Assert.Equal(3, ini.GetIntValue("Information", "Width", 3));
    }

    [Fact]
    public void UpdateFileCreatesTheFileAndKeepsTheOtherSectionsAndKeys()
    {
        var path = Path.Combine(_folder, "setting.ini");
        var created = new SetInifile(path);
        // UpdateFile has to create the file when none exists.
        created.SetStrValue("Gmail", "Account", "a");
        created.UpdateFile();
        Assert.Equal("a", new GetIniFile(path).GetStrValue("Gmail", "Account", ""));

        // A leading comment, a blank line and a second section check that UpdateFile keeps what it
        // was not asked to change.
        File.WriteAllLines(path, ["; saved accounts", "[Gmail]", "Account=a", "Server=s", "", "[Other]", "Key=v"]);
        var set = new SetInifile(path);
        set.SetStrValue("Gmail", "Account", "a,b");
        set.SetStrValue("Gmail", "Added", "1");
        set.SetStrValue("New", "Key", "n");
        set.UpdateFile();

        var ini = new GetIniFile(path);
        Assert.Equal("a,b", ini.GetStrValue("Gmail", "Account", ""));
        Assert.Equal("s", ini.GetStrValue("Gmail", "Server", ""));
        Assert.Equal("1", ini.GetStrValue("Gmail", "Added", ""));
        Assert.Equal("v", ini.GetStrValue("Other", "Key", ""));
        Assert.Equal("n", ini.GetStrValue("New", "Key", ""));
        // The comment line must stay first.
        Assert.Equal("; saved accounts", File.ReadLines(path).First());
    }
}
