/*
 * Tests for TerminalController's ticket rules. They check the numbers PrintNextTicket gives under
 * segment ranges, reset times, pauses and 24-hour services. They also check the order in which
 * ServiceMacroNextTicket calls tickets for FIFO, transfer, appointment and Advance macro lines.
 */
using System;
using System.Linq;
using Dorrabex.QMagic.DAL;
using Dorrabex.QMagic.WebTerminal.Controllers;
using Xunit;

namespace Dorrabex.QMagic.WebTerminal.Tests
{
    // The numbering of PrintNextTicket and the macro lines of ServiceMacroNextTicket.
    public class RulesTests
    {
        /// <summary>
        /// Gives the time of day shifted by some minutes as tick-count text for SQL; at 10:00,
        /// Ticks(-60) is 09:00, or 324000000000.
        /// </summary>
        static string Ticks(int Minutes)
        {
            return (DateTime.Now.TimeOfDay + TimeSpan.FromMinutes(Minutes)).Ticks.ToString();
        }

        /// <summary>
        /// Replaces macro 1's XML with the given lines inside a macro root, saves it, and returns
        /// the ticket IDs that ServiceMacroNextTicket yields, in call order.
        /// </summary>
        static int[] Macro(string Lines)
        {
            using (QMagicEntities db = new QMagicEntities())
            {
                db.qmMacro.Find(1).XMLField = "<macro>" + Lines + "</macro>";
                db.SaveChanges();
            }
            return new TerminalController().ServiceMacroNextTicket(1, 1).Select(x => x.TicketID).ToArray();
        }

        [Fact]
        public void NumbersStartFromTheSegmentAndRunOn()
        {
            Site.ResetDatabase(TerminalTests.Counters);
            // Segment 2 numbers from 500, so the two prints give V500 then V501; the second
            // print's fourth argument, 7, is stored as AutoTransferRuleID.
            var First = new TerminalController().PrintNextTicket(1, 2, 1, null, null);
            var Second = new TerminalController().PrintNextTicket(1, 2, 1, 7, null);
            Assert.Equal("V500", First.TicketPrefix + First.TicketNumber);
            Assert.Equal("V501", Second.TicketPrefix + Second.TicketNumber);
            using (QMagicEntities db = new QMagicEntities())
            {
                Assert.Equal(7, db.qmTicket.Find(Second.TicketID).AutoTransferRuleID);
            }
        }

        [Fact]
        public void NumbersWrapAtTheFinishNumber()
        {
            // With ticket 3 already in segment 3, the next number is 1 rather than 4.
            Site.ResetDatabase(TerminalTests.Counters, TerminalTests.Ticket(3, 1, Segment: 3));
            Assert.Equal(1, new TerminalController().PrintNextTicket(2, 3, 1, null, null).TicketNumber);
        }

        [Fact]
        public void NumbersRestartAfterAResetTime()
        {
            // Ticket 150 comes before a reset time set one minute ago, so numbering starts over at
            // 100.
            Site.ResetDatabase(TerminalTests.Counters, TerminalTests.Ticket(150, 2), "UPDATE qmService SET ResetTime = " + Ticks(-1) + ";");
            Assert.Equal(100, new TerminalController().PrintNextTicket(1, 1, 1, null, null).TicketNumber);
        }

        [Fact]
        public void PauseGivesAnUnsavedPauseTicket()
        {
            // Inside a pause from an hour ago to an hour from now, printing answers a PAUSE ticket
            // and saves no row; with a customer it also leaves ViewBag.isSendSMS unset.
            Site.ResetDatabase(TerminalTests.Counters, "UPDATE qmService SET PauseStart = " + Ticks(-60) + ", PauseEnd = " + Ticks(60) + ";");
            Assert.Equal("PAUSE", new TerminalController().PrintNextTicket(1, 1, 1, null, null).TicketPrefix);
            var ForCustomer = new TerminalController();
            ForCustomer.PrintNextTicket(1, 1, 1, null, 1);
            Assert.Null(ForCustomer.ViewBag.isSendSMS);
            using (QMagicEntities db = new QMagicEntities())
            {
                Assert.Equal(0, db.qmTicket.Count());
            }

            // A work time that begins an hour from now gives PAUSE as well.
            Site.ResetDatabase(TerminalTests.Counters, "UPDATE qmService SET WorkTimeStart = " + Ticks(60) + ", WorkTimeFinish = " + Ticks(120) + ";");
            Assert.Equal("PAUSE", new TerminalController().PrintNextTicket(1, 1, 1, null, null).TicketPrefix);
        }

