/*
 * Runs the terminal controller's clerk actions against a SQLite database rebuilt for each case.
 * Counters seeds one branch, two services with three ticket segments, a FIFO macro over service
 * 1's two segments, two terminals and a customer, and Ticket adds ticket rows on top. Each case
 * resets the database, calls actions on a new controller from Clerk, and checks the view data
 * returned and the rows read back through Load. Ticket IDs follow insert order, so the first
 * Ticket string of a reset becomes ticket 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Dorrabex.QMagic.DAL;
using Dorrabex.QMagic.WebTerminal.Controllers;
using Dorrabex.QMagic.WebTerminal.Helpers;
using Dorrabex.QMagic.WebTerminal.Models;
using Xunit;

namespace Dorrabex.QMagic.WebTerminal.Tests
{
    // The clerk's actions at terminal 1 ("localhost", the name of 127.0.0.1 here).
    public class TerminalTests
    {
        /// <summary>
        /// Segment 1 is C 100-199 and segment 2 is V 500-599, both for service 1; segment 3 is L
        /// 1-3 for service 2. Terminal 1 at 'localhost' matches the fake request's address,
        /// terminal 2 is at 'pc-2', and both use macro 1 and transfer rule group 1.
        /// </summary>
        public const string Counters = HomeTests.Users +
            "INSERT INTO qmBranch (BranchID) VALUES (1);" +
            "INSERT INTO qmService (ServiceName, ServicePrefix, Is24Hours, WorkTimeStart, WorkTimeFinish) VALUES ('Cashier', 'C', 0, 0, 863990000000), ('Loans', 'L', 0, 0, 863990000000);" +
            "INSERT INTO qmSegment (ServiceID, SegmentPrefix, TicketStartNumber, TicketFinishNumber) VALUES (1, 'C', 100, 199), (1, 'V', 500, 599), (2, 'L', 1, 3);" +
            "INSERT INTO qmMacro (XMLField) VALUES ('<macro><line type=\"FIFO\"><fifo><service>1</service><segment>1</segment></fifo><fifo><service>1</service><segment>2</segment></fifo></line></macro>');" +
            "INSERT INTO qmTerminal (TerminalNumber, TerminalName, IPAddress, BranchID, MacroID, TransferRuleGroupID) VALUES (1, 'Counter 1', 'localhost', 1, 1, 1), (2, 'Counter 2', 'pc-2', 1, 1, 1);" +
            "INSERT INTO qmCustomer (Name, Surname, UniqueID, HCID, Phone) VALUES ('Ayse', 'Yilmaz', '12345', 'H1', '5550101');";

        // A ticket of segment 1 printed minutes ago: called (at terminal 1 by user 1) or waiting.
        public static string Ticket(int Number, int Minutes, bool Called = false, int Segment = 1)
        {
            // Placeholders: {0} number, {1} minutes ago, {2} the three calling columns, {3}
            // segment, {4} service, which is 2 only for segment 3; the prefix is always 'C'.
            // Ticket(100, 5) inserts ticket 100 in service 1, segment 1, printed five minutes ago,
            // with CallingTime, CalledTerminalID and CalledUserID NULL.
            return string.Format("INSERT INTO qmTicket (BranchID, ServiceID, SegmentID, TicketNumber, TicketPrefix, PrintTime, IsPrinted, CallingTime, CalledTerminalID, CalledUserID) " +
                "VALUES (1, {4}, {3}, {0}, 'C', datetime('now', 'localtime', '-{1} minutes'), 1, {2});",
                Number, Minutes, Called ? "datetime('now', 'localtime'), 1, 1" : "NULL, NULL, NULL", Segment, Segment == 3 ? 2 : 1);
        }

        static TerminalController Clerk()
        {
            // User 1 is logged in through the session's MagicUser key; with a new controller per
            // call, only the database carries state between actions.
            return Site.Join(new TerminalController(), new Dictionary<string, object> { { "MagicUser", 1 } });
        }

        static qmTicket Load(int TicketID)
        {
            // A separate context reads what was saved rather than entities the controller still
            // holds; Find gives null for an unknown ID.
            using (QMagicEntities db = new QMagicEntities())
            {
                return db.qmTicket.Find(TicketID);
            }
        }

        [Fact]
        public void IndexShowsTheTerminalOfThisPCWithItsTicketButtons()
        {
            // The items are inserted with order 2 before order 1, so the expected 1, 2 shows
            // GenItems is sorted by OrderNumber, not insert order.
            Site.ResetDatabase(Counters, "INSERT INTO qmGenerateTicketRule VALUES (1); INSERT INTO qmGenerateTicketTerminal (TerminalID, GenerateTicketRuleID) VALUES (1, 1);" +
                "INSERT INTO qmGenerateTicketItem (GenerateTicketRuleID, SegmentID, OrderNumber) VALUES (1, 2, 2), (1, 1, 1);");
            var Result = (ViewResult)Clerk().Index();
            Assert.Equal("Counter 1", ((qmTerminal)Result.ViewBag.LoginTerminal).TerminalName);
            Assert.Equal("Clerk One", ((qmUser)Result.ViewBag.LoginUser).FullName);
            Assert.Equal(new[] { 1, 2 }, ((List<qmGenerateTicketItem>)Result.ViewBag.GenItems).Select(x => x.SegmentID));
            Assert.Equal("1,2", Result.ViewBag.Segments);
            Assert.Null(Result.ViewBag.AutoFillTicket);
        }

        [Fact]
        public void IndexOnAnUnknownPCSendsHomeWithErrorSeven()
        {
            // With every terminal moved to 'pc-9', none matches this machine.
            Site.ResetDatabase(Counters, "UPDATE qmTerminal SET IPAddress = 'pc-9';");
            var Result = (RedirectToRouteResult)Clerk().Index();
            Assert.Equal(7, Result.RouteValues["err"]);
        }

        [Fact]
        public void IndexResumesAnUnfinishedTicketTransferredToThisTerminal()
        {
            // A called ticket transferred here and already marked called is filled in again; a
            // ticket with only a Park history row and no transfer is not.
            Site.ResetDatabase(Counters, Ticket(100, 5, true), "INSERT INTO qmTransfer (TicketID, TransferTerminalID, TransferCalled) VALUES (1, 1, 1);");
            var Result = (ViewResult)Clerk().Index();
            Assert.Equal(1, ((qmTicket)Result.ViewBag.AutoFillTicket).TicketID);

            Site.ResetDatabase(Counters, Ticket(100, 5, true), "INSERT INTO qmTicketHistory (TicketID, TerminalID, TakedAction, IsCalled) VALUES (1, 1, 'Park', 0);");
            Assert.Null(((ViewResult)Clerk().Index()).ViewBag.AutoFillTicket);
        }

        [Fact]
        public void GenerateTicketIssuesTheNextNumberAndCountsTheWaiting()
        {
            Site.ResetDatabase(Counters, Ticket(100, 5));
            // The only ticket of segment 1 is 100, so the next is 101, and the waiting count of 2
            // holds the old ticket and the new one.
            var Result = (ViewResult)Clerk().GenerateTicket(1, 1, null);
            Assert.Equal(101, ((qmTicket)Result.ViewBag.Ticket).TicketNumber);
            Assert.Equal(2, Result.ViewBag.NumberOfWaiting);
        }

        [Fact]
        public void GenerateTicketForACustomerSendsTheNoticeAndIssuesTheTicket()
        {
            Site.ResetDatabase(Counters);
            var Result = (ViewResult)Clerk().GenerateTicket(1, 1, 1);
            Assert.Equal("Yilmaz", ((qmCustomer)Result.ViewBag.Customer).Surname);
            // The database held no tickets, so ticket 1 is the one just issued.
            Assert.Equal(1, Load(1).CustomerID);
        }

        [Fact]
        public void NextCallCallsTheFirstWaitingTicketForThisTerminalAndUser()
        {
            // Ticket 101 (ID 2) was printed nine minutes ago and ticket 100 five, so the earlier
            // print wins over the lower number and ticket 1 stays uncalled.
            Site.ResetDatabase(Counters, Ticket(100, 5), Ticket(101, 9));
            var Result = (ViewResult)Clerk().NextCall(1, 1);
            Assert.Equal(2, Result.ViewBag.ticketid);
            var Called = Load(2);
            Assert.NotNull(Called.CallingTime);
            Assert.Equal(1, Called.CalledTerminalID);
            Assert.Equal(1, Called.CalledUserID);
            Assert.Null(Load(1).CallingTime);

            // A ticket with a customer is still called after its service row is deleted.
            Site.ResetDatabase(Counters, Ticket(100, 5), "UPDATE qmTicket SET CustomerID = 1; DELETE FROM qmService WHERE ServiceID = 1;");
            Assert.Equal(1, ((ViewResult)Clerk().NextCall(1, 1)).ViewBag.ticketid);
            Assert.NotNull(Load(1).CallingTime);
        }

        [Fact]
        public void NextCallOfATransferredTicketMarksTheTransferCalled()
        {
            // The macro becomes a TT line with argument 0 instead of the FIFO line, and the
            // transfer row starts with TransferCalled unset.
            Site.ResetDatabase(Counters, Ticket(100, 5, true), "INSERT INTO qmTransfer (TicketID, TransferTerminalID) VALUES (1, 1);" +
                "UPDATE qmMacro SET XMLField = '<macro><line type=\"TT\"><argument>0</argument></line></macro>';");
            Clerk().NextCall(1, 1);
            using (QMagicEntities db = new QMagicEntities())
            {
                Assert.True(db.qmTransfer.Single().TransferCalled);
                Assert.NotNull(db.qmTransfer.Single().TransferCallTime);
            }

            // Here the macro has an ST line for service 1, segment 2, which matches the ticket's
            // service transfer row.
            Site.ResetDatabase(Counters, Ticket(100, 5, true), "INSERT INTO qmTransfer (TicketID, TransferTerminalID, TransferCalled) VALUES (1, 1, 1);" +
                "INSERT INTO qmTransferService (TicketID, TransferSegmentID) VALUES (1, 2); UPDATE qmMacro SET XMLField = '<macro><line type=\"ST\"><st><service>1</service><segment>2</segment></st></line></macro>';");
            Clerk().NextCall(1, 1);
            using (QMagicEntities db = new QMagicEntities())
            {
                Assert.True(db.qmTransferService.Single().TransferCalled);
            }
        }

        [Fact]
        public void WaitingListListsTheTerminalsMacroTickets()
        {
            // Ticket 101 is already called, so only the waiting 100 is listed.
            Site.ResetDatabase(Counters, Ticket(100, 5), Ticket(101, 3, true));
            var Result = (ViewResult)Clerk().WaitingList(1);
            Assert.Equal(new int?[] { 100 }, ((List<qmTicket>)Result.ViewBag.WaitingList).Select(x => x.TicketNumber));
        }

        [Fact]
        public void CloseAndNoShowEndTheTicket()
        {
            // Both tickets start called; CloseTicket ends ticket 1 without setting NoShow, while
            // NoShowTicket ends ticket 2 with NoShow true.
            Site.ResetDatabase(Counters, Ticket(100, 5, true), Ticket(101, 5, true));
            Clerk().CloseTicket(1);
            Clerk().NoShowTicket(2);
            Assert.NotNull(Load(1).EndTime);
            Assert.Null(Load(1).NoShow);
            Assert.NotNull(Load(2).EndTime);
            Assert.True(Load(2).NoShow);
            // No ticket 0 exists, which gives the NOTHINGTOEND() message.
            Assert.Equal("NOTHINGTOEND()", ((ViewResult)Clerk().CloseTicket(0)).ViewBag.BagMessage);
        }

        [Fact]
        public void ParkedTicketIsListedAndCalledBack()
        {
            Site.ResetDatabase(Counters, Ticket(100, 5, true));
            Clerk().ParkTicket(1, 1);
            var Parked = (ViewResult)Clerk().ParkList(1);
            var History = ((List<qmTicketHistory>)Parked.ViewBag.ParkHistory).Single();
            Assert.Equal(1, ((List<qmTicket>)Parked.ViewBag.ParkedList).Single().TicketID);

            // Calling back through the history row's ID removes the ticket from the park list.
            var Called = (ViewResult)Clerk().CallFromPark(History.TicketHistoryID, 1);
            Assert.Equal(1, Called.ViewBag.TicketID);
            Assert.Empty((List<qmTicketHistory>)((ViewResult)Clerk().ParkList(1)).ViewBag.ParkHistory);
        }

        [Fact]
        public void ServiceTransferListCountsAndTransferEndsTheTicketForTheOtherService()
        {
            // Ticket 1 waits in segment 3 of service 2 and ticket 2 (number 100) is called; the
            // rule lets group 1 transfer to segment 3.
            Site.ResetDatabase(Counters, Ticket(1, 5, Segment: 3), Ticket(100, 5, true),
                "INSERT INTO qmTransferRule (TransferRuleGroupID, IsTerminal, TransferID) VALUES (1, 0, 3);");
            var List = (ViewResult)Clerk().ServiceTransferList(1, false, 2);
            var Detail = ((List<TransferDTO>)List.ViewBag.TransferDetails).Single();
            Assert.Equal("L", Detail.Segment.SegmentPrefix);
            Assert.Equal(1, Detail.WaitingCount);

            // Moving ticket 2 to segment 3 ends it and adds a service transfer row, after which
            // segment 3 counts two waiting tickets.
            Clerk().ServiceTransfer(1, 3, 2);
            Assert.NotNull(Load(2).EndTime);
            using (QMagicEntities db = new QMagicEntities())
            {
                Assert.Equal(3, db.qmTransferService.Single(x => x.TicketID == 2).TransferSegmentID);
            }
            Assert.Equal(2, ((List<TransferDTO>)((ViewResult)Clerk().ServiceTransferList(1, false, null)).ViewBag.TransferDetails).Single().WaitingCount);
        }

        [Fact]
        public void DirectTransferFromParkClosesTheParkAndTransfers()
        {
            Site.ResetDatabase(Counters, Ticket(100, 5, true));
            Clerk().ParkTicket(1, 1);
            // The parked history row is marked called and a service transfer to segment 3 is
            // written, with RowEffect reporting 1.
            Assert.Equal(1, ((ViewResult)Clerk().DirectTransferFromPark(1, 3, 1)).ViewBag.RowEffect);
            using (QMagicEntities db = new QMagicEntities())
            {
                Assert.True(db.qmTicketHistory.Single().IsCalled);
                Assert.Equal(3, db.qmTransferService.Single().TransferSegmentID);
            }
        }

        [Fact]
        public void InfoBoxListsTheTransfersInTheirOrder()
        {
            Site.ResetDatabase(Counters, Ticket(100, 5, true),
                "INSERT INTO qmTransferService (TicketID, TransferSegmentID, TransferTime) VALUES (1, 3, 396000000000), (1, 2, 360000000000);");
            var Result = (ViewResult)Clerk().InfoBox(1, 1);
            Assert.True(Result.ViewBag.isTransferred);
            Assert.Equal(new[] { 2, 3 }, ((List<qmTransferService>)Result.ViewBag.TransferredService).Select(x => x.TransferSegmentID));
            // MoreInformation shows ticket 1's service, Cashier.
            Assert.Equal("Cashier", ((qmService)((ViewResult)Clerk().MoreInformation(1)).ViewBag.Service).ServiceName);
        }

        [Fact]
        public void InfoBoxGenerateTicketCountsTheOtherTerminals()
        {
            // The UPDATE runs before ticket 101 is inserted, so only ticket 1 counts as served at
            // terminal 2 and ticket 101 as waiting; the rule lets group 1 transfer to terminal 2,
            // where user 1 is connected.
            Site.ResetDatabase(Counters, Ticket(100, 5), "UPDATE qmTicket SET CallingTime = datetime('now', 'localtime'), CalledTerminalID = 2;", Ticket(101, 4),
                "INSERT INTO qmTransferRule (TransferRuleGroupID, IsTerminal, TransferID) VALUES (1, 1, 2); INSERT INTO qmTerminalConnection (TerminalID, UserID) VALUES (2, 1);");
            var Info = ((List<InfoGenerateDTO>)((ViewResult)Clerk().InfoBoxGenerateTicket(1)).ViewBag.InfoGenerate).Single();
            Assert.Equal("Counter 2", Info.Terminal.TerminalName);
            Assert.Equal(1, Info.Served);
            Assert.Equal(1, Info.Waiting);
            Assert.Equal("Clerk One", Info.User.FullName);
        }

        [Fact]
        public void SaveTicketNoteKeepsTheNote()
        {
            Site.ResetDatabase(Counters, Ticket(100, 5, true));
            Clerk().SaveTicketNote(1, "needs form B");
            Assert.Equal("needs form B", Load(1).TicketNote);
        }

        [Fact]
        public void CustomerIsFoundShownAndAttachedToTheTicket()
        {
            Site.ResetDatabase(Counters, Ticket(100, 5, true));
            // H1 matches the customer's HCID; an unmatched value gives an empty list rather than
            // null.
            Assert.Equal("Ayse", ((List<qmCustomer>)((ViewResult)Clerk().FindCustomer("H1")).ViewBag.Result).Single().Name);
            Assert.Empty((List<qmCustomer>)((ViewResult)Clerk().FindCustomer("nobody")).ViewBag.Result);
            Assert.Equal("5550101", ((ViewResult)Clerk().AssignCustomerInfo("1", 1)).ViewBag.Customer.Phone);
            // The value "undefined" leaves no customer in the view.
            Assert.Null(((ViewResult)Clerk().ChangeCustomerPhone("undefined", 1)).ViewBag.Customer);
            Clerk().ProcessAssignCustomer(1, 1);
            Assert.Equal(1, Load(1).CustomerID);
        }

        [Fact]
        public void SaveNewPhoneChangesThePhone()
        {
            // The ticket carries customer 1, whose phone is changed; after the second reset no
            // ticket exists, and the action still returns a view.
            Site.ResetDatabase(Counters, Ticket(100, 5, true), "UPDATE qmTicket SET CustomerID = 1;");
            Clerk().SaveNewPhone(1, "5550202");
            using (QMagicEntities db = new QMagicEntities())
            {
                Assert.Equal("5550202", db.qmCustomer.Find(1).Phone);
            }

            Site.ResetDatabase(Counters);
            Assert.IsType<ViewResult>(Clerk().SaveNewPhone(1, "5550303"));
        }

        [Fact]
        public void CheckMacroForRefleshFindsTheSegmentOfTheTicket()
        {
            // Ticket V501 is stored with SegmentID 1, yet segment 2 is found, as 501 lies in V's
            // range 500-599.
            Site.ResetDatabase(Counters, Ticket(100, 5, true), "UPDATE qmTicket SET TicketPrefix = 'V', TicketNumber = 501;");
            Assert.Equal(2, ((ViewResult)Clerk().CheckMacroForReflesh(1, 1)).ViewBag.Segment.SegmentID);
        }

        [Fact]
        public void ThrowErrorShowsTheCode()
        {
            // This action is called on a bare controller, with no context joined.
            Assert.Equal("42", ((ViewResult)new TerminalController().ThrowError("42")).ViewBag.ErrorCode);
        }
    }
}
