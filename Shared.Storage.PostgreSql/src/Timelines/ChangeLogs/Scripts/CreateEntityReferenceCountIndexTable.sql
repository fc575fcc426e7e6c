create table {TableName} (
    EntityId integer not null primary key,
    ReferenceCount integer not null
);
