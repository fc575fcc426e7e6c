create table {TableName} (
    ChunkIndex integer not null primary key,
    DependentEntitySequences bytea not null,
    DependentEntityIds bytea not null,
    ReferencedEntityIds bytea not null
);
