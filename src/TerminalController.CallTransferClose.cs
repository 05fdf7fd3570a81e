/*
 * Moves a ticket through its final terminal steps: calling it back from a parked state,
 * transferring it to another service segment, and closing it either normally or as a no-show. Each
 * action opens its own QMagicEntities context, loads the rows it needs, marks the changed entity
 * Modified or Added, saves, and hands results to the view through ViewBag. The call and transfer
 * actions also build a customer message, an English text followed by a blank line and a second
 * text. They pass it with the customer's phone to SendSMS and keep the return value in
 * ViewBag.isSendSMS.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Dorrabex.QMagic.DAL;

namespace Dorrabex.QMagic.WebTerminal.Controllers
{
    public partial class TerminalController : Controller
    {
        // GET: Terminal
        [IsLogged]
        public ActionResult CallFromPark(int TicketID, int TerminalID)
        {
            // ReturnType keeps 0 unless the save below runs, in which case it holds the row count
            // reported by SaveChanges.
            int ReturnType = 0;
            int CalledTicketID = 0;

            using (var db = new QMagicEntities())
            {
                // The TicketID parameter is matched against TicketHistoryID, so callers pass a
                // history row key; that row's own TicketID is then used to find the ticket.
                qmTicketHistory TicketHistoryobj =
                      db.qmTicketHistory.Where(x => x.TicketHistoryID == TicketID).FirstOrDefault();

                CalledTicketID = TicketHistoryobj.TicketID;
                // Marking the history row called and stamping ActionEndTime is saved before the
                // ticket and lookup data are read.
                TicketHistoryobj.IsCalled = true;
                TicketHistoryobj.ActionEndTime = DateTime.Now;
                db.Entry(TicketHistoryobj).State = EntityState.Modified;
                ReturnType = db.SaveChanges();

                qmTicket Ticket =  db.qmTicket.Where(x => x.TicketID == CalledTicketID).FirstOrDefault();  

                ViewBag.Ticket = Ticket;

                // All service and segment rows are copied into lists so the view can still use
                // them after the context is disposed at the end of the using block.
                List<qmService> lstService = new List<qmService>();
                foreach (qmService sv in db.qmService)
                    lstService.Add(sv);
                ViewBag.ServiceList = lstService;

                List<qmSegment> lstSegment = new List<qmSegment>();
                foreach (qmSegment sg in db.qmSegment)
                    lstSegment.Add(sg);
                ViewBag.SegmentList = lstSegment;


                qmCustomer Customer = db.qmCustomer.Where(x => x.CustomerID == Ticket.CustomerID).FirstOrDefault();

                if(Customer == null)
                {
                    // The placeholder is never added to the context, so no customer row is
                    // created, and its Phone is left unset when passed to SendSMS.
                    Customer = new qmCustomer();
                    Customer.Name = "Patient";
                    Customer.Surname = "";
                }
 
                

                qmService Service = db.qmService.Where(x => x.ServiceID == Ticket.ServiceID).FirstOrDefault();
                qmTerminal Terminal = db.qmTerminal.Where(x => x.TerminalID == TerminalID).FirstOrDefault();

                string ArabicMsg = "عزيزي "
                  + Customer.Name + " "
                  + Customer.Surname + " رقم تذكرتك هو "
                  + Ticket.TicketPrefix + " "
                  + Ticket.TicketNumber.ToString() + " الي "
                  
                  + Service.ServiceName + " ، يرجى التوجه للغرفه "
                  + Terminal.TerminalName + " لتلقي الخدمة.";

                // With prefix "A" and number 12, the English text shows "A12" while the second
                // message separates them as "A 12".
                ViewBag.isSendSMS = SendSMS(Customer.Phone, "Dear " + Customer.Name + " " + Customer.Surname + " Your ticket number is " + Ticket.TicketPrefix + Ticket.TicketNumber.ToString() + " for " + Service.ServiceName + " please proceed to " + Terminal.TerminalName + " to be served.\n\n" + ArabicMsg);
 
            }


            ViewBag.ReturnType = ReturnType; 
            ViewBag.TicketID = CalledTicketID;
            ViewBag.TerminalID = TerminalID;
            return View();
        }

        // GET: Terminal
        [IsLogged]
        public ActionResult ServiceTransfer(int TerminalID, int SegmentID, int TicketID)
        {
            int ReturnType = -1;
            using (var db = new QMagicEntities())
            {
                qmSegment theSegmentObj = db.qmSegment.Find(SegmentID);
                // The target service is taken from the segment's ServiceID rather than from a
                // request parameter.
                qmService theServiceObj = db.qmService.Find(theSegmentObj.ServiceID);

                qmTicket theTicketObj = db.qmTicket.Find(TicketID);

                qmCustomer theCustomerObj = db.qmCustomer.Find(theTicketObj.CustomerID);

                TimeSpan tsCallTime;
                TimeSpan.TryParse(theTicketObj.CallingTime.Value.ToShortTimeString(), out tsCallTime);
                TimeSpan tsNow;
                TimeSpan.TryParse(DateTime.Now.ToShortTimeString(), out tsNow);
                
                // The ticket's EndTime is saved first, as its own SaveChanges call, before the
                // transfer record is inserted.
                theTicketObj.EndTime = DateTime.Now;
                db.Entry(theTicketObj).State = EntityState.Modified;
                db.SaveChanges();
 


                qmTransferService theTransferObj = new qmTransferService();
                // Only the time of day is stored: a CallingTime of 09:15 on any date becomes
                // 09:15:00, and TransferTime likewise drops the date.
                theTransferObj.FirstCallTime = theTicketObj.CallingTime.Value.TimeOfDay;
                theTransferObj.TransferSegmentID = SegmentID;
                theTransferObj.TerminalID = TerminalID;
                theTransferObj.TicketID = TicketID;
                theTransferObj.TransferTime = DateTime.Now.TimeOfDay;

                db.qmTransferService.Add(theTransferObj);
                db.Entry(theTransferObj).State = EntityState.Added;
                // ReturnType becomes the row count of the transfer insert and is exposed to the
                // view as ViewBag.RowEffect.
                ReturnType = db.SaveChanges();

                if(theCustomerObj == null)
                {
                    theCustomerObj = new qmCustomer();
                    theCustomerObj.Name = "Patient";
                    theCustomerObj.Surname = "";
                }

                string ArabicMsg = "عزيزي "
                  + theCustomerObj.Name + " "
                  + theCustomerObj.Surname + " تم تحويل رقم التذكرة الخاص بك "
                  + theTicketObj.TicketPrefix
                  + theTicketObj.TicketNumber.ToString() + " إلى "
                  + theServiceObj.ServiceName + "  ، يرجى المتابعة إلى منطقة الانتظار ليتم استدعاؤك للخدمة."; 

                ViewBag.isSendSMS = SendSMS(theCustomerObj.Phone, "Dear " + theCustomerObj.Name + " " + theCustomerObj.Surname + " Your ticket " + theTicketObj.TicketPrefix + theTicketObj.TicketNumber.ToString() + " has been transferred to " + theServiceObj.ServiceName + ". Please proceed to the waiting area to be called up for service.\n\n" + ArabicMsg);
            }

            ViewBag.RowEffect = ReturnType; 
            return View();

        }

        // GET: Terminal
        [IsLogged]
        public ActionResult CloseTicket(int TicketID)
        {
            // A TicketID of 0 means no ticket; the database is not touched and the view receives
            // NOTHINGTOEND().
            if (TicketID != 0)
            {
                using (var db = new QMagicEntities())
                {
                    qmTicket qmTicketobj = db.qmTicket.Where(x => x.TicketID == TicketID).FirstOrDefault();
                    qmTicketobj.EndTime = DateTime.Now;
                    db.Entry(qmTicketobj).State = EntityState.Modified;
                    db.SaveChanges();

                    // The message echoes the ID and the current local time, for example
                    // TicketEnded(42) followed by the bracketed timestamp.
                    ViewBag.BagMessage = "TicketEnded(" + TicketID.ToString() + ")   [" + DateTime.Now.ToString() + "]   ";
                }
            }
            else
            {
                ViewBag.BagMessage = "NOTHINGTOEND()";
            }

            return View();
        }


        // GET: Terminal
        [IsLogged]
        public ActionResult NoShowTicket(int TicketID)
        {
            // Same flow as CloseTicket, but NoShow is set to true in the same save as EndTime.
            if (TicketID != 0)
            {
                using (var db = new QMagicEntities())
                {
                    qmTicket t = db.qmTicket.Where(x => x.TicketID == TicketID).FirstOrDefault();
                    t.EndTime = DateTime.Now;
                    t.NoShow = true;
                    db.Entry(t).State = EntityState.Modified;
                    db.SaveChanges();

                    ViewBag.BagMessage = "TicketEnded(" + TicketID.ToString() + ")   [" + DateTime.Now.ToString() + "]   ";
                }
            }
            else
            {
                ViewBag.BagMessage = "NOTHINGTOEND()";
            }

            return View();
        }

    }
}
