-- =====================================================================================
-- schema.sql: the tables and stored procedures that the BelleRia library (src/)
-- needs, as T-SQL for Microsoft SQL Server, batches split by GO.
--
-- The SQL Server replacement in stubs/ (T-SQL run over SQLite) loads this same script
-- into every database it creates: the main database, each branch database and the
-- workflow database. So every database holds every table, and each procedure works on
-- the database it is called on. Meant for an empty database: it creates, it does not
-- alter or drop. No data rows: the callers and the tests insert their own.
--
-- Tables hold the columns that src/ reads and writes. Tables that the sync jobs only
-- copy (DBDataSync.MainDataBak) carry their key and one or two columns that say what
-- a row is. Rows that get their ID from the database have an IDENTITY key; the sync
-- jobs copy those keys as they are (SqlBulkCopy with KeepIdentity) and merge by them.
-- =====================================================================================

-- -------------------------------------------------------------------------------------
-- Users, roles, menus and rights
-- -------------------------------------------------------------------------------------

-- IsCallCenter: 1 for the call-centre operators, whom
-- System_CallCenterDataSyncFromSubServerByWeb gives every precinct.
-- LastUpdateDateTime: the users are copied to the branches as a delta on it.
CREATE TABLE System_Users (
    UserID bigint IDENTITY(1,1) PRIMARY KEY,
    UserName nvarchar(50),
    Account varchar(50),
    PostTitle nvarchar(50),
    IsCallCenter int DEFAULT 0,
    LastUpdateDateTime datetime DEFAULT GETDATE()
)
GO

CREATE TABLE System_Department (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    DepartmentName nvarchar(100)
)
GO

CREATE TABLE System_UserDepartment (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    UserID bigint,
    DepartmentID bigint
)
GO

-- DBAccessID: the branch database the user works on (System_ParamValue 90100585).
CREATE TABLE System_UserPermission (
    UserID bigint PRIMARY KEY,
    DBAccessID bigint
)
GO

CREATE TABLE System_Menu (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    MenuID varchar(30),
    FatherMenuID varchar(30)
)
GO

CREATE TABLE System_Roles (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    RoleName nvarchar(50)
)
GO

CREATE TABLE System_RoleUser (
    RoleID bigint,
    UserID bigint
)
GO

-- MenuRight: one character per right, 1 = granted: read, modify, add, delete, print.
CREATE TABLE System_RoleRight (
    RoleID bigint,
    MenuID varchar(30),
    MenuRight varchar(10)
)
GO

CREATE TABLE System_RoleDesk (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    RoleID bigint
)
GO

CREATE TABLE System_RoleSpecialTypeName (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    TypeName nvarchar(100)
)
GO

CREATE TABLE System_RoleSpecialValue (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    SpecialValue nvarchar(100)
)
GO

CREATE TABLE System_RoleChargeItem (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    RoleID bigint,
    ChargeItemID bigint
)
GO

CREATE TABLE System_UserRoleRight (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    UserID bigint,
    MenuID varchar(30),
    MenuRight varchar(10)
)
GO

CREATE TABLE System_Page (
    PageID bigint IDENTITY(1,1) PRIMARY KEY,
    MenuID varchar(30),
    PageName nvarchar(100),
    PageUrl varchar(500)
)
GO

CREATE TABLE System_PageControlItems (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    PageID bigint,
    ControlName nvarchar(100)
)
GO

-- ReadRight, ModifyRight: 1 = granted, 0 = not.
CREATE TABLE System_PageControlRoleRights (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    RoleID bigint,
    PageControlItemsID bigint,
    ReadRight int DEFAULT 0,
    ModifyRight int DEFAULT 0
)
GO

CREATE TABLE UI_Page (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    PageName nvarchar(100)
)
GO

CREATE TABLE UI_Controls (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    PageID bigint,
    ControlName nvarchar(100)
)
GO

CREATE TABLE UI_ControlProperty (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    ControlID bigint,
    PropertyName nvarchar(100)
)
GO

CREATE TABLE UI_ControlRoleRights (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    ControlID bigint,
    RoleID bigint
)
GO

-- Menu rights of the companies that run the product (system_CompanyPermission).
CREATE TABLE system_CompanyPermission (
    CompanyID int,
    SystemID int,
    MenuID varchar(30),
    MenuRight varchar(10),
    IsFlag int DEFAULT 0,
    MenuName nvarchar(100),
    FatherMenuID varchar(30),
    URL varchar(500),
    Layer varchar(10),
    IsLeaf int,
    IconIndex varchar(50),
    OrderID varchar(50),
    HotKey varchar(50),
    IsSys varchar(10),
    ModeType varchar(50),
    FatherModuleID varchar(30)
)
GO

CREATE TABLE Service_ServerUpgradeConfig (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    CompanyID int,
    SystemID int,
    IsFlag int DEFAULT 0
)
GO

-- -------------------------------------------------------------------------------------
-- System settings, logs and messages
-- -------------------------------------------------------------------------------------

-- Parameters by type: 90100585 = the branch databases (ParamValue: their encrypted
-- connection strings, ParamValueID 1 the main one), 8010001001 = the interface codes that
-- are routed to a sub-database, and others.
CREATE TABLE System_ParamValue (
    ParamTypeID bigint,
    ParamValueID bigint,
    ParamValueName nvarchar(200),
    ParamValue nvarchar(max),
    OrderID int
)
GO

-- One row per database. DataSyncState: 'Running' or 'Stoped' (as the code spells it).
CREATE TABLE System_Configs (
    IsMainDB int DEFAULT 0,
    DBPartitionID int DEFAULT 0,
    DataSyncState varchar(20),
    DataSyncBeginTime datetime,
    PrecinctLastSyncDateTime datetime,
    CustomerLastSyncDateTime datetime,
    SystemDataLastSyncDateTime datetime
)
GO

CREATE TABLE System_ServerConfig (
    EncryptKey varchar(100)
)
GO

-- Pages whose data lives in a branch database.
CREATE TABLE System_DBAccessPageUrl (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    PageUrl varchar(500),
    DBAccessID bigint
)
GO

CREATE TABLE System_OperationLog (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    UserID bigint,
    Summary nvarchar(max),
    OperatorDate datetime DEFAULT GETDATE(),
    BusinessID bigint,
    IP varchar(50)
)
GO

-- RemindType: 1 = remind for UpgradeTime minutes from OperatorDate, 2 = until estimateUPDate.
CREATE TABLE System_UpgradeLog (
    OperatorDate datetime DEFAULT GETDATE(),
    RemindType int,
    UpgradeTime int,
    UpgradeContent nvarchar(max),
    RemindMessage nvarchar(1000),
    estimateUPDate datetime
)
GO

CREATE TABLE System_MobileMsgPush (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    Kind int,
    BusinessID bigint,
    UserID bigint,
    IsRead int DEFAULT 0,
    ReadDateTime datetime
)
GO

-- Reminder messages. Location '$BPM$' points at the workflow task WorkID, step StepID.
CREATE TABLE System_TimeMessage (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    TypeID int,
    WorkID bigint,
    StepID int,
    Content nvarchar(max),
    Location nvarchar(1000),
    SendUserID bigint,
    ToUserID bigint,
    IsWake bit DEFAULT 0,
    IsRead bit DEFAULT 0,
    SendDateTime datetime DEFAULT GETDATE(),
    WakeDateTime datetime DEFAULT GETDATE(),
    BusinessDateTime datetime DEFAULT GETDATE(),
    ReadDateTime datetime,
    Remark nvarchar(2000)
)
GO

CREATE TABLE WEB_Request (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    Name nvarchar(100),
    Company nvarchar(200),
    Department nvarchar(100),
    Phone varchar(50),
    Email varchar(100),
    Remark nvarchar(2000),
    Product nvarchar(100),
    CreateIP varchar(50)
)
GO

CREATE TABLE System_Area (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    AreaName nvarchar(100)
)
GO

CREATE TABLE Wygl_System_TaxSetting (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    TaxName nvarchar(100),
    TaxRate float
)
GO

CREATE TABLE SR_ServiceType (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    ServiceTypeName nvarchar(100)
)
GO

CREATE TABLE SH_MaterialClass (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    ClassName nvarchar(100)
)
GO

-- -------------------------------------------------------------------------------------
-- Houses, precincts and customers
-- -------------------------------------------------------------------------------------

-- AncestorID: the path of the house's ancestors, e.g. '|0|12|' for a house under
-- precinct 12; a precinct (ResKind 1) has '|0|'.
CREATE TABLE CRM_HouseInfo (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    ParentID bigint,
    AncestorID varchar(500),
    HouseName nvarchar(200),
    OrderStr varchar(200),
    ResKind int,
    IsDelete int DEFAULT 0,
    IsStop int DEFAULT 0
)
GO

CREATE TABLE CRM_RoomInfo (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    PrecinctID bigint
)
GO

CREATE TABLE Wygl_Res_Precinct (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    HouseID bigint
)
GO

-- The houses an operator (a user) may see: that house, the houses below it and its
-- ancestors. AncestorID: the house's AncestorID.
CREATE TABLE CRM_OperatorHouse (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    OperatorCode bigint,
    HouseID bigint,
    AncestorID varchar(500)
)
GO

CREATE TABLE Wygl_System_SubConnConfig (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    ConnString nvarchar(1000)
)
GO

