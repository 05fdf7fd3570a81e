/*
 * Issues the next queue ticket for a service, segment and branch by loading those three records
 * and checking the current time against the service's pause window and working hours. It then
 * derives the number and prefix from the most recent matching ticket. Outside hours, a service
 * that is not 24-hour gets a placeholder with the pause prefix and number 0, which is never
 * stored. Otherwise numbering continues from the last ticket and wraps to the segment's start
 * number once the finish number is reached; for services that are not 24-hour it also restarts
 * each day or after a reset time. If a customer is given, a bilingual text message is sent, and a
 * second context then stores any non-pause ticket with the caller's IDs before it is returned.
 */
using Dorrabex.QMagic.DAL;
using System;
using System.Data.Entity;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Dorrabex.QMagic.WebTerminal.Controllers
{
    public partial class TerminalController : Controller
    {
        /// <summary>
        /// Returns the ticket built here; callers can tell a pause result by its prefix, since that
        /// one has no saved row.
        /// </summary>
        public qmTicket PrintNextTicket(int ServiceID, int SegmentID, int BranchID, int? ATRID, int? CustomerID)
        {
            // Every path returns a ticket marked as printed, including the pause placeholder.
            qmTicket ticket = new qmTicket();
            ticket.IsPrinted = true;
            ticket.CustomerID = CustomerID;
            // This context serves only the lookups and the message; the insert happens in a
            // separate context below.
            using (QMagicEntities db = new QMagicEntities())
            {
                qmService qmService = db.qmService.Find(ServiceID);
                qmSegment qmSegment = db.qmSegment.Find(SegmentID);
                qmBranch qmBranch = db.qmBranch.Find(BranchID);

                TimeSpan ts;
                // Builds an "hour:minute:second" string from the clock and parses it back, giving
                // the time of day in whole seconds, e.g. 14:07:09. That makes it comparable with
                // the service's TimeSpan settings.
                TimeSpan.TryParse(DateTime.Now.Hour.ToString() + ":" + DateTime.Now.Minute.ToString() + ":" + DateTime.Now.Second.ToString(), out ts);
                // To check the ticket restricted service time and generate restriction message
                // Outside working hours is before the start or after the finish; for hours that run
                // past midnight, between the finish and the start.
                if ((ts > qmService.PauseStart && ts < qmService.PauseEnd) || (qmService.WorkTimeStart <= qmService.WorkTimeFinish ? (ts < qmService.WorkTimeStart || ts > qmService.WorkTimeFinish) : (ts < qmService.WorkTimeStart && ts > qmService.WorkTimeFinish)))
                {
                    // The cast makes a 24-hour service skip the pause placeholder and number as
                    // usual.
                    if (!(bool)qmService.Is24Hours)
                    {
                        ticket.BranchID = BranchID;
                        ticket.ServiceID = qmService.ServiceID;
                        ticket.TicketNumber = 0;
                        // The SMS and save steps test for this exact prefix, so changing it here
                        // means changing it there too.
                        ticket.TicketPrefix = "PAUSE";
                        ticket.PrintTime = DateTime.Now;
                    }
                    else // it is 24 hours service we don't generate restriction message
                    {
                        // With no date filter, a 24-hour service keeps counting across days rather
                        // than restarting each morning.
                        qmTicket lastTicket = db.qmTicket.Where(x => x.ServiceID == qmService.ServiceID && x.BranchID == qmBranch.BranchID && x.SegmentID == qmSegment.SegmentID).OrderByDescending(y => y.TicketID).FirstOrDefault();
                        if (lastTicket != null)
                        {
                            // Wraps around: with a finish number of 999 and a last ticket of 999,
                            // the new ticket gets the segment's start number.
                            if ((int)lastTicket.TicketNumber >= (int)qmSegment.TicketFinishNumber)
                            {
                                ticket.TicketNumber = qmSegment.TicketStartNumber;
                            }
                            else
                            {
                                ticket.TicketNumber = (int)lastTicket.TicketNumber + 1;
                            }

                            // A prefix already on the last ticket is carried forward, so the
                            // segment prefix is used only when the sequence first starts.
                            if (lastTicket.TicketPrefix != null)
                            {
                                ticket.TicketPrefix = lastTicket.TicketPrefix;
                            }
                            else
                            {
                                ticket.TicketPrefix = qmService.ServicePrefix;
                            }

                            ticket.PrintTime = DateTime.Now;
                        }
                        else
                        {
                            // No earlier ticket exists for this service, segment and branch, so
                            // numbering begins at the segment's start number.
                            ticket.BranchID = BranchID;
                            ticket.ServiceID = qmService.ServiceID;
                            ticket.SegmentID = qmSegment.SegmentID;

                            if (qmSegment != null)
                            {
                                ticket.SegmentID = qmSegment.SegmentID;
                            }

                            ticket.TicketNumber = qmSegment.TicketStartNumber;

                            // The segment prefix wins over the service prefix when both are set.
                            if (qmSegment.SegmentPrefix != null)
                            {
                                ticket.TicketPrefix = qmSegment.SegmentPrefix;
                            }
                            else
                            {
                                ticket.TicketPrefix = qmService.ServicePrefix;
                            }

                            ticket.PrintTime = DateTime.Now;
                        }
                    }
                }
                else // service is working at this time
                {
                    qmTicket lastTicket;
                    if (!(bool)qmService.Is24Hours)// if not then let's do this staff
                    {
                        // For services that are not 24-hour, only tickets printed today count, so
                        // the first ticket of each day falls to the empty branch and starts at the
                        // segment's start number.
                        lastTicket = db.qmTicket.Where(x => x.ServiceID == qmService.ServiceID && x.BranchID == qmBranch.BranchID && x.SegmentID == qmSegment.SegmentID)
                            .Where(x => x.PrintTime.Year == DateTime.Now.Year && x.PrintTime.Month == DateTime.Now.Month && x.PrintTime.Day == DateTime.Now.Day)
                            .OrderByDescending(y => y.TicketID).FirstOrDefault();
                    }
                    else // otherwise lets do this
                    {
                        lastTicket = db.qmTicket.Where(x => x.ServiceID == qmService.ServiceID && x.BranchID == qmBranch.BranchID && x.SegmentID == qmSegment.SegmentID).OrderByDescending(y => y.TicketID).FirstOrDefault();
                    }

                    if (lastTicket != null)
                    {
                        if (!(bool)qmService.Is24Hours)
                        {
                            ticket.BranchID = lastTicket.BranchID;
                            ticket.ServiceID = qmService.ServiceID;
                            TimeSpan ts1;
                            // The last ticket's print time is reduced to a time of day in the same
                            // way as the current time, so the two can be compared against the
                            // reset times.
                            TimeSpan.TryParse(lastTicket.PrintTime.Hour.ToString() + ":" + lastTicket.PrintTime.Minute.ToString() + ":" + lastTicket.PrintTime.Second.ToString(), out ts1);
                            // Restarts numbering when a reset time falls between the last print
                            // and now. For example, with ResetTime 12:00, a last ticket at 11:50
                            // and a current time of 12:05, the count returns to the start number.
                            if ((ts > qmService.ResetTime && ts1 < qmService.ResetTime) ||
                                (ts > qmService.Reset2Time && ts1 < qmService.Reset2Time))
                            {
                                ticket.TicketNumber = qmSegment.TicketStartNumber;
                            }
                            else if ((int)lastTicket.TicketNumber >= (int)qmSegment.TicketFinishNumber)
                            {
                                ticket.TicketNumber = qmSegment.TicketStartNumber;
                            }
                            else
                            {
                                ticket.TicketNumber = (int)lastTicket.TicketNumber + 1;
                            }
                        }
                        else if ((int)lastTicket.TicketNumber >= (int)qmSegment.TicketFinishNumber)
                        {
                            ticket.TicketNumber = qmSegment.TicketStartNumber;
                        }
                        else
                        {
                            ticket.TicketNumber = (int)lastTicket.TicketNumber + 1;
                        }

                        if (lastTicket.TicketPrefix != null)
                        {
                            ticket.TicketPrefix = lastTicket.TicketPrefix;
                        }
                        else
                        {
                            ticket.TicketPrefix = qmService.ServicePrefix;
                        }

                        ticket.PrintTime = DateTime.Now;
                    }
                    else
                    {
                        // This is the first ticket today, or the first ever for a 24-hour service.
                        // The IDs come from the requested records.
                        ticket.BranchID = BranchID;
                        ticket.ServiceID = qmService.ServiceID;
                        ticket.SegmentID = qmSegment.SegmentID;

                        if (qmSegment != null)
                        {
                            ticket.SegmentID = qmSegment.SegmentID;
                        }

                        ticket.TicketNumber = qmSegment.TicketStartNumber;

                        if (qmSegment.SegmentPrefix != null)
                        {
                            ticket.TicketPrefix = qmSegment.SegmentPrefix;
                        }
                        else
                        {
                            ticket.TicketPrefix = qmService.ServicePrefix;
                        }

                        ticket.PrintTime = DateTime.Now;
                    }
                }
                // The text message is sent before the ticket is saved, so a failed save can leave
                // a customer holding a number that is not recorded.
                // A pause ticket is never saved, so no SMS is sent for it.
                if (CustomerID != null && ticket.TicketPrefix != "PAUSE")
                {
                    // The customer is loaded by the given ID, and the message uses its name,
                    // surname and phone.
                    qmCustomer Customer = db.qmCustomer.Find(CustomerID);
                    string EnMsg = "Dear " + Customer.Name + " " + Customer.Surname + ", Your ticket number is " + ticket.TicketPrefix + ticket.TicketNumber + " for " + qmService.ServiceName + ". Please proceed to the waiting area to be called up for service.";
                    string ArabicMsg = "عزيزي " + Customer.Name + " " + Customer.Surname + " رقم التذكرة هو " + ticket.TicketPrefix + ticket.TicketNumber + " الي " + qmService.ServiceName + " .يرجي التوجه الي منطقة الانتظار حتي يتم استدعاؤك للخدمة.";
                    // The result of the send is handed to the view through the ViewBag, not stored
                    // on the ticket.
                    ViewBag.isSendSMS = SendSMS(Customer.Phone, EnMsg + "\n\n" + ArabicMsg);
                }
            }

            using (QMagicEntities db = new QMagicEntities())
            {
                // The pause placeholder is returned to the caller without being inserted.
                if (ticket.TicketPrefix != "PAUSE")
                {
                    // These assignments replace any IDs copied from the last ticket with the
                    // requested ones, so the stored row always matches the request.
                    ticket.SegmentID = SegmentID;
                    ticket.ServiceID = ServiceID;
                    ticket.BranchID = BranchID;
                    ticket.AutoTransferRuleID = ATRID;
                    db.qmTicket.Add(ticket);
                    // The ticket number is not reserved before this point, so it comes straight
                    // from the last stored ticket read earlier.
                    db.SaveChanges();
                }
            }
            // For a saved ticket, SaveChanges will normally have filled in any store-generated
            // key.
            return ticket;
        }
    }
}
