-- MariaDB 10.11 schema standing in for the product's SQL Server database "dbo".
-- Loaded by db/start.sh with the mariadb client; the server runs with
-- sql_mode MSSQL,NO_BACKSLASH_ESCAPES, so [brackets] quote identifiers and "..." is an identifier too.
-- Booleans are BIT(1): through ODBC they come back as Boolean.

-- Application tables ------------------------------------------------------

CREATE TABLE [Properties] (
    [Property] VARCHAR(255) NOT NULL PRIMARY KEY,
    [Value] LONGTEXT NULL
);

CREATE TABLE [SavedSearches] (
    [SearchID] INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    [UserName] VARCHAR(256) NOT NULL,
    [Global] BIT(1) NOT NULL DEFAULT 0,
    [Name] VARCHAR(256) NOT NULL,
    [SearchQuery] LONGTEXT NULL
);

-- Password: lowercase hex SHA-256 of the password. Roles: comma-separated role names.
CREATE TABLE [Users] (
    [UserName] VARCHAR(256) NOT NULL PRIMARY KEY,
    [LoweredUserName] VARCHAR(256) NOT NULL,
    [Password] VARCHAR(64) NOT NULL,
    [Roles] VARCHAR(1000) NOT NULL DEFAULT '',
    [DefaultSearchID] INT NULL
);

-- [Table] NULL: the rule applies to all component tables.
CREATE TABLE [BuildRules] (
    [ID] INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    [Table] VARCHAR(255) NULL,
    [Field] VARCHAR(255) NOT NULL,
    [Rule] LONGTEXT NULL,
    [BlockDelimiter] VARCHAR(50) NULL
);

CREATE TABLE [TMPPRTS] (
    [TMPPRTNO] VARCHAR(50) NOT NULL,
    [RELPRTNO] VARCHAR(50) NULL,
    [USERNAME] VARCHAR(256) NULL,
    [CREATETIME] VARCHAR(50) NULL
);

-- Type: Component | Manufacturer | ComponentManufacturerPart
CREATE TABLE [CIPInformationTables] (
    [TableID] VARCHAR(255) NOT NULL PRIMARY KEY,
    [DisplayName] VARCHAR(255) NULL,
    [Type] VARCHAR(50) NOT NULL,
    [UsesTable] BIT(1) NOT NULL DEFAULT 0
);

-- Type: Link | Text (parsed case-sensitively by the application)
CREATE TABLE [CIPInformationFields] (
    [TableID] VARCHAR(255) NOT NULL,
    [ColumnID] VARCHAR(255) NOT NULL,
    [DisplayName] VARCHAR(255) NULL,
    [Type] VARCHAR(10) NOT NULL DEFAULT 'Text',
    [Size] INT NOT NULL DEFAULT 0,
    [Order] INT NOT NULL DEFAULT 0,
    [IsKey] BIT(1) NOT NULL DEFAULT 0,
    [IsEditable] BIT(1) NOT NULL DEFAULT 0,
    [IsShown] BIT(1) NOT NULL DEFAULT 0,
    [IsSearchable] BIT(1) NOT NULL DEFAULT 0,
    [AllowsNull] BIT(1) NOT NULL DEFAULT 0,
    [AllowsRules] BIT(1) NOT NULL DEFAULT 0,
    [IsUserEditable] BIT(1) NOT NULL DEFAULT 0,
    PRIMARY KEY ([TableID], [ColumnID])
);

-- Sample parts library ----------------------------------------------------

CREATE TABLE [Resistors] (
    [RowID] CHAR(36) NOT NULL DEFAULT (UUID()) PRIMARY KEY,
    [PART_NUMBER] VARCHAR(50) NULL,
    [Part Type] VARCHAR(255) NULL,
    [Description] VARCHAR(255) NULL,
    [Value] VARCHAR(50) NULL,
    [Symbol] VARCHAR(255) NULL,
    [Footprint] VARCHAR(255) NULL,
    [Tolerance] VARCHAR(50) NULL,
    [Datasheet] VARCHAR(1000) NULL,
    KEY ([PART_NUMBER])
);

CREATE TABLE [CAPS] (
    [RowID] CHAR(36) NOT NULL DEFAULT (UUID()) PRIMARY KEY,
    [PART_NUMBER] VARCHAR(50) NULL,
    [Part Type] VARCHAR(255) NULL,
    [Description] VARCHAR(255) NULL,
    [Value] VARCHAR(50) NULL,
    [Symbol] VARCHAR(255) NULL,
    [Footprint] VARCHAR(255) NULL,
    [Voltage] VARCHAR(50) NULL,
    [Dielectric] VARCHAR(50) NULL,
    KEY ([PART_NUMBER])
);

