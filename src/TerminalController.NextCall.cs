/*
 * Calls the next ticket for a terminal and shows it. NextCall picks the first ticket from
 * ServiceMacroNextTicket and, inside one database transaction, marks it as called: a pending
 * terminal transfer or service transfer record is stamped if one exists, otherwise the ticket
 * itself is stamped. The transaction is committed before the customer, service and segment are
 * read, so a failure after that point cannot undo the call. The ViewBag values set here are what
 * the returned view receives, and SendSMS notifies the customer when a customer record is found.
 */
using Dorrabex.QMagic.DAL;
using Dorrabex.QMagic.WebTerminal.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Web.Mvc;


namespace Dorrabex.QMagic.WebTerminal.Controllers
{

    public partial class TerminalController : Controller
    {

        [IsLogged]
        public ActionResult NextCall(int TerminalID, int UserID)
        {
            List<qmTicket> listTicket;
            qmTerminal Terminal;
            using (QMagicEntities ctx = new QMagicEntities())
            {
                // The transaction is opened explicitly so that the reads and the single
                // SaveChanges run in one unit. Each branch commits or rolls back itself, and it is
                // disposed at the end.
                DbContextTransaction transaction = ctx.Database.BeginTransaction();
                try
                {
                    //Call Ticket
                    Terminal = ctx.qmTerminal.Find(TerminalID);
                    // The terminal's macro id, converted to int, and the terminal id choose the
                    // candidate list, and only its first entry is called.
                    listTicket = ServiceMacroNextTicket(TerminalID, Convert.ToInt32(Terminal.MacroID));
                    if (listTicket.Count > 0)
                    {
                        var ticket = listTicket.First();
                        // The ticket is re-read through this context so that later changes to it
                        // are tracked and saved by ctx.
                        var CallTicket = ctx.qmTicket.Where(x => x.TicketID == ticket.TicketID).FirstOrDefault();
                        // A TicketID of 0 falls through to the "TicketCalled(0,…)" message, the
                        // same result as an empty list.
                        if (CallTicket.TicketID != 0)
                        {
                            // Only a terminal transfer not yet called decides the branch: a ticket called
                            // there and then transferred to a service goes on as a service transfer.
                            var Transfer = ctx.qmTransfer.Where(x => x.TicketID == CallTicket.TicketID && (x.TransferCalled == null || x.TransferCalled == false)).FirstOrDefault();
                            // This lookup ignores the called flag. When both kinds of transfer
                            // exist, the terminal transfer wins because it is checked first.
                            var TransferService = ctx.qmTransferService.Where(x => x.TicketID == CallTicket.TicketID).FirstOrDefault();
                            if (Transfer != null || TransferService != null)
                            {
                                if (Transfer != null)
                                {
                                    qmTransfer transferTicket = ctx.qmTransfer.Where(x => x.TicketID == CallTicket.TicketID && (x.TransferCalled == null || x.TransferCalled == false)).OrderByDescending(x => x.TicketID).FirstOrDefault();
                                    if (transferTicket.TransferCalled == null || transferTicket.TransferCalled == false)
                                    {
                                        transferTicket.TransferCalled = true;
                                        // Only the time of day is stored, at whole-second
                                        // precision. For example, a call at 14:05:09.730 is saved
                                        // as 14:05:09.
                                        transferTicket.TransferCallTime = new TimeSpan(DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);
                                        ctx.Entry(transferTicket).State = EntityState.Modified;
                                        ctx.SaveChanges();
                                        transaction.Commit();
                                    }
                                    else
                                    {
                                        transaction.Rollback();
                                    }
                                }
                                else if (TransferService != null)
                                {
                                    // The record is re-queried with the uncalled filter, so the
                                    // record that gets stamped is one not yet called.
                                    qmTransferService transferTicket = ctx.qmTransferService.Where(x => x.TicketID == CallTicket.TicketID && (x.TransferCalled == null || x.TransferCalled == false)).OrderByDescending(x => x.TicketID).FirstOrDefault();
                                    if (transferTicket.TransferCalled == null || transferTicket.TransferCalled == false)
                                    {
                                        transferTicket.TransferCalled = true;
                                        transferTicket.TransferCallTime = new TimeSpan(DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);
                                        // Unlike the terminal-transfer branch, this one also
                                        // records which terminal picked up the service transfer.
                                        transferTicket.CalledTerminalID = TerminalID;
                                        ctx.Entry(transferTicket).State = EntityState.Modified;
                                        ctx.SaveChanges();
                                        transaction.Commit();
                                    }
                                    else
                                    {
                                        transaction.Rollback();
                                    }
                                }
                            }
                            //New Ticket
                            else
                            {
                                // This applies to a fresh ticket with no transfer. The calling
                                // time, terminal and user go on the ticket row itself, and
                                // IsPrinted is set to true.
                                CallTicket.CallingTime = DateTime.Now;
                                CallTicket.CalledTerminalID = TerminalID;
                                CallTicket.CalledUserID = UserID;
                                CallTicket.IsPrinted = true;
                                ctx.Entry(CallTicket).State = EntityState.Modified;
                                ctx.SaveChanges();
                                transaction.Commit();
                            }
                            // These lookups run after the commit and only read data, so they stay
                            // outside the transaction's effect.
                            qmCustomer Customer = ctx.qmCustomer.Where(x => x.CustomerID == CallTicket.CustomerID).FirstOrDefault();
                            qmService Service = ctx.qmService.Where(x => x.ServiceID == CallTicket.ServiceID).FirstOrDefault();
                            ViewBag.ticketid = CallTicket.TicketID;
                            ViewBag.Ticket = CallTicket;
                            ViewBag.Service = Service;
                            
                            ViewBag.Segment = ctx.qmSegment.Where(x => x.SegmentID == CallTicket.SegmentID).FirstOrDefault();
                            ViewBag.Customer = Customer;
                            // With ticket 57 on terminal 3, this produces "TicketCalled(57,3)
                            // [current date-time]   ".
                            ViewBag.BagMessage = "TicketCalled("+ CallTicket.TicketID + "," + TerminalID + ")   [" + DateTime.Now + "]   " ;
                            ViewBag.InterBag = "FlashNumber(" + CallTicket.TicketID + "," + TerminalID + ")";
                            if (Customer != null)
                            {
                                // The Arabic text puts a space between prefix and number, giving
                                // "A 12" for prefix A and number 12. The English text below joins
                                // them as "A12".
                                string ArabicMsg = "عزيزي " + Customer.Name + " " + Customer.Surname + " رقم تذكرتك هو " + CallTicket.TicketPrefix + ' ' + CallTicket.TicketNumber + " الي " + Service.ServiceName + " ، يرجى التوجه للغرفه " + Terminal.TerminalName + " لتلقي الخدمة.";
                                // The English message and the Arabic one are sent as a single SMS,
                                // separated by a blank line. Whether the gateway accepted it is
                                // exposed to the view.
                                ViewBag.isSendSMS = SendSMS(Customer.Phone, ("Dear " + Customer.Name + " " + Customer.Surname + " Your ticket number is " + CallTicket.TicketPrefix + CallTicket.TicketNumber + " for " + Service.ServiceName + " please proceed to " + Terminal.TerminalName + " to be served." + "\n\n" + ArabicMsg));
                            }
                        }
                        else
                        {
                            ViewBag.BagMessage = "TicketCalled(0," + TerminalID + ")   [" + DateTime.Now + "]   ";
                        }
                    }
                    else
                    {
                        // An empty candidate list reports ticket 0 for this terminal. The open
                        // transaction is then disposed without a commit.
                        ViewBag.BagMessage = "TicketCalled(0," + TerminalID + ")   [" + DateTime.Now + "]   ";
                    }
                }
                catch (Exception)
                {
                    // A committed transaction has no connection left and is not rolled back.
                    if (transaction.UnderlyingTransaction.Connection != null)
                        transaction.Rollback();
                }
                transaction.Dispose();
            }
            // The view is returned on every path, including after an exception, and shows whatever
            // ViewBag values were set by then.
            return View();
        }

