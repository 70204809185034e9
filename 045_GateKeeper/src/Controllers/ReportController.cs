/*
 * Serves three report pages and the JSON endpoints that feed them: passenger lounge visits one by
 * one, a per-passenger roll-up of those visits, and raw staff card transactions, each limited to a
 * date range. Every endpoint takes a DateFilter whose start and end are "dd.MM.yyyy" strings. It
 * falls back to yesterday through today when either is missing, stretches the end to its last
 * second and queries one shared GateKeeperContext. Any failure, a badly formatted date included,
 * is caught and returned as a SuccessError object instead of the list, so clients must tell the
 * two JSON shapes apart.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using GateKeeper.Filters;
using GateKeeper.Models;
using GateKeeper.Utils;
using GateKeeper.ViewModels;
using GateKeeper.ViewModels.ReportViewModels;

namespace GateKeeper.Controllers
{
    /// <summary>
    /// The attribute applies to every action of this controller, the page actions as well as the
    /// JSON endpoints.
    /// </summary>
    [AuthFilter]
    public class ReportController : BaseController
    {
        /// <summary>
        /// One context per controller instance, shared by all actions and released in Dispose.
        /// </summary>
        private GateKeeperContext db = new GateKeeperContext();

        /// <summary>
        /// The three page actions pass no model; report rows come only from the Get...Report
        /// actions.
        /// </summary>
        public ActionResult PassengerDetail()
        {
            return View("PassengerDetail");
        }
        public ActionResult PassengerSummary()
        {
            return View("PassengerSummary");
        }

        public ActionResult StaffDetail()
        {
            return View("StaffDetail");
        }

        public ActionResult GetPassengerDetailReport(DateFilter filter)
        {
            try
            {
                // If either bound is missing both are replaced, so a lone start or end is ignored;
                // called on any day D the range becomes D-1 through D.
                if (filter.start == null || filter.end == null)
                {
                    var now = DateTime.Now;
                    filter.end = now.ToString("dd.MM.yyyy");
                    filter.start = now.AddDays(-1).ToString("dd.MM.yyyy");
                }

                string baslangicStr = filter.start;
                string bitisStr = filter.end;

                // ParseExact with the invariant culture accepts only two-digit day and month and a
                // four-digit year separated by dots; anything else throws FormatException, which
                // the catch below returns as an error object.
                DateTime baslangic = DateTime.ParseExact(baslangicStr, "dd.MM.yyyy",
                                                System.Globalization.CultureInfo.InvariantCulture);
                DateTime bitis = DateTime.ParseExact(bitisStr, "dd.MM.yyyy",
                                                System.Globalization.CultureInfo.InvariantCulture);
                // Moves the end to 23:59:59 of its day so the <= test covers that whole day, while
                // the start stays at midnight; equal start and end therefore select one full day.
                bitis = bitis.AddHours(23).AddMinutes(59).AddSeconds(59);

                // Filtering and newest-first ordering use the transaction's CreatedDate and run in
                // the database; ToList loads the whole range before mapping.
                var list = db.TicketTransactions
                    .Where(x => x.CreatedDate >= baslangic && x.CreatedDate <= bitis)
                    .OrderByDescending(x => x.CreatedDate).ToList();

                var result = new List<TicketTranscationDetailsViewModel>();
                // Each row reads through x.Ticket and x.Ticket.AccesibleLounge; if either is null
                // the loop throws and the whole request returns the error object.
                foreach (var x in list)
                {
                    result.Add(new TicketTranscationDetailsViewModel
                    {
                        PassengerName = x.Ticket.PassengerName,
                        TicketNumber = x.Ticket.TicketNumber,
                        CreatedDate = x.Ticket.CreatedDate,
                        ExpireLimitInHours = x.Ticket.ExpireLimitInHours,
                        LoungeName = x.Ticket.AccesibleLounge.LoungeName,
                        EntryTime = x.EntryTime,
                        ExitTime = x.ExitTime,
                        FlightNumber = x.Ticket.FlightNumber
                    });
                }

                return Json(result.ToList(), JsonRequestBehavior.AllowGet);
            }
            catch (Exception err)
            {
                // GetBaseException unwraps nested exceptions, so the client sees the innermost
                // message rather than its wrapper.
                return Json(new SuccessError<bool, string>(false, err.GetBaseException().Message), JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Builds the same per-visit rows as GetPassengerDetailReport, then rolls them up by
        /// passenger name, so different passengers with the same name share one summary row.
        /// </summary>
        public ActionResult GetPassengerSummaryReport(DateFilter filter)
        {
            try
            {
                if (filter.start == null || filter.end == null)
                {
                    var now = DateTime.Now;
                    filter.end = now.ToString("dd.MM.yyyy");
                    filter.start = now.AddDays(-1).ToString("dd.MM.yyyy");
                }

                string baslangicStr = filter.start;
                string bitisStr = filter.end;

                DateTime baslangic = DateTime.ParseExact(baslangicStr, "dd.MM.yyyy",
                                                System.Globalization.CultureInfo.InvariantCulture);
                DateTime bitis = DateTime.ParseExact(bitisStr, "dd.MM.yyyy",
                                                System.Globalization.CultureInfo.InvariantCulture);
                bitis = bitis.AddHours(23).AddMinutes(59).AddSeconds(59);

                var list = db.TicketTransactions
                    .Where(x => x.CreatedDate >= baslangic && x.CreatedDate <= bitis)
                    .OrderByDescending(x => x.CreatedDate).ToList();

                var result = new List<TicketTranscationDetailsViewModel>();
                foreach (var x in list)
                {
                    result.Add(new TicketTranscationDetailsViewModel
                    {
                        PassengerName = x.Ticket.PassengerName,
                        TicketNumber = x.Ticket.TicketNumber,
                        CreatedDate = x.Ticket.CreatedDate,
                        ExpireLimitInHours = x.Ticket.ExpireLimitInHours,
                        LoungeName = x.Ticket.AccesibleLounge.LoungeName,
                        EntryTime = x.EntryTime,
                        ExitTime = x.ExitTime,
                    });
                }

                var newList = new List<TicketTranscationSummaryViewModel>();

                // Groups by the exact name string; each group holds at least one row, so Average
                // below never sees an empty sequence.
                var byPassenger = result.Select(x => x.PassengerName).Distinct();
                foreach (var passengerName in byPassenger)
                {
                    var byPassengerList = result.Where(x => x.PassengerName == passengerName).OrderBy(x => x.EntryTime);
                    // TicketCount counts distinct ticket numbers and EntryCount counts visits.
                    // Example: visits of 30 and 90 minutes on one ticket give TicketCount 1,
                    // EntryCount 2, total 2:00:00 and average 1:00:00.
                    newList.Add(new TicketTranscationSummaryViewModel
                    {
                        PassengerName = passengerName,
                        TicketCount = byPassengerList.Select(x => x.TicketNumber).Distinct().Count(),
                        EntryCount = byPassengerList.Count(),
                        TimeSpentTotal = byPassengerList.Select(x => x.TimeSpent).Aggregate(TimeSpan.Zero, (sum, time) => sum + time),
                        TimeSpentAvg = TimeSpan.FromSeconds(byPassengerList.Select(x => x.TimeSpent).Average(ts => ts.TotalSeconds))
                    });
                }

                return Json(newList.ToList(), JsonRequestBehavior.AllowGet);
            }
            catch (Exception err)
            {
                return Json(new SuccessError<bool, string>(false, err.GetBaseException().Message), JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Returns the StaffCardTransactions entities themselves, unmapped and newest first, over
        /// the same date window as the passenger reports.
        /// </summary>
        public ActionResult GetStaffDetailReport(DateFilter filter)
        {
            try
            {
                if (filter.start == null || filter.end == null)
                {
                    var now = DateTime.Now;
                    filter.end = now.ToString("dd.MM.yyyy");
                    filter.start = now.AddDays(-1).ToString("dd.MM.yyyy");
                }

                string baslangicStr = filter.start;
                string bitisStr = filter.end;

                DateTime baslangic = DateTime.ParseExact(baslangicStr, "dd.MM.yyyy",
                                                System.Globalization.CultureInfo.InvariantCulture);
                DateTime bitis = DateTime.ParseExact(bitisStr, "dd.MM.yyyy",
                                                System.Globalization.CultureInfo.InvariantCulture);
                bitis = bitis.AddHours(23).AddMinutes(59).AddSeconds(59);

                var list = db.StaffCardTransactions
                    .Where(x => x.CreatedDate >= baslangic && x.CreatedDate <= bitis)
                    .OrderByDescending(x => x.CreatedDate).ToList();

                return Json(list.ToList(), JsonRequestBehavior.AllowGet);
            }
            catch (Exception err)
            {
                return Json(new SuccessError<bool, string>(false, err.GetBaseException().Message), JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Disposes the shared context together with the controller.
        /// </summary>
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
