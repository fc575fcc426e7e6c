create table {TableName} (
    EntityId integer not null primary key,
    EntityType text not null,
    CurrentChangeSequence integer not null,
    CurrentChangeType integer not null,
    BaseState bytea null
);
create index {TableName}_ByType on {TableName} (EntityType, EntityId);