-- Distributor PN, Unit Price, Quantity Available, Last Sync are filled by the distributor sync.
CREATE TABLE [ManufacturerParts] (
    [RowID] CHAR(36) NOT NULL DEFAULT (UUID()) PRIMARY KEY,
    [Manufacturer] VARCHAR(255) NULL,
    [Manufacturer PN] VARCHAR(255) NULL,
    [Description] VARCHAR(255) NULL,
    [Status] VARCHAR(50) NULL,
    [Distributor PN] VARCHAR(255) NULL,
    [Unit Price] VARCHAR(50) NULL,
    [Quantity Available] VARCHAR(50) NULL,
    [Last Sync] DATETIME NULL,
    KEY ([Manufacturer], [Manufacturer PN])
);

-- PartGUID: RowID of a component part (any component table); ManufacturerGUID: ManufacturerParts.RowID.
CREATE TABLE [ComponentManufacturerParts] (
    [RowID] CHAR(36) NOT NULL DEFAULT (UUID()) PRIMARY KEY,
    [PartGUID] CHAR(36) NOT NULL,
    [ManufacturerGUID] CHAR(36) NOT NULL,
    [Order] INT NOT NULL DEFAULT 0,
    [Notes] VARCHAR(1000) NULL,
    KEY ([PartGUID]),
    KEY ([ManufacturerGUID])
);

-- Audit tables: one row per version of a library row. The open (current) version has DeleteDate NULL.

CREATE TABLE [A_Resistors] (
    [RowID] CHAR(36) NOT NULL,
    [PART_NUMBER] VARCHAR(50) NULL,
    [Part Type] VARCHAR(255) NULL,
    [Description] VARCHAR(255) NULL,
    [Value] VARCHAR(50) NULL,
    [Symbol] VARCHAR(255) NULL,
    [Footprint] VARCHAR(255) NULL,
    [Tolerance] VARCHAR(50) NULL,
    [Datasheet] VARCHAR(1000) NULL,
    [CreateDate] DATETIME(6) NOT NULL,
    [CreatedBy] VARCHAR(256) NOT NULL,
    [DeleteDate] DATETIME(6) NULL,
    [DeletedBy] VARCHAR(256) NULL,
    KEY ([RowID])
);

CREATE TABLE [A_CAPS] (
    [RowID] CHAR(36) NOT NULL,
    [PART_NUMBER] VARCHAR(50) NULL,
    [Part Type] VARCHAR(255) NULL,
    [Description] VARCHAR(255) NULL,
    [Value] VARCHAR(50) NULL,
    [Symbol] VARCHAR(255) NULL,
    [Footprint] VARCHAR(255) NULL,
    [Voltage] VARCHAR(50) NULL,
    [Dielectric] VARCHAR(50) NULL,
    [CreateDate] DATETIME(6) NOT NULL,
    [CreatedBy] VARCHAR(256) NOT NULL,
    [DeleteDate] DATETIME(6) NULL,
    [DeletedBy] VARCHAR(256) NULL,
    KEY ([RowID])
);

CREATE TABLE [A_ManufacturerParts] (
    [RowID] CHAR(36) NOT NULL,
    [Manufacturer] VARCHAR(255) NULL,
    [Manufacturer PN] VARCHAR(255) NULL,
    [Description] VARCHAR(255) NULL,
    [Status] VARCHAR(50) NULL,
    [Distributor PN] VARCHAR(255) NULL,
    [Unit Price] VARCHAR(50) NULL,
    [Quantity Available] VARCHAR(50) NULL,
    [Last Sync] DATETIME NULL,
    [CreateDate] DATETIME(6) NOT NULL,
    [CreatedBy] VARCHAR(256) NOT NULL,
    [DeleteDate] DATETIME(6) NULL,
    [DeletedBy] VARCHAR(256) NULL,
    KEY ([RowID])
);

CREATE TABLE [A_ComponentManufacturerParts] (
    [RowID] CHAR(36) NOT NULL,
    [PartGUID] CHAR(36) NOT NULL,
    [ManufacturerGUID] CHAR(36) NOT NULL,
    [Order] INT NOT NULL,
    [Notes] VARCHAR(1000) NULL,
    [CreateDate] DATETIME(6) NOT NULL,
    [CreatedBy] VARCHAR(256) NOT NULL,
    [DeleteDate] DATETIME(6) NULL,
    [DeletedBy] VARCHAR(256) NULL,
    KEY ([RowID])
);

