create table Registry (
    RegistryKey nvarchar(400) not null primary key,
    Value nvarchar(max) null,
    Timestamp nvarchar(100) not null,
    UpdatedUtcTime datetime2 not null
);
