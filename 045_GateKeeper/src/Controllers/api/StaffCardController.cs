/*
 * Checks a staff card scanned at a lounge device. It finds an active card with that tag id whose
 * lounge list includes the lounge, records a transaction for the scan and returns the card. No
 * match gives 404, and any exception gives 400 with its message.
 */
using GateKeeper.Models;
using GateKeeper.ViewModels;
using System;
using System.Data.Entity;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Web.Http.Description;

namespace GateKeeper.Controllers.api
{
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class StaffCardController : ApiController
    {
        GateKeeperContext db = new GateKeeperContext();

        [ResponseType(typeof(StaffCard))]
        [HttpPost]
        public IHttpActionResult GetStaff(StaffCardPayloadViewModel payload)
        {
            try
            {
                // Commas around both sides make only whole ids match: lounge 3 matches ,3,7, but
                // not ,13,23, even though 13 contains a 3.
                var loungeStr = "," + payload.LoungeId + ",";
                StaffCard staffCard = db.StaffCards.FirstOrDefault(x => x.IsDeleted == false && x.CardKey == payload.TagUid && ("," + x.SelectedLoungeIDs + ",").Contains(loungeStr));
                if (staffCard == null)
                {
                    return NotFound();
                }


                // Only the card, lounge and device location are set on the record.
                var transaction = new StaffCardTransaction
                {
                    StaffCardId = staffCard.Id,
                    LoungeId = payload.LoungeId,
                    DeviceLocationId = payload.DeviceLocationId
                };

                db.StaffCardTransactions.Add(transaction);
                db.SaveChanges();
                return Ok(staffCard);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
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
