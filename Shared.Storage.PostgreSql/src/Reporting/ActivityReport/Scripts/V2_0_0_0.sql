create table {tablePrefix}Activity (
    ReportId integer not null,
    ActivityId integer not null,
    Name text null,
    GroupId integer null,
    CommonGroupId integer null,
    GroupListId integer null,
    CommonGroupListId integer null,
    IsActive boolean null,
    IsBillable boolean not null default false,
    StartLocalTime timestamp not null,
    StartUtcTime timestamp not null,
    EndLocalTime timestamp not null,
    EndUtcTime timestamp not null,
    Notes text null,
    RelatedActivityId integer null,
    SourceId varchar(200) null,
    CurrentChangeSequence bigint null,
    CurrentChangeRandomValue integer null,
    Other text null,
    primary key (ReportId, ActivityId)
);
create index IX_{tablePrefix}Activity_Time on {tablePrefix}Activity (ReportId, StartLocalTime, EndLocalTime);
create index IX_{tablePrefix}Activity_GroupId on {tablePrefix}Activity (ReportId, GroupId);
create index IX_{tablePrefix}Activity_GroupListId on {tablePrefix}Activity (ReportId, GroupListId);

create table {tablePrefix}ActivityByHour (
    ReportId integer not null,
    Hour timestamp not null,
    ActivityId integer not null,
    primary key (ReportId, Hour, ActivityId)
);

create table {tablePrefix}TimelineSummary (
    ReportId integer not null primary key,
    StartActivityId integer null,
    StartLocalTime timestamp null,
    StartUtcTime timestamp null,
    EndActivityId integer null,
    EndLocalTime timestamp null,
    EndUtcTime timestamp null,
    ActiveStartActivityId integer null,
    ActiveStartLocalTime timestamp null,
    ActiveStartUtcTime timestamp null,
    ActiveEndActivityId integer null,
    ActiveEndLocalTime timestamp null,
    ActiveEndUtcTime timestamp null
);

create table {tablePrefix}CommonGroup (
    CommonId integer not null primary key,
    ReportGroupType smallint not null,
    KeyHash varchar(64) not null,
    Key text not null,
    UpperKey varchar(400) not null,
    Name text null,
    Color varchar(50) null,
    GroupType varchar(100) null,
    Icon16 bytea null,
    Icon32 bytea null,
    IsBillable boolean not null default false
);
create unique index IX_{tablePrefix}CommonGroup_KeyHash on {tablePrefix}CommonGroup (ReportGroupType, KeyHash);

create table {tablePrefix}CommonGroupList (
    CommonId integer not null primary key,
    ReportGroupType smallint not null,
    KeyHash varchar(64) not null,
    Key text not null,
    UpperKey varchar(400) not null,
    Name text null,
    Color varchar(50) null,
    IsBillable boolean not null default false
);
create unique index IX_{tablePrefix}CommonGroupList_KeyHash on {tablePrefix}CommonGroupList (ReportGroupType, KeyHash);

create table {tablePrefix}ApplicationByDay (
    ReportId integer not null,
    Hour timestamp not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, CommonId)
);
create table {tablePrefix}ApplicationByYear (
    ReportId integer not null,
    Hour timestamp not null,
    DayOfWeek smallint not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, DayOfWeek, CommonId)
);

create table {tablePrefix}DocumentByDay (
    ReportId integer not null,
    Hour timestamp not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, CommonId)
);
create table {tablePrefix}DocumentByYear (
    ReportId integer not null,
    Hour timestamp not null,
    DayOfWeek smallint not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, DayOfWeek, CommonId)
);

create table {tablePrefix}WebByDay (
    ReportId integer not null,
    Hour timestamp not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, CommonId)
);
create table {tablePrefix}WebByYear (
    ReportId integer not null,
    Hour timestamp not null,
    DayOfWeek smallint not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, DayOfWeek, CommonId)
);

create table {tablePrefix}FileByDay (
    ReportId integer not null,
    Hour timestamp not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, CommonId)
);
create table {tablePrefix}FileByYear (
    ReportId integer not null,
    Hour timestamp not null,
    DayOfWeek smallint not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, DayOfWeek, CommonId)
);

create table {tablePrefix}TagByDay (
    ReportId integer not null,
    Hour timestamp not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, CommonId)
);
create table {tablePrefix}TagByYear (
    ReportId integer not null,
    Hour timestamp not null,
    DayOfWeek smallint not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, DayOfWeek, CommonId)
);

create table {tablePrefix}TagListByDay (
    ReportId integer not null,
    Hour timestamp not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, CommonId)
);
create table {tablePrefix}TagListByYear (
    ReportId integer not null,
    Hour timestamp not null,
    DayOfWeek smallint not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, DayOfWeek, CommonId)
);

create table {tablePrefix}TagCombinationByDay (
    ReportId integer not null,
    Hour timestamp not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, CommonId)
);
create table {tablePrefix}TagCombinationByYear (
    ReportId integer not null,
    Hour timestamp not null,
    DayOfWeek smallint not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, DayOfWeek, CommonId)
);

create table {tablePrefix}ProjectByDay (
    ReportId integer not null,
    Hour timestamp not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, CommonId)
);
create table {tablePrefix}ProjectByYear (
    ReportId integer not null,
    Hour timestamp not null,
    DayOfWeek smallint not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, DayOfWeek, CommonId)
);

create table {tablePrefix}TimeCategoryByDay (
    ReportId integer not null,
    Hour timestamp not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, CommonId)
);
create table {tablePrefix}TimeCategoryByYear (
    ReportId integer not null,
    Hour timestamp not null,
    DayOfWeek smallint not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, DayOfWeek, CommonId)
);

create table {tablePrefix}ComputerUsageByDay (
    ReportId integer not null,
    Hour timestamp not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, CommonId)
);
create table {tablePrefix}ComputerUsageByYear (
    ReportId integer not null,
    Hour timestamp not null,
    DayOfWeek smallint not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, DayOfWeek, CommonId)
);

create table {tablePrefix}ActiveComputerUsageByDay (
    ReportId integer not null,
    Hour timestamp not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, CommonId)
);
create table {tablePrefix}ActiveComputerUsageByYear (
    ReportId integer not null,
    Hour timestamp not null,
    DayOfWeek smallint not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, DayOfWeek, CommonId)
);

create table {tablePrefix}Application0000ShiftByDay (
    ReportId integer not null,
    Hour timestamp not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, CommonId)
);
create table {tablePrefix}Application0000ShiftByYear (
    ReportId integer not null,
    Hour timestamp not null,
    DayOfWeek smallint not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, DayOfWeek, CommonId)
);

create table {tablePrefix}Document0000ShiftByDay (
    ReportId integer not null,
    Hour timestamp not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, CommonId)
);
create table {tablePrefix}Document0000ShiftByYear (
    ReportId integer not null,
    Hour timestamp not null,
    DayOfWeek smallint not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, DayOfWeek, CommonId)
);
