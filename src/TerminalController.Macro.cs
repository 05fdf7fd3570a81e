/*
 * These are terminal controller actions that show a ticket's details, save a ticket note, resolve
 * a client IP to a host name, and build the ordered list of tickets a terminal should call next.
 * ServiceMacroNextTicket does the main work. It reads a macro's XML, takes each "line" element by
 * its type attribute and collects candidate tickets into one list per type. A second pass over the
 * same lines then appends those lists in line order, removes duplicates and keeps at most 200.
 * GetMacroByTerminal and GetTerminal each open their own context, separate from the caller's.
 */
using Dorrabex.QMagic.DAL;
using Dorrabex.QMagic.WebTerminal.Helpers;
using Dorrabex.QMagic.WebTerminal.Models;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Net;
using System.Web.Mvc;
using System.Web.Mvc.Ajax;
using System.Xml.Linq;

namespace Dorrabex.QMagic.WebTerminal.Controllers
{
    public partial class TerminalController : Controller
    {
        /// <summary>
        /// Fills ViewBag with the ticket and the service, segment and customer found through the
        /// ticket's foreign keys, then renders the default view with no model. The four lookups are
        /// separate queries run while the context is open.
        /// </summary>
        [IsLogged]
        public ActionResult MoreInformation(int TicketID)
        {
            using (QMagicEntities qmContext = new QMagicEntities())
            {
                qmTicket Ticket = qmContext.qmTicket.Where(x => x.TicketID == TicketID).FirstOrDefault();
                qmService Service = qmContext.qmService.Where(x => x.ServiceID == Ticket.ServiceID).FirstOrDefault();
                qmSegment Segment = qmContext.qmSegment.Where(x => x.SegmentID == Ticket.SegmentID).FirstOrDefault();
                qmCustomer Customer = qmContext.qmCustomer.Where(x => x.CustomerID == Ticket.CustomerID).FirstOrDefault();

                ViewBag.Ticket = Ticket;
                ViewBag.Service = Service;
                ViewBag.Segment = Segment;
                ViewBag.Customer = Customer;
            }

            return View();
        }

        /// <summary>
        /// Overwrites the ticket's note with the posted text, including null or empty. A note equal
        /// to "CANCELLED BY APPOINTMENT SERVICE" removes the ticket from APPOINTMENT macro lines in
        /// ServiceMacroNextTicket.
        /// </summary>
        [IsLogged]
        public ActionResult SaveTicketNote(int TicketID, string TicketNote)
        {
            using (QMagicEntities qmContext = new QMagicEntities())
            {
                qmTicket Ticket = qmContext.qmTicket.Where(x => x.TicketID == TicketID).FirstOrDefault();
                Ticket.TicketNote = TicketNote;
                // Marking the whole entry Modified makes SaveChanges write every column of the
                // row, not just the note.
                qmContext.Entry(Ticket).State = EntityState.Modified;
                qmContext.SaveChanges();
            }
            return View();
        }

        /// <summary>
        /// Does a reverse DNS lookup of the IP text. For example, "abc" fails parsing and is
        /// returned unchanged, and any IP whose lookup throws is also returned as given. Only null
        /// or empty input gives "ERR:" followed by the exception text.
        /// </summary>
        public static string DetermineCompName(string IP)
        {
            try
            {
                IPAddress myIP = IPAddress.Parse(IP);
                IPHostEntry GetIPHost = Dns.GetHostEntry(myIP);
                return GetIPHost.HostName;
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(IP))
                {
                    return IP;
                }
                else
                {
                    return "ERR:" + ex.ToString();
                }
            }
        }

        /// <summary>
        /// Loads the terminal, then its macro by the terminal's MacroID. The context is disposed
        /// before the caller uses the macro, so the returned entity is no longer tracked by any
        /// context.
        /// </summary>
        public qmMacro GetMacroByTerminal(int TerminalID)
        {
            using (QMagicEntities qmContext = new QMagicEntities())
            {
                var Terminal = qmContext.qmTerminal.Find(TerminalID);
                var Macro = qmContext.qmMacro.Find(Terminal.MacroID);
                return Macro;
            }
        }

