create table {tablePrefix}Environment (
    EnvironmentId varchar(200) not null primary key,
    OperatingSystem varchar(200) null
);
