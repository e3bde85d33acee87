/*
 * One example host for the whole test run: the mod loads once per process, as under the mod
 * loader, so every job test shares it in one collection that runs alone. Each test starts from an
 * unloaded level with empty hands; the data folder is a fresh temporary one.
 */
using System;
using System.IO;
using System.Text;
using BoneBuilder.Example;
using Xunit;

namespace BoneBuilder.Tests;

public sealed class HostFixture
{
    private static readonly StringWriter log = new();
    public static readonly string Data = Path.Combine(Path.GetTempPath(), "bonebuilder-tests-" + Guid.NewGuid().ToString("N"));
    private static readonly Host host = new(Data, log);

    /// <summary>Plays a script from a clean level and returns what it printed.</summary>
    public string Play(string script)
    {
        host.Execute("release left"); host.Execute("release right");
        foreach (string hand in new[] { "left", "right" }) { host.Execute($"trigger {hand} 0"); host.Execute($"grip {hand} 0"); host.Execute($"b {hand} 0"); }
        host.Execute("unload Workshop");
        host.Execute("wait 1");
        log.GetStringBuilder().Clear();
        host.Run(new StringReader(script));
        return log.ToString();
    }
}

[CollectionDefinition("host", DisableParallelization = true)]
public sealed class HostCollection : ICollectionFixture<HostFixture> { }
