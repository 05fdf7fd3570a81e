/*
 * Builds the terminal's info panel for one ticket: the ticket is loaded by ID, then its service,
 * segment and customer are looked up by the keys stored on it. The full service and segment lists
 * and any transfer history go to the view through ViewBag.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Dorrabex.QMagic.DAL;

namespace Dorrabex.QMagic.WebTerminal.Controllers
{
    public partial class TerminalController : Controller
    {
        [IsLogged]
        public ActionResult InfoBox(int TicketID, int TerminalID)
        {
            // Each query is run with ToList or FirstOrDefault before this context is disposed at
            // the end of the block.
            using (var db = new QMagicEntities())
            {
                var Ticket = db.qmTicket.Where(x => x.TicketID == TicketID).FirstOrDefault();
                var Service = db.qmService.Where(x => x.ServiceID == Ticket.ServiceID).FirstOrDefault();
                var Segment = db.qmSegment.Where(x => x.SegmentID == Ticket.SegmentID).FirstOrDefault();
                var Customer = db.qmCustomer.Where(x => x.CustomerID == Ticket.CustomerID).FirstOrDefault();

                var Services = db.qmService.ToList();
                var Segments = db.qmSegment.ToList();

                // If the ticket has no transfer rows, isTransferred and TransferredService are
                // never set, so the view sees both as null.
                if (db.qmTransferService.Where(x => x.TicketID == Ticket.TicketID).ToList().Count() > 0)
                {
                    ViewBag.isTransferred = true;
                    // Ordered by TransferTime, after loading (it is stored as ticks), so the view
                    // lists the ticket's moves between services in the order they happened.
                    ViewBag.TransferredService = db.qmTransferService.Where(x => x.TicketID == Ticket.TicketID).ToList().OrderBy(x => x.TransferTime).ToList();
                }
                ViewBag.Ticket = Ticket;
                ViewBag.Service = Service;
                ViewBag.Segment = Segment;
                ViewBag.Segments = Segments;
                ViewBag.Customer = Customer;
                ViewBag.Services= Services;
            }
            return View();
        }
    }
}
