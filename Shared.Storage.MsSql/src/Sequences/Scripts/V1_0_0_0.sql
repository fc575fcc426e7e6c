create table Sequence (
    Name nvarchar(400) not null primary key,
    Value bigint not null
);
