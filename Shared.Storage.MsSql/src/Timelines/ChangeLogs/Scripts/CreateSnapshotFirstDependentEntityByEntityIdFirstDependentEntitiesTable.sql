create table {TableName} (
    ReferencedEntityId int not null primary key,
    FirstDependentEntityId int not null,
    FirstDependentEntitySequence int not null,
    DependentEntitiesChunkIndexes varbinary(max) null
);