CREATE TABLE Wygl_System_SubPrecinctConfig (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    PrecinctID bigint,
    PrecinctShortName nvarchar(100),
    SubConnConfigID bigint
)
GO

CREATE TABLE Wygl_Tenement_CustomerInfo (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    CustomerID bigint,
    CustomerName nvarchar(100)
)
GO

CREATE TABLE Wygl_Tenement_IndividualInfo (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    CustomerID bigint
)
GO

CREATE TABLE Wygl_Tenement_GroupInfo (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    CustomerID bigint
)
GO

CREATE TABLE CRM_CustomerBusiness (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    CustomerID bigint
)
GO

-- TenementStatus 1: the current owner.
CREATE TABLE Wygl_Tenement_Sales (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    HouseID bigint,
    CustomerID bigint,
    TenementStatus int
)
GO

CREATE TABLE Wygl_Tenement_RentMaster (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    HouseID bigint,
    RentCustomerID bigint,
    IsCeased int
)
GO

-- -------------------------------------------------------------------------------------
-- Charges
-- -------------------------------------------------------------------------------------

CREATE TABLE Wygl_Charge_ChargeItem (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    ChargeItemName nvarchar(100)
)
GO

CREATE TABLE Wygl_Charge_ChargeStandard (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    ChargeName nvarchar(100)
)
GO

CREATE TABLE Wygl_Charge_SysSubject (
    SubjectCode varchar(50) PRIMARY KEY,
    SubjectName nvarchar(100)
)
GO

CREATE TABLE Wygl_Charge_HouseChargeStandard (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    HouseID bigint
)
GO

CREATE TABLE Wygl_Charge_HouseChargeStandardCustomer (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    HouseChargeID bigint,
    CustomerID bigint
)
GO

-- ImportBatchID: the System_DataImportBatch the row was imported under (NULL otherwise).
CREATE TABLE Wygl_Charge_CustomerChargeDetail (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    ImportBatchID bigint,
    PrecinctID bigint,
    HouseID bigint,
    CustomerID bigint,
    ChargeItemID bigint,
    ChargeID bigint,
    ChargeSum decimal(18,2),
    Discount decimal(18,2),
    PaidChargeSum decimal(18,2),
    CalcStartDate datetime,
    CalcEndDate datetime,
    PaidDate datetime,
    IsCheck int DEFAULT 0
)
GO

CREATE TABLE Wygl_Charge_PrePaymentDetail (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    ImportBatchID bigint,
    PrecinctID bigint,
    HouseID bigint,
    CustomerID bigint,
    ChargeItemID bigint,
    SubjectCode varchar(50),
    BeforeBalance decimal(18,2),
    OccurBalance decimal(18,2),
    AfterBalance decimal(18,2),
    BillNum varchar(50),
    OperatorDate datetime,
    IsCanceled int DEFAULT 0
)
GO

CREATE TABLE Wygl_Charge_ChargeDepositDetail (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    PrecinctID bigint,
    HouseID bigint,
    CustomerID bigint,
    OccurBalance decimal(18,2),
    RealDoDate datetime,
    IsImportData int DEFAULT 0
)
GO

-- -------------------------------------------------------------------------------------
-- Data import batches
-- -------------------------------------------------------------------------------------

-- A batch is live while IsCanceled is 0; System_DataImport_ClearBatch cancels it.
CREATE TABLE System_DataImportBatch (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    BatchName nvarchar(500),
    ExcelName nvarchar(500),
    FileSize int,
    FileMD5 varchar(50),
    ImportType int,
    PrecinctID bigint,
    OperUserID bigint,
    OperDate datetime DEFAULT GETDATE(),
    IsCanceled int DEFAULT 0
)
GO

-- The check of a batch's file: one row per batch.
CREATE TABLE System_DataImportCheck (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    BatchID bigint,
    ExcelName nvarchar(500),
    FailCount int DEFAULT 0,
    IsSuccess int DEFAULT 0,
    IsImport int DEFAULT 0,
    LastImportDate datetime
)
GO

-- The sheet of personnel data being imported (SystemDataImport.IsRepeatUsers).
CREATE TABLE [人事数据样表] (
    [姓名] nvarchar(50),
    [身份证号码] nvarchar(50)
)
GO

-- -------------------------------------------------------------------------------------
-- Decision matrices (MatrixHandle, on the workflow database)
-- -------------------------------------------------------------------------------------

CREATE TABLE System_MatrixInfo (
    MID varchar(32) PRIMARY KEY,
    MatrixName nvarchar(350),
    OrderBy int
)
GO

CREATE TABLE System_MatrixConditionInfo (
    CID varchar(32) PRIMARY KEY,
    MID varchar(32),
    ConditionName nvarchar(350),
    OrderBy int
)
GO

CREATE TABLE System_MatrixResultInfo (
    RID varchar(32) PRIMARY KEY,
    MID varchar(32),
    ResultName nvarchar(350),
    OrderBy int
)
GO

-- One cell per row and column; DID is the CID or RID of its column.
CREATE TABLE System_MatrixFinalInfo (
    MID varchar(32),
    DID varchar(32),
    RowNum int,
    ColumnNum int,
    LatticeValue nvarchar(1000),
    KeyID nvarchar(100),
    Code nvarchar(100),
    Name nvarchar(350)
)
GO

-- -------------------------------------------------------------------------------------
-- Workflow (SystemTimeMessage.GetMyTask)
-- -------------------------------------------------------------------------------------

CREATE TABLE BPMInstTasks (
    TaskID bigint IDENTITY(1,1) PRIMARY KEY,
    State varchar(20)
)
GO

CREATE TABLE BPMInstProcSteps (
    StepID bigint IDENTITY(1,1) PRIMARY KEY,
    TaskID bigint,
    OwnerAccount varchar(50),
    AgentAccount varchar(50),
    FinishAt datetime
)
GO

-- =====================================================================================
-- Paging procedures (DataSource.Query overloads, DataSource.Query_Page)
-- Their parameters are SQL text written by the code, which they run as dynamic SQL;
-- the numbers go in as sp_executesql parameters.
-- =====================================================================================

-- Pages through the query @sql (pages counted from 1; @pagesize below 1 = all rows).
-- Result sets: the paging values; the total count; the page's rows, with the row number
-- QueryByPage_RowNo in front. A last ORDER BY outside parentheses gives the order. As
-- the query is read as a derived table, its columns need distinct names.
CREATE PROCEDURE QueryByPage
    @currentpage int = 1,
    @pagesize int = 10,
    @sql nvarchar(max) = N''
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @text nvarchar(max), @flat nvarchar(max), @body nvarchar(max), @order nvarchar(max)
    DECLARE @rest nvarchar(max), @numbered nvarchar(max), @run nvarchar(max)
    DECLARE @pos int, @next int, @first int, @last int

    SET @text = LTRIM(RTRIM(ISNULL(@sql, N'')))
    WHILE RIGHT(@text, 1) = N';'
        SET @text = LTRIM(RTRIM(LEFT(@text, LEN(@text) - 1)))
    IF @text = N''
    BEGIN
        SELECT N'没有查询语句' AS Msg
        RETURN -1
    END

    -- the same text with blanks for line breaks and tabs, so positions stay those of @text
    SET @flat = REPLACE(REPLACE(REPLACE(@text, CHAR(13), N' '), CHAR(10), N' '), CHAR(9), N' ')

    -- the last ORDER BY, when no more ')' than '(' follow it, is the query's own
    SET @pos = 0
    SET @next = CHARINDEX(N'ORDER BY', @flat)
    WHILE @next > 0
    BEGIN
        SET @pos = @next
        SET @next = CHARINDEX(N'ORDER BY', @flat, @pos + 1)
    END
    SET @body = @text
    SET @order = N'(SELECT 0)'
    IF @pos > 1
    BEGIN
        SET @rest = SUBSTRING(@flat, @pos, LEN(@flat)) + N'|'
        IF LEN(REPLACE(@rest, N')', N'')) >= LEN(REPLACE(@rest, N'(', N''))
        BEGIN
            SET @body = RTRIM(LEFT(@text, @pos - 1))
            SET @order = LTRIM(SUBSTRING(@text, @pos + 8, LEN(@text)))
        END
    END

    -- a plain SELECT numbers its rows itself, so the order may name its tables' columns;
    -- DISTINCT, TOP and UNION queries are numbered from outside, by their output columns
    IF LEFT(@flat, 7) LIKE N'SELECT '
       AND LTRIM(SUBSTRING(@flat, 8, 30)) NOT LIKE N'DISTINCT %'
       AND LTRIM(SUBSTRING(@flat, 8, 30)) NOT LIKE N'TOP%'
       AND CHARINDEX(N' UNION ', LEFT(@flat, LEN(@body))) = 0
        SET @numbered = N'SELECT ROW_NUMBER() OVER (ORDER BY ' + @order + N') AS QueryByPage_RowNo, '
                      + SUBSTRING(@body, 8, LEN(@body))
    ELSE
        SET @numbered = N'SELECT ROW_NUMBER() OVER (ORDER BY ' + @order + N') AS QueryByPage_RowNo, QueryByPage_T.* FROM ('
                      + @body + N') AS QueryByPage_T'

    IF ISNULL(@currentpage, 0) < 1 SET @currentpage = 1
    IF ISNULL(@pagesize, 0) < 1
    BEGIN
        SET @first = 1
        SET @last = 2147483647
    END
    ELSE
    BEGIN
        SET @first = (@currentpage - 1) * @pagesize + 1
        SET @last = @currentpage * @pagesize
    END

    SELECT @currentpage AS CurrentPage, @pagesize AS PageSize

    SET @run = N'SELECT COUNT(*) AS TotalCount FROM (' + @body + N') AS QueryByPage_C'
    EXEC (@run)

    SET @run = N'SELECT * FROM (' + @numbered + N') AS QueryByPage_P'
             + N' WHERE QueryByPage_RowNo BETWEEN @first AND @last ORDER BY QueryByPage_RowNo'
    EXEC sp_executesql @run, N'@first int, @last int', @first = @first, @last = @last
    RETURN 1
