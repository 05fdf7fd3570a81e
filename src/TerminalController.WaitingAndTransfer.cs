/*
 * Builds the terminal screens for a ticket queue: the waiting list, a table of transfer targets,
 * and the direct transfer of a parked ticket to another segment. Each action opens its own
 * QMagicEntities context, loads the terminal by TerminalID, and hands results to its view through
 * ViewBag. A transfer ends the current ticket, adds a qmTransferService row and closes the
 * ticket's open history entry. The counts on the transfer screen include those transfer rows.
 */
using Dorrabex.QMagic.DAL;
using Dorrabex.QMagic.WebTerminal.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Dorrabex.QMagic.WebTerminal.Controllers
{
    public partial class TerminalController : Controller
    {
        /// <summary>
        /// Fills ViewBag.WaitingList from ServiceMacroNextTicket, using the terminal's own ID and
        /// macro, and adds the full service and segment lists for the view.
        /// </summary>
        [IsLogged]
        public ActionResult WaitingList(int TerminalID)
        {
            using (var db = new QMagicEntities())
            {
                var LoginTerminal = db.qmTerminal.Find(TerminalID);


                var WaitingList = ServiceMacroNextTicket(LoginTerminal.TerminalID, LoginTerminal.MacroID);

                ViewBag.WaitingList = WaitingList;


                var Services = db.qmService.ToList();

                var Segments = db.qmSegment.ToList();
                ViewBag.ServiceList = Services;
                ViewBag.SegmentList = Segments;
            }


            return View();
        }
        /// <summary>
        /// Directly and ticketID are not used in the queries; they are only passed through to the
        /// view.
        /// </summary>
        [IsLogged]
        public ActionResult ServiceTransferList(int TerminalID,bool Directly,int? ticketID)
        {
            using (var db = new QMagicEntities())
            {
                var LoginTerminal = db.qmTerminal.Where(x => x.TerminalID == TerminalID).FirstOrDefault();

                // Only rules from the terminal's transfer rule group with IsTerminal false are
                // kept, so each rule's TransferID is used below as a segment ID.
                var qmTransferRule = db.qmTransferRule.Where(x => x.TransferRuleGroupID == LoginTerminal.TransferRuleGroupID && x.IsTerminal == false).ToList();
              
                    ViewBag.ServiceTransferList = qmTransferRule;
                


                var Services = db.qmService.ToList();

                var Segments = db.qmSegment.ToList();
                ViewBag.ServiceList = Services;
                ViewBag.SegmentList = Segments;

                List<TransferDTO> TransferDetails = new List<TransferDTO>();

                foreach (var rule in qmTransferRule)
                {
                    // Counts tickets printed today in the target segment that have not been called
                    // yet; the date is matched by year, month and day.
                    var WaitingCount = db.qmTicket.Where(x => x.SegmentID == rule.TransferID && x.CallingTime == null && x.PrintTime.Year == DateTime.Now.Year && x.PrintTime.Month == DateTime.Now.Month && x.PrintTime.Day == DateTime.Now.Day).Count();

                    // Transfer rows into the segment whose TransferCalled is still null also count
                    // as waiting. A ticket with one open transfer and no call adds 1 here.
                    var WaitingCountSub = db.qmTransferService.Where(x => x.TransferSegmentID == rule.TransferID && x.TransferCalled==null).Count();

                    WaitingCount = WaitingCount + WaitingCountSub;

                    // Served means a ticket printed today in the segment that has a CallingTime.
                    var ServedCount = db.qmTicket.Where(x => x.SegmentID == rule.TransferID && x.CallingTime != null && x.PrintTime.Year == DateTime.Now.Year && x.PrintTime.Month == DateTime.Now.Month && x.PrintTime.Day == DateTime.Now.Day).Count();

                    TransferDetails.Add(new TransferDTO
                    {
                        Segment = Segments.Where(x => x.SegmentID == rule.TransferID).FirstOrDefault(),
                        WaitingCount=WaitingCount,
                        ServedCount=ServedCount
                    });

                }
                ViewBag.TransferDetails = TransferDetails;
            }





            ViewBag.Directly = Directly;
            ViewBag.TicketID = ticketID;
            return View();
        }

        [IsLogged]
        public ActionResult DirectTransferFromPark(int TicketID, int SegmentID, int TerminalID)
        {
            // Holds the result of the transfer-record save only, not the ticket or history saves.
            int RowEffect = -1;
            using (var db = new QMagicEntities())
            {
                var segmenttoTransfer = db.qmSegment.Find(SegmentID);
                var servicetoTransfer = db.qmService.Find(segmenttoTransfer.ServiceID);


                var TicketParked = db.qmTicket.Find(TicketID);
                var Customer = db.qmCustomer.Find(TicketParked.CustomerID);

                TimeSpan CallingTime;
                TimeSpan.TryParse(TicketParked.CallingTime.Value.ToShortTimeString(), out CallingTime);

                TimeSpan serviceTime;
                TimeSpan.TryParse(DateTime.Now.ToShortTimeString(), out serviceTime);


                // Stamping EndTime closes the ticket's current service before the transfer is
                // recorded.
                TicketParked.EndTime = DateTime.Now;
                db.Entry(TicketParked).State = System.Data.Entity.EntityState.Modified;

                db.SaveChanges();






                var TransferSVC = new qmTransferService();
                // The ticket must already have been called, because CallingTime.Value is read here
                // and its time of day is copied.
                TransferSVC.FirstCallTime = TicketParked.CallingTime.Value.TimeOfDay;
                TransferSVC.TransferSegmentID = SegmentID;
                TransferSVC.TerminalID = TerminalID;
                TransferSVC.TicketID = TicketParked.TicketID;
                TransferSVC.TransferTime = DateTime.Now.TimeOfDay;
                db.qmTransferService.Add(TransferSVC);
                db.Entry(TransferSVC).State = System.Data.Entity.EntityState.Added;
                // SaveChanges returns the number of rows written, which the view gets as
                // RowEffect.
                RowEffect = db.SaveChanges();



                // The ticket's history entry with IsCalled null is marked called and given an end
                // time.
                var oldhist = db.qmTicketHistory.Where(x => x.TicketID == TicketParked.TicketID && x.IsCalled == null).FirstOrDefault();
                oldhist.IsCalled = true;
                oldhist.ActionEndTime = DateTime.Now;
                db.Entry(oldhist).State = System.Data.Entity.EntityState.Modified;
                db.SaveChanges();

                // With no customer on record, a placeholder named "Patient" fills the SMS text,
                // and its Phone is left unset.
                if (Customer == null)
                {
                    Customer = new qmCustomer();
                    Customer.Name = "Patient";
                    Customer.Surname = "";
                }
                // The message names the ticket as prefix plus number and the target service's
                // name. SendSMS's result goes to the view.
                ViewBag.isSendSMS = SendSMS(Customer.Phone, "Dear " + Customer.Name + " " + Customer.Surname + " Your ticket " + TicketParked.TicketPrefix + TicketParked.TicketNumber.ToString() + " has been transferred to " + servicetoTransfer.ServiceName + ". Please proceed to the waiting area to be called up for service.");



            }
            ViewBag.RowEffect = RowEffect;
            return View();
        }

    }
}
