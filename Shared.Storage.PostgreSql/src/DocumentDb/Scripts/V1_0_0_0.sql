create table Document (
    DocumentType text not null,
    Id text not null,
    Key text null,
    IndexValue text null,
    Owner text null,
    Timestamp text not null,
    Content text not null,
    UpdatedUtcTime timestamp with time zone not null,
    primary key (DocumentType, Id)
);