END
GO

-- Pages by "key NOT IN the keys of the earlier pages" (pages counted from 1).
-- Result sets: the total count; the page. @IsUnique 1: distinct rows, counted distinct.
CREATE PROCEDURE System_QueryByPage_SelectTopNotIn
    @SelecColumn nvarchar(max) = N'*',
    @MainTableJoin nvarchar(max) = N'',
    @WhereCondition nvarchar(max) = N'',
    @OrderBy nvarchar(max) = N'',
    @PrimaryKey nvarchar(100) = N'ID',
    @CurrentPage int = 1,
    @Pagesize int = 10,
    @IsUnique int = 0
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @where nvarchar(max), @order nvarchar(max), @distinct nvarchar(20), @run nvarchar(max)
    DECLARE @take int, @skip int

    IF LTRIM(RTRIM(ISNULL(@MainTableJoin, N''))) = N'' OR LTRIM(RTRIM(ISNULL(@PrimaryKey, N''))) = N''
    BEGIN
        SELECT N'分页查询缺少表或主键' AS Msg
        RETURN -1
    END
    IF LTRIM(RTRIM(ISNULL(@SelecColumn, N''))) = N'' SET @SelecColumn = N'*'
    SET @where = CASE WHEN LTRIM(RTRIM(ISNULL(@WhereCondition, N''))) = N'' THEN N''
                      ELSE N' WHERE (' + @WhereCondition + N')' END
    SET @order = CASE WHEN LTRIM(RTRIM(ISNULL(@OrderBy, N''))) = N'' THEN @PrimaryKey ELSE @OrderBy END
    SET @distinct = CASE WHEN @IsUnique = 1 THEN N'DISTINCT ' ELSE N'' END

    IF ISNULL(@CurrentPage, 0) < 1 SET @CurrentPage = 1
    IF ISNULL(@Pagesize, 0) < 1
    BEGIN
        SET @take = 2147483647
        SET @skip = 0
    END
    ELSE
    BEGIN
        SET @take = @Pagesize
        SET @skip = (@CurrentPage - 1) * @Pagesize
    END

    IF @IsUnique = 1
        SET @run = N'SELECT COUNT(*) AS TotalCount FROM (SELECT DISTINCT ' + @SelecColumn + N' FROM '
                 + @MainTableJoin + @where + N') AS QueryByPage_C'
    ELSE
        SET @run = N'SELECT COUNT(*) AS TotalCount FROM ' + @MainTableJoin + @where
    EXEC (@run)

    SET @run = N'SELECT ' + @distinct + N'TOP (@take) ' + @SelecColumn + N' FROM ' + @MainTableJoin
             + CASE WHEN @where = N'' THEN N' WHERE ' ELSE @where + N' AND ' END
             + @PrimaryKey + N' NOT IN (SELECT ' + @distinct + N'TOP (@skip) ' + @PrimaryKey + N' FROM ' + @MainTableJoin + @where
             + N' ORDER BY ' + @order + N') ORDER BY ' + @order
    EXEC sp_executesql @run, N'@take int, @skip int', @take = @take, @skip = @skip
    RETURN 1
END
GO

-- Pages ordered by the key, @OrderbyPrimaryKey 'ASC' or 'DESC' (pages counted from 1).
-- Result sets: the total count; the page.
CREATE PROCEDURE System_QueryByPage_SetRowcount
    @SelecColumn nvarchar(max) = N'*',
    @MainTableJoin nvarchar(max) = N'',
    @WhereCondition nvarchar(max) = N'',
    @PrimaryKey nvarchar(100) = N'ID',
    @OrderbyPrimaryKey varchar(4) = 'ASC',
    @CurrentPage int = 1,
    @Pagesize int = 10
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @where nvarchar(max), @order nvarchar(200), @run nvarchar(max)
    DECLARE @take int, @skip int

    IF LTRIM(RTRIM(ISNULL(@MainTableJoin, N''))) = N'' OR LTRIM(RTRIM(ISNULL(@PrimaryKey, N''))) = N''
    BEGIN
        SELECT N'分页查询缺少表或主键' AS Msg
        RETURN -1
    END
    IF LTRIM(RTRIM(ISNULL(@SelecColumn, N''))) = N'' SET @SelecColumn = N'*'
    SET @where = CASE WHEN LTRIM(RTRIM(ISNULL(@WhereCondition, N''))) = N'' THEN N''
                      ELSE N' WHERE (' + @WhereCondition + N')' END
    SET @order = @PrimaryKey + CASE WHEN LTRIM(RTRIM(ISNULL(@OrderbyPrimaryKey, ''))) = 'DESC' THEN N' DESC' ELSE N' ASC' END

    IF ISNULL(@CurrentPage, 0) < 1 SET @CurrentPage = 1
    IF ISNULL(@Pagesize, 0) < 1
    BEGIN
        SET @take = 2147483647
        SET @skip = 0
    END
    ELSE
    BEGIN
        SET @take = @Pagesize
        SET @skip = (@CurrentPage - 1) * @Pagesize
    END

    SET @run = N'SELECT COUNT(*) AS TotalCount FROM ' + @MainTableJoin + @where
    EXEC (@run)

    SET @run = N'SELECT TOP (@take) ' + @SelecColumn + N' FROM ' + @MainTableJoin
             + CASE WHEN @where = N'' THEN N' WHERE ' ELSE @where + N' AND ' END
             + @PrimaryKey + N' NOT IN (SELECT TOP (@skip) ' + @PrimaryKey + N' FROM ' + @MainTableJoin + @where
             + N' ORDER BY ' + @order + N') ORDER BY ' + @order
    EXEC sp_executesql @run, N'@take int, @skip int', @take = @take, @skip = @skip
    RETURN 1
END
GO

-- One page of a table (pages counted from 1), ordered by @OrderfldName, ascending for
-- @OrderType 0, else descending; @strWhere: a condition without WHERE, or empty.
-- Result set: the page's rows only. @OrderfldName should be unique (the page is cut
-- by "NOT IN the values of the earlier pages").
CREATE PROCEDURE System_Common_Page
    @tbName nvarchar(max) = N'',
    @tbGetFields nvarchar(max) = N'*',
    @OrderfldName nvarchar(255) = N'ID',
    @PageSize int = 10,
    @PageIndex int = 1,
    @OrderType int = 0,
    @strWhere nvarchar(max) = N''
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @where nvarchar(max), @order nvarchar(300), @run nvarchar(max)
    DECLARE @take int, @skip int

    IF LTRIM(RTRIM(ISNULL(@tbName, N''))) = N'' OR LTRIM(RTRIM(ISNULL(@OrderfldName, N''))) = N''
    BEGIN
        SELECT N'分页查询缺少表或排序字段' AS Msg
        RETURN -1
    END
    IF LTRIM(RTRIM(ISNULL(@tbGetFields, N''))) = N'' SET @tbGetFields = N'*'
    SET @where = CASE WHEN LTRIM(RTRIM(ISNULL(@strWhere, N''))) = N'' THEN N''
                      ELSE N' WHERE (' + @strWhere + N')' END
    SET @order = @OrderfldName + CASE WHEN ISNULL(@OrderType, 0) = 0 THEN N' ASC' ELSE N' DESC' END

    IF ISNULL(@PageIndex, 0) < 1 SET @PageIndex = 1
    IF ISNULL(@PageSize, 0) < 1
    BEGIN
        SET @take = 2147483647
        SET @skip = 0
    END
    ELSE
    BEGIN
        SET @take = @PageSize
        SET @skip = (@PageIndex - 1) * @PageSize
    END

    SET @run = N'SELECT TOP (@take) ' + @tbGetFields + N' FROM ' + @tbName
             + CASE WHEN @where = N'' THEN N' WHERE ' ELSE @where + N' AND ' END
             + @OrderfldName + N' NOT IN (SELECT TOP (@skip) ' + @OrderfldName + N' FROM ' + @tbName + @where
             + N' ORDER BY ' + @order + N') ORDER BY ' + @order
    EXEC sp_executesql @run, N'@take int, @skip int', @take = @take, @skip = @skip
    RETURN 1
END
GO

-- =====================================================================================
-- Page-control rights of a role (System_PageControlRoleRights.Save)
-- =====================================================================================

