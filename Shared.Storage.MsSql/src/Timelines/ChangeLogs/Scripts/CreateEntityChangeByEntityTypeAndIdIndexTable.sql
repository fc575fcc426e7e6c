create table {TableName} (
    EntityId int not null primary key,
    EntityType nvarchar(400) not null,
    CurrentChangeSequence int not null,
    CurrentChangeType int not null,
    BaseState varbinary(max) null
);
create index {TableName}_ByType on {TableName} (EntityType, EntityId);
