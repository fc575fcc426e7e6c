create table {tablePrefix}CategoryByDay (
    ReportId int not null,
    Hour datetime not null,
    CommonId int not null,
    TotalSeconds int not null,
    primary key (ReportId, Hour, CommonId)
);
create table {tablePrefix}CategoryByYear (
    ReportId int not null,
    Hour datetime not null,
    DayOfWeek smallint not null,
    CommonId int not null,
    TotalSeconds int not null,
    primary key (ReportId, Hour, DayOfWeek, CommonId)
);
