using ModuleShared;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace srcdsModule
{
    public class SRCDSApp : IApplicationWrapper
    {
        private readonly SRCDSConfig config;
        private readonly ILogger log;
        public List<SimpleUser> Users = new List<SimpleUser>();

        public SRCDSApp(SRCDSConfig config, ILogger log)
        {
            this.config = config;
            this.log = log;
        }

        private string InstallPath => Path.Combine(config.SRCDS.SteamCMDPath, config.Module.CurrentApp.ID.ToString());
        private string GamePath => Path.Combine(InstallPath, config.Module.CurrentApp.ID == 90 ? config.Module.CurrentApp.ModName : config.Module.CurrentApp.GameName);
        private string MapCyclePath => Path.Combine(GamePath, "cfg", "mapcycle.txt");

        public void Start() { }

        public void Stop() { }

        public void WriteLine(string line) { }

        public ActionResult RecordDemo(string name)
        {
            return ActionResult.Success;
        }

        public List<string> GetMapCycle()
        {
            return File.Exists(MapCyclePath) ? File.ReadAllLines(MapCyclePath).ToList() : new List<string>();
        }

        public void SaveMapCycle(List<string> mapCycle)
        {
            File.WriteAllLines(MapCyclePath, mapCycle);
        }
    }
}
