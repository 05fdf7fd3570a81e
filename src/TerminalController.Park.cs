/*
 * Handles ticket parking for a terminal. ParkTicket writes a history row marked "Park", and
 * ParkList reads back the not-yet-called "Park" rows for this terminal and for every other
 * terminal on the same macro. InfoBoxGenerateTicket builds served and waiting counts, plus the
 * connected user, for each terminal reached through the login terminal's transfer rule group. Each
 * action opens its own QMagicEntities context and hands its results to the view through ViewBag.
 */
using Dorrabex.QMagic.DAL;
using Dorrabex.QMagic.WebTerminal.Helpers;
using Dorrabex.QMagic.WebTerminal.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Dorrabex.QMagic.WebTerminal.Controllers
{
    public partial class TerminalController : Controller
    {
        [IsLogged]
        public ActionResult ParkTicket(int TerminalID, int TicketID)
        {
            int saveresult = 0;

            using (QMagicEntities _entities = new QMagicEntities())
            {
                _entities.qmTicketHistory.Add(new qmTicketHistory() { TicketID=TicketID, ActionTime=DateTime.Now, TakedAction="Park", TerminalID=TerminalID});
                // SaveChanges returns the number of entries it wrote, and the view receives that
                // count as ReturnType.
                saveresult = _entities.SaveChanges();
            }

            ViewBag.ReturnType = saveresult;
            ViewBag.TicketID = TicketID;
            ViewBag.TerminalID = TerminalID;
            
            return View();
        }

        [IsLogged]
        public ActionResult InfoBoxGenerateTicket(int TerminalID)
        {
            using (QMagicEntities _entities = new QMagicEntities())
            {
                qmTerminal LoginTerminal = _entities.qmTerminal.Where(x => x.TerminalID == TerminalID).FirstOrDefault();
                // Only rules flagged IsTerminal are used, and each rule's TransferID is looked up
                // as a TerminalID below.
                List<qmTransferRule> rule = _entities.qmTransferRule.Where(x => x.TransferRuleGroupID == LoginTerminal.TransferRuleGroupID && x.IsTerminal == true).ToList();
                
                var data = new List<InfoGenerateDTO>();
                foreach (qmTransferRule onerule in rule)
                {
                    qmTerminal terminal = _entities.qmTerminal.Where(x => x.TerminalID == onerule.TransferID).FirstOrDefault();


                    // Served counts the tickets this terminal called whose CallingTime has today's
                    // year, month and day, so any time today matches.
                    int served = _entities.qmTicket.Where(x => x.CalledTerminalID == terminal.TerminalID && x.CallingTime.Value.Year == DateTime.Now.Year && x.CallingTime.Value.Month == DateTime.Now.Month && x.CallingTime.Value.Day == DateTime.Now.Day).Count();
                    // The result of ServiceMacroNextTicket is de-duplicated before counting, so a
                    // ticket returned twice counts once as waiting.
                    int waiting = ServiceMacroNextTicket(terminal.TerminalID, terminal.MacroID).ToList().Distinct().Count();

                    // The "n/a" placeholder stays when the terminal has no connection row; a
                    // connection swaps in the connected user's record.
                    qmUser user = new qmUser() { FullName="n/a" };
                    qmTerminalConnection conn = _entities.qmTerminalConnection.Where(x => x.TerminalID == terminal.TerminalID).FirstOrDefault();
                    if(conn != null)
                    {
                        user = _entities.qmUser.Where(x => x.UserID == conn.UserID).FirstOrDefault();
                    }

                    InfoGenerateDTO dto = new InfoGenerateDTO() { Served=served, Waiting=waiting, Terminal = terminal, User = user };
                    data.Add(dto);
                }

                ViewBag.InfoGenerate = data;
            }

            return View();
        }


        [IsLogged]
        public ActionResult ParkList(int TerminalID)
        {
            using (QMagicEntities _entities = new QMagicEntities())
            {
                // Turning these off yields plain entities with no lazy loads, because the view
                // reads them only after the context is disposed.
                _entities.Configuration.LazyLoadingEnabled = false;
                _entities.Configuration.ProxyCreationEnabled = false;

                qmTerminal terminal = _entities.qmTerminal.Where(x => x.TerminalID == TerminalID).FirstOrDefault();
                // These are the terminals that share this terminal's MacroID, with the current
                // terminal left out.
                List<qmTerminal> otherterminals = _entities.qmTerminal.Where(x => x.MacroID == terminal.MacroID && x.TerminalID != TerminalID).ToList();

                // IsCalled being null or false means the parked ticket has not been called yet.
                // This terminal's rows come first in time order, and each other terminal's block
                // is appended after it, so the list is not in time order overall.
                List<qmTicketHistory> histories = _entities.qmTicketHistory.Where(x => x.TakedAction == "Park").Where(x => x.TerminalID == TerminalID).Where(z=> z.IsCalled == null || z.IsCalled == false).OrderBy(x=>x.ActionTime).ToList();
                foreach (qmTerminal oterminal in otherterminals)
                {
                    histories.AddRange(_entities.qmTicketHistory.Where(x => x.TakedAction == "Park").Where(x => x.TerminalID == oterminal.TerminalID).Where(z=>z.IsCalled == null || z.IsCalled == false).OrderBy(x => x.ActionTime).ToList());
                }

                List<qmService> services = _entities.qmService.ToList();


                List<qmTicket> parkedlist = new List<qmTicket>();
                List<qmCustomer> customerlist = new List<qmCustomer>();
                foreach (var item in histories)
                {
                    qmTicket ticket = _entities.qmTicket.Where(x => x.TicketID == item.TicketID).FirstOrDefault();
                    parkedlist.Add(ticket);
                    if(ticket.CustomerID.HasValue)
                        customerlist.Add(_entities.qmCustomer.Where(x => x.CustomerID == (int)ticket.CustomerID).FirstOrDefault());

                }

                // Distinct drops a ticket that was parked more than once, because the tracking
                // context returns the same instance for the same key.
                ViewBag.ParkedList = parkedlist.Distinct().ToList();
                ViewBag.ParkHistory = histories;
                ViewBag.ServiceList = services;
                ViewBag.Customers = customerlist;
            }

            return View();
        }
    }
}