-- Replaces the role's rows by those of @saveStr: items split by '§', fields by '∝',
-- 'PageControlItemsID∝ReadRight∝ModifyRight'; a right is granted for '1' or 'true'.
CREATE PROCEDURE System_PageControlRoleRightsUpdate
    @roleID int,
    @saveStr varchar(8000) = ''
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @Rights TABLE (PageControlItemsID bigint, ReadRight int, ModifyRight int)
    DECLARE @list nvarchar(max), @item nvarchar(4000), @ctrl nvarchar(100), @read nvarchar(100), @modify nvarchar(100)
    DECLARE @pos int, @p1 int, @p2 int, @p3 int

    SET @list = ISNULL(@saveStr, '') + N'§'
    BEGIN TRY
        WHILE CHARINDEX(N'§', @list) > 0
        BEGIN
            SET @pos = CHARINDEX(N'§', @list)
            SET @item = LEFT(@list, @pos - 1) + N'∝∝∝'
            SET @list = SUBSTRING(@list, @pos + 1, LEN(@list))
            SET @p1 = CHARINDEX(N'∝', @item)
            SET @p2 = CHARINDEX(N'∝', @item, @p1 + 1)
            SET @p3 = CHARINDEX(N'∝', @item, @p2 + 1)
            SET @ctrl = LTRIM(RTRIM(LEFT(@item, @p1 - 1)))
            SET @read = LTRIM(RTRIM(SUBSTRING(@item, @p1 + 1, @p2 - @p1 - 1)))
            SET @modify = LTRIM(RTRIM(SUBSTRING(@item, @p2 + 1, @p3 - @p2 - 1)))
            IF @ctrl <> N''
                INSERT INTO @Rights (PageControlItemsID, ReadRight, ModifyRight)
                VALUES (CONVERT(bigint, @ctrl),
                        CASE WHEN @read IN (N'1', N'true') THEN 1 ELSE 0 END,
                        CASE WHEN @modify IN (N'1', N'true') THEN 1 ELSE 0 END)
        END
    END TRY
    BEGIN CATCH
        SELECT N'权限数据格式错误' AS Msg
        RETURN -1
    END CATCH

    BEGIN TRY
        BEGIN TRANSACTION
        DELETE FROM System_PageControlRoleRights WHERE RoleID = @roleID
        INSERT INTO System_PageControlRoleRights (RoleID, PageControlItemsID, ReadRight, ModifyRight)
        SELECT @roleID, PageControlItemsID, ReadRight, ModifyRight FROM @Rights
        COMMIT TRANSACTION
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION
        SELECT N'保存控件权限失败：' + ERROR_MESSAGE() AS Msg
        RETURN -2
    END CATCH
    RETURN 1
END
GO

-- =====================================================================================
-- Imported data clean-up (SystemDataClear). Only records imported under a live batch
-- (System_DataImportBatch.IsCanceled 0) are listed, changed or deleted. A failure
-- returns a negative code and its reason as the first cell of the only result set.
-- =====================================================================================

-- Imported charge details (@ChargeType 1) or prepayments (2), each filter applied when
-- given (text not empty, number above 0; @DataFlag: the batch's ImportType; @HouseID:
-- that house and the houses below it). Pages counted from 0; @PageSize 0 = all rows.
-- Result sets: the page; one row with the total.
CREATE PROCEDURE System_DataClear_GetImportData
    @ChargeType int = 1,
    @BatchName nvarchar(500) = N'',
    @DataFlag int = 0,
    @HouseID bigint = 0,
    @HouseName nvarchar(400) = N'',
    @OperUserID bigint = 0,
    @UserID bigint = 0,
    @PageSize int = 0,
    @CurPage int = 0
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @first int, @last int, @house varchar(30)

    SET @BatchName = LTRIM(RTRIM(ISNULL(@BatchName, N'')))
    SET @HouseName = LTRIM(RTRIM(ISNULL(@HouseName, N'')))
    SET @DataFlag = ISNULL(@DataFlag, 0)
    SET @HouseID = ISNULL(@HouseID, 0)
    SET @OperUserID = ISNULL(@OperUserID, 0)
    SET @house = '%|' + CONVERT(varchar(20), @HouseID) + '|%'
    IF ISNULL(@CurPage, 0) < 0 SET @CurPage = 0
    IF ISNULL(@PageSize, 0) <= 0
    BEGIN
        SET @first = 1
        SET @last = 2147483647
    END
    ELSE
    BEGIN
        SET @first = @PageSize * ISNULL(@CurPage, 0) + 1
        SET @last = @PageSize * (ISNULL(@CurPage, 0) + 1)
    END

    IF @ChargeType = 1
    BEGIN
        SELECT ROW_NUMBER() OVER (ORDER BY b.ID) AS RowIndex,
               a.ID, b.ID AS ChargeDetailID, a.BatchName, b.HouseID, h.HouseName, b.CustomerID, c.CustomerName,
               b.ChargeItemID, i.ChargeItemName, b.ChargeID, s.ChargeName,
               b.ChargeSum, b.Discount, b.PaidChargeSum,
               CONVERT(varchar(10), b.CalcStartDate, 120) AS CalcStartDate,
               CONVERT(varchar(10), b.CalcEndDate, 120) AS CalcEndDate,
               CONVERT(varchar(10), b.PaidDate, 120) AS PaidDate
        INTO #ImportCharge
        FROM System_DataImportBatch a
        INNER JOIN Wygl_Charge_CustomerChargeDetail b ON a.ID = b.ImportBatchID
        LEFT JOIN CRM_HouseInfo h ON h.ID = b.HouseID
        LEFT JOIN Wygl_Tenement_CustomerInfo c ON c.ID = b.CustomerID
        LEFT JOIN Wygl_Charge_ChargeItem i ON i.ID = b.ChargeItemID
        LEFT JOIN Wygl_Charge_ChargeStandard s ON s.ID = b.ChargeID
        WHERE a.IsCanceled = 0
          AND (@BatchName = N'' OR a.BatchName LIKE N'%' + @BatchName + N'%')
          AND (@DataFlag <= 0 OR a.ImportType = @DataFlag)
          AND (@HouseID <= 0 OR b.HouseID = @HouseID OR h.AncestorID LIKE @house)
          AND (@HouseName = N'' OR h.HouseName LIKE N'%' + @HouseName + N'%')
          AND (@OperUserID <= 0 OR a.OperUserID = @OperUserID)

        SELECT * FROM #ImportCharge WHERE RowIndex BETWEEN @first AND @last ORDER BY RowIndex
        SELECT COUNT(*) AS Total FROM #ImportCharge
        DROP TABLE #ImportCharge
    END
    ELSE IF @ChargeType = 2
    BEGIN
        SELECT ROW_NUMBER() OVER (ORDER BY b.ID) AS RowIndex,
               a.ID, b.ID AS PreChargeDetailID, a.BatchName, b.HouseID, h.HouseName, b.CustomerID, c.CustomerName,
               b.ChargeItemID, i.ChargeItemName, b.BeforeBalance, b.OccurBalance, b.AfterBalance, b.BillNum,
               CONVERT(varchar(10), b.OperatorDate, 120) AS OperatorDate,
               d.SubjectName
        INTO #ImportPreCharge
        FROM System_DataImportBatch a
        INNER JOIN Wygl_Charge_PrePaymentDetail b ON a.ID = b.ImportBatchID
        LEFT JOIN CRM_HouseInfo h ON h.ID = b.HouseID
        LEFT JOIN Wygl_Tenement_CustomerInfo c ON c.ID = b.CustomerID
        LEFT JOIN Wygl_Charge_ChargeItem i ON i.ID = b.ChargeItemID
        LEFT JOIN Wygl_Charge_SysSubject d ON d.SubjectCode = b.SubjectCode
        WHERE a.IsCanceled = 0
          AND (@BatchName = N'' OR a.BatchName LIKE N'%' + @BatchName + N'%')
          AND (@DataFlag <= 0 OR a.ImportType = @DataFlag)
          AND (@HouseID <= 0 OR b.HouseID = @HouseID OR h.AncestorID LIKE @house)
          AND (@HouseName = N'' OR h.HouseName LIKE N'%' + @HouseName + N'%')
          AND (@OperUserID <= 0 OR a.OperUserID = @OperUserID)

        SELECT * FROM #ImportPreCharge WHERE RowIndex BETWEEN @first AND @last ORDER BY RowIndex
        SELECT COUNT(*) AS Total FROM #ImportPreCharge
        DROP TABLE #ImportPreCharge
    END
    ELSE
    BEGIN
        SELECT N'费项类型错误' AS Msg
        RETURN -1
    END
    RETURN 1
END
GO

CREATE PROCEDURE System_DataClear_ModifyCharge
    @ChargeDetailId bigint,
    @ChargeSum decimal(18,2) = 0,
    @Discount decimal(18,2) = 0,
    @PaidChargeSum decimal(18,2) = 0,
    @UserID bigint = 0
AS
BEGIN
    SET NOCOUNT ON
    IF NOT EXISTS (SELECT 1 FROM Wygl_Charge_CustomerChargeDetail b
                   INNER JOIN System_DataImportBatch a ON a.ID = b.ImportBatchID
                   WHERE b.ID = @ChargeDetailId AND a.IsCanceled = 0)
    BEGIN
        SELECT N'账单[' + CONVERT(nvarchar(20), @ChargeDetailId) + N']不是有效批次的导入数据' AS Msg
        RETURN -1
    END

    UPDATE Wygl_Charge_CustomerChargeDetail
    SET ChargeSum = @ChargeSum, Discount = @Discount, PaidChargeSum = @PaidChargeSum
    WHERE ID = @ChargeDetailId

    INSERT INTO System_OperationLog (UserID, Summary, OperatorDate, BusinessID, IP)
    VALUES (@UserID, N'数据清理：修改导入账单', GETDATE(), @ChargeDetailId, '')
    RETURN 1
