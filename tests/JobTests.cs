/*
 * These tests drive the host program end to end through a Host object, covering three areas: the
 * command-line install, uninstall and status commands; the framed stdio message loop; and the
 * trash action, which checks each requested item and moves it. Each test opens its own Host in a
 * using block and sets values in h.Env before making a call. It then reads the exit code, the
 * output text, the parsed replies or the per-id results. Results are keyed by item id, so one
 * request can exercise several refusal rules at once.
 */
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
            // Checking that the first raw byte is '{' rules out a byte-order mark or any other
            // prefix before the JSON text.
            Assert.Equal((byte)'{', raw[0]);
            var mf = JsonDocument.Parse(raw).RootElement;
            Assert.Equal("com.syvidor.trash", mf.GetProperty("name").GetString());
            Assert.Equal(exe, mf.GetProperty("path").GetString());
            Assert.Equal("stdio", mf.GetProperty("type").GetString());
            Assert.Equal(new[] { "chrome-extension://EXTENSION_ID_1/", "chrome-extension://EXTENSION_ID_2/" },
                mf.GetProperty("allowed_origins").EnumerateArray().Select(e => e.GetString()));
            // Status must print exactly "installed " followed by the manifest path, so the program
            // reports the file it found rather than a fixed message.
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
            // Running uninstall a second time, with nothing left to remove, must still exit 0, so
            // absent files do not count as a failure.
            Assert.Equal(0, h.Cmd("--uninstall", "--quiet").Code);
        }
    }

    [Fact]
    public void InstallFailureIsReportedWithExitCode1()
    {
        using (var h = new Host())
        {
            // A plain file named "plain" sits where XDG_DATA_HOME expects a directory, so creating
            // folders beneath it cannot succeed. The install must then exit 1 and print the error
            // prefix instead of crashing.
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
            // The two middle messages each get an error reply, and the loop keeps reading, so the
            // final ping is still answered. Exit code 0 comes from the input simply ending.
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
            // A zero length and one byte past 8 MiB (8388609) must both be refused before any body
            // is read. Only the four length bytes are sent, and Out must stay empty, so no reply
            // frame is written.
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
            // The request holds 4 rule-testing items plus 500 rel items, 504 in all. Only the
            // first 500 are answered: 4 + i0..i495. That is why i495 has a result and i496 does
            // not.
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

    // Files under the HOME's Downloads/TVA are checked through the Windows stand-in.
    static string Put(string dir, string rel)
    {
        // Parent folders are created so that nested rel paths like "backup/a.mp4" work. The "clip"
        // content is what the move test reads back from the trash.
        string f = Path.Combine(dir, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(f));
        File.WriteAllText(f, "clip");
        return f;
    }

    static string Tva(Host h) => Path.Combine(h.Home, "Downloads", "TVA");

    [Fact]
    public void RefusesFilesTheRulesProtect()
    {
        using (var h = new Host())
        {
            string outside = Put(h.Home, "out.mp4");
            // The link lives inside the root but points at a file outside it. The
            // "refused_not_file" result shows that a link is not accepted as a file.
            string link = Path.Combine(Directory.CreateDirectory(Tva(h)).FullName, "link.mp4");
            File.CreateSymbolicLink(link, outside);
            var res = h.Trash(
                new { id = "outside", path = outside },
                new { id = "backup", path = Put(Tva(h), "backup/a.mp4") },
                new { id = "program", path = Put(Tva(h), "syvidor-app/a.mp4") },
                new { id = "json", path = Put(Tva(h), "list.json") },
                new { id = "txt", path = Put(Tva(h), "notes.txt") },
                new { id = "link", path = link });
            Assert.Equal("refused_outside_root", res["outside"]);
            // Backup and program folders and .json files are protected even inside the root. The
            // .json file gets "refused_protected" rather than "refused_type", so the protection
            // check comes before the file-type check, which refuses .txt.
            Assert.Equal("refused_protected", res["backup"]);
            Assert.Equal("refused_protected", res["program"]);
            Assert.Equal("refused_protected", res["json"]);
            Assert.Equal("refused_type", res["txt"]);
            Assert.Equal("refused_not_file", res["link"]);
        }
    }

    [Fact]
    public void RefusesFilesTheBinWouldNotKeep()
    {
        using (var h = new Host())
        {
            string clip = Put(Tva(h), "a.mp4");
            // SYVIDOR_TRASH_SIM sets what the program believes about the drive. "removable" yields
            // "refused_drive", and "maxmb=0" makes even the four-byte file too big. The file must
            // survive both refusals.
            h.Env["SYVIDOR_TRASH_SIM"] = "removable";
            Assert.Equal("refused_drive", h.Trash(new { id = "a", path = clip })["a"]);
            h.Env["SYVIDOR_TRASH_SIM"] = "maxmb=0";
            Assert.Equal("too_big", h.Trash(new { id = "a", path = clip })["a"]);
            Assert.True(File.Exists(clip));
        }
    }

    [Fact]
    public void MovesAGoodFileToTheTrash()
    {
        using (var h = new Host())
        {
            string clip = Put(Tva(h), "clips/a.mp4");
            // The reply is not checked: its confirmation reads the Windows Recycle Bin.
            h.Serve(JsonSerializer.Serialize(new { action = "trash", items = new[] { new { id = "a", path = clip } } }));
            // After the move, the original is gone. Its content sits in Trash/files, and
            // Trash/info/a.mp4.trashinfo records the original path on a "Path=" line.
            Assert.False(File.Exists(clip));
            Assert.Equal("clip", File.ReadAllText(Path.Combine(h.Home, ".local/share/Trash/files/a.mp4")));
            Assert.Contains("Path=" + clip, File.ReadAllText(Path.Combine(h.Home, ".local/share/Trash/info/a.mp4.trashinfo")));
        }
    }
}
