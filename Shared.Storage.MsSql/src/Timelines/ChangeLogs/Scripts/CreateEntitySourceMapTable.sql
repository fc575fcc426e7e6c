create table {TableName} (
    EntityTypeId int not null,
    EntitySourceId nvarchar(400) not null,
    EntityId int not null,
    CurrentChangeSequence int not null,
    primary key (EntityTypeId, EntitySourceId)
);
