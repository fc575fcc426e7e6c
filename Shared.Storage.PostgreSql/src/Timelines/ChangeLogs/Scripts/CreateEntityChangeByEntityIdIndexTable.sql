create table {TableName} (
    EntityId integer not null primary key,
    CurrentChangeSequence integer not null,
    CurrentChangeType integer not null
);