END
GO

-- @OperatorDate 'yyyy-mm-dd', empty to keep the date; AfterBalance follows
-- BeforeBalance + OccurBalance.
CREATE PROCEDURE System_DataClear_ModifyPreCharge
    @PreChargeDetailId bigint,
    @OccurBalance decimal(18,2) = 0,
    @OperatorDate varchar(10) = '',
    @UserID bigint = 0
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @date datetime

    IF NOT EXISTS (SELECT 1 FROM Wygl_Charge_PrePaymentDetail b
                   INNER JOIN System_DataImportBatch a ON a.ID = b.ImportBatchID
                   WHERE b.ID = @PreChargeDetailId AND a.IsCanceled = 0)
    BEGIN
        SELECT N'预存记录[' + CONVERT(nvarchar(20), @PreChargeDetailId) + N']不是有效批次的导入数据' AS Msg
        RETURN -1
    END
    IF LTRIM(RTRIM(ISNULL(@OperatorDate, ''))) <> ''
    BEGIN
        BEGIN TRY
            SET @date = CONVERT(datetime, @OperatorDate)
        END TRY
        BEGIN CATCH
            SELECT N'日期格式错误：' + @OperatorDate AS Msg
            RETURN -2
        END CATCH
    END

    UPDATE Wygl_Charge_PrePaymentDetail
    SET OccurBalance = @OccurBalance,
        AfterBalance = ISNULL(BeforeBalance, 0) + @OccurBalance,
        OperatorDate = ISNULL(@date, OperatorDate)
    WHERE ID = @PreChargeDetailId

    INSERT INTO System_OperationLog (UserID, Summary, OperatorDate, BusinessID, IP)
    VALUES (@UserID, N'数据清理：修改导入预存记录', GETDATE(), @PreChargeDetailId, '')
    RETURN 1
END
GO

-- @ChargeDetailIds: IDs separated by commas. All or none are deleted.
CREATE PROCEDURE System_DataClear_DeleteCharge
    @ChargeDetailIds varchar(max) = '',
    @UserID bigint = 0
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @Ids TABLE (ID bigint)
    DECLARE @list varchar(max), @item varchar(100), @pos int, @bad bigint

    SET @list = ISNULL(@ChargeDetailIds, '') + ','
    BEGIN TRY
        WHILE CHARINDEX(',', @list) > 0
        BEGIN
            SET @pos = CHARINDEX(',', @list)
            SET @item = LTRIM(RTRIM(LEFT(@list, @pos - 1)))
            SET @list = SUBSTRING(@list, @pos + 1, LEN(@list))
            IF @item <> '' INSERT INTO @Ids (ID) VALUES (CONVERT(bigint, @item))
        END
    END TRY
    BEGIN CATCH
        SELECT N'账单编号格式错误' AS Msg
        RETURN -1
    END CATCH
    IF NOT EXISTS (SELECT 1 FROM @Ids)
    BEGIN
        SELECT N'请选择要删除的账单' AS Msg
        RETURN -1
    END

    SELECT TOP 1 @bad = i.ID FROM @Ids i
    WHERE NOT EXISTS (SELECT 1 FROM Wygl_Charge_CustomerChargeDetail b
                      INNER JOIN System_DataImportBatch a ON a.ID = b.ImportBatchID
                      WHERE b.ID = i.ID AND a.IsCanceled = 0)
    IF @bad IS NOT NULL
    BEGIN
        SELECT N'账单[' + CONVERT(nvarchar(20), @bad) + N']不是有效批次的导入数据' AS Msg
        RETURN -2
    END

    BEGIN TRY
        BEGIN TRANSACTION
        DELETE FROM Wygl_Charge_CustomerChargeDetail WHERE ID IN (SELECT ID FROM @Ids)
        INSERT INTO System_OperationLog (UserID, Summary, OperatorDate, BusinessID, IP)
        SELECT @UserID, N'数据清理：删除导入账单', GETDATE(), ID, '' FROM @Ids
        COMMIT TRANSACTION
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION
        SELECT N'删除账单失败：' + ERROR_MESSAGE() AS Msg
        RETURN -3
    END CATCH
    RETURN 1
END
GO

-- @PreChargeDetailIds: IDs separated by commas. All or none are deleted.
CREATE PROCEDURE System_DataClear_DeletePreCharge
    @PreChargeDetailIds varchar(max) = '',
    @UserID bigint = 0
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @Ids TABLE (ID bigint)
    DECLARE @list varchar(max), @item varchar(100), @pos int, @bad bigint

    SET @list = ISNULL(@PreChargeDetailIds, '') + ','
    BEGIN TRY
        WHILE CHARINDEX(',', @list) > 0
        BEGIN
            SET @pos = CHARINDEX(',', @list)
            SET @item = LTRIM(RTRIM(LEFT(@list, @pos - 1)))
            SET @list = SUBSTRING(@list, @pos + 1, LEN(@list))
            IF @item <> '' INSERT INTO @Ids (ID) VALUES (CONVERT(bigint, @item))
        END
    END TRY
    BEGIN CATCH
        SELECT N'预存记录编号格式错误' AS Msg
        RETURN -1
    END CATCH
    IF NOT EXISTS (SELECT 1 FROM @Ids)
    BEGIN
        SELECT N'请选择要删除的预存记录' AS Msg
        RETURN -1
    END

    SELECT TOP 1 @bad = i.ID FROM @Ids i
    WHERE NOT EXISTS (SELECT 1 FROM Wygl_Charge_PrePaymentDetail b
                      INNER JOIN System_DataImportBatch a ON a.ID = b.ImportBatchID
                      WHERE b.ID = i.ID AND a.IsCanceled = 0)
    IF @bad IS NOT NULL
    BEGIN
        SELECT N'预存记录[' + CONVERT(nvarchar(20), @bad) + N']不是有效批次的导入数据' AS Msg
        RETURN -2
    END

    BEGIN TRY
        BEGIN TRANSACTION
        DELETE FROM Wygl_Charge_PrePaymentDetail WHERE ID IN (SELECT ID FROM @Ids)
        INSERT INTO System_OperationLog (UserID, Summary, OperatorDate, BusinessID, IP)
        SELECT @UserID, N'数据清理：删除导入预存记录', GETDATE(), ID, '' FROM @Ids
        COMMIT TRANSACTION
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION
        SELECT N'删除预存记录失败：' + ERROR_MESSAGE() AS Msg
        RETURN -3
    END CATCH
    RETURN 1
END
GO

-- =====================================================================================
-- Import batches (SystemDataImport)
-- =====================================================================================

-- Adds a batch and returns its ID; -1 when a live batch has that name.
CREATE PROCEDURE System_DataImport_AddInfo
    @BatchName nvarchar(500) = N'',
    @ExcelName nvarchar(500) = N'',
    @FileSize int = 0,
    @FileMD5 varchar(50) = '',
    @ImportType int = 0,
    @OperUserID bigint = 0
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @newID int

    SET @BatchName = LTRIM(RTRIM(ISNULL(@BatchName, N'')))
    IF @BatchName = N''
    BEGIN
        SELECT N'批次名称不能为空' AS Msg
        RETURN -2
    END
    IF EXISTS (SELECT 1 FROM System_DataImportBatch WHERE BatchName = @BatchName AND IsCanceled = 0)
    BEGIN
        SELECT N'批次名称[' + @BatchName + N']已经存在' AS Msg
        RETURN -1
    END

    INSERT INTO System_DataImportBatch (BatchName, ExcelName, FileSize, FileMD5, ImportType, OperUserID, OperDate, IsCanceled)
    VALUES (@BatchName, @ExcelName, @FileSize, @FileMD5, @ImportType, @OperUserID, GETDATE(), 0)
    SET @newID = SCOPE_IDENTITY()
    RETURN @newID
END
GO

-- Records the check of the batch's file: one System_DataImportCheck row per batch,
-- IsSuccess 1 when nothing failed.
CREATE PROCEDURE System_DataImport_UpdateInfo
    @BatchID bigint,
    @BatchName nvarchar(500) = N'',
    @ExcelName nvarchar(500) = N'',
    @FailCount int = 0,
    @OperUserID bigint = 0
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @success int

    IF NOT EXISTS (SELECT 1 FROM System_DataImportBatch WHERE ID = @BatchID)
    BEGIN
        SELECT N'导入批次[' + CONVERT(nvarchar(20), @BatchID) + N']不存在' AS Msg
        RETURN -1
    END
    SET @success = CASE WHEN ISNULL(@FailCount, 0) <= 0 THEN 1 ELSE 0 END

    IF EXISTS (SELECT 1 FROM System_DataImportCheck WHERE BatchID = @BatchID)
        UPDATE System_DataImportCheck
        SET ExcelName = @ExcelName, FailCount = ISNULL(@FailCount, 0), IsSuccess = @success
        WHERE BatchID = @BatchID
    ELSE
        INSERT INTO System_DataImportCheck (BatchID, ExcelName, FailCount, IsSuccess, IsImport)
        VALUES (@BatchID, @ExcelName, ISNULL(@FailCount, 0), @success, 0)
    RETURN 1
END
GO