-- Outbox for cip_EmailDistributor (no mail server here).
CREATE TABLE [MailOutbox] (
    [ID] INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    [mType] VARCHAR(255) NULL,
    [mSubject] VARCHAR(1000) NULL,
    [mBody] LONGTEXT NULL,
    [item] LONGTEXT NULL,
    [Created] DATETIME NOT NULL DEFAULT NOW()
);

-- SQL Server's sysobjects, enough for DBObjectExists: name, xtype
-- (U table, V view, P procedure, FN function, TR trigger), objects of database dbo only.
CREATE VIEW [sysobjects] AS
    SELECT TABLE_NAME AS [name], CASE TABLE_TYPE WHEN 'VIEW' THEN 'V' ELSE 'U' END AS [xtype]
      FROM information_schema.TABLES WHERE TABLE_SCHEMA = 'dbo'
    UNION ALL
    SELECT ROUTINE_NAME, CASE ROUTINE_TYPE WHEN 'PROCEDURE' THEN 'P' ELSE 'FN' END
      FROM information_schema.ROUTINES WHERE ROUTINE_SCHEMA = 'dbo'
    UNION ALL
    SELECT TRIGGER_NAME, 'TR' FROM information_schema.TRIGGERS WHERE TRIGGER_SCHEMA = 'dbo';

DELIMITER //

-- SQL Server's LEN: length in characters, trailing spaces not counted.
CREATE FUNCTION [LEN](s LONGTEXT) RETURNS INT DETERMINISTIC
RETURN CHAR_LENGTH(RTRIM(s))
//

-- Stand-in for the product's mail procedure: no mail server can be had here,
-- so the message is only stored in MailOutbox.
CREATE PROCEDURE [cip_EmailDistributor](mType VARCHAR(255), mSubject VARCHAR(1000), mBody LONGTEXT, item LONGTEXT)
BEGIN
    INSERT INTO [MailOutbox] ([mType], [mSubject], [mBody], [item]) VALUES (mType, mSubject, mBody, item);
END
//

-- Audit triggers: insert adds a version, update closes the open version and adds one,
-- delete closes it. NOW(6) keeps versions made within one second in order.

CREATE TRIGGER [Resistors_ai] AFTER INSERT ON [Resistors] FOR EACH ROW
BEGIN
    INSERT INTO [A_Resistors] ([RowID], [PART_NUMBER], [Part Type], [Description], [Value], [Symbol], [Footprint], [Tolerance], [Datasheet], [CreateDate], [CreatedBy])
    VALUES (NEW.[RowID], NEW.[PART_NUMBER], NEW.[Part Type], NEW.[Description], NEW.[Value], NEW.[Symbol], NEW.[Footprint], NEW.[Tolerance], NEW.[Datasheet], NOW(6), USER());
END
//
CREATE TRIGGER [Resistors_au] AFTER UPDATE ON [Resistors] FOR EACH ROW
BEGIN
    UPDATE [A_Resistors] SET [DeleteDate] = NOW(6), [DeletedBy] = USER() WHERE [RowID] = OLD.[RowID] AND [DeleteDate] IS NULL;
    INSERT INTO [A_Resistors] ([RowID], [PART_NUMBER], [Part Type], [Description], [Value], [Symbol], [Footprint], [Tolerance], [Datasheet], [CreateDate], [CreatedBy])
    VALUES (NEW.[RowID], NEW.[PART_NUMBER], NEW.[Part Type], NEW.[Description], NEW.[Value], NEW.[Symbol], NEW.[Footprint], NEW.[Tolerance], NEW.[Datasheet], NOW(6), USER());
END
//
CREATE TRIGGER [Resistors_ad] AFTER DELETE ON [Resistors] FOR EACH ROW
BEGIN
    UPDATE [A_Resistors] SET [DeleteDate] = NOW(6), [DeletedBy] = USER() WHERE [RowID] = OLD.[RowID] AND [DeleteDate] IS NULL;
END
//

CREATE TRIGGER [CAPS_ai] AFTER INSERT ON [CAPS] FOR EACH ROW
BEGIN
    INSERT INTO [A_CAPS] ([RowID], [PART_NUMBER], [Part Type], [Description], [Value], [Symbol], [Footprint], [Voltage], [Dielectric], [CreateDate], [CreatedBy])
    VALUES (NEW.[RowID], NEW.[PART_NUMBER], NEW.[Part Type], NEW.[Description], NEW.[Value], NEW.[Symbol], NEW.[Footprint], NEW.[Voltage], NEW.[Dielectric], NOW(6), USER());
