/*
 * Builds the config, the server wrapper and the web methods around one shared config, and keeps
 * the selected SteamCMD app in step with the configured server type.
 */
using ModuleShared;
using steamcmdplugin;
using System.Linq;

namespace srcdsModule
{
    public class ModuleMain
    {
        public readonly Steamcmdhelper steamcmd = new Steamcmdhelper();
        public readonly SRCDSConfig Config;
        public readonly SRCDSApp App;
        public readonly WebMethods Methods;

        public ModuleMain(ILogger log, IRunningTasksManager taskManager)
        {
            Config = new SRCDSConfig { Module = this };
            Config.SettingModified += SettingModified;
            // Runs the lookup once before App exists, so CurrentApp already matches the default
            // ServerType; later, every Set re-runs it, whatever the setting's name.
            SettingModified(null);
            App = new SRCDSApp(Config, log);
            Methods = new WebMethods(taskManager, log, App);
        }

        public Steamcmdhelper.AppInfo CurrentApp => steamcmd.CurrentApp;

        private void SettingModified(string name)
        {
            // If no app's Server equals ServerType, CurrentApp becomes null, and every path built
            // from CurrentApp.ID then throws.
            steamcmd.CurrentApp = steamcmd.AppData.FirstOrDefault(a => a.Server == Config.SRCDS.ServerType);
        }
    }
}
