create table Sequence (
    Name text not null primary key,
    Value bigint not null
);
