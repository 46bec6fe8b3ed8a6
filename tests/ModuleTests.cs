using ModuleShared;
using srcdsModule;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class ModuleTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory().FullName;
    private readonly Logger log = new Logger();
    private readonly ModuleMain module;

    public ModuleTests()
    {
        module = new ModuleMain(log, null);
        module.Config.Set("SRCDS.SteamCMDPath", root);
    }

    public void Dispose()
    {
        Directory.Delete(root, true);
    }

    private void Touch(string path)
    {
        path = Path.Combine(root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "");
    }

    [Fact]
    public void MapCycleIsEditedThroughWebMethods()
    {
        var mapCycle = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "232250/tf/cfg")).FullName, "mapcycle.txt");
        Assert.Empty(module.Methods.GetMapCycle());
        module.Methods.ReplaceMapList(new[] { "a", "b", "c" });
        module.Methods.MoveMapEntry(0, 2);
        module.Methods.InsertMapEntry("d");
        module.Methods.RemoveMapEntry(0);
        Assert.Equal(new[] { "c", "a", "d" }, File.ReadAllLines(mapCycle));
        Assert.Equal(new[] { "c", "a", "d" }, module.Methods.GetMapCycle());
    }

    [Fact]
    public void SettingsListsFollowTheServerType()
    {
        foreach (var map in new[] { "tf/maps/ctf_2fort.bsp", "tf/maps/cp_dustbowl.bsp.bz2", "tf/maps/readme.txt", "tf/maps/graphs/ctf_2fort.ain",
            "tf/maps/graphs/pl_upward.ain", "steamapps/workshop/content/440/1/koth_ws.bsp", "steamapps/workshop/content/730/1/de_ws.bsp" })
            Touch("232250/" + map);
        Touch("90/cstrike/maps/de_dust2.bsp");
        Assert.Equal(new[] { "Counter-Strike 1.6 Dedicated Server", "Counter-Strike: Global Offensive Dedicated Server", "Garry's Mod Dedicated Server",
            "Team Fortress 2 Dedicated Server" }, SRCDSConfig.GetServerList(module.Config, module.App));
        Assert.Equal(new[] { "cp_dustbowl", "ctf_2fort", "koth_ws", "pl_upward" }, SRCDSConfig.GetMapList(module.Config, module.App).OrderBy(m => m));
        module.Config.Set("SRCDS.ServerType", "Counter-Strike 1.6 Dedicated Server");
        Assert.Equal(new[] { "de_dust2" }, SRCDSConfig.GetMapList(module.Config, module.App));
    }

    private class Logger : ILogger
    {
        public List<string> Lines = new List<string>();

        public void Info(string message)
        {
            lock (Lines)
                Lines.Add(message);
        }
    }
}
