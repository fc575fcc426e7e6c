create table {TableName} (
    EntityId integer not null primary key,
    Sequence integer not null
);
