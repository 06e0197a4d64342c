-- The Paygate database: the tables and columns that the program reads.
CREATE TABLE customer (
    paygateId uniqueidentifier NOT NULL PRIMARY KEY,
    name nvarchar(100) NOT NULL
);
