/*
 * Launches a dedicated server process from the current config and follows its console output.
 * Start turns the SRCDS and SourceTV fields, the app-specific options and the custom options into
 * a command line, then reads output asynchronously. OnConsoleLine logs each line, keeps Users in
 * step with connect and disconnect messages, and copies finished SourceTV demos. WriteLine feeds
 * the server's redirected standard input, Stop sends quit and waits, and the map cycle methods
 * read and write mapcycle.txt in the game folder. Start must run first for any command to reach
 * the server.
 */
using ModuleShared;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using static srcdsModule.SRCDSConfig;
using static srcdsModule.SRCDSConfig.CSGOGamemodes;

namespace srcdsModule
{
    public class SRCDSApp : IApplicationWrapper
    {
        /// <summary>
        /// Maps each preset mode to its (game_type, game_mode) pair, e.g. Deathmatch gives
        /// +game_type 1 +game_mode 2. Custom has no entry, so Start reads its pair from the
        /// settings instead of indexing here.
        /// </summary>
        private static readonly Dictionary<CSGOGamemodes, (int, int)> CSGOGameTypes = new Dictionary<CSGOGamemodes, (int, int)>
        {
            { ClassicCasual, (0, 0) }, { ClassicCompetitive, (0, 1) }, { Wingman, (0, 2) }, { ArmsRace, (1, 0) }, { Demolition, (1, 1) },
            { Deathmatch, (1, 2) }, { Guardian, (4, 0) }, { CoopStrike, (4, 1) }, { DangerZone, (6, 0) }
        };
        private readonly SRCDSConfig config;
        private readonly ILogger log;
        private Process server;
        /// <summary>
        /// Filled and emptied from the output callback, not from Start or Stop directly.
        /// </summary>
        public List<SimpleUser> Users = new List<SimpleUser>();

        public SRCDSApp(SRCDSConfig config, ILogger log)
        {
            this.config = config;
            this.log = log;
        }

        /// <summary>
        /// E.g. SteamCMDPath root and app 740 give root/740. Reading CurrentApp here throws if no
        /// app matched ServerType.
        /// </summary>
        private string InstallPath => Path.Combine(config.SRCDS.SteamCMDPath, config.Module.CurrentApp.ID.ToString());
        /// <summary>
        /// App 90 takes its ModName as the game folder, and every other app its GameName.
        /// </summary>
        private string GameFolder => config.Module.CurrentApp.ID == 90 ? config.Module.CurrentApp.ModName : config.Module.CurrentApp.GameName;
        private string MapCyclePath => Path.Combine(InstallPath, GameFolder, "cfg", "mapcycle.txt");

