using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

// The tests share the data folder and the stand-ins' state, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Keeps the named files of the data folder as they were before a test, and puts them back after it.
sealed class Keep : IDisposable
{
    readonly Dictionary<string, byte[]> saved = new Dictionary<string, byte[]>();

    public Keep(params string[] names)
    {
        foreach (string f in names.Select(n => Path.Combine(Core.DataDir, n)))
            saved[f] = File.Exists(f) ? File.ReadAllBytes(f) : null;
    }

    public void Dispose()
    {
        foreach (var kv in saved)
            if (kv.Value == null) File.Delete(kv.Key); else File.WriteAllBytes(kv.Key, kv.Value);
    }

    // A file of stubs/, found the way the program finds the Windows tools: on PATH.
    public static string Stub(string name)
    {
        return Environment.GetEnvironmentVariable("PATH").Split(':').Select(d => Path.Combine(d, name)).First(File.Exists);
    }
}
