/*
 * Serves the ticket admin screen and its JSON calls: a lounge list for the view, tickets created
 * in a date range with the time elapsed since each one's first entry, and actions to fetch, create
 * and update a single ticket. All actions share the controller's one context, which Dispose
 * releases. Create and update reject a ticket number already held by another ticket. Create,
 * update and the list report their failures as JSON with success false rather than as an HTTP
 * error status.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using GateKeeper.Filters;
using GateKeeper.Models;
using GateKeeper.Utils;

namespace GateKeeper.Controllers
{
    [AuthFilter]
    public class TicketController : BaseController
    {
        /// <summary>
        /// One context per controller instance, shared by every action and released in Dispose.
        /// </summary>
        GateKeeperContext db = new GateKeeperContext();

        public ActionResult Index()
        {
            // Only lounges not soft-deleted, sorted by name, are handed to the view.
            ViewBag.LoungeList = db.Lounges.Where(x => x.IsDeleted == false).OrderBy(x => x.LoungeName).ToList();
            return View();
        }

        [HttpGet]
        public ActionResult GetList(DateFilter filter)
        {
            try
            {
                // If either bound is missing, both are replaced, giving a window from yesterday to
                // today in the same dd.MM.yyyy form the parser below expects.
                if (filter.start == null || filter.end == null)
                {
                    var now = DateTime.Now;
                    filter.end = now.ToString("dd.MM.yyyy");
                    filter.start = now.AddDays(-1).ToString("dd.MM.yyyy");
                }

                var startD = filter.start;
                var endD = filter.end;
                // Any other format makes ParseExact throw a FormatException, which the catch below
                // returns as a JSON error.
                var baslangic = DateTime.ParseExact(startD, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
                // The end day is widened to 23:59:59 so that tickets created during that day pass
                // the inclusive comparison below.
                var bitis = DateTime.ParseExact(endD, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture).AddHours(23).AddMinutes(59).AddSeconds(59);

                var tickets = db.Tickets.Where(x => x.CreatedDate >= baslangic && x.CreatedDate <= bitis).OrderByDescending(x => x.CreatedDate).ToList();

                var laounges = db.Lounges.Where(x => x.IsDeleted == false).OrderBy(x => x.LoungeName).ToList();

                foreach (var item in tickets)
                {
                    // The transaction with the lowest Id is taken as the first entry; the result
                    // is null when the ticket has no transactions.
                    var Transaction = item.Transactions.OrderBy(x => x.Id).FirstOrDefault()?.EntryTime;
                    if (Transaction == null)
                    {
                        item.ElapsedTime = "0:00";
                    }
                    else
                    {
                        // Hours come from TotalHours, not the Hours component, so an entry 26
                        // hours 5 minutes ago shows as 26:05 rather than 2:05; minutes are padded
                        // to two digits.
                        var timeSpan = DateTime.Now - Convert.ToDateTime(Transaction);
                        var hour = (int)timeSpan.TotalHours;
                        var minute = timeSpan.Minutes;
                        item.ElapsedTime = $"{hour}:{minute.ToString("00")}";
                    }
                }

                // Nothing is saved here, so ElapsedTime only travels in this response.
                return Json(tickets.ToList(), JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                // GetBaseException reports the innermost exception's message, not the outer
                // wrapper's.
                return Json(new { success = false, Error = ex.GetBaseException().Message }, JsonRequestBehavior.AllowGet);

            }
        }

        public ActionResult Edit(int? id)
        {
            // Returns the stored ticket as JSON, or success false with a message when no ticket
            // has that id.
            Ticket dbItem = db.Tickets.Find(id); if (dbItem == null) { return Json(new { success = false, Error = "Ticket not found." }, JsonRequestBehavior.AllowGet); }
            return Json(new { success = true, Item = dbItem }, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult Edit(Ticket model)
        {
            try
            {
                if (ModelState.IsValid)
                {
                    // Fields are copied onto the tracked entity, so CreatedDate and anything not
                    // listed below keep their stored values.
                    var dbItem = db.Tickets.Find(model.Id);

                    if (dbItem == null)
                        return Json(new { success = false, error = "Ticket not found." });

                    // The duplicate check skips this ticket's own row, so saving with an unchanged
                    // number passes; soft-deleted tickets still count as duplicates.
                    var aynisi = db.Tickets.FirstOrDefault(u => u.TicketNumber == model.TicketNumber && u.Id != model.Id);
                    if (aynisi != null)
                    {
                        return Json(new { success = false, error = "Ticket already exists with another id." });
                    }

                    dbItem.PassengerName = model.PassengerName;
                    dbItem.TicketNumber = model.TicketNumber;
                    dbItem.IsDeleted = model.IsDeleted;
                    dbItem.UpdatedDate = DateTime.Now;
                    dbItem.AccesibleLoungeId = model.AccesibleLoungeId;
                    dbItem.ExpireLimitInHours = model.ExpireLimitInHours;
                    dbItem.FlightNumber = model.FlightNumber;


                    db.SaveChanges();
                    // Success text is sent under the error key, the same key used for failure
                    // messages.
                    return Json(new { success = true, error = "Ticket updated successfully." });
                }
                else
                {
                    // Model-state errors map each field name to its array of messages and go under
                    // errors, plural, unlike the single error string of the other failures.
                    var s = ModelState.ToDictionary(x => x.Key, x => x.Value.Errors.Select(y => y.ErrorMessage).ToArray());
                    return Json(new { success = false, errors = s });
                }
            }
            catch (System.Data.Entity.Validation.DbEntityValidationException dbEx)
            {
                // Every property error is joined as Property:Message followed by a newline into
                // one string.
                String z = "";
                foreach (var validationErrors in dbEx.EntityValidationErrors)
                {
                    foreach (var validationError in validationErrors.ValidationErrors)
                    {
                        z += string.Format("{0}:{1}{2}", validationError.PropertyName, validationError.ErrorMessage, Environment.NewLine);
                    }
                }
                return Json(new { success = false, error = z });
            }
            catch (Exception exc)
            {
                return Json(new { success = false, error = exc.GetBaseException().Message });
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult Create(Ticket model)
        {
            try
            {
                if (ModelState.IsValid)
                {
                    // There is no IsDeleted filter, so a number held by a soft-deleted ticket also
                    // blocks creation.
                    var aynisi = db.Tickets.FirstOrDefault(u => u.TicketNumber == model.TicketNumber);
                    if (aynisi != null)
                    {
                        return Json(new { success = false, error = "Ticket with this ticket number already exists." });
                    }

                    DateTime now = DateTime.Now;
                    // Only these fields come from the post; IsDeleted is forced false and both
                    // timestamps share one DateTime.Now.
                    var i = new Ticket
                    {
                        PassengerName = model.PassengerName,
                        TicketNumber = model.TicketNumber,
                        CreatedDate = now,
                        UpdatedDate = now,
                        IsDeleted = false,
                        AccesibleLoungeId = model.AccesibleLoungeId,
                        ExpireLimitInHours = model.ExpireLimitInHours,
                        FlightNumber = model.FlightNumber
                    };

                    db.Tickets.Add(i);
                    db.SaveChanges();

                    return Json(new { success = true, error = "Ticket created successfully." });
                }
                else
                {
                    var s = ModelState.ToDictionary(x => x.Key, x => x.Value.Errors.Select(y => y.ErrorMessage).ToArray());
                    return Json(new { success = false, errors = s });
                }
            }
            catch (System.Data.Entity.Validation.DbEntityValidationException dbEx)
            {
                String z = "";
                foreach (var validationErrors in dbEx.EntityValidationErrors)
                {
                    foreach (var validationError in validationErrors.ValidationErrors)
                    {
                        z += string.Format("{0}:{1}{2}", validationError.PropertyName, validationError.ErrorMessage, Environment.NewLine);
                    }
                }
                return Json(new { success = false, error = z });
            }
            catch (Exception exc)
            {
                return Json(new { success = false, error = exc.GetBaseException().Message });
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
