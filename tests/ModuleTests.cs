/*
 * Exercises the module against a fresh temporary directory used as the SteamCMD path. xUnit builds
 * a new instance per test, so each test gets its own root, module and log. Start applies settings,
 * creates InstallPath/GameName and copies a srcds_run script from the test output folder before
 * launching; the assertions then read the lines that script produces through the logger. Dispose
 * stops any running server and deletes the root.
 */
using ModuleShared;
using srcdsModule;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

public class ModuleTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory().FullName;
    private readonly Logger log = new Logger();
    private readonly ModuleMain module;

    public ModuleTests()
    {
        // The task manager is null; WebMethods receives it as is.
        module = new ModuleMain(log, null);
        // Makes InstallPath resolve to root/<app ID>.
        module.Config.Set("SRCDS.SteamCMDPath=" + root);
    }

    public void Dispose()
    {
        module.App.Stop();
        Directory.Delete(root, true);
    }

    private void Start(params string[] settings)
    {
        foreach (var setting in settings)
            module.Config.Set(setting);
        // Uses GameName, so this layout suits every app except 90. The copy overwrites, so Start
        // can run again.
        var installPath = Directory.CreateDirectory(Path.Combine(root, module.CurrentApp.ID.ToString(), module.CurrentApp.GameName)).Parent.FullName;
        File.Copy(Path.Combine(AppContext.BaseDirectory, "srcds_run"), Path.Combine(installPath, "srcds_run"), true);
        module.App.Start();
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
        // The default server type puts the map cycle under 232250/tf/cfg. The expected result
        // traces a,b,c to b,c,a after the move, b,c,a,d after the insert, and c,a,d after removing
        // entry 0.
        var mapCycle = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "232250/tf/cfg")).FullName, "mapcycle.txt");
        Assert.Empty(module.Methods.GetMapCycle());
        module.Methods.ReplaceMapList(new[] { "a", "b", "c" });
        module.Methods.MoveMapEntry(0, 2);
        module.Methods.InsertMapEntry("d");
        module.Methods.RemoveMapEntry(0);
        Assert.Equal(new[] { "c", "a", "d" }, File.ReadAllLines(mapCycle));
    }

    [Fact]
    public void SettingsListsFollowTheServerType()
    {
        // The files include a plain map, a compressed map, a text file, graph files and workshop
        // maps for two client apps. The expected list keeps ctf_2fort once and drops readme and
        // the 730 workshop map.
        foreach (var map in new[] { "tf/maps/ctf_2fort.bsp", "tf/maps/cp_dustbowl.bsp.bz2", "tf/maps/readme.txt", "tf/maps/graphs/ctf_2fort.ain",
            "tf/maps/graphs/pl_upward.ain", "steamapps/workshop/content/440/1/koth_ws.bsp", "steamapps/workshop/content/730/1/de_ws.bsp" })
            Touch("232250/" + map);
        Touch("90/cstrike/maps/de_dust2.bsp");
        // Four names are expected, in alphabetical order; the Rust entry is not among them.
        Assert.Equal(new[] { "Counter-Strike 1.6 Dedicated Server", "Counter-Strike: Global Offensive Dedicated Server", "Garry's Mod Dedicated Server",
            "Team Fortress 2 Dedicated Server" }, SRCDSConfig.GetServerList(module.Config, module.App));
        Assert.Equal(new[] { "cp_dustbowl", "ctf_2fort", "koth_ws", "pl_upward" }, SRCDSConfig.GetMapList(module.Config, module.App).OrderBy(m => m));
        // Changing the type re-selects CurrentApp, so maps now come from 90/cstrike.
        module.Config.Set("SRCDS.ServerType=Counter-Strike 1.6 Dedicated Server");
        Assert.Equal(new[] { "de_dust2" }, SRCDSConfig.GetMapList(module.Config, module.App));
    }

    [Fact]
    public void StartPutsTheSettingsOnTheCommandLine()
    {
        // Traced: VAC false gives -insecure, TickRate 128 gives -tickrate 128, and the default
        // mode gives game_type 1 and game_mode 2.
        Start("SRCDS.ServerType=Counter-Strike: Global Offensive Dedicated Server", "SRCDS.Map=de_dust2", "SRCDS.VAC=false", "SRCDS.TickRate=128",
            "SRCDS.ServerIPBinding=127.0.0.1", "SRCDS.ServerPassword=secret", "SourceTV.TournamentMode=true", "SourceTV.TournamentModeOutput=" + root);
        // A second launch draws a second tournament password.
        module.App.Stop();
        module.App.Start();
        module.App.Stop();
        Assert.StartsWith("srcds_run -game csgo +log on -port 27015 +sv_pure 1 +sv_password ", log.Lines[1]);
        Assert.EndsWith(" +map de_dust2 +tv_enable 0 +tv_autorecord 0 +tv_port 27020 +tv_maxclients 0 +ip 127.0.0.1 -insecure -tickrate 128 +game_type 1 +game_mode 2", log.Lines[1]);
        var passwords = log.Lines.Select(l => Regex.Match(l, "sv_password (\\S+)").Groups[1].Value).ToList();
        // The two passwords differ, and neither is the stored "secret".
        Assert.Equal(2, passwords.Where(p => p != "secret").Distinct().Count());
        // The CSV field after the timestamp matches each launch's password, in launch order.
        Assert.Equal(passwords.Select(p => $"connect 127.0.0.1:27015; password {p}"), File.ReadAllLines(Path.Combine(root, "tournament.csv")).Select(l => l.Split(',')[1]));
    }

    [Fact]
    public void KickAndBanReachThePlayersThatJoined()
    {
        Start();
        // Users must reach two, so each join has to produce a connected line that OnConsoleLine
        // parses.
        module.App.WriteLine("join alice 2 STEAM_1:0:1");
        module.App.WriteLine("join bob 3 STEAM_1:0:2");
        // Polls for up to 5 seconds because Users changes on the output callback thread.
        Assert.True(SpinWait.SpinUntil(() => module.App.Users.Count == 2, 5000));
        module.Methods.KickUserByID("STEAM_1:0:1");
        module.Methods.BanUserByID("STEAM_1:0:2");
        // Skip(3) must hold exactly two lines, so kicking an unknown ID logs nothing.
        module.Methods.KickUserByID("STEAM_1:0:9");
        Assert.True(SpinWait.SpinUntil(() => module.App.Users.Count == 1, 5000));
        Assert.Equal("3", module.App.Users.Single().SessionID);
        module.App.Stop();
        // Empty because Stop waits for end of output, whose null line clears Users.
        Assert.Empty(module.App.Users);
        Assert.Equal(new[] { "\"alice<2><STEAM_1:0:1><>\" disconnected (reason \"Kicked from server\")",
            "\"bob<3><STEAM_1:0:2><>\" was banned \"permanently\" by \"Console\"" }, log.Lines.Skip(3));
    }

    [Fact]
    public void RecordDemoNeedsSourceTVAndCopiesTheDemo()
    {
        // Fails on the config check alone, before any server exists.
        Assert.Equal("SourceTV is not enabled.", module.Methods.RecordDemo("match").Reason);
        Start("SourceTV.EnableSourceTV=true", "SourceTV.AutoCopyDemos=true", "SourceTV.DemoCopyLocation=" + root);
        Assert.True(module.Methods.RecordDemo("match").Status);
        module.App.WriteLine("tv_stoprecord");
        module.App.Stop();
        // The demo named in the completion line is copied into root.
        Assert.True(File.Exists(Path.Combine(root, "match.dem")));
        // A missing target folder makes File.Copy throw an IOException, which is logged as the
        // last line.
        module.Config.Set("SourceTV.DemoCopyLocation=" + Path.Combine(root, "missing"));
        module.App.Start();
        module.Methods.RecordDemo("match");
        module.App.WriteLine("tv_stoprecord");
        module.App.Stop();
        Assert.StartsWith("Could not copy demo: ", log.Lines.Last());
    }

    private class Logger : ILogger
    {
        public List<string> Lines = new List<string>();

        public void Info(string message)
        {
            Lines.Add(message);
        }
    }
}
