create table Document (
    DocumentType nvarchar(100) not null,
    Id nvarchar(300) not null,
    [Key] nvarchar(400) null,
    IndexValue nvarchar(400) null,
    Owner nvarchar(400) null,
    Timestamp nvarchar(100) not null,
    Content nvarchar(max) not null,
    UpdatedUtcTime datetime2 not null,
    primary key (DocumentType, Id)
);