        public void Start()
        {
            var s = config.SRCDS;
            var tv = config.SourceTV;
            var id = config.Module.CurrentApp.ID;
            // In tournament mode each Start draws a fresh eight-character hex password in place of
            // ServerPassword, so two launches never share the stored one.
            var password = tv.TournamentMode ? Guid.NewGuid().ToString("N").Substring(0, 8) : s.ServerPassword;
            var args = new List<string> { "-game", GameFolder, "+log", "on" };
            // Null or empty values add nothing, so unset settings leave no parameter. Bools and
            // enums become integers, e.g. true gives "1".
            void Add(string param, object value)
            {
                if (!string.IsNullOrEmpty(value?.ToString()))
                    args.AddRange(new[] { param, value is bool || value is Enum ? Convert.ToInt32(value).ToString() : value.ToString() });
            }
            // Emits SRCDS fields and then SourceTV fields, in reflection order, each only if its
            // WebSetting has a Param. The +sv_password field gets the chosen password, not its
            // stored value.
            foreach (var section in new object[] { s, tv })
            {
                foreach (var field in section.GetType().GetFields())
                {
                    var param = field.GetCustomAttribute<WebSettingAttribute>()?.Param;
                    if (!string.IsNullOrEmpty(param))
                        Add(param, param == "+sv_password" ? password : field.GetValue(section));
                }
            }
            Add("+ip", s.ServerIPBinding);
            Add("+sv_setsteamaccount", s.GSLT);
            // A bare flag with no value, so it bypasses Add.
            if (!s.VAC)
                args.Add("-insecure");
            Add("+rcon_password", s.CustomRCONPassword);
            // Zero or a negative value leaves -tickrate off, while 128 gives "-tickrate 128".
            if (s.TickRate > 0)
                Add("-tickrate", s.TickRate);
            Add("+host_workshop_collection", s.workshop_collection);
            Add("-authkey", s.workshop_auth_key);
            if (id == 4020)
                Add("+gamemode", s.gmod_gamemode);
            // Custom options follow the fixed ones as key, value. A pair with an empty value is
            // dropped entirely.
            foreach (var opt in s.CustomOpts)
                Add(opt.Key, opt.Value);
            if (id == 740)
            {
                // Custom also adds +mapgroup below; every other mode ignores game_type, game_mode
                // and mapgroup.
                var (gameType, gameMode) = s.CSGOGamemode == Custom ? (s.game_type, s.game_mode) : CSGOGameTypes[s.CSGOGamemode];
                Add("+game_type", gameType);
                Add("+game_mode", gameMode);
                if (s.CSGOGamemode == Custom)
                    Add("+mapgroup", s.mapgroup);
            }
            // Appends one line per Start: timestamp, then the connect address and password.
            // TournamentModeOutput must already exist, or AppendAllText throws before the server
            // starts.
            if (tv.TournamentMode)
                File.AppendAllText(Path.Combine(tv.TournamentModeOutput, "tournament.csv"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss},connect {s.ServerIPBinding}:{s.ServerPortBinding}; password {password}\n");

            // Runs hlds_run for app 90 and srcds_run otherwise, under InstallPath/ExecPath, with
            // InstallPath as the working directory. Standard error is not redirected.
            server = new Process { StartInfo = new ProcessStartInfo(Path.GetFullPath(Path.Combine(InstallPath, s.ExecPath, id == 90 ? "hlds_run" : "srcds_run")), args)
                { WorkingDirectory = InstallPath, RedirectStandardInput = true, RedirectStandardOutput = true } };
            // The handler receives null Data once output ends. BeginOutputReadLine is only valid
            // after Start.
            server.OutputDataReceived += (sender, e) => OnConsoleLine(e.Data);
            server.Start();
            server.BeginOutputReadLine();
        }

        private void OnConsoleLine(string line)
        {
            // Null means the output stream closed, so every tracked user is dropped.
            if (line == null)
            {
                Users.Clear();
                return;
            }
            log.Info(line);
            // Matches e.g. "alice<2><STEAM_1:0:1><>" connected. Group 4 is set only for
            // "disconnected", and removal goes by session ID (group 2).
            var player = Regex.Match(line, "\"(.*)<(\\d+)><([^>]*)><[^>]*>\" (dis)?connected");
            if (player.Success && player.Groups[4].Success)
                Users.RemoveAll(u => u.SessionID == player.Groups[2].Value);
            else if (player.Success)
                Users.Add(new SimpleUser { Name = player.Groups[1].Value, SessionID = player.Groups[2].Value, Id = player.Groups[3].Value });
            // The quoted name is taken relative to the game folder and copied under the same name
            // into DemoCopyLocation, overwriting any existing file.
            var demo = Regex.Match(line, "Completed SourceTV demo \"(.*?)\"");
            if (demo.Success && config.SourceTV.AutoCopyDemos)
            {
                try
                {
                    File.Copy(Path.Combine(InstallPath, GameFolder, demo.Groups[1].Value), Path.Combine(config.SourceTV.DemoCopyLocation, demo.Groups[1].Value), true);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    // I/O and permission failures only log, so output handling continues; any
                    // other exception escapes the callback.
                    log.Info($"Could not copy demo: {e.Message}");
                }
            }
        }

        public void Stop()
        {
            // WaitForExit with no timeout also waits for redirected output to drain, so the null
            // line has already cleared Users when Stop returns. Before any Start, server is null
            // and Stop does nothing.
            WriteLine("quit");
            server?.WaitForExit();
        }

        public void WriteLine(string line)
        {
            // Commands are dropped silently when no server is running.
            if (server != null && !server.HasExited)
                server.StandardInput.WriteLine(line);
        }

        public ActionResult RecordDemo(string name)
        {
            // Checks only the config; with no running server the command is dropped but Success is
            // still returned.
            if (!config.SourceTV.EnableSourceTV)
                return ActionResult.FailureReason("SourceTV is not enabled.");
            WriteLine($"tv_record {name}");
            return ActionResult.Success;
        }

        public List<string> GetMapCycle()
        {
            // A missing file gives an empty list rather than an error.
            return File.Exists(MapCyclePath) ? File.ReadAllLines(MapCyclePath).ToList() : new List<string>();
        }

        public void SaveMapCycle(List<string> mapCycle)
        {
            // Throws if the cfg folder does not exist.
            File.WriteAllLines(MapCyclePath, mapCycle);
        }
    }
}
