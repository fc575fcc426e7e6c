create table {TableName} (
    EntityType text not null,
    EntityKeyHash text not null,
    CurrentChangeSequence integer not null,
    EntityId integer not null,
    primary key (EntityType, EntityKeyHash)
);
