DROP TABLE IF EXISTS RalbeTorAuditTrailLogDetails;
DROP TABLE IF EXISTS RalbeTorAuditTrailLogs;
DROP TABLE IF EXISTS RalbeTorEntityColumns;
DROP TABLE IF EXISTS RalbeTorEntities;
DROP TABLE IF EXISTS Items;
DROP TABLE IF EXISTS Categories;
CREATE TABLE Categories (Id int IDENTITY(1,1) PRIMARY KEY, Name nvarchar(100) NOT NULL);
CREATE TABLE Items (Id int IDENTITY(1,1) PRIMARY KEY, Name nvarchar(100) NOT NULL, Quantity int NOT NULL, AvailableFrom datetimeoffset NOT NULL,
    CategoryId int NOT NULL REFERENCES Categories(Id), IsDeleted bit NOT NULL, CreateDate datetimeoffset NOT NULL, ModifyDate datetimeoffset NOT NULL,
    CreateSessionId int NOT NULL, ModifySessionId int NOT NULL, SessionId int NOT NULL, RalbeTorAuditTrailLogId int NOT NULL);
CREATE TABLE RalbeTorEntities (RalbeTorEntityId int IDENTITY(1,1) PRIMARY KEY, EntityName nvarchar(100) NOT NULL, IsAuditTrailLogEnabled bit NOT NULL);
CREATE TABLE RalbeTorEntityColumns (RalbeTorEntityColumnId int IDENTITY(1,1) PRIMARY KEY, RalbeTorEntityId int NOT NULL,
    ColumnName nvarchar(100) NOT NULL, DataType nvarchar(50) NOT NULL, LogFormat nvarchar(50) NULL);
CREATE TABLE RalbeTorAuditTrailLogs (RalbeTorAuditTrailLogId int IDENTITY(1,1) PRIMARY KEY, EventType int NOT NULL, EventTime datetimeoffset NOT NULL,
    SessionId int NULL, RalbeTorEntityId int NOT NULL, RecordId int NOT NULL, ReferenceRalbeTorAuditTrailLogId int NULL);
CREATE TABLE RalbeTorAuditTrailLogDetails (RalbeTorAuditTrailLogDetailId int IDENTITY(1,1) PRIMARY KEY, RalbeTorAuditTrailLogId int NOT NULL,
    RalbeTorEntityColumnId int NOT NULL, OldValue nvarchar(4000) NULL, NewValue nvarchar(4000) NULL);
INSERT INTO Categories (Name) VALUES (N'Tools'), (N'Garden');
INSERT INTO RalbeTorEntities (EntityName, IsAuditTrailLogEnabled) VALUES (N'Item', 1);
INSERT INTO RalbeTorEntityColumns (RalbeTorEntityId, ColumnName, DataType, LogFormat) VALUES (1, N'Name', N'String', NULL),
    (1, N'Quantity', N'Int32', NULL), (1, N'AvailableFrom', N'DateTimeOffset', N'yyyy-MM-dd'), (1, N'CategoryId', N'Int32', NULL), (1, N'SessionId', N'Int32', NULL);
GO
CREATE OR ALTER PROCEDURE RestockCategory @CategoryId int, @Amount int AS
UPDATE Items SET Quantity = Quantity + @Amount WHERE CategoryId = @CategoryId AND IsDeleted = 0;
SELECT Id, Name, Quantity FROM Items WHERE CategoryId = @CategoryId AND IsDeleted = 0;
GO
CREATE OR ALTER FUNCTION CategoryQuantity(@CategoryId int) RETURNS int AS
BEGIN RETURN (SELECT SUM(Quantity) FROM Items WHERE CategoryId = @CategoryId AND IsDeleted = 0) END
GO
CREATE OR ALTER FUNCTION ItemsOfCategory(@CategoryId int) RETURNS TABLE AS
RETURN (SELECT Id, Name, Quantity FROM Items WHERE CategoryId = @CategoryId AND IsDeleted = 0)
