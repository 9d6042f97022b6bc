using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

// Runs the built syvidor-trash.exe under mono as its own process, the way a user or Chrome runs it,
// with a temporary HOME of its own: Mono keeps its registry under ~/.mono and
// LocalApplicationData under ~/.local/share.
sealed class Host : IDisposable
{
    static readonly string EXE = typeof(Host).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .First(a => a.Key == "Exe").Value;

    public readonly string Home = Directory.CreateTempSubdirectory("syvidor-home-").FullName;
    public readonly Dictionary<string, string> Env = new Dictionary<string, string>();

    public string InstallDir => Path.Combine(Home, ".local", "share", "SYVIDOR", "trash-helper");

    public (int Code, byte[] Out) Run(byte[] input, params string[] args)
    {
        var psi = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true };
        psi.ArgumentList.Add(EXE);
        foreach (string a in args) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = Home;
        psi.Environment["MONO_IOMAP"] = "all";
        psi.Environment.Remove("XDG_DATA_HOME");
        psi.Environment.Remove("XDG_DOWNLOAD_DIR");
        foreach (var e in Env) psi.Environment[e.Key] = e.Value;
        using (var p = Process.Start(psi))
        {
            var outp = new MemoryStream();
            var copy = p.StandardOutput.BaseStream.CopyToAsync(outp);
            // the host may end before it has read everything, e.g. on a bad frame length
            try { p.StandardInput.BaseStream.Write(input); p.StandardInput.Close(); } catch (IOException) { }
            if (!p.WaitForExit(60000)) { p.Kill(); throw new TimeoutException("syvidor-trash did not exit"); }
            copy.Wait();
            return (p.ExitCode, outp.ToArray());
        }
    }

    public (int Code, string Out) Cmd(params string[] args)
    {
        var r = Run(new byte[0], args);
        return (r.Code, Encoding.UTF8.GetString(r.Out).Trim());
    }

    // Chrome's framing: a 4-byte length in native byte order, then the UTF-8 body.
    public static byte[] Frame(string json)
    {
        byte[] body = Encoding.UTF8.GetBytes(json);
        return BitConverter.GetBytes(body.Length).Concat(body).ToArray();
    }

    // Starts the serve loop with the extension's origin, sends the messages and reads every reply.
    public (int Code, List<JsonElement> Replies) Serve(params string[] messages)
    {
        var r = Run(messages.SelectMany(Frame).ToArray(), "chrome-extension://EXTENSION_ID_1/");
        var replies = new List<JsonElement>();
        for (int off = 0; off < r.Out.Length; )
        {
            int len = BitConverter.ToInt32(r.Out, off);
            replies.Add(JsonDocument.Parse(new ReadOnlyMemory<byte>(r.Out, off + 4, len)).RootElement);
            off += 4 + len;
        }
        return (r.Code, replies);
    }

    // One trash request; returns each result's status by its item's id.
    public Dictionary<string, string> Trash(params object[] items)
    {
        var reply = Serve(JsonSerializer.Serialize(new { action = "trash", items })).Replies.Single();
        return reply.GetProperty("results").EnumerateArray()
            .ToDictionary(e => e.GetProperty("id").GetString(), e => e.GetProperty("status").GetString());
    }

    public void Dispose()
    {
        Directory.Delete(Home, true);
    }
}
