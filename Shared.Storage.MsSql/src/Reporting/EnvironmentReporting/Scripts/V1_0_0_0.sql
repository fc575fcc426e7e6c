create table {tablePrefix}Environment (
    EnvironmentId nvarchar(200) not null primary key,
    OperatingSystem nvarchar(200) null
);
