/*
 * The Index action finds the terminal and session user for the caller's address, then either shows
 * the terminal view or redirects home with an error code. On success it fills ViewBag with all
 * services, segments and branches, the terminal's ticket-generation rules and items, a
 * comma-joined segment list taken from its macro's XML, and possibly an unfinished ticket to
 * auto-fill. All queries share one context, which is disposed when the using block ends. Any
 * exception redirects home with err 8.
 */
using Dorrabex.QMagic.DAL;
using Dorrabex.QMagic.WebTerminal.Models;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;

namespace Dorrabex.QMagic.WebTerminal.Controllers
{
    public partial class TerminalController : Controller
    {
        // GET: Terminal
        [IsLogged]
        public ActionResult Index()
        {

            try
            {
                var IpAddress = Request.GetIpAddress();
                // The terminal lookup matches the IPAddress column against this computer name, not
                // against the raw address.
                string ComputerName = DetermineCompName(IpAddress);
                using(QMagicEntities db = new QMagicEntities())
                {
                    qmTerminal LoginTerminal = db.qmTerminal.Where(x => x.IPAddress == ComputerName).FirstOrDefault();
                    // With no MagicUser in session, LoginUser stays this empty instance, which is
                    // non-null; only a session ID with no matching row makes it null.
                    qmUser LoginUser = new qmUser();

                    if (Session["MagicUser"] != null)
                    {
                        // A session value that cannot be converted to an int throws here and ends
                        // in the err 8 redirect.
                        int UserID = Convert.ToInt32(Session["MagicUser"]);
                        LoginUser = db.qmUser.Where(x => x.UserID == UserID).FirstOrDefault();
                    }

                    // A terminal with TerminalNumber 0 counts as unknown, like a missing one, and
                    // goes back home with err 7.
                    if(LoginTerminal != null && LoginTerminal.TerminalNumber != 0 && LoginUser != null)
                    {
                        ViewBag.LoginUser = LoginUser;
                        ViewBag.LoginTerminal = LoginTerminal;
                        var ServiceList = db.qmService.ToList();
                        var SegmentList = db.qmSegment.ToList();
                        var BranchList = db.qmBranch.ToList();
                        // Macro is null when no row has the terminal's MacroID; the segment
                        // parsing handles that by matching against an empty string.
                        var Macro = db.qmMacro.Where(x => x.MacroID == LoginTerminal.MacroID).FirstOrDefault();
                        ViewBag.ServiceList = ServiceList;
                        ViewBag.SegmentList = SegmentList;
                        ViewBag.BranchList = BranchList;

                        //Check generate Ticket
                        if(db.qmGenerateTicketTerminal.Where(x=>x.TerminalID == LoginTerminal.TerminalID).Count() > 0)
                        {
                            // Only the first link row for the terminal is used, even when several
                            // exist.
                            var TerminalRule = db.qmGenerateTicketTerminal.Where(x => x.TerminalID == LoginTerminal.TerminalID).FirstOrDefault();
                            if (TerminalRule != null)
                            {
                                List<qmGenerateTicketRule> Rules = new List<qmGenerateTicketRule>();
                                List<qmGenerateTicketItem> GenItems = new List<qmGenerateTicketItem>();

                                Rules.AddRange(db.qmGenerateTicketRule.Where(x => x.GenerateTicketRuleID == TerminalRule.GenerateTicketRuleID).ToList());
                                foreach(var rule in Rules)
                                {
                                    // Items from every loaded rule are pooled together and then
                                    // sorted by OrderNumber below, so the order runs across
                                    // all rules.
                                    GenItems.AddRange(db.qmGenerateTicketItem.Where(x => x.GenerateTicketRuleID == rule.GenerateTicketRuleID).ToList());
                                }

                                ViewBag.Rules = Rules;
                                ViewBag.GenItems = GenItems.OrderBy(x=>x.OrderNumber).ToList();
                            }
                        }

                        //Filter Service by Segment and Branches

                        var SegmentsPattern = @"<segment>.*?</segment>";

                        // The lazy .*? ends each match at the nearest closing tag, so
                        // "<segment>3</segment><segment>5</segment>" yields two matches. Without
                        // Singleline, the dot does not match a newline, so a segment whose text
                        // spans lines is not matched.
                        var Segmentmatches = Regex.Matches(Macro?.XMLField ?? "", SegmentsPattern);

                        var SegmentElements = Segmentmatches.Cast<Match>().Select(match => match.Value).ToList();
                        string Segments = "";
                        int index = 0;
                        // Each element has its tags stripped and gets a trailing comma except the
                        // last; for the values 3 and 5 this builds "3," and then "3,5". With no
                        // matches, Segments stays "".
                        foreach(var i in SegmentElements)
                        {
                            index++;
                            if (index != SegmentElements.Count())
                            {
                                var newstr = i.Replace("<segment>", "");
                                newstr = newstr.Replace("</segment>", "");
                                Segments += newstr +",";
                            }
                            else
                            {
                                var newstr = i.Replace("<segment>", "");
                                newstr = newstr.Replace("</segment>", "");
                                Segments += newstr;
                            }

                        }

                        ViewBag.Segments = Segments;
                        // Looks for a ticket this terminal called today that has no EndTime. Day,
                        // month and year are compared separately against the server clock, and
                        // with no ordering, any one of several such tickets may be taken.
                        var notended = db.qmTicket.Where(x => x.CalledTerminalID == LoginTerminal.TerminalID && x.EndTime == null
                         && x.CallingTime.Value.Day == DateTime.Now.Day && x.CallingTime.Value.Month == DateTime.Now.Month && x.CallingTime.Value.Year == DateTime.Now.Year)
                            .FirstOrDefault();

                        if(notended != null)
                        {
                            // Each lookup takes the newest row by its highest ID, so only the
                            // latest transfer service and the latest transfer for the ticket are
                            // checked.
                            var CheckTransferService = db.qmTransferService.Where(x => x.TicketID == notended.TicketID).OrderByDescending(x => x.TransferServiceID).FirstOrDefault();
                            var CheckTransfer = db.qmTransfer.Where(x => x.TicketID == notended.TicketID).OrderByDescending(x => x.TransferID).FirstOrDefault();
                            // Auto-fill is considered only when the ticket has no history row with
                            // IsCalled false.
                            if(db.qmTicketHistory.Where(x => x.TicketID == notended.TicketID && x.IsCalled == false).FirstOrDefault() == null)
                            {

                                // With no transfer of either kind, the unfinished ticket is
                                // auto-filled directly.
                                if(CheckTransferService == null && CheckTransfer == null)
                                {
                                    ViewBag.AutoFillTicket = notended;
                                }
                                else
                                {
                                    // Otherwise it is auto-filled only if the latest transfer of
                                    // either kind targets this terminal and is marked as called;
                                    // either branch alone is enough.
                                    if (CheckTransferService != null)
                                        if (CheckTransferService.TerminalID == LoginTerminal.TerminalID)
                                            if(CheckTransferService.TransferCalled == true)
                                                ViewBag.AutoFillTicket = notended;

                                    if (CheckTransfer != null)
                                        if (CheckTransfer.TransferTerminalID == LoginTerminal.TerminalID)
                                            if (CheckTransfer.TransferCalled == true)
                                                ViewBag.AutoFillTicket = notended;

                                }
                            }
                        }

                        return View();
                    }
                    else
                    {
                        // err 7 covers a missing terminal, a terminal numbered 0, or a session
                        // user ID with no matching row, and passes the resolved name along.
                        return RedirectToAction("Index", "Home", new { err = 7, EtName = ComputerName });
                    }

                }
            }
            catch(Exception e)
            {
                // Any failure above redirects home with err 8 instead of showing an error page.
                return RedirectToAction("Index", "Home", new { err = 8, e = e });
            }

        }

    }
}
