create table Registry (
    RegistryKey text not null primary key,
    Value text null,
    Timestamp text not null,
    UpdatedUtcTime timestamp with time zone not null
);
