create table {TableName} (
    EntityId int not null primary key,
    CurrentChangeSequence int not null,
    CurrentChangeType int not null
);