-- Cancels the batches of @BatchIDS (IDs separated by commas) and deletes the charge
-- details and prepayments imported under them. All or none.
CREATE PROCEDURE System_DataImport_ClearBatch
    @BatchIDS varchar(max) = '',
    @ImportType int = 3,
    @OperUserID bigint = 0
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @Ids TABLE (ID bigint)
    DECLARE @list varchar(max), @item varchar(100), @pos int, @bad bigint

    SET @list = ISNULL(@BatchIDS, '') + ','
    BEGIN TRY
        WHILE CHARINDEX(',', @list) > 0
        BEGIN
            SET @pos = CHARINDEX(',', @list)
            SET @item = LTRIM(RTRIM(LEFT(@list, @pos - 1)))
            SET @list = SUBSTRING(@list, @pos + 1, LEN(@list))
            IF @item <> '' INSERT INTO @Ids (ID) VALUES (CONVERT(bigint, @item))
        END
    END TRY
    BEGIN CATCH
        SELECT N'批次编号格式错误' AS Msg
        RETURN -1
    END CATCH
    IF NOT EXISTS (SELECT 1 FROM @Ids)
    BEGIN
        SELECT N'请选择要清除的批次' AS Msg
        RETURN -1
    END

    SELECT TOP 1 @bad = i.ID FROM @Ids i
    WHERE NOT EXISTS (SELECT 1 FROM System_DataImportBatch b WHERE b.ID = i.ID)
    IF @bad IS NOT NULL
    BEGIN
        SELECT N'导入批次[' + CONVERT(nvarchar(20), @bad) + N']不存在' AS Msg
        RETURN -2
    END

    BEGIN TRY
        BEGIN TRANSACTION
        DELETE FROM Wygl_Charge_CustomerChargeDetail WHERE ImportBatchID IN (SELECT ID FROM @Ids)
        DELETE FROM Wygl_Charge_PrePaymentDetail WHERE ImportBatchID IN (SELECT ID FROM @Ids)
        UPDATE System_DataImportCheck SET IsImport = 0 WHERE BatchID IN (SELECT ID FROM @Ids)
        UPDATE System_DataImportBatch SET IsCanceled = 1 WHERE ID IN (SELECT ID FROM @Ids)
        INSERT INTO System_OperationLog (UserID, Summary, OperatorDate, BusinessID, IP)
        SELECT @OperUserID, N'清除导入批次（类型' + CONVERT(nvarchar(10), ISNULL(@ImportType, 0)) + N'）', GETDATE(), ID, ''
        FROM @Ids
        COMMIT TRANSACTION
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION
        SELECT N'清除批次失败：' + ERROR_MESSAGE() AS Msg
        RETURN -3
    END CATCH
    RETURN 1
END
GO

-- The live batches with their check rows, each filter applied when given:
-- @BatchName, @ExcelName: part of the name; @PreinctIds: precinct IDs separated by
-- commas; @IsCheck ('1' checked, '0' not), @IsSuccess, @IsImport: '1' or '0';
-- @DataFlag above 0: the ImportType; dates 'yyyy-mm-dd', both ends included.
CREATE PROCEDURE System_DataImport_QueryBatch
    @BatchName nvarchar(500) = NULL,
    @ExcelName nvarchar(500) = NULL,
    @PreinctIds varchar(500) = NULL,
    @IsCheck varchar(20) = NULL,
    @IsSuccess varchar(20) = NULL,
    @IsImport varchar(20) = NULL,
    @DataFlag int = NULL,
    @BeginOperDate varchar(10) = NULL,
    @EndOperDate varchar(10) = NULL,
    @BeginImportDate varchar(10) = NULL,
    @EndImportDate varchar(10) = NULL,
    @OperUserID bigint = NULL
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @Precincts TABLE (ID bigint)
    DECLARE @list varchar(max), @item varchar(100), @pos int, @byPrecinct int
    DECLARE @operFrom datetime, @operTo datetime, @importFrom datetime, @importTo datetime

    SET @BatchName = LTRIM(RTRIM(ISNULL(@BatchName, N'')))
    SET @ExcelName = LTRIM(RTRIM(ISNULL(@ExcelName, N'')))
    SET @IsCheck = LTRIM(RTRIM(ISNULL(@IsCheck, '')))
    SET @IsSuccess = LTRIM(RTRIM(ISNULL(@IsSuccess, '')))
    SET @IsImport = LTRIM(RTRIM(ISNULL(@IsImport, '')))
    SET @DataFlag = ISNULL(@DataFlag, 0)
    SET @byPrecinct = 0
    SET @list = ISNULL(@PreinctIds, '') + ','
    BEGIN TRY
        WHILE CHARINDEX(',', @list) > 0
        BEGIN
            SET @pos = CHARINDEX(',', @list)
            SET @item = LTRIM(RTRIM(LEFT(@list, @pos - 1)))
            SET @list = SUBSTRING(@list, @pos + 1, LEN(@list))
            IF @item <> ''
            BEGIN
                INSERT INTO @Precincts (ID) VALUES (CONVERT(bigint, @item))
                SET @byPrecinct = 1
            END
        END
        IF LTRIM(RTRIM(ISNULL(@BeginOperDate, ''))) <> '' SET @operFrom = CONVERT(datetime, @BeginOperDate)
        IF LTRIM(RTRIM(ISNULL(@EndOperDate, ''))) <> '' SET @operTo = DATEADD(day, 1, CONVERT(datetime, @EndOperDate))
        IF LTRIM(RTRIM(ISNULL(@BeginImportDate, ''))) <> '' SET @importFrom = CONVERT(datetime, @BeginImportDate)
        IF LTRIM(RTRIM(ISNULL(@EndImportDate, ''))) <> '' SET @importTo = DATEADD(day, 1, CONVERT(datetime, @EndImportDate))
    END TRY
    BEGIN CATCH
        RETURN -1
    END CATCH

    SELECT a.ID, a.BatchName, a.ExcelName, a.FileSize, a.FileMD5, a.ImportType, a.PrecinctID,
           a.OperUserID, u.UserName AS OperUserName, a.OperDate,
           CASE WHEN b.ID IS NULL THEN 0 ELSE 1 END AS IsCheck,
           b.ID AS CheckID, b.ExcelName AS CheckExcelName, b.FailCount,
           ISNULL(b.IsSuccess, 0) AS IsSuccess, ISNULL(b.IsImport, 0) AS IsImport, b.LastImportDate
    FROM System_DataImportBatch a
    LEFT JOIN System_DataImportCheck b ON b.BatchID = a.ID
    LEFT JOIN System_Users u ON u.UserID = a.OperUserID
    WHERE a.IsCanceled = 0
      AND (@BatchName = N'' OR a.BatchName LIKE N'%' + @BatchName + N'%')
      AND (@ExcelName = N'' OR a.ExcelName LIKE N'%' + @ExcelName + N'%')
      AND (@byPrecinct = 0 OR a.PrecinctID IN (SELECT ID FROM @Precincts))
      AND (@IsCheck NOT IN ('0', '1') OR (@IsCheck = '1' AND b.ID IS NOT NULL) OR (@IsCheck = '0' AND b.ID IS NULL))
      AND (@IsSuccess NOT IN ('0', '1') OR CONVERT(varchar(10), ISNULL(b.IsSuccess, 0)) = @IsSuccess)
      AND (@IsImport NOT IN ('0', '1') OR CONVERT(varchar(10), ISNULL(b.IsImport, 0)) = @IsImport)
      AND (@DataFlag <= 0 OR a.ImportType = @DataFlag)
      AND (@operFrom IS NULL OR a.OperDate >= @operFrom)
      AND (@operTo IS NULL OR a.OperDate < @operTo)
      AND (@importFrom IS NULL OR b.LastImportDate >= @importFrom)
      AND (@importTo IS NULL OR b.LastImportDate < @importTo)
    ORDER BY a.ID DESC
    RETURN 1
END
GO

-- =====================================================================================
-- Data sync between the main database and the branches (DBDataSync).
-- DBDataSync copies a table T of the sending database into T_Temp on the receiving one
-- (SELECT * INTO T_Temp FROM T WHERE 1=0, then SqlBulkCopy keeping the identities), then
-- runs one of these procedures there. Each merges the _Temp tables into their tables in
-- one transaction: the rows of T_Temp replace the rows of T with the same key. A failure
-- rolls the whole merge back and is written, with its reason, to System_OperationLog
-- (code -1).
-- =====================================================================================

