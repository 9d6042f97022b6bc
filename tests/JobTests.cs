using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

public class InstallTests
{
    [Fact]
    public void InstallCopiesExeWritesManifestAndRegisters()
    {
        using (var h = new Host())
        {
            Assert.Equal(0, h.Cmd("--install", "--quiet").Code);
            string exe = Path.Combine(h.InstallDir, "syvidor-trash.exe");
            string json = Path.Combine(h.InstallDir, "com.syvidor.trash.json");
            Assert.True(File.Exists(exe));
            byte[] raw = File.ReadAllBytes(json);
            Assert.Equal((byte)'{', raw[0]);
            var mf = JsonDocument.Parse(raw).RootElement;
            Assert.Equal("com.syvidor.trash", mf.GetProperty("name").GetString());
            Assert.Equal(exe, mf.GetProperty("path").GetString());
            Assert.Equal("stdio", mf.GetProperty("type").GetString());
            Assert.Equal(new[] { "chrome-extension://EXTENSION_ID_1/", "chrome-extension://EXTENSION_ID_2/" },
                mf.GetProperty("allowed_origins").EnumerateArray().Select(e => e.GetString()));
            Assert.Equal("installed " + json, h.Cmd("--status").Out);
        }
    }

    [Fact]
    public void UninstallRemovesAllAndCanRunTwice()
    {
        using (var h = new Host())
        {
            h.Cmd("--install", "--quiet");
            Assert.Equal(0, h.Cmd("--uninstall", "--quiet").Code);
            Assert.Equal("not-installed", h.Cmd("--status").Out);
            Assert.False(File.Exists(Path.Combine(h.InstallDir, "com.syvidor.trash.json")));
            Assert.False(File.Exists(Path.Combine(h.InstallDir, "syvidor-trash.exe")));
            Assert.Equal(0, h.Cmd("--uninstall", "--quiet").Code);
        }
    }

    [Fact]
    public void InstallFailureIsReportedWithExitCode1()
    {
        using (var h = new Host())
        {
            File.WriteAllText(Path.Combine(h.Home, "plain"), "");
            h.Env["XDG_DATA_HOME"] = Path.Combine(h.Home, "plain", "data");
            var r = h.Cmd("--install", "--quiet");
            Assert.Equal(1, r.Code);
            Assert.StartsWith("เกิดข้อผิดพลาด: ", r.Out);
        }
    }
}

public class ServeTests
{
    [Fact]
    public void AnswersEachMessageUntilThePipeCloses()
    {
        using (var h = new Host())
        {
            var r = h.Serve("{\"action\":\"ping\"}", "{\"action\":\"nap\"}", "not json", "{\"action\":\"ping\"}");
            Assert.Equal(0, r.Code);
            Assert.Equal(4, r.Replies.Count);
            Assert.True(r.Replies[0].GetProperty("ok").GetBoolean());
            Assert.Equal("syvidor-trash", r.Replies[0].GetProperty("host").GetString());
            Assert.Equal("1", r.Replies[0].GetProperty("version").GetString());
            Assert.Equal("UNKNOWN_ACTION", r.Replies[1].GetProperty("error").GetString());
            Assert.Equal("BAD_REQUEST", r.Replies[2].GetProperty("error").GetString());
            Assert.True(r.Replies[3].GetProperty("ok").GetBoolean());
        }
    }

    [Fact]
    public void BadFrameLengthEndsWithExitCode1()
    {
        using (var h = new Host())
        {
            foreach (int len in new[] { 0, 8 * 1024 * 1024 + 1 })
            {
                var r = h.Run(System.BitConverter.GetBytes(len), "chrome-extension://EXTENSION_ID_1/");
                Assert.Equal(1, r.Code);
                Assert.Empty(r.Out);
            }
        }
    }
}

public class TrashTests
{
    [Fact]
    public void ChecksEachItemAndAnswersAtMost500()
    {
        using (var h = new Host())
        {
            var items = new object[] {
                new { id = "up", path = Path.Combine(h.Home, "Downloads", "..", "a.mp4") },
                new { id = "uprel", rel = "TVA/../a.mp4" },
                new { id = "missing", path = Path.Combine(h.Home, "missing.mp4") },
                new { id = "folder", path = h.Home }
            }.Concat(Enumerable.Range(0, 500).Select(i => new { id = "i" + i, rel = "TVA/none.mp4" })).ToArray();
            var res = h.Trash(items);
            Assert.Equal(500, res.Count);
            Assert.Equal("refused_outside_root", res["up"]);
            Assert.Equal("refused_outside_root", res["uprel"]);
            Assert.Equal("not_found", res["missing"]);
            Assert.Equal("refused_not_file", res["folder"]);
            Assert.Equal("not_found", res["i495"]);
            Assert.False(res.ContainsKey("i496"));
        }
    }
}
