/*
 * Exposes a single GET endpoint that returns usage statistics from Manager.Instance.CurrentStats
 * as one eight-value tuple.
 */
using System.Web.Http;
using GateKeeper.Common;
using GateKeeper.Common.UI;

namespace GateKeeper.Core.UI
{
    public class StatsController : ApiController
    {
        [HttpGet]
        public IHttpActionResult GetStats()
        {
            // The first four values are today's counts. The last four add today's figures to the
            // stored totals, so lifetime values include the current day. Minutes are cast to int,
            // which drops any fraction; for example, 12.9 becomes 12.
            return Ok((
                Manager.Instance.CurrentStats.DailyLocks,
                Manager.Instance.CurrentStats.DailyUnlocks,
                Manager.Instance.CurrentStats.DailyKeystrokesSaved,
                (int)Manager.Instance.CurrentStats.DailyTimeSecuredMinutes,
                Manager.Instance.CurrentStats.DailyLocks + Manager.Instance.CurrentStats.TotalLocks,
                Manager.Instance.CurrentStats.DailyUnlocks + Manager.Instance.CurrentStats.TotalUnlocks,
                Manager.Instance.CurrentStats.DailyKeystrokesSaved + Manager.Instance.CurrentStats.TotalKeystrokesSaved,
                (int)(Manager.Instance.CurrentStats.DailyTimeSecuredMinutes + Manager.Instance.CurrentStats.TotalTimeSecuredMinutes)
            ));
        }
    }
}
