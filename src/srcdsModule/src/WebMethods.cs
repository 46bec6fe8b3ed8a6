/*
 * Serves JSON web methods for a running Source server: demo recording, banning or kicking a player
 * by user ID, and editing the map cycle. Each map-cycle method fetches the cycle from the app,
 * changes it, then writes it back with SaveMapCycle. If a step throws, such as on a bad index,
 * nothing is saved.
 */
using System.Collections.Generic;
using System.Linq;
using ModuleShared;

namespace srcdsModule
{
    public class WebMethods : WebMethodsBase
    {
        private readonly IRunningTasksManager taskMgr;
        private readonly ILogger log;
        private readonly SRCDSApp app;

        public WebMethods(IRunningTasksManager taskMgr, ILogger log, SRCDSApp app)
        {
            this.taskMgr = taskMgr;
            this.log = log;
            this.app = app;
        }

        [JSONMethod]
        public ActionResult RecordDemo(string Name)
        {
            return app.RecordDemo(Name);
        }

        [UserAction("Ban player"), JSONMethod]
        public void BanUserByID(string ID)
        {
            // An unknown ID returns silently. The console command uses the user's SessionID, not
            // the Id that was matched.
            var user = app.Users.Where(u => u.Id == ID).FirstOrDefault();
            if (user == null)
                return;
            app.WriteLine($"banid 0 {user.SessionID}");
        }
        [UserAction("Kick player"), JSONMethod]
        public void KickUserByID(string ID)
        {
            var user = app.Users.Where(u => u.Id == ID).FirstOrDefault();
            if (user == null)
                return;
            app.WriteLine($"kickid {user.SessionID}");
        }


        [JSONMethod]
        public List<string> GetMapCycle()
        {
            return app.GetMapCycle();
        }

        [JSONMethod]
        public void ReplaceMapList(string[] MapList)
        {
            // Reuses the list that GetMapCycle returned and refills it, so its order follows
            // MapList exactly. A null MapList makes AddRange throw before anything is saved.
            var mpCycle = app.GetMapCycle();
            mpCycle.Clear();
            mpCycle.AddRange(MapList);
            app.SaveMapCycle(mpCycle);
        }

        [JSONMethod]
        public void MoveMapEntry(int Index, int NewIndex)
        {
            // The entry is removed before it is inserted, so NewIndex counts positions after
            // removal. For example, with [a,b,c], moving 0 to 2 gives [b,c] and then [b,c,a].
            var mpCycle = app.GetMapCycle();
            var map = mpCycle[Index];
            mpCycle.RemoveAt(Index);
            mpCycle.Insert(NewIndex, map);
            app.SaveMapCycle(mpCycle);
        }

        [JSONMethod]
        public void InsertMapEntry(string MapName)
        {
            var mpCycle = app.GetMapCycle();
            // Appends to the end without checking for duplicates.
            mpCycle.Add(MapName);
            app.SaveMapCycle(mpCycle);
        }

        [JSONMethod]
        public void RemoveMapEntry(int Index)
        {
            var mpCycle = app.GetMapCycle();
            mpCycle.RemoveAt(Index);
            app.SaveMapCycle(mpCycle);
        }
    }
}
