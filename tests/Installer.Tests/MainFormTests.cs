using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace BrariLia.Tests;

public class MainFormTests : IDisposable
{
    private readonly MainForm form = new MainForm();
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own form and empty
    /// temporary folder, which Dispose deletes with everything in it.
    /// </summary>
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    public void Dispose()
    {
        form.Dispose();
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Reaches private members by exact name; a renamed method makes GetMethod return null and the
    /// test fail with NullReferenceException.
    /// </summary>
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
        // With Wow.exe both at the root and in a subfolder, the root wins.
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
        // The root realmlist is not created beforehand, yet it must exist afterwards.
        string[] files = { Touch("Data", "enGB", "realmlist.wtf"), Touch("Data", "deDE", "realmlist.wtf"), Path.Combine(dir, "realmlist.wtf") };
        Call("WriteRealmlist", dir);
        foreach (string file in files)
            Assert.Equal("set realmlist play.realmhost.example" + Environment.NewLine, File.ReadAllText(file));
        // Existing realmlists under Data mean no enUS folder is added.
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
        // The empty folder has no Wow.exe, so launching must fail.
        typeof(MainForm).GetField("clientRoot", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(form, dir);
        // Calling OnClick directly raises Click without the form ever being shown.
        typeof(Button).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(Field<Button>("btnLaunch"), new object[] { EventArgs.Empty });
        Assert.StartsWith("Launch failed: ", Field<TextBox>("txtLog").Text);
    }

    [Fact]
    public void DownloadFileFetchesTheFileByteForByteAndFailsOnAMissingOne()
    {
        // Binding to port 0 lets the system pick a free port, which is released again for
        // HttpListener to take.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
        port.Stop();
        // An odd length, so the last chunk of the download is a short one; the fixed seed keeps
        // the bytes the same on each run.
        var body = new byte[3 * 1024 * 1024 + 17];
        new Random(7).NextBytes(body);
        using var server = new HttpListener();
        server.Prefixes.Add(url);
        server.Start();
        var serve = Task.Run(async () =>
        {
            // Serves exactly two requests: the file, then the missing one.
            for (int i = 0; i < 2; i++)
            {
                var ctx = await server.GetContextAsync();
                if (ctx.Request.Url.AbsolutePath == "/client.zip")
                {
                    ctx.Response.ContentLength64 = body.Length;
                    await ctx.Response.OutputStream.WriteAsync(body, 0, body.Length);
                }
                else ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        });
        string dest = Path.Combine(dir, "client.zip");

        // the progress bar is set through the form's message loop, as while the program runs,
        // so the test waits on the form's thread, pumping it
#pragma warning disable xUnit1031
        var download = Task.Run(() => (Task)Call("DownloadFile", url + "client.zip", dest)!);
        while (!download.IsCompleted) Application.DoEvents();
        download.GetAwaiter().GetResult();
        Assert.Equal(body, File.ReadAllBytes(dest));
        Assert.Equal(100, Field<ProgressBar>("progress").Value);
        // The failure comes out of the returned task, so it is not wrapped in
        // TargetInvocationException.
        Assert.Throws<HttpRequestException>(() => Task.Run(() => (Task)Call("DownloadFile", url + "missing.zip", dest)!).GetAwaiter().GetResult());
        serve.GetAwaiter().GetResult();
    }

    [Fact]
    public void ExtractZipExtractsIntoTheFolderAndSkipsEntriesThatWouldLeaveIt()
    {
        string zip = Path.Combine(dir, "client.zip"), dest = Directory.CreateDirectory(Path.Combine(dir, "game")).FullName;
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            archive.CreateEntry("WoW/Interface/");
            // "../outside.txt" would land in dir, one level above dest.
            foreach (string name in new[] { "WoW/Data/enUS/realmlist.wtf", "../outside.txt" })
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(name);
        }

        Call("ExtractZip", zip, dest);

        Assert.True(Directory.Exists(Path.Combine(dest, "WoW", "Interface")));
        Assert.Equal("WoW/Data/enUS/realmlist.wtf", File.ReadAllText(Path.Combine(dest, "WoW", "Data", "enUS", "realmlist.wtf")));
        Assert.False(File.Exists(Path.Combine(dir, "outside.txt")));
    }
}
