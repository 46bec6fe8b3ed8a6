/*
 * Holds the settings for a Source dedicated server module, split into a server section and a
 * SourceTV section. The attributes on their public fields expose those fields as web settings,
 * startup arguments and provisioning values. The static methods GetServerList and GetMapList are
 * named by StringSelectionSource attributes and get this config as their context object. They read
 * the module's steamcmd app data and the install folders to fill the server-type and map choices,
 * so Module must be assigned before either is called.
 */
using ModuleShared;
using steamcmdplugin;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace srcdsModule
{
    public class SRCDSConfig : SettingStore
    {
        /// <summary>
        /// Each member has an explicit numeric value: AllowAll is -1, outside the 0 to 2 run of the
        /// others. Each member carries a display label for the web settings.
        /// </summary>
        public enum Purity
        {
            [EnumDisplayName("Don't verify content")]
            NoVerify = 0,
            [EnumDisplayName("Default and whitelisted content")]
            WhiteListed_Content = 1,
            [EnumDisplayName("Default content only")]
            Force_Default = 2,
            [EnumDisplayName("Allow any content")]
            AllowAll = -1
        }

        /// <summary>
        /// Custom is the preset that the game_type, game_mode and mapgroup settings' descriptions
        /// refer to.
        /// </summary>
        public enum CSGOGamemodes
        {
            ClassicCompetitive,
            ClassicCasual,
            ArmsRace,
            DangerZone,
            Demolition,
            Deathmatch,
            Wingman,
            Guardian,
            CoopStrike,
            Custom
        }

        [Description("Source Server Settings")]
        public class SRCDSSettings : SettingSectionStore
        {
            /// <summary>
            /// The choices come from SelectionSources.IPSelectionSource, and the setting is linked
            /// to ServerPortBinding. It is provisioned as the game address with a connect format
            /// string whose {0} takes the address.
            /// </summary>
            [StringSelectionSource(typeof(SelectionSources), "IPSelectionSource", false, false)]
            [WebSetting("Server IP Address", "Which IP address the SRCDS server should listen on.", false, "", SettingType.IPAddress)]
            [RelatedSetting("ServerPortBinding")]
            [ProvisionSetting("IP Binding", SettingType.IPAddress, null, "Game Address", "steam://connect/{0}")]
            public string ServerIPBinding;

            /// <summary>
            /// Passed as "-port", unlike most settings here, which use "+" console arguments. The
            /// default of 27015 matches the provisioning default.
            /// </summary>
            [WebSetting("Server Port", "Which port the SRCDS server should listen on.", false, "-port", SettingType.UDPPort, "", false, "", "UDP", "", "")]
            [RelatedSetting("ServerIPBinding")]
            [ProvisionSetting("Server Port", SettingType.UDPPort, 27015, null, null)]
            public int ServerPortBinding = 27015;

            /// <summary>
            /// Kept encrypted in storage, like ServerPassword and workshop_auth_key.
            /// </summary>
            [WebSetting("Game Server Account Token (GSLT)", "Required for some games to be connected to via the internet. [Click Here](https://steamcommunity.com/dev/managegameservers) to obtain a token.", false, "", SettingType.Password)]
            [StoreEncrypted(false)]
            public string GSLT = "";

            [WebSetting("Valve Anti Cheat (VAC)", "Protects the server against cheaters.")]
            public bool VAC = true;

            [WebSetting("Server Purity", "How the server should verify the content of clients (sv_pure setting)", false, "+sv_pure")]
            public Purity ServerPurity = Purity.WhiteListed_Content;

            [WebSetting("Server Password", "Password that clients must supply to join the server (blank for no password)", false, "+sv_password", "")]
            [StoreEncrypted(false)]
            public string ServerPassword = "";

            /// <summary>
            /// Marked Insecure and given no StoreEncrypted attribute, unlike the other password
            /// fields.
            /// </summary>
            [WebSetting("Custom RCON Password", "If you need a known, static RCON password.", false, "", SettingType.UserPassword)]
            [Insecure]
            public string CustomRCONPassword = "";

            [WebSetting("Server Name", "The name of the server as it appears in the server list", false, "+hostname")]
            public string ServerName = "Source Dedicated Server - Powered by AMP";

            [WebSetting("Max players", "How many people do you want to allow on the server?", false, "+maxplayers", "", "", false, "", "players")]
            [ProvisionSetting("Maximum Players", null, 8, null, null)]
            public int Players = 8;

            /// <summary>
            /// Per its description, 0 keeps the server's own default tick rate. It has no argument
            /// name in its WebSetting.
            /// </summary>
            [WebSetting("Tick Rate", "How many ticks-per-second the server should run at. A value of '0' leaves it at the server default", false, "", "", "", false, "", "ticks/second")]
            [ProvisionSetting("Tick Rate", null, 0, null, null)]
            public int TickRate = 0;

            /// <summary>
            /// The choices are the Server names that GetServerList returns. The inline action runs
            /// the Core "UpdateApplication" action to download or update the selected game.
            /// </summary>
            [WebSetting("Server type", "The type of game you want to start", false, "")]
            [InlineAction("Core", "UpdateApplication", "Download / Update")]
            [StringSelectionSource(typeof(SRCDSConfig), "GetServerList", false, false)]
            [ProvisionSetting("Game Name", "SteamSRCDSGame", "Team Fortress 2 Dedicated Server", null, null)]
            public string ServerType = "Team Fortress 2 Dedicated Server";

            /// <summary>
            /// A combo box filled by GetMapList. The inline action refreshes that list for the key
            /// srcdsModule.SRCDSSettings.Map.
            /// </summary>
            [WebSetting("Map name", "The map you want to start", false, "+map", SettingType.Combo)]
            [StringSelectionSource(typeof(SRCDSConfig), "GetMapList", false, false)]
            [InlineAction("Core", "RefreshSettingValueList", "Update Maplist", "srcdsModule.SRCDSSettings.Map")]
            public string Map = "";

            [WebSetting("FastDL URL", "URL for a FastDL location where clients can download mods/maps/other data when connecting to the server.", false, "+sv_downloadurl", "", "", false, "https://example.org/myserverdata/")]
            public string FastDLURL = "";

            [WebSetting("Garrys Mod Game Mode", "Which game mode the game should start up with")]
            public string gmod_gamemode = "sandbox";

            [WebSetting("Beta Version", "Which beta version should be downloaded (blank for none)")]
            public string BetaVersion = "";
            #region Dedicated Server Settings

            [WebSetting("Workshop Collection ID", "ID of the collection to use.")]
            public string workshop_collection;

            [WebSetting("Auth Key", "Authentication key for use with Steam Workshop. [Click Here](https://steamcommunity.com/dev/apikey) to obtain a key.", false, "", SettingType.Password)]
            [StoreEncrypted(false)]
            public string workshop_auth_key;

            [WebSetting("CS:GO Gamemode Presets", "What gamemode do you want to run?.")]
            public CSGOGamemodes CSGOGamemode = CSGOGamemodes.Deathmatch;

            [WebSetting("CS:GO Custom Game Type", "Requires use of 'Custom' gamemode preset.")]
            public int game_type = 1;

            [WebSetting("CS:GO Custom Game Mode", "Requires use of 'Custom' gamemode preset.")]
            public int game_mode = 2;

            [WebSetting("CS:GO Custom Map Group", "Requires use of 'Custom' gamemode preset.")]
            public string mapgroup = "mg_allclassic";

            #endregion

            /// <summary>
            /// Has no WebSetting. GetMapList joins this root with the current steamcmd app ID to
            /// find the install folder.
            /// </summary>
            public string SteamCMDPath = "./srcds/";

            /// <summary>
            /// Extra startup options as key/value pairs.
            /// </summary>
            [WebSetting("Custom Options", "Additional startup options to be passed to the server.")]
            public Dictionary<string, string> CustomOpts = new Dictionary<string, string>();

            public string ExecPath = ".";
        }

        [Description("SourceTV Settings")]
        public class SourceTVSettings : SettingSectionStore
        {
            [WebSetting("Enable SourceTV", "Required to record replays", false, "+tv_enable")]
            public bool EnableSourceTV;

            [WebSetting("Auto-record Demos", "Files are given automatic timestamped names", false, "+tv_autorecord")]
            public bool AutoRecord;

            [WebSetting("SourceTV Port", "Which port SourceTV should listen on", false, "+tv_port", SettingType.UDPPort, "", false, "", "UDP")]
            [ProvisionSetting("SourceTV Port", SettingType.UDPPort, 27020, null, null)]
            public int SourceTVPort = 27020;

            /// <summary>
            /// Per its description, 0 turns away remote viewers and leaves local recording only.
            /// </summary>
            [WebSetting("Maximum SourceTV Spectators", "Set to 0 to not allow remote SourceTV viewers and to only record locally", false, "+tv_maxclients", "", "", false, "", "spectators")]
            public int MaxTVClients;

            [WebSetting("Copy demos automatically", "When enabled, any recorded demos will be automatically copied to another location")]
            public bool AutoCopyDemos;

            [WebSetting("Demo copy location", "Where copied demos should be stored when Copy Demos Automatically is enabled")]
            public string DemoCopyLocation= "";

            /// <summary>
            /// Per its description, each start gets a random password, and a CSV connect line is
            /// written to TournamentModeOutput.
            /// </summary>
            [WebSetting("Tournament Mode", "Generates a random server password each start, and logs a connect command in CSV format to a file.")]
            public bool TournamentMode;

            [WebSetting("Tournament Output Directory", "Directory to store tournament mode data in")]
            public string TournamentModeOutput = "";
        }

        /// <summary>
        /// GetMapList and GetServerList dereference this without a null check, so it must be set
        /// first.
        /// </summary>
        public ModuleMain Module { get; set; }
        public SRCDSSettings SRCDS = new SRCDSSettings();
        public SourceTVSettings SourceTV = new SourceTVSettings();

        /// <summary>
        /// Strips one extension, and a second one when the name ends in ".bz2" (checked
        /// case-insensitively). For example, "de_dust2.bsp.bz2" becomes "de_dust2.bsp" and then
        /// "de_dust2", while "cp_foo.bsp" becomes "cp_foo".
        /// </summary>
        private static string GetMapName(string input)
        {
            string result = System.IO.Path.GetFileNameWithoutExtension(input);

            if (input.ToLower().EndsWith(".bz2"))
            {
                result = System.IO.Path.GetFileNameWithoutExtension(result);
            }

            return result;
        }

        /// <summary>
        /// Builds the map choices from three folders in turn: maps, maps/graphs, and the workshop
        /// content folder. The result is an empty list if the current app has no game name.
        /// </summary>
        public static List<string> GetMapList(object context, IApplicationWrapper app)
        {
            SRCDSConfig config = (SRCDSConfig)context;

            // The install folder is keyed by steamcmd's CurrentApp ID. The folder names below come
            // from Module.CurrentApp.
            var installPath = System.IO.Path.Combine(config.SRCDS.SteamCMDPath, config.Module.steamcmd.CurrentApp.ID.ToString());
            var maps = new List<string>();
            Steamcmdhelper.AppInfo currApp = config.Module.CurrentApp;
            // Returns before touching the disk when there is no current app or its GameName is
            // empty.
            if (string.IsNullOrEmpty(currApp?.GameName))
                return maps;
            // For app ID 90 the mod name is used as the game folder, and for every other app the
            // game name is used.
            var gameFolder = currApp.ID == 90 ? currApp.ModName : currApp.GameName;
            var path = System.IO.Path.Combine(installPath, gameFolder, "maps");
            // Takes .bsp and .bz2 files, matching the extension case-insensitively. Nothing is
            // deduplicated here, so "x.bsp" and "x.bsp.bz2" both add "x".
            if (System.IO.Directory.Exists(path))
                maps = new System.IO.DirectoryInfo(path).GetFiles().Where(f => f.Extension.ToLower() == ".bsp" || f.Extension.ToLower() == ".bz2").Select(f => GetMapName(f.FullName)).ToList();

            // The graphs folder sits under maps. The .ain and .bz2 names found there are added
            // only if they are not already in the list, which guards only against repeats of names
            // already gathered.
            path = System.IO.Path.Combine(path, "graphs");
            if (System.IO.Directory.Exists(path))
            {
                var graphMaps = new System.IO.DirectoryInfo(path).GetFiles().Where(f => f.Extension.ToLower() == ".ain" || f.Extension.ToLower() == ".bz2")
                    .Select(f => GetMapName(f.FullName)).Where(r => !maps.Contains(r)).ToList();
                maps.AddRange(graphMaps);
            }

            // Workshop content is looked up by the app's ClientAppID. Files are read one subfolder
            // deep, and the names are appended without any duplicate check.
            path = System.IO.Path.Combine(installPath, "steamapps", "workshop", "content", currApp.ClientAppID.ToString());
            if (System.IO.Directory.Exists(path))
            {
                var workshopMaps = new System.IO.DirectoryInfo(path).GetDirectories().SelectMany(d => d.GetFiles())
                    .Where(f => f.Extension.ToLower() == ".bsp" || f.Extension.ToLower() == ".bz2")
                    .Select(f => GetMapName(f.FullName)).ToList();
                maps.AddRange(workshopMaps);
            }

            return maps;
        }

        /// <summary>
        /// Lists the Server name of every steamcmd app entry flagged Srcds, sorted with the default
        /// string comparer. If context is not an SRCDSConfig, the "as" cast yields null and the
        /// call throws.
        /// </summary>
        public static List<string> GetServerList(object context, IApplicationWrapper app)
        {
            return (context as SRCDSConfig).Module.steamcmd.AppData
                .Where(ad => ad.Srcds)
                .Select(ad => ad.Server).OrderBy(n => n).ToList();
        }
    }
}
