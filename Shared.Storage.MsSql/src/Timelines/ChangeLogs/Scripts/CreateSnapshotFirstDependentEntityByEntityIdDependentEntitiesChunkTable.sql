create table {TableName} (
    ChunkIndex int not null primary key,
    DependentEntitySequences varbinary(max) not null,
    DependentEntityIds varbinary(max) not null,
    ReferencedEntityIds varbinary(max) not null
);
