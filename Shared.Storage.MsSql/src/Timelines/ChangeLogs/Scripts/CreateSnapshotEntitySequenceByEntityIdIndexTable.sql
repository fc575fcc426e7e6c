create table {TableName} (
    EntityId int not null primary key,
    Sequence int not null
);
