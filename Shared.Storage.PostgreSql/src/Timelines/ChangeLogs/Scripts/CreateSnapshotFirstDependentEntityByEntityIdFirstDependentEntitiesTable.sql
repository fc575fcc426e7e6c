create table {TableName} (
    ReferencedEntityId integer not null primary key,
    FirstDependentEntityId integer not null,
    FirstDependentEntitySequence integer not null,
    DependentEntitiesChunkIndexes bytea null
);
