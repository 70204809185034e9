/*
 * Read-only Web API for lounges, open to any origin through CORS: one action lists lounges that
 * are not soft-deleted, the other fetches one by id.
 */
using GateKeeper.Models;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Web.Http.Description;

namespace GateKeeper.Controllers.api
{
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class LoungeController : ApiController
    {
        GateKeeperContext db = new GateKeeperContext();

        // GET: api/Lounge
        public IQueryable<Lounge> GetLounges()
        {
            // Returned as a query, so the filter runs in the database.
            return db.Lounges.Where(x => x.IsDeleted == false);
        }

        // GET: api/Lounge/5
        [ResponseType(typeof(Lounge))]
        public IHttpActionResult GetLounge(int id)
        {
            // Find ignores IsDeleted, so a soft-deleted lounge is still returned here; an unknown
            // id gives 404.
            Lounge lounge = db.Lounges.Find(id);
            if (lounge == null)
            {
                return NotFound();
            }

            return Ok(lounge);
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                db.Dispose();
            }
            base.Dispose(disposing);
        }

    }
}