END
//
CREATE TRIGGER [CAPS_au] AFTER UPDATE ON [CAPS] FOR EACH ROW
BEGIN
    UPDATE [A_CAPS] SET [DeleteDate] = NOW(6), [DeletedBy] = USER() WHERE [RowID] = OLD.[RowID] AND [DeleteDate] IS NULL;
    INSERT INTO [A_CAPS] ([RowID], [PART_NUMBER], [Part Type], [Description], [Value], [Symbol], [Footprint], [Voltage], [Dielectric], [CreateDate], [CreatedBy])
    VALUES (NEW.[RowID], NEW.[PART_NUMBER], NEW.[Part Type], NEW.[Description], NEW.[Value], NEW.[Symbol], NEW.[Footprint], NEW.[Voltage], NEW.[Dielectric], NOW(6), USER());
END
//
CREATE TRIGGER [CAPS_ad] AFTER DELETE ON [CAPS] FOR EACH ROW
BEGIN
    UPDATE [A_CAPS] SET [DeleteDate] = NOW(6), [DeletedBy] = USER() WHERE [RowID] = OLD.[RowID] AND [DeleteDate] IS NULL;
END
//

CREATE TRIGGER [ManufacturerParts_ai] AFTER INSERT ON [ManufacturerParts] FOR EACH ROW
BEGIN
    INSERT INTO [A_ManufacturerParts] ([RowID], [Manufacturer], [Manufacturer PN], [Description], [Status], [Distributor PN], [Unit Price], [Quantity Available], [Last Sync], [CreateDate], [CreatedBy])
    VALUES (NEW.[RowID], NEW.[Manufacturer], NEW.[Manufacturer PN], NEW.[Description], NEW.[Status], NEW.[Distributor PN], NEW.[Unit Price], NEW.[Quantity Available], NEW.[Last Sync], NOW(6), USER());
END
//
CREATE TRIGGER [ManufacturerParts_au] AFTER UPDATE ON [ManufacturerParts] FOR EACH ROW
BEGIN
    UPDATE [A_ManufacturerParts] SET [DeleteDate] = NOW(6), [DeletedBy] = USER() WHERE [RowID] = OLD.[RowID] AND [DeleteDate] IS NULL;
    INSERT INTO [A_ManufacturerParts] ([RowID], [Manufacturer], [Manufacturer PN], [Description], [Status], [Distributor PN], [Unit Price], [Quantity Available], [Last Sync], [CreateDate], [CreatedBy])
    VALUES (NEW.[RowID], NEW.[Manufacturer], NEW.[Manufacturer PN], NEW.[Description], NEW.[Status], NEW.[Distributor PN], NEW.[Unit Price], NEW.[Quantity Available], NEW.[Last Sync], NOW(6), USER());
END
//
CREATE TRIGGER [ManufacturerParts_ad] AFTER DELETE ON [ManufacturerParts] FOR EACH ROW
BEGIN
    UPDATE [A_ManufacturerParts] SET [DeleteDate] = NOW(6), [DeletedBy] = USER() WHERE [RowID] = OLD.[RowID] AND [DeleteDate] IS NULL;
END
//

CREATE TRIGGER [ComponentManufacturerParts_ai] AFTER INSERT ON [ComponentManufacturerParts] FOR EACH ROW
BEGIN
    INSERT INTO [A_ComponentManufacturerParts] ([RowID], [PartGUID], [ManufacturerGUID], [Order], [Notes], [CreateDate], [CreatedBy])
    VALUES (NEW.[RowID], NEW.[PartGUID], NEW.[ManufacturerGUID], NEW.[Order], NEW.[Notes], NOW(6), USER());
END
//
CREATE TRIGGER [ComponentManufacturerParts_au] AFTER UPDATE ON [ComponentManufacturerParts] FOR EACH ROW
BEGIN
    UPDATE [A_ComponentManufacturerParts] SET [DeleteDate] = NOW(6), [DeletedBy] = USER() WHERE [RowID] = OLD.[RowID] AND [DeleteDate] IS NULL;
    INSERT INTO [A_ComponentManufacturerParts] ([RowID], [PartGUID], [ManufacturerGUID], [Order], [Notes], [CreateDate], [CreatedBy])
    VALUES (NEW.[RowID], NEW.[PartGUID], NEW.[ManufacturerGUID], NEW.[Order], NEW.[Notes], NOW(6), USER());
END
//
CREATE TRIGGER [ComponentManufacturerParts_ad] AFTER DELETE ON [ComponentManufacturerParts] FOR EACH ROW
BEGIN
    UPDATE [A_ComponentManufacturerParts] SET [DeleteDate] = NOW(6), [DeletedBy] = USER() WHERE [RowID] = OLD.[RowID] AND [DeleteDate] IS NULL;
END
//

DELIMITER ;
