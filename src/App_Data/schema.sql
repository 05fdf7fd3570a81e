-- QMagic web terminal: tables of Dorrabex.QMagic.DAL (SQLite). Süreler INTEGER tick olarak durur.
CREATE TABLE qmUserRole (UserRoleID INTEGER PRIMARY KEY, UserRoleName NVARCHAR);
CREATE TABLE qmUser (UserID INTEGER PRIMARY KEY, Username NVARCHAR, Password NVARCHAR, FullName NVARCHAR, CorporateNumber NVARCHAR,
    CreationDate DATETIME NOT NULL, EMail NVARCHAR, Gender BIT NOT NULL, IsDeleted BIT NOT NULL, PhoneNumber NVARCHAR, ProfilePicture NVARCHAR,
    UserRoleID INT NOT NULL REFERENCES qmUserRole (UserRoleID), CreatedUserID INT NOT NULL);
CREATE TABLE qmConfig (ConfigID INTEGER PRIMARY KEY, PlaceName NVARCHAR, ActiveDirectoryEnabled BIT NOT NULL, UsePinForADLogin BIT NOT NULL);
CREATE TABLE qmLicense (LicenseID INTEGER PRIMARY KEY, LicenseCode NVARCHAR);
CREATE TABLE qmBranch (BranchID INTEGER PRIMARY KEY);
CREATE TABLE qmKiosk (KioskID INTEGER PRIMARY KEY);
CREATE TABLE qmDigitalSignage (DigitalSignageID INTEGER PRIMARY KEY);
CREATE TABLE qmCounterDisplay (CounterDisplayID INTEGER PRIMARY KEY);
CREATE TABLE qmMainDisplay (MainDisplayID INTEGER PRIMARY KEY);
CREATE TABLE qmTerminal (TerminalID INTEGER PRIMARY KEY, TerminalNumber INT NOT NULL, TerminalName NVARCHAR, IPAddress NVARCHAR,
    BranchID INT NOT NULL, MacroID INT, TransferRuleGroupID INT);
CREATE TABLE qmLoginLog (LoginLogID INTEGER PRIMARY KEY, AttemptDate DATETIME NOT NULL, Process NVARCHAR, Result NVARCHAR,
    TryUsername NVARCHAR, TryPassword NVARCHAR, UserID INT);
CREATE TABLE qmTicket (TicketID INTEGER PRIMARY KEY, BranchID INT NOT NULL, ServiceID INT NOT NULL, SegmentID INT NOT NULL,
    TicketNumber INT, TicketPrefix NVARCHAR, PrintTime DATETIME NOT NULL, IsPrinted BIT, CallingTime DATETIME, CalledTerminalID INT,
    CalledUserID INT, EndTime DATETIME, NoShow BIT, TicketNote NVARCHAR, CustomerID INT, AppointmentID INT, AutoTransferRuleID INT);
CREATE TABLE qmService (ServiceID INTEGER PRIMARY KEY, ServiceName NVARCHAR, ServicePrefix NVARCHAR, Is24Hours BIT,
    PauseStart INTEGER, PauseEnd INTEGER, WorkTimeStart INTEGER, WorkTimeFinish INTEGER, ResetTime INTEGER, Reset2Time INTEGER);
CREATE TABLE qmSegment (SegmentID INTEGER PRIMARY KEY, ServiceID INT NOT NULL, SegmentPrefix NVARCHAR, TicketStartNumber INT, TicketFinishNumber INT);
CREATE TABLE qmMacro (MacroID INTEGER PRIMARY KEY, XMLField NVARCHAR);
CREATE TABLE qmGenerateTicketTerminal (GenerateTicketTerminalID INTEGER PRIMARY KEY, TerminalID INT NOT NULL, GenerateTicketRuleID INT NOT NULL);
CREATE TABLE qmGenerateTicketRule (GenerateTicketRuleID INTEGER PRIMARY KEY);
CREATE TABLE qmGenerateTicketItem (GenerateTicketItemID INTEGER PRIMARY KEY, GenerateTicketRuleID INT NOT NULL, SegmentID INT NOT NULL, OrderNumber INT NOT NULL);
CREATE TABLE qmTransfer (TransferID INTEGER PRIMARY KEY, TicketID INT NOT NULL, TransferTerminalID INT, TransferCalled BIT, TransferCallTime INTEGER);
CREATE TABLE qmTransferService (TransferServiceID INTEGER PRIMARY KEY, TicketID INT NOT NULL, TransferSegmentID INT NOT NULL, TerminalID INT,
    CalledTerminalID INT, TransferCalled BIT, FirstCallTime INTEGER, TransferTime INTEGER, TransferCallTime INTEGER);
CREATE TABLE qmTicketHistory (TicketHistoryID INTEGER PRIMARY KEY, TicketID INT NOT NULL, TerminalID INT, TakedAction NVARCHAR,
    ActionTime DATETIME, ActionEndTime DATETIME, IsCalled BIT);
CREATE TABLE qmCustomer (CustomerID INTEGER PRIMARY KEY, Name NVARCHAR, Surname NVARCHAR, UniqueID NVARCHAR, HCID NVARCHAR, Phone NVARCHAR);
CREATE TABLE qmTransferRule (TransferRuleID INTEGER PRIMARY KEY, TransferRuleGroupID INT, IsTerminal BIT NOT NULL, TransferID INT NOT NULL);
CREATE TABLE qmTerminalConnection (TerminalConnectionID INTEGER PRIMARY KEY, TerminalID INT NOT NULL, UserID INT NOT NULL);
CREATE TABLE qmAppointment (AppointmentID INTEGER PRIMARY KEY);

INSERT INTO qmConfig (PlaceName, ActiveDirectoryEnabled, UsePinForADLogin) VALUES ('', 0, 0);
