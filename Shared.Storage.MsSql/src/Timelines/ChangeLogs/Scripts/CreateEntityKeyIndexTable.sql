create table {TableName} (
    EntityType nvarchar(200) not null,
    EntityKeyHash nvarchar(200) not null,
    CurrentChangeSequence int not null,
    EntityId int not null,
    primary key (EntityType, EntityKeyHash)
);
