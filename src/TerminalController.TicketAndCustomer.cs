/*
 * Terminal-side actions that issue tickets, find customers and link them to tickets, all guarded
 * by IsLogged except ThrowError. GenerateTicket resolves the segment's service and the terminal's
 * branch, issues a ticket through PrintNextTicket and counts the segment's uncalled tickets. The
 * lookup actions only read and hand results to their views through ViewBag. ProcessAssignCustomer
 * and SaveNewPhone write changes, and SaveNewPhone then texts the customer's latest ticket through
 * SendSMS. Each database action opens its own QMagicEntities context and disposes it before
 * returning the view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Mvc;

using Dorrabex.QMagic.DAL;

namespace Dorrabex.QMagic.WebTerminal.Controllers
{
    public partial class TerminalController : Controller

    {
        [IsLogged]
        public ActionResult GenerateTicket(
            int SegmentID,
            int TerminalID,
            int? CustomerID)
        {

     using (QMagicEntities db = new QMagicEntities())
            {
                // The lookups are chained: the service comes from the segment's ServiceID and the
                // branch from the terminal's BranchID.
                qmSegment Segment = db.qmSegment.Where(x => x.SegmentID == SegmentID).FirstOrDefault();
                qmService Service = db.qmService.Where(x => x.ServiceID == Segment.ServiceID).FirstOrDefault();
                qmTerminal Terminal = db.qmTerminal.Where(x => x.TerminalID == TerminalID).FirstOrDefault();
                qmBranch Branch = db.qmBranch.Where(x => x.BranchID == Terminal.BranchID).FirstOrDefault();
                // When no CustomerID is given, the view receives an empty qmCustomer instead of
                // null.
                qmCustomer Customer = new qmCustomer();
                if (CustomerID!=null)
                {
                    Customer = db.qmCustomer.Where(x => x.CustomerID == CustomerID).FirstOrDefault();
                }
                // The ticket is issued for the terminal's branch, and the optional CustomerID is
                // passed on unchanged.
                qmTicket Ticket = PrintNextTicket(Service.ServiceID, SegmentID, Terminal.BranchID, null, CustomerID);
                // A ticket counts as waiting only while both CalledTerminalID and CallingTime are
                // null. The count covers this segment only.
                int NumberOfWaiting = db.qmTicket.Where(x => x.CalledTerminalID == null && x.CallingTime == null && x.SegmentID == SegmentID).Count();
                ViewBag.Ticket = Ticket;
                ViewBag.NumberOfWaiting = NumberOfWaiting;
                ViewBag.Service = Service;
                ViewBag.Segment = Segment;
                ViewBag.Branch = Branch;
                ViewBag.Customer = Customer;
            }

            return View();
        }
        
        
        [IsLogged]
        public ActionResult ChangeCustomerPhone(
            string CustomerID,
            int? SegmentID)
        {
            qmCustomer Customer = null;
            // A null or empty CustomerID, or the text "undefined", leaves Customer null for the
            // view. Any other text that is not a number makes Convert.ToInt32 throw.
            if (CustomerID != null && CustomerID != "" && CustomerID != "undefined")
            {
                using (QMagicEntities db = new QMagicEntities())
                {
                    int ParsedCustomerID = Convert.ToInt32(CustomerID);
                    Customer = db.qmCustomer.Where(x => x.CustomerID == ParsedCustomerID).FirstOrDefault();
                }
            }
            ViewBag.Customer = Customer;
            ViewBag.SegmentID = SegmentID;
           
            return View();
        }
        /// <summary>
        /// Works like ChangeCustomerPhone, except that SegmentID is required here.
        /// </summary>
        [IsLogged]
        public ActionResult AssignCustomerInfo(
            string CustomerID,
            int SegmentID)
        {
        
            qmCustomer Customer = null;
            if (CustomerID != null && CustomerID != "" && CustomerID!="undefined")
            {
                using (QMagicEntities db = new QMagicEntities())
                {
                    int ParsedCustomerID = Convert.ToInt32(CustomerID);
                  Customer =   db.qmCustomer.Where(x => x.CustomerID == ParsedCustomerID).FirstOrDefault();
                }
            }
            ViewBag.Customer = Customer;
            ViewBag.SegmentID = SegmentID;
          
            return View();

        }
        [IsLogged]
        public ActionResult ProcessAssignCustomer(
            int CustomerID,
            int TicketID)

        {
            using (QMagicEntities db = new QMagicEntities())
            {
              qmTicket Ticket =  db.qmTicket.Where(x => x.TicketID == TicketID).FirstOrDefault();
                // Assigning a customer replaces any customer already linked to the ticket.
                Ticket.CustomerID = CustomerID;
                // Marking the entry Modified makes SaveChanges write the whole row back.
                db.Entry(Ticket).State = System.Data.Entity.EntityState.Modified;
                db.SaveChanges();
            }
            return View();
        }

      
        [IsLogged]
        public ActionResult FindCustomer(
            string Keyword)
        {
            using (QMagicEntities db = new QMagicEntities())
            {
                // This is a substring match against any of five fields. For example, "55" matches
                // a customer whose phone or UniqueID contains 55.
                List<qmCustomer> Result = db.qmCustomer.Where(x => x.Name.Contains(Keyword) || x.Surname.Contains(Keyword) || x.UniqueID.Contains(Keyword) || x.HCID.Contains(Keyword) || x.Phone.Contains(Keyword)).ToList();
                ViewBag.Result = Result;
            }
            return View();

        }

        [IsLogged]
        public ActionResult SaveNewPhone(
        int CustomerID,
        string NewPhone)
        {
            using (QMagicEntities db = new QMagicEntities())
            {
                qmCustomer customer = db.qmCustomer.Where(x => x.CustomerID == CustomerID).FirstOrDefault();
                // The new phone is saved before the SMS step, so it persists even when no message
                // is sent.
                customer.Phone = NewPhone;
                db.Entry(customer).State = System.Data.Entity.EntityState.Modified;
                db.SaveChanges();

                // The latest ticket is the one with the highest TicketID. If the customer holds
                // tickets 12 and 40, ticket 40 is used.
                qmTicket LatestTicket = db.qmTicket.Where(x => x.CustomerID == customer.CustomerID).OrderByDescending(x => x.TicketID). Take(1).FirstOrDefault();
                // A customer with no ticket yet gets no ticket SMS.
                if (LatestTicket == null)
                {
                    return View();
                }
                qmService TicketService = db.qmService.Where(x => x.ServiceID == LatestTicket.ServiceID).FirstOrDefault();
                // The ticket code is the prefix followed by the number, so prefix A with number 7
                // reads A7.
                string English = "Dear " + customer.Name + " " + customer.Surname + ", Your ticket number is " + LatestTicket.TicketPrefix + LatestTicket.TicketNumber.ToString() + " for " + TicketService.ServiceName + ". Please proceed to the waiting area to be called up for service.";
                string Arabic = "عزيزي " + customer.Name + " " + customer.Surname + " رقم التذكرة هو " + LatestTicket.TicketPrefix + LatestTicket.TicketNumber.ToString() + " الي " + TicketService.ServiceName + " .يرجي التوجه الي منطقة الانتظار حتي يتم استدعاؤك للخدمة.";
                // The English and Arabic texts go out as one message, separated by a blank line,
                // to the phone just saved.
                SendSMS(customer.Phone, English + "\n\n" + Arabic);
               

            }

            return View();
           
        }

        /// <summary>
        /// Has no IsLogged attribute, so it shows the error code without requiring a login.
        /// </summary>
        public ActionResult ThrowError(
       string ErrorCode)
        {
            ViewBag.ErrorCode = ErrorCode;
            return View();
        }

        [IsLogged]
        public ActionResult CheckMacroForReflesh(
            int TerminalID,
            int TicketID)
        {
            using (QMagicEntities db = new QMagicEntities())
            {
                qmTerminal terminal = db.qmTerminal.Find(TerminalID);
                qmTicket ticket = db.qmTicket.Find(TicketID);
                if(ticket != null)
                {
                    // The segment is matched by service, prefix and number range. Ticket A57
                    // matches a segment A whose range runs from 1 to 100. If no ticket is found,
                    // neither ViewBag entry is set.
                    qmSegment Segment = db.qmSegment.Where(x => x.ServiceID == ticket.ServiceID).Where(x => x.SegmentPrefix == ticket.TicketPrefix).Where(x => x.TicketFinishNumber >= ticket.TicketNumber).Where(x => x.TicketStartNumber <= ticket.TicketNumber).FirstOrDefault();
                    ViewBag.Segment = Segment;
                    ViewBag.Terminal = terminal;
                }  
            }
            return View();
        }
     

    }
}
