using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace BrariLia.Tests;

public class MainFormTests : IDisposable
{
    private readonly MainForm form = new MainForm();
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    public void Dispose()
    {
        form.Dispose();
        Directory.Delete(dir, true);
    }

    private object? Call(string name, params object[] args) =>
        typeof(MainForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, args);

    private T Field<T>(string name) =>
        (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;

    private string Touch(params string[] parts)
    {
        string file = Path.Combine(dir, Path.Combine(parts));
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, "old");
        return file;
    }

    [Fact]
    public void PathLabelFollowsTheChosenMode()
    {
        Field<RadioButton>("rbExisting").Checked = true;
        Assert.StartsWith("Path to your existing 3.3.5a client folder", Field<Label>("lblPath").Text);
        Field<RadioButton>("rbDownload").Checked = true;
        Assert.StartsWith("Install location", Field<Label>("lblPath").Text);
    }

    [Fact]
    public void FindClientRootFindsWowExeAtTheRootOrInASubfolder()
    {
        Assert.Null(Call("FindClientRoot", dir));
        Touch("client", "Wow.exe");
        Assert.Equal(Path.Combine(dir, "client"), Call("FindClientRoot", dir));
        Touch("Wow.exe");
        Assert.Equal(dir, Call("FindClientRoot", dir));
    }

    [Fact]
    public void InstallPatchWritesTheEmbeddedPatch()
    {
        Call("InstallPatch", dir);
        var expected = new MemoryStream();
        typeof(MainForm).Assembly.GetManifestResourceStream("patch-4.MPQ")!.CopyTo(expected);
        Assert.Equal(expected.ToArray(), File.ReadAllBytes(Path.Combine(dir, "Data", "patch-4.MPQ")));
    }

    [Fact]
    public void WriteRealmlistSetsEveryRealmlistUnderDataAndAtTheRoot()
    {
        string[] files = { Touch("Data", "enGB", "realmlist.wtf"), Touch("Data", "deDE", "realmlist.wtf"), Path.Combine(dir, "realmlist.wtf") };
        Call("WriteRealmlist", dir);
        foreach (string file in files)
            Assert.Equal("set realmlist play.realmhost.example" + Environment.NewLine, File.ReadAllText(file));
        Assert.False(Directory.Exists(Path.Combine(dir, "Data", "enUS")));
    }

    [Fact]
    public void WriteRealmlistCreatesEnUSRealmlistWhereThereIsNone()
    {
        Call("WriteRealmlist", dir);
        Assert.Equal("set realmlist play.realmhost.example" + Environment.NewLine,
            File.ReadAllText(Path.Combine(dir, "Data", "enUS", "realmlist.wtf")));
    }

    [Fact]
    public void LaunchWithoutWowExeLogsTheFailure()
    {
        typeof(MainForm).GetField("clientRoot", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(form, dir);
        typeof(Button).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(Field<Button>("btnLaunch"), new object[] { EventArgs.Empty });
        Assert.StartsWith("Launch failed: ", Field<TextBox>("txtLog").Text);
    }
}