-- Internal: the rows of @TableName_Temp, if that table exists, replace the rows of
-- @TableName that have the same @KeyColumns (names separated by commas); @ColumnList:
-- all the columns of the table; @HasIdentity 1: the key is an IDENTITY column. The
-- names come from the procedures below, fixed in their text.
CREATE PROCEDURE System_DataSync_ReplaceFromTemp
    @TableName varchar(100),
    @KeyColumns varchar(200),
    @ColumnList varchar(2000),
    @HasIdentity int = 1
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @temp varchar(110), @keys varchar(210), @key varchar(100), @pos int
    DECLARE @match nvarchar(2000), @run nvarchar(max)

    IF CHARINDEX(']', @TableName + @KeyColumns + @ColumnList) > 0
       OR CHARINDEX('''', @TableName + @KeyColumns + @ColumnList) > 0
        RETURN -1
    SET @temp = @TableName + '_Temp'
    SET @match = N''
    SET @keys = @KeyColumns + ','
    WHILE CHARINDEX(',', @keys) > 0
    BEGIN
        SET @pos = CHARINDEX(',', @keys)
        SET @key = LTRIM(RTRIM(LEFT(@keys, @pos - 1)))
        SET @keys = SUBSTRING(@keys, @pos + 1, LEN(@keys))
        IF @key <> ''
            SET @match = @match + CASE WHEN @match = N'' THEN N'' ELSE N' AND ' END
                       + N'S.[' + @key + N'] = [' + @TableName + N'].[' + @key + N']'
    END

    SET @run = N'IF EXISTS (SELECT * FROM dbo.sysobjects WHERE id = object_id(N''[dbo].[' + @temp + N']'')'
             + N' AND OBJECTPROPERTY(id, N''IsUserTable'') = 1) BEGIN'
             + N' DELETE FROM [' + @TableName + N'] WHERE EXISTS (SELECT 1 FROM [' + @temp + N'] S WHERE ' + @match + N');'
             + CASE WHEN @HasIdentity = 1 THEN N' SET IDENTITY_INSERT [' + @TableName + N'] ON;' ELSE N'' END
             + N' INSERT INTO [' + @TableName + N'] (' + @ColumnList + N') SELECT ' + @ColumnList + N' FROM [' + @temp + N'];'
             + CASE WHEN @HasIdentity = 1 THEN N' SET IDENTITY_INSERT [' + @TableName + N'] OFF;' ELSE N'' END
             + N' END'
    EXEC (@run)
    RETURN 1
END
GO

-- On a branch: the system data pushed from the main database. @TableIDs: the IDs of
-- DBDataSync.MainDataBak separated by commas, '0' for all of them but -9999 and -10000.
-- SystemDataLastSyncDateTime, from which the next user delta is read, moves on when
-- the users (1020) were among them.
CREATE PROCEDURE System_DataSyncFromMainServerByWeb
    @TableIDs nvarchar(max) = N'0',
    @UserID bigint = 0
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @ids nvarchar(max), @all int

    SET @ids = N',' + REPLACE(ISNULL(@TableIDs, N''), N' ', N'') + N','
    SET @all = CASE WHEN @ids = N',0,' THEN 1 ELSE 0 END

    BEGIN TRY
        BEGIN TRANSACTION
        IF @all = 1 OR CHARINDEX(N',1010,', @ids) > 0
            EXEC System_DataSync_ReplaceFromTemp @TableName = 'System_Department', @KeyColumns = 'ID', @ColumnList = 'ID,DepartmentName', @HasIdentity = 1
        IF @all = 1 OR CHARINDEX(N',1020,', @ids) > 0
            EXEC System_DataSync_ReplaceFromTemp @TableName = 'System_Users', @KeyColumns = 'UserID', @ColumnList = 'UserID,UserName,Account,PostTitle,IsCallCenter,LastUpdateDateTime', @HasIdentity = 1
        IF @all = 1 OR CHARINDEX(N',1030,', @ids) > 0
            EXEC System_DataSync_ReplaceFromTemp @TableName = 'System_UserDepartment', @KeyColumns = 'ID', @ColumnList = 'ID,UserID,DepartmentID', @HasIdentity = 1
        IF @all = 1 OR CHARINDEX(N',1040,', @ids) > 0
            EXEC System_DataSync_ReplaceFromTemp @TableName = 'System_UserPermission', @KeyColumns = 'UserID', @ColumnList = 'UserID,DBAccessID', @HasIdentity = 0
        IF @all = 1 OR CHARINDEX(N',1050,', @ids) > 0
            EXEC System_DataSync_ReplaceFromTemp @TableName = 'System_Menu', @KeyColumns = 'ID', @ColumnList = 'ID,MenuID,FatherMenuID', @HasIdentity = 1
        IF @all = 1 OR CHARINDEX(N',2010,', @ids) > 0
            EXEC System_DataSync_ReplaceFromTemp @TableName = 'System_Roles', @KeyColumns = 'ID', @ColumnList = 'ID,RoleName', @HasIdentity = 1
        IF @all = 1 OR CHARINDEX(N',2020,', @ids) > 0
            EXEC System_DataSync_ReplaceFromTemp @TableName = 'System_RoleUser', @KeyColumns = 'RoleID,UserID', @ColumnList = 'RoleID,UserID', @HasIdentity = 0
        IF @all = 1 OR CHARINDEX(N',2030,', @ids) > 0
            EXEC System_DataSync_ReplaceFromTemp @TableName = 'System_RoleRight', @KeyColumns = 'RoleID,MenuID', @ColumnList = 'RoleID,MenuID,MenuRight', @HasIdentity = 0
        IF @all = 1 OR CHARINDEX(N',2040,', @ids) > 0
            EXEC System_DataSync_ReplaceFromTemp @TableName = 'System_RoleDesk', @KeyColumns = 'ID', @ColumnList = 'ID,RoleID', @HasIdentity = 1
        IF @all = 1 OR CHARINDEX(N',2050,', @ids) > 0
            EXEC System_DataSync_ReplaceFromTemp @TableName = 'System_RoleSpecialTypeName', @KeyColumns = 'ID', @ColumnList = 'ID,TypeName', @HasIdentity = 1
        IF @all = 1 OR CHARINDEX(N',2060,', @ids) > 0
            EXEC System_DataSync_ReplaceFromTemp @TableName = 'System_RoleSpecialValue', @KeyColumns = 'ID', @ColumnList = 'ID,SpecialValue', @HasIdentity = 1
        IF @all = 1 OR CHARINDEX(N',2070,', @ids) > 0
            EXEC System_DataSync_ReplaceFromTemp @TableName = 'System_RoleChargeItem', @KeyColumns = 'ID', @ColumnList = 'ID,RoleID,ChargeItemID', @HasIdentity = 1
        IF @all = 1 OR CHARINDEX(N',2080,', @ids) > 0
            EXEC System_DataSync_ReplaceFromTemp @TableName = 'System_UserRoleRight', @KeyColumns = 'ID', @ColumnList = 'ID,UserID,MenuID,MenuRight', @HasIdentity = 1
        IF @all = 1 OR CHARINDEX(N',3010,', @ids) > 0
            EXEC System_DataSync_ReplaceFromTemp @TableName = 'UI_Page', @KeyColumns = 'ID', @ColumnList = 'ID,PageName', @HasIdentity = 1
        IF @all = 1 OR CHARINDEX(N',3020,', @ids) > 0
            EXEC System_DataSync_ReplaceFromTemp @TableName = 'UI_Controls', @KeyColumns = 'ID', @ColumnList = 'ID,PageID,ControlName', @HasIdentity = 1
        IF @all = 1 OR CHARINDEX(N',3030,', @ids) > 0
            EXEC System_DataSync_ReplaceFromTemp @TableName = 'UI_ControlProperty', @KeyColumns = 'ID', @ColumnList = 'ID,ControlID,PropertyName', @HasIdentity = 1
        IF @all = 1 OR CHARINDEX(N',3040,', @ids) > 0
            EXEC System_DataSync_ReplaceFromTemp @TableName = 'UI_ControlRoleRights', @KeyColumns = 'ID', @ColumnList = 'ID,ControlID,RoleID', @HasIdentity = 1
        IF @all = 1 OR CHARINDEX(N',9010,', @ids) > 0
            EXEC System_DataSync_ReplaceFromTemp @TableName = 'Wygl_Charge_ChargeItem', @KeyColumns = 'ID', @ColumnList = 'ID,ChargeItemName', @HasIdentity = 1
        IF @all = 1 OR CHARINDEX(N',9030,', @ids) > 0
            EXEC System_DataSync_ReplaceFromTemp @TableName = 'SR_ServiceType', @KeyColumns = 'ID', @ColumnList = 'ID,ServiceTypeName', @HasIdentity = 1
        IF @all = 1 OR CHARINDEX(N',9040,', @ids) > 0
            EXEC System_DataSync_ReplaceFromTemp @TableName = 'SH_MaterialClass', @KeyColumns = 'ID', @ColumnList = 'ID,ClassName', @HasIdentity = 1
        IF CHARINDEX(N',-9999,', @ids) > 0
            EXEC System_DataSync_ReplaceFromTemp @TableName = 'Wygl_System_TaxSetting', @KeyColumns = 'ID', @ColumnList = 'ID,TaxName,TaxRate', @HasIdentity = 1
        IF CHARINDEX(N',-10000,', @ids) > 0
            EXEC System_DataSync_ReplaceFromTemp @TableName = 'System_Area', @KeyColumns = 'ID', @ColumnList = 'ID,AreaName', @HasIdentity = 1

        IF @all = 1 OR CHARINDEX(N',1020,', @ids) > 0
            UPDATE System_Configs SET SystemDataLastSyncDateTime = GETDATE()
        INSERT INTO System_OperationLog (UserID, Summary, OperatorDate, BusinessID, IP)
        VALUES (@UserID, N'数据同步：从主数据库同步资料表 ' + ISNULL(@TableIDs, N''), GETDATE(), 0, '')
        COMMIT TRANSACTION
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION
        INSERT INTO System_OperationLog (UserID, Summary, OperatorDate, BusinessID, IP)
        VALUES (@UserID, N'数据同步失败，已回滚：从主数据库同步资料表 ' + ISNULL(@TableIDs, N'') + N'：' + ERROR_MESSAGE(), GETDATE(), 0, '')
        RETURN -1
    END CATCH
    RETURN 1
END
GO

-- On a branch: the tax settings pushed from the main database (DBDataSync.DataSyncOneServerTax).
CREATE PROCEDURE System_TaxSetting_DataSyncFromMainServerByWeb
    @DBID bigint = 0,
    @UserID bigint = 0
AS
BEGIN
    SET NOCOUNT ON
    BEGIN TRY
        BEGIN TRANSACTION
        EXEC System_DataSync_ReplaceFromTemp @TableName = 'Wygl_System_TaxSetting', @KeyColumns = 'ID', @ColumnList = 'ID,TaxName,TaxRate', @HasIdentity = 1
        INSERT INTO System_OperationLog (UserID, Summary, OperatorDate, BusinessID, IP)
        VALUES (@UserID, N'数据同步：从主数据库同步税费设置', GETDATE(), @DBID, '')
        COMMIT TRANSACTION
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION
        INSERT INTO System_OperationLog (UserID, Summary, OperatorDate, BusinessID, IP)
        VALUES (@UserID, N'数据同步失败，已回滚：从主数据库同步税费设置：' + ERROR_MESSAGE(), GETDATE(), @DBID, '')
        RETURN -1
    END CATCH
    RETURN 1
END
GO

-- On a branch: the countries and cities pushed from the main database
-- (DBDataSync.DataSyncOneServerNationalCity).
CREATE PROCEDURE System_NationalCity_DataSyncFromMainServerByWeb
    @DBID bigint = 0,
    @UserID bigint = 0
AS
BEGIN
    SET NOCOUNT ON
    BEGIN TRY
        BEGIN TRANSACTION
        EXEC System_DataSync_ReplaceFromTemp @TableName = 'System_Area', @KeyColumns = 'ID', @ColumnList = 'ID,AreaName', @HasIdentity = 1
        INSERT INTO System_OperationLog (UserID, Summary, OperatorDate, BusinessID, IP)
        VALUES (@UserID, N'数据同步：从主数据库同步国家城市', GETDATE(), @DBID, '')
        COMMIT TRANSACTION
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION
        INSERT INTO System_OperationLog (UserID, Summary, OperatorDate, BusinessID, IP)
        VALUES (@UserID, N'数据同步失败，已回滚：从主数据库同步国家城市：' + ERROR_MESSAGE(), GETDATE(), @DBID, '')
        RETURN -1
    END CATCH
    RETURN 1
END
GO

-- On the main database: one precinct pulled from branch @DBID (rooms, houses, precinct,
-- sub-precinct config). @IsWappay 1: only the sub-precinct (payment) config.
CREATE PROCEDURE System_PrecinctDataSyncFromSubServerByWeb
    @DBID nvarchar(max) = N'0',
    @PrecinctID bigint = 0,
    @UserID bigint = 0,
    @IsWappay bigint = 0
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @what nvarchar(200)

    SET @what = N'数据库编号' + ISNULL(@DBID, N'') + N'：同步房产' + CONVERT(nvarchar(20), ISNULL(@PrecinctID, 0))
              + CASE WHEN ISNULL(@IsWappay, 0) = 1 THEN N'（支付配置）' ELSE N'' END
    BEGIN TRY
        BEGIN TRANSACTION
        IF ISNULL(@IsWappay, 0) <> 1
        BEGIN
            EXEC System_DataSync_ReplaceFromTemp @TableName = 'CRM_RoomInfo', @KeyColumns = 'ID', @ColumnList = 'ID,PrecinctID', @HasIdentity = 1
            EXEC System_DataSync_ReplaceFromTemp @TableName = 'CRM_HouseInfo', @KeyColumns = 'ID', @ColumnList = 'ID,ParentID,AncestorID,HouseName,OrderStr,ResKind,IsDelete,IsStop', @HasIdentity = 1
            EXEC System_DataSync_ReplaceFromTemp @TableName = 'Wygl_Res_Precinct', @KeyColumns = 'ID', @ColumnList = 'ID,HouseID', @HasIdentity = 1
        END
        EXEC System_DataSync_ReplaceFromTemp @TableName = 'Wygl_System_SubPrecinctConfig', @KeyColumns = 'ID', @ColumnList = 'ID,PrecinctID,PrecinctShortName,SubConnConfigID', @HasIdentity = 1
        INSERT INTO System_OperationLog (UserID, Summary, OperatorDate, BusinessID, IP)
        VALUES (@UserID, @what, GETDATE(), @PrecinctID, '')
        COMMIT TRANSACTION
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION
        INSERT INTO System_OperationLog (UserID, Summary, OperatorDate, BusinessID, IP)
        VALUES (@UserID, @what + N'失败，已回滚：' + ERROR_MESSAGE(), GETDATE(), @PrecinctID, '')
        RETURN -1
    END CATCH
    RETURN 1
END
GO

-- On the main database: the customers of one precinct pulled from branch @DBID.
CREATE PROCEDURE System_CustomerDataSyncFromSubServerByWeb
    @DBID nvarchar(max) = N'0',
    @UserID bigint = 0,
    @PrecinctID bigint = 0
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @what nvarchar(200)

    SET @what = N'数据库编号' + ISNULL(@DBID, N'') + N'：同步房产' + CONVERT(nvarchar(20), ISNULL(@PrecinctID, 0)) + N'的客户'
    BEGIN TRY
        BEGIN TRANSACTION
        EXEC System_DataSync_ReplaceFromTemp @TableName = 'Wygl_Tenement_IndividualInfo', @KeyColumns = 'ID', @ColumnList = 'ID,CustomerID', @HasIdentity = 1
        EXEC System_DataSync_ReplaceFromTemp @TableName = 'Wygl_Tenement_GroupInfo', @KeyColumns = 'ID', @ColumnList = 'ID,CustomerID', @HasIdentity = 1
        EXEC System_DataSync_ReplaceFromTemp @TableName = 'CRM_CustomerBusiness', @KeyColumns = 'ID', @ColumnList = 'ID,CustomerID', @HasIdentity = 1
        EXEC System_DataSync_ReplaceFromTemp @TableName = 'Wygl_Tenement_CustomerInfo', @KeyColumns = 'ID', @ColumnList = 'ID,CustomerID,CustomerName', @HasIdentity = 1
        EXEC System_DataSync_ReplaceFromTemp @TableName = 'Wygl_Tenement_Sales', @KeyColumns = 'ID', @ColumnList = 'ID,HouseID,CustomerID,TenementStatus', @HasIdentity = 1
        EXEC System_DataSync_ReplaceFromTemp @TableName = 'Wygl_Tenement_RentMaster', @KeyColumns = 'ID', @ColumnList = 'ID,HouseID,RentCustomerID,IsCeased', @HasIdentity = 1
        INSERT INTO System_OperationLog (UserID, Summary, OperatorDate, BusinessID, IP)
        VALUES (@UserID, @what, GETDATE(), @PrecinctID, '')
        COMMIT TRANSACTION
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION
        INSERT INTO System_OperationLog (UserID, Summary, OperatorDate, BusinessID, IP)
        VALUES (@UserID, @what + N'失败，已回滚：' + ERROR_MESSAGE(), GETDATE(), @PrecinctID, '')
        RETURN -1
    END CATCH
    RETURN 1
END
GO

-- On the main database and on each branch: every call-centre operator
-- (System_Users.IsCallCenter 1) gets the rights to every live precinct (CRM_HouseInfo
-- ResKind 1, not deleted, not stopped) in CRM_OperatorHouse; rights held stay as they are.
CREATE PROCEDURE System_CallCenterDataSyncFromSubServerByWeb
    @DBID nvarchar(max) = N'0',
    @UserID bigint = 0
AS
BEGIN
    SET NOCOUNT ON
    INSERT INTO CRM_OperatorHouse (OperatorCode, HouseID, AncestorID)
    SELECT u.UserID, h.ID, h.AncestorID
    FROM System_Users u
    INNER JOIN CRM_HouseInfo h ON h.ResKind = 1
    WHERE u.IsCallCenter = 1
      AND ISNULL(h.IsDelete, 0) = 0
      AND ISNULL(h.IsStop, 0) = 0
      AND NOT EXISTS (SELECT 1 FROM CRM_OperatorHouse x WHERE x.OperatorCode = u.UserID AND x.HouseID = h.ID)
    RETURN 1
END
GO

-- On a branch: the inspection run from the main database (DBDataSync.DataSync_InspectDoWarn),
-- written to System_OperationLog with this branch's sync state. The password is not kept.
CREATE PROCEDURE System_DataSync_InspectDoWarn
    @ServerName varchar(2000) = '',
    @DataSource nvarchar(4000) = N'',
    @DataBase nvarchar(200) = N'',
    @UserName varchar(200) = '',
    @Password varchar(200) = '',
    @UserID bigint = 0
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @state varchar(20), @lastSync datetime

    SELECT TOP 1 @state = DataSyncState, @lastSync = SystemDataLastSyncDateTime FROM System_Configs
    INSERT INTO System_OperationLog (UserID, Summary, OperatorDate, BusinessID, IP)
    VALUES (@UserID,
            N'数据巡检：' + ISNULL(@ServerName, '') + N'（' + ISNULL(@DataSource, N'') + N'/' + ISNULL(@DataBase, N'')
            + N'，账号' + ISNULL(@UserName, '') + N'），同步状态' + ISNULL(@state, 'Stoped')
            + N'，最后同步时间' + ISNULL(CONVERT(varchar(20), @lastSync, 120), N'无'),
            GETDATE(), 0, '')
    RETURN 1
END
GO
