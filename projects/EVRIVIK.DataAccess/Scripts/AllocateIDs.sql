-- Run by IDServer.GenerateDatabaseStructure through string.Format: {0} and {1} are the procedure's schema
-- and name, {2} and {3} the IDServer table's. [{1}] reserves @qty IDs for @token and returns the first in
-- @firstID; [{1}_Scalar] returns it as a single value (IDServer.AllocateIDsUsingProc).
IF OBJECT_ID(N'[{0}].[{1}_Scalar]', N'P') IS NOT NULL DROP PROCEDURE [{0}].[{1}_Scalar];
IF OBJECT_ID(N'[{0}].[{1}]', N'P') IS NOT NULL DROP PROCEDURE [{0}].[{1}];
GO
CREATE PROCEDURE [{0}].[{1}]
    @token varchar(255),
    @qty bigint,
    @firstID bigint OUTPUT,
    @safeTransaction bit = 1
AS
BEGIN
    SET NOCOUNT ON;
    IF @safeTransaction = 1 BEGIN TRANSACTION;
    -- A token with no row yet starts at 1, as IDServer.AllocateIDs does with its default seed.
    UPDATE [{2}].[{3}] WITH (UPDLOCK, HOLDLOCK)
        SET @firstID = nextid, nextid = nextid + @qty
        WHERE token = @token;
    IF @@ROWCOUNT = 0
    BEGIN
        SET @firstID = 1;
        INSERT INTO [{2}].[{3}] (token, nextid) VALUES (@token, 1 + @qty);
    END
    IF @safeTransaction = 1 COMMIT TRANSACTION;
END
GO
CREATE PROCEDURE [{0}].[{1}_Scalar]
    @token varchar(255),
    @qty bigint,
    @safeTransaction bit = 1
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @firstID bigint;
    EXEC [{0}].[{1}] @token, @qty, @firstID OUTPUT, @safeTransaction;
    SELECT @firstID;
END
GO
