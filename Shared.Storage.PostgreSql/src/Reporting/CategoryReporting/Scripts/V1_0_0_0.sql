create table {tablePrefix}CategoryByDay (
    ReportId integer not null,
    Hour timestamp not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, CommonId)
);
create table {tablePrefix}CategoryByYear (
    ReportId integer not null,
    Hour timestamp not null,
    DayOfWeek smallint not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, DayOfWeek, CommonId)
);
