create table {TableName} (
    EntityTypeId integer not null,
    EntitySourceId text not null,
    EntityId integer not null,
    CurrentChangeSequence integer not null,
    primary key (EntityTypeId, EntitySourceId)
);
