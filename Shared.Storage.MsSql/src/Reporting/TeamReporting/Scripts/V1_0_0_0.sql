create table {tablePrefix}TeamByDay (
    ReportId int not null,
    Hour datetime not null,
    CommonId int not null,
    TotalSeconds int not null,
    primary key (ReportId, Hour, CommonId)
);
create table {tablePrefix}TeamByYear (
    ReportId int not null,
    Hour datetime not null,
    DayOfWeek smallint not null,
    CommonId int not null,
    TotalSeconds int not null,
    primary key (ReportId, Hour, DayOfWeek, CommonId)
);