        [Fact]
        public void TwentyFourHourServiceGoesOnThroughPauseAndDays()
        {
            Site.ResetDatabase(TerminalTests.Counters, TerminalTests.Ticket(120, 60 * 24 + 5),
                "UPDATE qmService SET Is24Hours = 1, PauseStart = " + Ticks(-60) + ", PauseEnd = " + Ticks(60) + ";");
            // Is24Hours overrides both the pause and the day change, so 120 goes on to C121 and
            // the ticket is saved with an ID.
            var Ticket = new TerminalController().PrintNextTicket(1, 1, 1, null, null);
            Assert.Equal("C121", Ticket.TicketPrefix + Ticket.TicketNumber);
            Assert.NotEqual(0, Ticket.TicketID);

            Site.ResetDatabase(TerminalTests.Counters, TerminalTests.Ticket(120, 60 * 24 + 5));
            // The same seed without Is24Hours starts again at 100, since ticket 120 is from the
            // day before.
            Assert.Equal(100, new TerminalController().PrintNextTicket(1, 1, 1, null, null).TicketNumber);
        }

        [Fact]
        public void FifoCallsByPrintTimeAcrossSegments()
        {
            Site.ResetDatabase(TerminalTests.Counters, TerminalTests.Ticket(100, 3), TerminalTests.Ticket(500, 7, Segment: 2), TerminalTests.Ticket(101, 9, true));
            // Ticket 2 of segment 2 was printed before ticket 1 and so is called first; ticket 3
            // stays out of the list.
            Assert.Equal(new[] { 2, 1 }, new TerminalController().ServiceMacroNextTicket(1, 1).Select(x => x.TicketID));
        }

        [Fact]
        public void TransferAndAppointmentLinesComeInMacroOrder()
        {
            Site.ResetDatabase(TerminalTests.Counters,
                TerminalTests.Ticket(100, 9, true), TerminalTests.Ticket(101, 8, true), TerminalTests.Ticket(102, 7), TerminalTests.Ticket(103, 6), TerminalTests.Ticket(104, 5, true),
                "INSERT INTO qmAppointment VALUES (1); UPDATE qmTicket SET AppointmentID = 1 WHERE TicketID IN (3, 4); UPDATE qmTicket SET TicketNote = 'CANCELLED BY APPOINTMENT SERVICE' WHERE TicketID = 4;" +
                "INSERT INTO qmTransferService (TicketID, TransferSegmentID, TransferCalled) VALUES (1, 3, NULL), (5, 3, 1);" +
                "INSERT INTO qmTransfer (TicketID, TransferTerminalID) VALUES (2, 1);");
            // Ticket 1 comes from its uncalled transfer to segment 3 (ST), ticket 2 from its
            // transfer to terminal 1 (TT) and ticket 3 from its appointment. Ticket 4 is left out
            // for its cancelled note, and ticket 5 for TransferCalled = 1.
            Assert.Equal(new[] { 1, 2, 3 }, Macro("<line type=\"ST\"><st><service>2</service><segment>3</segment></st></line>" +
                "<line type=\"TT\"><argument>0</argument></line><line type=\"APPOINTMENT\"><argument>1</argument></line>"));
            // Line order decides: APPOINTMENT before TT gives 3 then 2, and with no ST line ticket
            // 1 is not called.
            Assert.Equal(new[] { 3, 2 }, Macro("<line type=\"APPOINTMENT\"><argument>1</argument></line><line type=\"TT\"><argument>1</argument></line>"));
        }

        [Fact]
        public void AdvanceInterleavesSegmentsByTheirCounts()
        {
            Site.ResetDatabase(TerminalTests.Counters, TerminalTests.Ticket(100, 9), TerminalTests.Ticket(500, 9, Segment: 2),
                TerminalTests.Ticket(101, 9), TerminalTests.Ticket(501, 9, Segment: 2), TerminalTests.Ticket(102, 9));
            // Segment 1 holds tickets 1, 3 and 5, and segment 2 holds 2 and 4. The counts 2 and 1
            // first take 1 and 3, then 2; round two takes 5, segment 1's last ticket, then 4.
            Assert.Equal(new[] { 1, 3, 2, 5, 4 }, Macro("<line type=\"Advance\"><ad><service>1</service><segment>1</segment><count>2</count></ad>" +
                "<ad><service>1</service><segment>2</segment><count>1</count></ad></line>"));
            // A count of 0 takes nothing, so the list is empty.
            Assert.Empty(Macro("<line type=\"Advance\"><ad><service>1</service><segment>1</segment><count>0</count></ad></line>"));
        }
    }
}