        /// <summary>
        /// Returns a blank qmTerminal rather than null when the ID is not found. Callers comparing
        /// terminal.BranchID then match against the blank entity's value instead of failing.
        /// </summary>
        public qmTerminal GetTerminal(int TerminalID)
        {
            var Terminal = new qmTerminal();
            using (QMagicEntities qmContext = new QMagicEntities())
            {
                var getTerminal = qmContext.qmTerminal.Find(TerminalID);
                if (getTerminal != null)
                {
                    Terminal = getTerminal;
                }
            }
            return Terminal;
        }

        /// <summary>
        /// Returns null on any failure and a list, possibly empty, otherwise. Each line type has
        /// one list shared by every line of that type, so two FIFO lines feed the same
        /// FifoAllTicket.
        /// </summary>
        public List<qmTicket> ServiceMacroNextTicket(int TerminalID, int? MacroID)
        {
            qmMacro mcr;
            qmTerminal terminal;
            var MacroTicket = new List<qmTicket>();
            var AppointmentTicket = new List<qmTicket>();
            var ServiceTicket = new List<qmTicket>();
            var AllTTicket = new List<qmTicket>();
            var FifoAllTicket = new List<qmTicket>();
            var AdvanceTicketResult = new List<qmTicket>();
            // The transaction covers only queries made through qmContext. GetMacroByTerminal and
            // GetTerminal read outside it, and this method saves nothing.
            using (QMagicEntities qmContext = new QMagicEntities())
            using (var dbContextTransaction = qmContext.Database.BeginTransaction())
            {
                try
                {
                    // With no MacroID the terminal's assigned macro is used; an explicit MacroID
                    // overrides it for this call only.
                    if (MacroID == null)
                    {
                        mcr = GetMacroByTerminal(TerminalID);
                        terminal = GetTerminal(TerminalID);
                    }
                    else
                    {
                        mcr = qmContext.qmMacro.Find(MacroID);
                        terminal = GetTerminal(TerminalID);
                    }
                    var XMLResult = mcr.XMLField;
                    // XMLField must parse to a root element whose "line" children each carry a
                    // type attribute. Malformed XML or a missing attribute or child element throws
                    // and falls into the rollback path.
                    var XMLParse = XElement.Parse(XMLResult);
                    // els is a lazy sequence over the parsed tree, so the second foreach visits
                    // the same lines in the same document order.
                    var els = XMLParse.Elements("line");
                    foreach (var elsline in els)
                    {
                        // The argument is an appointment ID. Candidates are printed, uncalled, not
                        // no-show tickets for it in the terminal's branch, printed on today's
                        // server date, checked by day, month and year.
                        if (elsline.Attribute("type").Value == "APPOINTMENT")
                        {
                            int Appointment = Convert.ToInt32(elsline.Element("argument").Value);
                            var app = qmContext.qmAppointment.Find(Appointment);
                            var suan = DateTime.Now;
                            var APPQuery = qmContext.qmTicket.Where(x => x.AppointmentID == app.AppointmentID &&
                                                                        x.BranchID == terminal.BranchID &&
                                                                        x.PrintTime.Month == suan.Month &&
                                                                        x.PrintTime.Day == suan.Day &&
                                                                        x.PrintTime.Year == suan.Year &&
                                                                        x.IsPrinted == true &&
                                                                        x.CalledTerminalID == null &&
                                                                        x.CalledUserID == null &&
                                                                        x.NoShow != true &&
                                                                        x.TicketNote != "CANCELLED BY APPOINTMENT SERVICE");
                            // Count() and AddRange each run the query, so the database is hit
                            // twice for a non-empty result.
                            if (APPQuery.Count() > 0)
                            {
                                AppointmentTicket.AddRange(APPQuery);
                            }
                        }
                        if (elsline.Attribute("type").Value == "TT")
                        {
                            int TTID = Convert.ToInt32(elsline.Element("argument").Value);
                            // An argument of 0 means transfers addressed to this terminal. Any
                            // other value reads transfers pending for that other terminal instead.
                            // Only transfers with TransferCalled null are taken, and tickets from
                            // other branches are skipped.
                            if (TTID == 0)
                            {
                                var TransferTickets = qmContext.qmTransfer.Where(x => x.TransferTerminalID == TerminalID && x.TransferCalled == null).ToList();
                                if (TransferTickets.Count() > 0)
                                {
                                    foreach (var transferticket in TransferTickets)
                                    {
                                        var TransferredTicket = qmContext.qmTicket.Find(transferticket.TicketID);
                                        if (TransferredTicket.BranchID == terminal.BranchID)
                                        {
                                            AllTTicket.Add(TransferredTicket);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                var TransferTickets = qmContext.qmTransfer.Where(x => x.TransferTerminalID == TTID && x.TransferCalled == null).ToList();
                                if (TransferTickets.Count() > 0)
                                {
                                    foreach (var transferticket in TransferTickets)
                                    {
                                        var TransferredTicket = qmContext.qmTicket.Find(transferticket.TicketID);
                                        if (TransferredTicket.BranchID == terminal.BranchID)
                                        {
                                            AllTTicket.Add(TransferredTicket);
                                        }
                                    }
                                }
                            }
                        }
                        if (elsline.Attribute("type").Value == "ST")
                        {
                            // Each st child adds service transfers whose TransferSegmentID equals
                            // its segment and whose TransferCalled is null or false, keeping only
                            // tickets in the terminal's branch.
                            foreach (var st in elsline.Elements("st"))
                            {
                                var serviceid = Convert.ToInt32(st.Element("service").Value);
                                int SegmentID = Convert.ToInt32(st.Element("segment").Value);
                                var STTickets = qmContext.qmTransferService.Where(x => x.TransferSegmentID == SegmentID &&
                                                                                    (x.TransferCalled == null || x.TransferCalled == false)
                                ).ToList();
                                if (STTickets.Count() > 0)
                                {
                                    foreach (var stticket in STTickets)
                                    {
                                        var TransferredTicket = qmContext.qmTicket.Find(stticket.TicketID);
                                        if (TransferredTicket.BranchID == terminal.BranchID)
                                        {
                                            ServiceTicket.Add(TransferredTicket);
                                        }
                                    }
                                }
                            }
                        }
                        // Every fifo child adds uncalled tickets of its service and segment in the
                        // branch, with no date filter. The line's combined tickets are then sorted
                        // by PrintTime before being appended, so each FIFO line is ordered on its
                        // own.
                        if (elsline.Attribute("type").Value == "FIFO")
                        {
                            var FifoLineTickets = new List<qmTicket>();
                            foreach (var fifo in elsline.Elements("fifo"))
                            {
                                int serviceid = Convert.ToInt32(fifo.Element("service").Value);
                                int segmentid = Convert.ToInt32(fifo.Element("segment").Value);
                                FifoLineTickets.AddRange(qmContext.qmTicket.Where(x => x.SegmentID == segmentid &&
                                                                                x.BranchID == terminal.BranchID &&
                                                                                x.ServiceID == serviceid &&
                                                                                x.CallingTime == null &&
                                                                                x.CalledTerminalID == null &&
                                                                                x.CalledUserID == null).ToList());
                            }
                            FifoAllTicket.AddRange(FifoLineTickets.OrderBy(x => x.PrintTime));
                        }

                        // Builds a weighted rotation. Segments repeats each entry's segment count
                        // times, and ToplamCallCount is its length. For entries A with count 2 and
                        // B with count 1, Segments is [A,A,B] and ToplamCallCount is 3.
                        if (elsline.Attribute("type").Value == "Advance")
                        {
                            List<AdvanceItem> AdvanceItems = new List<AdvanceItem>();
                            List<qmTicket> AdvanceTicketList = new List<qmTicket>();
                            List<int> Segments = new List<int>();
                            int ToplamCallCount = 0;
                            foreach (var ad in elsline.Elements("ad"))
                            {
                                int serviceid = Convert.ToInt32(ad.Element("service").Value);
                                int segmentid = Convert.ToInt32(ad.Element("segment").Value);
                                int callcount = Convert.ToInt32(ad.Element("count").Value);
                                ToplamCallCount += callcount;
                                AdvanceItems.Add(new AdvanceItem { ServiceID = serviceid, SegmentID = segmentid, CallCount = callcount });
                                // An entry with count 0 is never called, so its tickets are not listed.
                                if (callcount > 0)
                                    AdvanceTicketList.AddRange(qmContext.qmTicket.Where(x => x.CalledTerminalID == null & x.CalledUserID == null && x.CallingTime == null && x.ServiceID == serviceid && x.SegmentID == segmentid && x.BranchID == terminal.BranchID).ToList());
                                for (int i = 0; i < callcount; i++)
                                {
                                    Segments.Add(segmentid);
                                }
                            }
                            AdvanceTicketList.RemoveAll(item => item == null);
                            // Queries in one context return the same tracked instance per key, so
                            // reference Distinct drops tickets matched by two entries. The list is
                            // then cut to the 200 lowest TicketIDs.
                            AdvanceTicketList = AdvanceTicketList.Distinct().OrderBy(x => x.TicketID).Take(200).ToList();
                            // The number of tickets this terminal called today sets where the
                            // rotation starts, so it continues across calls instead of restarting
                            // at slot 0.
                            var CalledToday = qmContext.qmTicket.Where(x => x.CalledTerminalID == TerminalID).Where(x => x.CallingTime.Value.Day == DateTime.Now.Day).Where(x => x.CallingTime.Value.Month == DateTime.Now.Month).Where(x => x.CallingTime.Value.Year == DateTime.Now.Year).ToList();
                            var AdvanceIndexStart = CalledToday.Count();
                            int Offset = 0;
                            // Each pass takes the earliest remaining ticket of the segment in the
                            // current slot. With start 4 and [A,A,B], slots are 4%3=1 (A), 5%3=2
                            // (B), 6%3=0 (A). An empty slot adds null and removes nothing, and the
                            // loop moves on. Every listed ticket's segment appears in Segments
                            // because only positive counts add tickets, so with non-negative
                            // counts each full cycle removes a ticket and the loop ends.
                            while (AdvanceTicketList.Count() > 0)
                            {
                                var ModRest = (AdvanceIndexStart + Offset) % ToplamCallCount;
                                if (ModRest == 0)
                                {
                                    var adTicket = AdvanceTicketList.Where(x => x.SegmentID == Segments[0]).FirstOrDefault();
                                    AdvanceTicketResult.Add(adTicket);
                                    AdvanceTicketList.Remove(adTicket);
                                }
                                else
                                {
                                    var adTicket = AdvanceTicketList.Where(x => x.SegmentID == Segments[ModRest]).FirstOrDefault();
                                    AdvanceTicketResult.Add(adTicket);
                                    AdvanceTicketList.Remove(adTicket);
                                }
                                Offset++;
                            }
                        }
                    }

                    // Nulls come from Advance slots with no matching ticket and from any lookup
                    // that found nothing. They are dropped before the lists are merged.
                    AppointmentTicket.RemoveAll(item => item == null);
                    ServiceTicket.RemoveAll(item => item == null);
                    AllTTicket.RemoveAll(item => item == null);
                    FifoAllTicket.RemoveAll(item => item == null);
                    AdvanceTicketResult.RemoveAll(item => item == null);

                    // The order of lines in the macro decides priority in the result. For example,
                    // an APPOINTMENT line placed before a FIFO line puts all appointment tickets
                    // first.
                    foreach (var elsline in els)
                    {
                        if (elsline.Attribute("type").Value == "APPOINTMENT")
                        {
                            MacroTicket.AddRange(AppointmentTicket);
                        }

                        if (elsline.Attribute("type").Value == "TT")
                        {
                            MacroTicket.AddRange(AllTTicket);
                        }

                        if (elsline.Attribute("type").Value == "ST")
                        {
                            MacroTicket.AddRange(ServiceTicket);
                        }
                        if (elsline.Attribute("type").Value == "FIFO")
                        {
                            MacroTicket.AddRange(FifoAllTicket);
                        }

                        if (elsline.Attribute("type").Value == "Advance")
                        {
                            MacroTicket.AddRange(AdvanceTicketResult);
                        }
                    }
                    dbContextTransaction.Commit();
                    // Lines of the same type add the same accumulated list, so each ticket is kept once.
                    return MacroTicket.Distinct().Take(200).ToList();
                }
                catch (Exception)
                {
                    // A null result means failure, as opposed to an empty list, which means no
                    // tickets matched; callers need to tell the two apart.
                    dbContextTransaction.Rollback();
                    return null;
                }
            }
        }
    }
}
