-- Run by IDServer.GenerateDatabaseStructure through string.Format: {0} and {1} are the table's schema and name.
-- One row per token; nextid is the next ID to hand out.
IF OBJECT_ID(N'[{0}].[{1}]', N'U') IS NULL
    CREATE TABLE [{0}].[{1}] (
        token varchar(255) NOT NULL PRIMARY KEY,
        nextid bigint NOT NULL
    );
