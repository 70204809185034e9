/*
 * Manages staff access cards over JSON: listing them with readable lounge names, loading one for
 * editing, and creating or updating cards. A card keeps its allowed lounges as a comma-separated
 * id string in SelectedLoungeIDs. The write actions build that string from the posted
 * SelectedIDArray, and the read actions turn it back into an array or a list of lounge names.
 * Create and Edit keep CardKey unique across all cards, deleted ones included. They report model,
 * entity-validation and other failures as SuccessError or SuccessErrors objects instead of
 * throwing. All actions share one context that Dispose releases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using GateKeeper.Filters;
using GateKeeper.Models;
using GateKeeper.Utils;
using GateKeeper.ViewModels;

namespace GateKeeper.Controllers
{
    [AuthFilter]
    public class StaffCardController : BaseController
    {
        /// <summary>
        /// One context per controller instance, used by every action and released in Dispose.
        /// </summary>
        private GateKeeperContext db = new GateKeeperContext();

        /// <summary>
        /// Gives the page the non-deleted lounges, sorted by name, through ViewBag.LoungeList.
        /// </summary>
        public ActionResult Index()
        {
            ViewBag.LoungeList = db.Lounges.Where(x => !x.IsDeleted).OrderBy(x => x.LoungeName).ToList();
            return View();
        }

        [HttpGet]
        public ActionResult GetList()
        {
            try
            {
                // lst stays a query: the foreach runs it once and ToList at the end runs it again.
                // With the context's default tracking the second run returns the same card
                // objects, so the names set in the loop reach the JSON; nothing is saved.
                var lst = db.StaffCards.OrderBy(x => x.StaffName);
                var lounges = db.Lounges.Where(x => !x.IsDeleted).OrderBy(x => x.LoungeName).ToList();

                foreach (var item in lst)
                {
                    if (!string.IsNullOrEmpty(item.SelectedLoungeIDs))
                    {
                        string[] stringIDs = item.SelectedLoungeIDs.Split(',');
                        // Pieces that are not integers are dropped. Example: "3,x,7" with lounge 7
                        // deleted yields only lounge 3's name, because only non-deleted lounges
                        // were loaded; names follow lounge-name order, not stored order.
                        int[] intLoungeIds = stringIDs.Where(id => int.TryParse(id, out _)).Select(int.Parse).ToArray();
                        var matchingLounges = lounges.Where(x => intLoungeIds.Contains(x.Id)).Select(s => s.LoungeName);
                        item.AccesibleLounges = string.Join(", ", matchingLounges);
                    }
                }
                return Json(lst.ToList(), JsonRequestBehavior.AllowGet);
            }
            catch (Exception err)
            {
                return Json(new SuccessError<bool, string>(false, err.GetBaseException().Message), JsonRequestBehavior.AllowGet);
            }
        }

        public ActionResult Edit(int? id)
        {
            // Deleted cards are returned as well; only an id with no card gives the not-found
            // result.
            StaffCard cardInfo = db.StaffCards.Find(id);
            if (cardInfo == null)
            {
                return Json(new SuccessError<bool, string>(false, "Staff card not found."), JsonRequestBehavior.AllowGet);
            }
            if (!string.IsNullOrEmpty(cardInfo.SelectedLoungeIDs))
            {
                // Splits the stored string back into SelectedIDArray so the client receives the
                // ids as strings, the same form the write actions accept.
                cardInfo.SelectedIDArray = cardInfo.SelectedLoungeIDs.Split(',');
            }

            return Json(new SuccessItem<bool, StaffCard>(true, cardInfo), JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult Edit(StaffCard model)
        {
            try
            {
                if (ModelState.IsValid)
                {
                    StaffCard cardInfo = db.StaffCards.Find(model.Id);
                    if (cardInfo == null)
                    {
                        return Json(new SuccessError<bool, string>(false, "Staff Card not found."));
                    }

                    // The edited card is excluded, so saving it with its own key passes, while a
                    // key held by any other card, deleted or not, is refused.
                    var card = db.StaffCards.Where(u => u.CardKey == model.CardKey && u.Id != model.Id).FirstOrDefault();
                    if (card != null)
                    {
                        return Json(new SuccessError<bool, string>(false, "Staff Card already exists with another id."));
                    }

                    cardInfo.StaffName = model.StaffName;
                    cardInfo.CardKey = model.CardKey;
                    // IsDeleted comes from the post, so this action both soft-deletes and restores
                    // cards.
                    cardInfo.IsDeleted = model.IsDeleted;
                    cardInfo.UpdatedDate = DateTime.Now;

                    // SelectedIDArray and SelectedLoungeIDs are set together so both forms stay in
                    // step; a null array is stored as an empty list.
                    cardInfo.SelectedIDArray = model.SelectedIDArray;
                    cardInfo.SelectedLoungeIDs = string.Join(",", model.SelectedIDArray ?? new string[0]);

                    db.SaveChanges();
                    return Json(new SuccessError<bool, string>(true, "Staff Card updated successfully."));
                }
                // Maps every ModelState key to its messages, keys without errors included as empty
                // arrays, and returns them with a false flag.
                var errors = ModelState.ToDictionary(x => x.Key, x => x.Value.Errors.Select(y => y.ErrorMessage).ToArray());
                return Json(new SuccessErrors<bool, System.Collections.Generic.Dictionary<string, string[]>>(false, errors));
            }
            catch (System.Data.Entity.Validation.DbEntityValidationException dbEx)
            {
                // Joins each failing property as "Property:message" plus a newline into one
                // string.
                string strErrors = "";
                foreach (var validationErrors in dbEx.EntityValidationErrors)
                {
                    foreach (var validationError in validationErrors.ValidationErrors)
                    {
                        strErrors += string.Format("{0}:{1}{2}",
                            validationError.PropertyName,
                            validationError.ErrorMessage, Environment.NewLine);
                    }
                }
                return Json(new SuccessError<bool, string>(false, strErrors));
            }

            catch (Exception err)
            {
                return Json(new SuccessError<bool, string>(false, err.GetBaseException().Message));
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult Create(StaffCard model)
        {
            try
            {
                if (ModelState.IsValid)
                {
                    // The key is checked against all cards, deleted ones included, so a
                    // soft-deleted card's key cannot be reused.
                    var isCardAlreadyExists = db.StaffCards.Where(u => u.CardKey == model.CardKey).FirstOrDefault();
                    if (isCardAlreadyExists != null)
                    {
                        return Json(new SuccessError<bool, string>(false, "Card with this key already exists."));
                    }

                    // One timestamp serves both dates, so a new card's CreatedDate equals its
                    // UpdatedDate; IsDeleted is forced to false whatever was posted.
                    var now = DateTime.Now;
                    var StaffCard = new StaffCard
                    {
                        StaffName = model.StaffName,
                        CardKey = model.CardKey,
                        CreatedDate = now,
                        UpdatedDate = now,
                        IsDeleted = false,

                        SelectedIDArray = model.SelectedIDArray,
                        SelectedLoungeIDs = string.Join(",", model.SelectedIDArray ?? new string[0])
                    };
                    db.StaffCards.Add(StaffCard);
                    db.SaveChanges();
                    return Json(new SuccessError<bool, string>(true, "Staff Card created successfully."));
                }

                var errors = ModelState.ToDictionary(x => x.Key, x => x.Value.Errors.Select(y => y.ErrorMessage).ToArray());
                return Json(new SuccessErrors<bool, System.Collections.Generic.Dictionary<string, string[]>>(false, errors));
            }
            catch (System.Data.Entity.Validation.DbEntityValidationException dbEx)
            {
                string strErrors = "";
                foreach (var validationErrors in dbEx.EntityValidationErrors)
                {
                    foreach (var validationError in validationErrors.ValidationErrors)
                    {
                        strErrors += string.Format("{0}:{1}{2}",
                            validationError.PropertyName,
                            validationError.ErrorMessage, Environment.NewLine);
                    }
                }
                return Json(new SuccessError<bool, string>(false, strErrors));
            }

            catch (Exception err)
            {
                return Json(new SuccessError<bool, string>(false, err.GetBaseException().Message));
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
