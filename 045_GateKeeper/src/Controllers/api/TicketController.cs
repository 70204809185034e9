/*
 * Decides whether a scanned boarding pass may pass a lounge gate. It parses the barcode, builds a
 * ticket key from the first leg, and finds an active ticket assigned to that lounge. An outside
 * device closes the open visit by stamping its exit time. An inside device opens a visit when
 * there is none yet, or when the last one is closed and still within the time limit. Scans that
 * repeat the current state are refused unless the lounge allows repeated in and out.
 */
using GateKeeper.BCBPSharp;
using GateKeeper.Models;
using GateKeeper.ViewModels;
using System;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Web.Http.Description;

namespace GateKeeper.Controllers.api
{
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class TicketController : ApiController
    {
        GateKeeperContext db = new GateKeeperContext();

        [HttpPost]
        public IHttpActionResult GetTicket(BoardingPassPayloadViewModel payload)
        {
            try
            {
                // If parsing throws a FormatException, it is answered below as Invalid Barcode.
                BarcodedBoardingPass result = BCBPParser.Parse(payload.Barcode);
                var operaname = result.data.passengerName;
                // Only the first leg is used; with no legs every key part is null.
                var leg = result.data.Legs.FirstOrDefault();
                var havayoluNumaras = leg?.airlineNumericCode;
                var seriNo = leg?.serialNumber;
                var ucusKodu = leg?.flightNumber;
                var pnrKodu = leg?.operatingCarrierPNR;
                var totalLugageCount = leg?.checkInSequenceNumber;
                // The key is flight number, operating carrier PNR and check-in sequence number
                // combined in that order, and it must equal the stored TicketNumber.
                var ticketNumber = ucusKodu + pnrKodu + totalLugageCount;
                string loungeStr = payload.LoungeId.ToString();
                // The ticket must be active and assigned to this exact lounge.
                Ticket ticket = db.Tickets.FirstOrDefault(x => x.IsDeleted == false && x.TicketNumber == ticketNumber && x.AccesibleLoungeId == payload.LoungeId);
                if (ticket == null)
                {
                    return NotFound();
                }

                var loungeById = db.Lounges.FirstOrDefault(x=>x.Id == payload.LoungeId);
                var transactionsOfThisTicket = db.TicketTransactions.Where(x => x.IsDeleted == false && x.TicketId == ticket.Id).ToList();
                // The first visit starts the time limit; the last shows the current state, open
                // while its ExitTime is null.
                var firstTransaction = transactionsOfThisTicket.OrderBy(x => x.Id).FirstOrDefault();
                var lastTransaction = transactionsOfThisTicket.OrderByDescending(x => x.Id).FirstOrDefault();
           
                if (payload.DeviceLocationId == (int)CardDeviceLocationTypes.OutSide)
                {
                    // No visit, or a closed last visit, means the passenger is already outside; if
                    // the lounge allows repeat in and out, the scan just succeeds without a
                    // record.
                    if (lastTransaction == null || lastTransaction.ExitTime.HasValue)
                    {
                        if (loungeById.AllowGetInAndGetOut == false)
                        {
                            return BadRequest("Scanned boarding pass is already outside.");
                        }

                    }
                    else
                    {
                        lastTransaction.ExitTime = DateTime.Now;
                        db.SaveChanges();
                    }
                }
                else if (payload.DeviceLocationId == (int)CardDeviceLocationTypes.InSide)
                {
                    if (transactionsOfThisTicket.Count() == 0)
                    {
                        var tt = new TicketTransaction
                        {
                            TicketId = ticket.Id
                        };
                        db.TicketTransactions.Add(tt);
                        db.SaveChanges();
                    }
                    else if (lastTransaction.ExitTime.HasValue)
                    {
                        // The limit runs from the first entry, not the latest: a first entry at
                        // 10:00 with a 3-hour limit refuses re-entry after 13:00.
                        DateTime lastTime = firstTransaction.EntryTime.AddHours(ticket.ExpireLimitInHours);
                        if (lastTime < DateTime.Now)
                        {
                            return BadRequest("Time Limit Exceeded.");
                        }
                        else
                        {
                            var tt = new TicketTransaction
                            {
                                TicketId = ticket.Id
                            };
                            db.TicketTransactions.Add(tt);
                            db.SaveChanges();
                        }
                    }
                    else if (loungeById.AllowGetInAndGetOut == false)
                    {
                        // The passenger is still inside; when the lounge allows repeats, the
                        // ticket is returned and no new visit is added.
                        return BadRequest("Scanned boarding pass is already inside.");
                    }

                }

                // Any other device location falls through both branches and returns the ticket
                // unchanged.
                return Ok(ticket);
            }
            catch (FormatException)
            {
                return BadRequest("Invalid Barcode");
            }
            catch (SqlException)
            {
                // Database failures are reported with a fixed message instead of the SQL error
                // text.
                return BadRequest("Sql connection error.");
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
