create table {TableName} (
    EntityId int not null primary key,
    ReferenceCount int not null
);
