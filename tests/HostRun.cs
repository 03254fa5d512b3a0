using System;
using System.Diagnostics;
using System.IO;

namespace ForgeOrdnance.Tests;

/// <summary>Starts the plug-in through the stand-in host, in its own process so every run starts fresh.</summary>
internal static class HostRun
{
    /// <summary>Writes the content files (name, text) into a fresh ForgeOrdnance content folder, plays the
    /// script's lines and returns everything the run printed.</summary>
    internal static string Play(string script, params (string Name, string Text)[] content) =>
        Play(script, Fresh(), content);

    /// <summary>The same in a given folder, so a second run can read what the first one saved.</summary>
    internal static string Play(string script, string folder, params (string Name, string Text)[] content)
    {
        string definitions = Path.Combine(folder, "content", "ForgeOrdnance");
        Directory.CreateDirectory(definitions);
        foreach (var (name, text) in content) File.WriteAllText(Path.Combine(definitions, name), text);
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"),
                     "--root", Path.Combine(folder, "BepInEx"), "--content", Path.Combine(folder, "content") })
            start.ArgumentList.Add(arg);
        using Process process = Process.Start(start)!;
        process.StandardInput.Write(script.Replace("\r", ""));
        process.StandardInput.Close();
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output + error.Result;
    }

    internal static string Fresh()
    {
        string folder = Path.Combine(Path.GetTempPath(), "forge-ordnance-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>One call-in definition of a payload type, entered by the single code Up.</summary>
    internal static string CallIn(string prefix, string category, string type, string id, string payload) =>
        $"{{\"Id\":\"{prefix}.{id}\",\"Name\":\"{id}\",\"Category\":\"{category}\",\"Code\":[\"Up\"],\"Uses\":1," +
        $"\"Cooldown\":0,\"CallInDelay\":1,\"Payload\":{{\"Type\":\"{type}\",{payload}}}}}";

    internal static int Count(string text, string part) => text.Split(part).Length - 1;

    /// <summary>The example call-in that the README's start uses.</summary>
    internal static (string, string) Example =>
        ("example.forge", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Example", "example.forge")));
}
