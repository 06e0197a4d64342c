-- The PgBacs database: the tables and columns that the program reads and writes.
CREATE TABLE SubmissionData (
    Id uniqueidentifier NOT NULL,
    IsPaymentLine bit NOT NULL,
    SortOrder int NOT NULL,
    data nvarchar(max) NULL,
    LineLength int NULL
);

CREATE TABLE IntelligibleSummary (
    PaymentId uniqueidentifier NOT NULL,
    PaygateId uniqueidentifier NOT NULL,
    ProcessingDate datetime NULL
);

CREATE TABLE PrepedSubs (
    Id uniqueidentifier NOT NULL,
    GroupId uniqueidentifier NULL
);

CREATE TABLE SubmissionDataLookup (
    SubmissionDataLookupId uniqueidentifier NOT NULL PRIMARY KEY,
    PaygateId uniqueidentifier NOT NULL,
    PaymentId uniqueidentifier NOT NULL,
    SortCode nvarchar(6) NULL,
    AccountNumber nvarchar(8) NULL,
    AccountName nvarchar(18) NULL,
    OriginatingSortCode nvarchar(6) NULL,
    OriginatingAccountNumber nvarchar(8) NULL,
    Reference nvarchar(18) NULL,
    GroupId uniqueidentifier NULL,
    TransactionCode nvarchar(2) NULL,
    Amount float NULL,
    ProcessingDate datetime NULL
);
