// Stand-in for AMP's SteamCMD plugin (steamcmdplugin), which no registry serves: the Steam dedicated-server apps it knows.
using System.Collections.Generic;

namespace steamcmdplugin
{
    public class Steamcmdhelper
    {
        public class AppInfo
        {
            public int ID;
            public int ClientAppID;
            public string Server;
            public string GameName;
            public string ModName;
            public bool Srcds = true;
        }

        public AppInfo CurrentApp;

        public List<AppInfo> AppData = new List<AppInfo>
        {
            new AppInfo { ID = 232250, ClientAppID = 440, Server = "Team Fortress 2 Dedicated Server", GameName = "tf" },
            new AppInfo { ID = 740, ClientAppID = 730, Server = "Counter-Strike: Global Offensive Dedicated Server", GameName = "csgo" },
            new AppInfo { ID = 4020, ClientAppID = 4000, Server = "Garry's Mod Dedicated Server", GameName = "garrysmod" },
            new AppInfo { ID = 90, ClientAppID = 10, Server = "Counter-Strike 1.6 Dedicated Server", GameName = "valve", ModName = "cstrike" },
            new AppInfo { ID = 258550, ClientAppID = 252490, Server = "Rust Dedicated Server", Srcds = false }
        };
    }
}
