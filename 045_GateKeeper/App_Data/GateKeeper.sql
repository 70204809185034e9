-- The site's tables for SQLite (the database that runs here; SQL Server takes the migrations). Columns as the
-- entities in src/Models map them. Create with: sqlite3 App_Data/GateKeeper.db < App_Data/GateKeeper.sql
CREATE TABLE [User] (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Username NVARCHAR(50) NOT NULL UNIQUE,
    Password NVARCHAR NOT NULL,
    IsAdmin BIT NOT NULL,
    Creation DATETIME NOT NULL,
    LastUpdate DATETIME NOT NULL,
    IsDeleted BIT NOT NULL);
CREATE TABLE [Lounge] (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    LoungeName NVARCHAR NOT NULL,
    AllowGetInAndGetOut BIT NOT NULL,
    Creation DATETIME NOT NULL,
    LastUpdate DATETIME NOT NULL,
    IsDeleted BIT NOT NULL);
CREATE TABLE [Ticket] (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    PassengerName NVARCHAR,
    TicketNumber NVARCHAR(20) NOT NULL UNIQUE,
    FlightNumber NVARCHAR(20),
    AccesibleLoungeId INTEGER NOT NULL REFERENCES [Lounge] (Id) ON DELETE CASCADE,
    ExpireLimitInHours INTEGER NOT NULL,
    Creation DATETIME NOT NULL,
    LastUpdate DATETIME NOT NULL,
    IsDeleted BIT NOT NULL);
CREATE TABLE [TicketTransaction] (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    TicketId INTEGER NOT NULL REFERENCES [Ticket] (Id) ON DELETE CASCADE,
    EntryTime DATETIME NOT NULL,
    ExitTime DATETIME,
    Creation DATETIME NOT NULL,
    LastUpdate DATETIME NOT NULL,
    IsDeleted BIT NOT NULL);
CREATE TABLE [StaffCard] (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    StaffName NVARCHAR NOT NULL,
    CardKey NVARCHAR NOT NULL,
    SelectedLoungeIDs NVARCHAR(255),
    Creation DATETIME NOT NULL,
    LastUpdate DATETIME NOT NULL,
    IsDeleted BIT NOT NULL);
CREATE TABLE [StaffCardTransaction] (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    StaffCardId INTEGER NOT NULL REFERENCES [StaffCard] (Id) ON DELETE CASCADE,
    LoungeId INTEGER NOT NULL REFERENCES [Lounge] (Id) ON DELETE CASCADE,
    AdultNumbers INTEGER NOT NULL,
    ChildNumbers INTEGER NOT NULL,
    DeviceLocationId INTEGER NOT NULL,
    Creation DATETIME NOT NULL,
    LastUpdate DATETIME NOT NULL,
    IsDeleted BIT NOT NULL);
