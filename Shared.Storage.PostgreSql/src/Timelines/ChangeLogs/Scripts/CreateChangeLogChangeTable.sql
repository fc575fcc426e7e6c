create table {TableName} (
    LastSequence integer not null primary key,
    ContentId integer not null
);
