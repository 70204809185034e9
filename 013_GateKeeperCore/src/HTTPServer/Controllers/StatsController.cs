/*
 * Returns today's lock, unlock, keystroke and secured-minute counters followed by the same four as
 * running totals, where each total is the daily value added to the stored total.
 */
using GateKeeper.Common;
using GateKeeper.Core.Util;
using Newtonsoft.Json;
using System.Web.Http;

namespace GateKeeper.Core.HTTPServer.Controllers
{
    public class StatsController : ApiController
    {
        [HttpGet]
        public IHttpActionResult GetStats()
        {
            // Secured minutes are cast to int, dropping fractions; for the totals the daily and
            // stored minutes are added before the cast.
            return Ok(new w<int,int,int,int,int,int,int,int>(
                Manager.Instance.CurrentStats.DailyLocks,
                Manager.Instance.CurrentStats.DailyUnlocks,
                Manager.Instance.CurrentStats.DailyKeystrokesSaved,
                (int)Manager.Instance.CurrentStats.DailyTimeSecuredMinutes,
                Manager.Instance.CurrentStats.DailyLocks + Manager.Instance.CurrentStats.TotalLocks,
                Manager.Instance.CurrentStats.DailyUnlocks + Manager.Instance.CurrentStats.TotalUnlocks,
                Manager.Instance.CurrentStats.DailyKeystrokesSaved + Manager.Instance.CurrentStats.TotalKeystrokesSaved,
                (int)(Manager.Instance.CurrentStats.DailyTimeSecuredMinutes + Manager.Instance.CurrentStats.TotalTimeSecuredMinutes)));
        }

    }
}
