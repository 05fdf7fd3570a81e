/*
 * Entity Framework entity classes for the queue system's tables, one class per table of the same
 * name. Most classes are flat rows joined only by integer ID properties; qmUser alone carries a
 * navigation property. Each class has a single int [Key], which EF6 treats as database-generated:
 * inserts leave it 0 and read the new value back on SaveChanges. TimeSpan values live in mapped
 * nullable long tick properties, and unmapped TimeSpan properties convert through Ticks on every
 * get and set, so one column has two views.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Dorrabex.QMagic.DAL
{
    // Süre alanları (TimeSpan) SQLite'ta INTEGER tick olarak saklanır.
    static class Ticks
    {
        /// <summary>
        /// Turns a stored tick count back into a TimeSpan and keeps null as null; a tick is 100 ns,
        /// so 342,000,000,000 gives 09:30:00.
        /// </summary>
        public static TimeSpan? ToTime(long? ticks)
        {
            return ticks.HasValue ? new TimeSpan(ticks.Value) : (TimeSpan?)null;
        }

        /// <summary>
        /// Inverse of ToTime: null stays null, otherwise the exact tick count, so a round trip
        /// loses nothing.
        /// </summary>
        public static long? FromTime(TimeSpan? time)
        {
            return time.HasValue ? time.Value.Ticks : (long?)null;
        }
    }

    /// <summary>
    /// One row per account; the tests compare Password with UserHelper.HashPassword of the PIN
    /// given at registration.
    /// </summary>
    public class qmUser
    {
        [Key]
        public int UserID { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string FullName { get; set; }
        public string CorporateNumber { get; set; }
        public DateTime CreationDate { get; set; }
        public string EMail { get; set; }
        public bool Gender { get; set; }
        public bool IsDeleted { get; set; }
        public string PhoneNumber { get; set; }
        public string ProfilePicture { get; set; }
        /// <summary>
        /// By EF's foreign-key naming convention UserRoleID matches qmUserRole's key and backs the
        /// navigation property below, which is not virtual, so it stays null unless loaded with
        /// Include or the role is already tracked by the context.
        /// </summary>
        public int UserRoleID { get; set; }
        public int CreatedUserID { get; set; }
        public qmUserRole qmUserRole { get; set; }
    }

    public class qmUserRole
    {
        [Key]
        public int UserRoleID { get; set; }
        public string UserRoleName { get; set; }
    }

    public class qmConfig
    {
        [Key]
        public int ConfigID { get; set; }
        public string PlaceName { get; set; }
        /// <summary>
        /// When false, the LDAP pages send even a domain account back to Home/Index.
        /// </summary>
        public bool ActiveDirectoryEnabled { get; set; }
        /// <summary>
        /// Passed on to the domain sign-in view as ViewBag.AskPin.
        /// </summary>
        public bool UsePinForADLogin { get; set; }
    }

    public class qmLicense
    {
        [Key]
        public int LicenseID { get; set; }
        public string LicenseCode { get; set; }
    }

    /// <summary>
    /// Key-only entity, like qmKiosk, qmDigitalSignage, qmCounterDisplay, qmMainDisplay,
    /// qmGenerateTicketRule and qmAppointment: the context reads and writes only the ID, so other
    /// columns of the table get their database defaults on insert.
    /// </summary>
    public class qmBranch
    {
        [Key]
        public int BranchID { get; set; }
    }

    public class qmKiosk
    {
        [Key]
        public int KioskID { get; set; }
    }

    public class qmDigitalSignage
    {
        [Key]
        public int DigitalSignageID { get; set; }
    }

    public class qmCounterDisplay
    {
        [Key]
        public int CounterDisplayID { get; set; }
    }

    public class qmMainDisplay
    {
        [Key]
        public int MainDisplayID { get; set; }
    }

    /// <summary>
    /// MacroID and TransferRuleGroupID are nullable, so code reading a terminal must handle one
    /// with no macro or no rule group.
    /// </summary>
    public class qmTerminal
    {
        [Key]
        public int TerminalID { get; set; }
        public int TerminalNumber { get; set; }
        public string TerminalName { get; set; }
        public string IPAddress { get; set; }
        public int BranchID { get; set; }
        public int? MacroID { get; set; }
        public int? TransferRuleGroupID { get; set; }
    }

    /// <summary>
    /// Process holds a keyword such as LOGOUT; UserID is nullable, so a row can be stored without a
    /// linked account.
    /// </summary>
    public class qmLoginLog
    {
        [Key]
        public int LoginLogID { get; set; }
        public DateTime AttemptDate { get; set; }
        public string Process { get; set; }
        public string Result { get; set; }
        public string TryUsername { get; set; }
        public string TryPassword { get; set; }
        public int? UserID { get; set; }
    }

    /// <summary>
    /// Tickets whose EndTime is null count as open, as the logout test checks; the number shown is
    /// TicketPrefix followed by TicketNumber, for example V500.
    /// </summary>
    public class qmTicket
    {
        [Key]
        public int TicketID { get; set; }
        public int BranchID { get; set; }
        public int ServiceID { get; set; }
        public int SegmentID { get; set; }
        public int? TicketNumber { get; set; }
        public string TicketPrefix { get; set; }
        public DateTime PrintTime { get; set; }
        public bool? IsPrinted { get; set; }
        public DateTime? CallingTime { get; set; }
        public int? CalledTerminalID { get; set; }
        public int? CalledUserID { get; set; }
        public DateTime? EndTime { get; set; }
        public bool? NoShow { get; set; }
        public string TicketNote { get; set; }
        public int? CustomerID { get; set; }
        public int? AppointmentID { get; set; }
        /// <summary>
        /// Filled from the fourth argument of PrintNextTicket.
        /// </summary>
        public int? AutoTransferRuleID { get; set; }
    }

    /// <summary>
    /// Each time is held twice: the long? property is the mapped column, its Column attribute
    /// keeping the database name without the Ticks suffix, and the NotMapped TimeSpan property
    /// converts it.
    /// </summary>
    public class qmService
    {
        [Key]
        public int ServiceID { get; set; }
        public string ServiceName { get; set; }
        public string ServicePrefix { get; set; }
        public bool? Is24Hours { get; set; }
        [Column("PauseStart")]
        public long? PauseStartTicks { get; set; }
        [Column("PauseEnd")]
        public long? PauseEndTicks { get; set; }
        [Column("WorkTimeStart")]
        public long? WorkTimeStartTicks { get; set; }
        [Column("WorkTimeFinish")]
        public long? WorkTimeFinishTicks { get; set; }
        [Column("ResetTime")]
        public long? ResetTimeTicks { get; set; }
        [Column("Reset2Time")]
        public long? Reset2TimeTicks { get; set; }

        /// <summary>
        /// LINQ to Entities cannot translate NotMapped properties, so queries must filter on the
        /// Ticks properties; rows already loaded can use either.
        /// </summary>
        [NotMapped]
        public TimeSpan? PauseStart { get { return Ticks.ToTime(PauseStartTicks); } set { PauseStartTicks = Ticks.FromTime(value); } }
        [NotMapped]
        public TimeSpan? PauseEnd { get { return Ticks.ToTime(PauseEndTicks); } set { PauseEndTicks = Ticks.FromTime(value); } }
        [NotMapped]
        public TimeSpan? WorkTimeStart { get { return Ticks.ToTime(WorkTimeStartTicks); } set { WorkTimeStartTicks = Ticks.FromTime(value); } }
        [NotMapped]
        public TimeSpan? WorkTimeFinish { get { return Ticks.ToTime(WorkTimeFinishTicks); } set { WorkTimeFinishTicks = Ticks.FromTime(value); } }
        [NotMapped]
        public TimeSpan? ResetTime { get { return Ticks.ToTime(ResetTimeTicks); } set { ResetTimeTicks = Ticks.FromTime(value); } }
        [NotMapped]
        public TimeSpan? Reset2Time { get { return Ticks.ToTime(Reset2TimeTicks); } set { Reset2TimeTicks = Ticks.FromTime(value); } }
    }

    /// <summary>
    /// The rules tests show numbers starting at TicketStartNumber and wrapping after
    /// TicketFinishNumber.
    /// </summary>
    public class qmSegment
    {
        [Key]
        public int SegmentID { get; set; }
        public int ServiceID { get; set; }
        public string SegmentPrefix { get; set; }
        public int? TicketStartNumber { get; set; }
        public int? TicketFinishNumber { get; set; }
    }

    /// <summary>
    /// Holds the macro as XML text: a macro root with line elements whose type attribute picks the
    /// rule, such as ST, TT, APPOINTMENT or Advance.
    /// </summary>
    public class qmMacro
    {
        [Key]
        public int MacroID { get; set; }
        public string XMLField { get; set; }
    }

    public class qmGenerateTicketTerminal
    {
        [Key]
        public int GenerateTicketTerminalID { get; set; }
        public int TerminalID { get; set; }
        public int GenerateTicketRuleID { get; set; }
    }

    public class qmGenerateTicketRule
    {
        [Key]
        public int GenerateTicketRuleID { get; set; }
    }

    public class qmGenerateTicketItem
    {
        [Key]
        public int GenerateTicketItemID { get; set; }
        public int GenerateTicketRuleID { get; set; }
        public int SegmentID { get; set; }
        public int OrderNumber { get; set; }
    }

    public class qmTransfer
    {
        [Key]
        public int TransferID { get; set; }
        public int TicketID { get; set; }
        public int? TransferTerminalID { get; set; }
        public bool? TransferCalled { get; set; }
        [Column("TransferCallTime")]
        public long? TransferCallTimeTicks { get; set; }

        [NotMapped]
        public TimeSpan? TransferCallTime { get { return Ticks.ToTime(TransferCallTimeTicks); } set { TransferCallTimeTicks = Ticks.FromTime(value); } }
    }

    /// <summary>
    /// In the rules tests a row with TransferCalled = 1 no longer puts its ticket in a macro's call
    /// list, while NULL does.
    /// </summary>
    public class qmTransferService
    {
        [Key]
        public int TransferServiceID { get; set; }
        public int TicketID { get; set; }
        public int TransferSegmentID { get; set; }
        public int? TerminalID { get; set; }
        public int? CalledTerminalID { get; set; }
        public bool? TransferCalled { get; set; }
        [Column("FirstCallTime")]
        public long? FirstCallTimeTicks { get; set; }
        [Column("TransferTime")]
        public long? TransferTimeTicks { get; set; }
        [Column("TransferCallTime")]
        public long? TransferCallTimeTicks { get; set; }

        [NotMapped]
        public TimeSpan? FirstCallTime { get { return Ticks.ToTime(FirstCallTimeTicks); } set { FirstCallTimeTicks = Ticks.FromTime(value); } }
        [NotMapped]
        public TimeSpan? TransferTime { get { return Ticks.ToTime(TransferTimeTicks); } set { TransferTimeTicks = Ticks.FromTime(value); } }
        [NotMapped]
        public TimeSpan? TransferCallTime { get { return Ticks.ToTime(TransferCallTimeTicks); } set { TransferCallTimeTicks = Ticks.FromTime(value); } }
    }

    public class qmTicketHistory
    {
        [Key]
        public int TicketHistoryID { get; set; }
        public int TicketID { get; set; }
        public int? TerminalID { get; set; }
        public string TakedAction { get; set; }
        public DateTime? ActionTime { get; set; }
        public DateTime? ActionEndTime { get; set; }
        public bool? IsCalled { get; set; }
    }

    public class qmCustomer
    {
        [Key]
        public int CustomerID { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public string UniqueID { get; set; }
        public string HCID { get; set; }
        public string Phone { get; set; }
    }

    public class qmTransferRule
    {
        [Key]
        public int TransferRuleID { get; set; }
        public int? TransferRuleGroupID { get; set; }
        public bool IsTerminal { get; set; }
        public int TransferID { get; set; }
    }

    public class qmTerminalConnection
    {
        [Key]
        public int TerminalConnectionID { get; set; }
        public int TerminalID { get; set; }
        public int UserID { get; set; }
    }

    public class qmAppointment
    {
        [Key]
        public int AppointmentID { get; set; }
    }
}