        /// <summary>
        /// This returns true only when the gateway answers with a success status code. An exception
        /// from the request is not caught here; it propagates to the caller's catch block.
        /// </summary>
        private bool SendSMS(string PhoneNumber, string MessageBody)
        {
            bool Result = false;

            var httpClientHandler = new HttpClientHandler();

            // With Manual, the handler does not select client certificates automatically.
            httpClientHandler.ClientCertificateOptions = ClientCertificateOption.Manual;
            using (var client = new HttpClient(httpClientHandler))
            {
                // The gateway base address comes from the SmsGatewayUrl app setting, and the
                // relative "api?…" path is resolved against it.
                client.BaseAddress = new Uri(System.Configuration.ConfigurationManager.AppSettings["SmsGatewayUrl"]);
                // The recipient and message are URL-escaped, with null sent as an empty value.
                // UCS2 text encoding allows the Arabic characters in the body.
                var response = client.GetAsync("api?action=sendmessage&username=<SMS_USERNAME>&password=<SMS_PASSWORD>&recipient=" + Uri.EscapeDataString(PhoneNumber ?? string.Empty) + "&messagetype=SMS:TEXT:UCS2&messagedata=" + Uri.EscapeDataString(MessageBody ?? string.Empty));
                // Wait blocks the request thread until the gateway responds. Failures surface as
                // an AggregateException.
                response.Wait();
                var result = response.Result;
                if (result.IsSuccessStatusCode)
                {
                    Result = true;
                }
            }
            return Result;
        }
    }
}
