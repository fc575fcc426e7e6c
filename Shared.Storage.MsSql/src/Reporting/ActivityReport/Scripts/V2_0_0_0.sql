create table {tablePrefix}Activity (
    ReportId int not null,
    ActivityId int not null,
    Name nvarchar(max) null,
    GroupId int null,
    CommonGroupId int null,
    GroupListId int null,
    CommonGroupListId int null,
    IsActive bit null,
    IsBillable bit not null default 0,
    StartLocalTime datetime not null,
    StartUtcTime datetime not null,
    EndLocalTime datetime not null,
    EndUtcTime datetime not null,
    Notes nvarchar(max) null,
    RelatedActivityId int null,
    SourceId nvarchar(200) null,
    CurrentChangeSequence bigint null,
    CurrentChangeRandomValue int null,
    Other nvarchar(max) null,
    primary key (ReportId, ActivityId)
);
create index IX_{tablePrefix}Activity_LocalTime on {tablePrefix}Activity (ReportId, StartLocalTime, EndLocalTime);
create index IX_{tablePrefix}Activity_GroupId on {tablePrefix}Activity (ReportId, GroupId);
create index IX_{tablePrefix}Activity_GroupListId on {tablePrefix}Activity (ReportId, GroupListId);

create table {tablePrefix}ActivityByHour (
    ReportId int not null,
    Hour datetime not null,
    ActivityId int not null,
    primary key (ReportId, Hour, ActivityId)
);

create table {tablePrefix}TimelineSummary (
    ReportId int not null primary key,
    StartActivityId int null,
    StartLocalTime datetime null,
    StartUtcTime datetime null,
    EndActivityId int null,
    EndLocalTime datetime null,
    EndUtcTime datetime null,
    ActiveStartActivityId int null,
    ActiveStartLocalTime datetime null,
    ActiveStartUtcTime datetime null,
    ActiveEndActivityId int null,
    ActiveEndLocalTime datetime null,
    ActiveEndUtcTime datetime null
);

create table {tablePrefix}CommonGroup (
    CommonId int not null primary key,
    ReportGroupType tinyint not null,
    KeyHash nvarchar(64) not null,
    [Key] nvarchar(max) not null,
    UpperKey nvarchar(400) not null,
    Name nvarchar(max) null,
    Color nvarchar(50) null,
    GroupType nvarchar(100) null,
    Icon16 varbinary(max) null,
    Icon32 varbinary(max) null,
    IsBillable bit not null default 0
);
create unique index IX_{tablePrefix}CommonGroup_KeyHash on {tablePrefix}CommonGroup (ReportGroupType, KeyHash);

create table {tablePrefix}CommonGroupList (
    CommonId int not null primary key,
    ReportGroupType tinyint not null,
    KeyHash nvarchar(64) not null,
    [Key] nvarchar(max) not null,
    UpperKey nvarchar(400) not null,
    Name nvarchar(max) null,
    Color nvarchar(50) null,
    IsBillable bit not null default 0
);
create unique index IX_{tablePrefix}CommonGroupList_KeyHash on {tablePrefix}CommonGroupList (ReportGroupType, KeyHash);

create table {tablePrefix}ApplicationByDay (
    ReportId int not null,
    Hour datetime not null,
    CommonId int not null,
    TotalSeconds int not null,
    primary key (ReportId, Hour, CommonId)
);
create table {tablePrefix}ApplicationByYear (
    ReportId int not null,
    Hour datetime not null,
    DayOfWeek smallint not null,
    CommonId int not null,
    TotalSeconds int not null,
    primary key (ReportId, Hour, DayOfWeek, CommonId)
);

create table {tablePrefix}DocumentByDay (
    ReportId int not null,
    Hour datetime not null,
    CommonId int not null,
    TotalSeconds int not null,
    primary key (ReportId, Hour, CommonId)
);
create table {tablePrefix}DocumentByYear (
    ReportId int not null,
    Hour datetime not null,
    DayOfWeek smallint not null,
    CommonId int not null,
    TotalSeconds int not null,
    primary key (ReportId, Hour, DayOfWeek, CommonId)
);

create table {tablePrefix}WebByDay (
    ReportId int not null,
    Hour datetime not null,
    CommonId int not null,
    TotalSeconds int not null,
    primary key (ReportId, Hour, CommonId)
);
create table {tablePrefix}WebByYear (
    ReportId int not null,
    Hour datetime not null,
    DayOfWeek smallint not null,
    CommonId int not null,
    TotalSeconds int not null,
    primary key (ReportId, Hour, DayOfWeek, CommonId)
);

create table {tablePrefix}FileByDay (
    ReportId int not null,
    Hour datetime not null,
    CommonId int not null,
    TotalSeconds int not null,
    primary key (ReportId, Hour, CommonId)
);
create table {tablePrefix}FileByYear (
    ReportId int not null,
    Hour datetime not null,
    DayOfWeek smallint not null,
    CommonId int not null,
    TotalSeconds int not null,
    primary key (ReportId, Hour, DayOfWeek, CommonId)
);

create table {tablePrefix}TagByDay (
    ReportId int not null,
    Hour datetime not null,
    CommonId int not null,
    TotalSeconds int not null,
    primary key (ReportId, Hour, CommonId)
);
create table {tablePrefix}TagByYear (
    ReportId int not null,
    Hour datetime not null,
    DayOfWeek smallint not null,
    CommonId int not null,
    TotalSeconds int not null,
    primary key (ReportId, Hour, DayOfWeek, CommonId)
);

create table {tablePrefix}TagListByDay (
    ReportId int not null,
    Hour datetime not null,
    CommonId int not null,
    TotalSeconds int not null,
    primary key (ReportId, Hour, CommonId)
);
create table {tablePrefix}TagListByYear (
    ReportId int not null,
    Hour datetime not null,
    DayOfWeek smallint not null,
    CommonId int not null,
    TotalSeconds int not null,
    primary key (ReportId, Hour, DayOfWeek, CommonId)
);

create table {tablePrefix}TagCombinationByDay (
    ReportId int not null,
    Hour datetime not null,
    CommonId int not null,
    TotalSeconds int not null,
    primary key (ReportId, Hour, CommonId)
);
create table {tablePrefix}TagCombinationByYear (
    ReportId int not null,
    Hour datetime not null,
    DayOfWeek smallint not null,
    CommonId int not null,
    TotalSeconds int not null,
    primary key (ReportId, Hour, DayOfWeek, CommonId)
);

create table {tablePrefix}ProjectByDay (
    ReportId int not null,
    Hour datetime not null,
    CommonId int not null,
    TotalSeconds int not null,
    primary key (ReportId, Hour, CommonId)
);
create table {tablePrefix}ProjectByYear (
    ReportId int not null,
    Hour datetime not null,
    DayOfWeek smallint not null,
    CommonId int not null,
    TotalSeconds int not null,
    primary key (ReportId, Hour, DayOfWeek, CommonId)
);

create table {tablePrefix}TimeCategoryByDay (
    ReportId int not null,
    Hour datetime not null,
    CommonId int not null,
    TotalSeconds int not null,
    primary key (ReportId, Hour, CommonId)
);
create table {tablePrefix}TimeCategoryByYear (
    ReportId int not null,
    Hour datetime not null,
    DayOfWeek smallint not null,
    CommonId int not null,
    TotalSeconds int not null,
    primary key (ReportId, Hour, DayOfWeek, CommonId)
);

create table {tablePrefix}ComputerUsageByDay (
    ReportId int not null,
    Hour datetime not null,
    CommonId int not null,
    TotalSeconds int not null,
    primary key (ReportId, Hour, CommonId)
);
create table {tablePrefix}ComputerUsageByYear (
    ReportId int not null,
    Hour datetime not null,
    DayOfWeek smallint not null,
    CommonId int not null,
    TotalSeconds int not null,
    primary key (ReportId, Hour, DayOfWeek, CommonId)
);

create table {tablePrefix}ActiveComputerUsageByDay (
    ReportId int not null,
    Hour datetime not null,
    CommonId int not null,
    TotalSeconds int not null,
    primary key (ReportId, Hour, CommonId)
);
create table {tablePrefix}ActiveComputerUsageByYear (
    ReportId int not null,
    Hour datetime not null,
    DayOfWeek smallint not null,
    CommonId int not null,
    TotalSeconds int not null,
    primary key (ReportId, Hour, DayOfWeek, CommonId)
);

create table {tablePrefix}Application0000ShiftByDay (
    ReportId int not null,
    Hour datetime not null,
    CommonId int not null,
    TotalSeconds int not null,
    primary key (ReportId, Hour, CommonId)
);
create table {tablePrefix}Application0000ShiftByYear (
    ReportId int not null,
    Hour datetime not null,
    DayOfWeek smallint not null,
    CommonId int not null,
    TotalSeconds int not null,
    primary key (ReportId, Hour, DayOfWeek, CommonId)
);

create table {tablePrefix}Document0000ShiftByDay (
    ReportId int not null,
    Hour datetime not null,
    CommonId int not null,
    TotalSeconds int not null,
    primary key (ReportId, Hour, CommonId)
);
create table {tablePrefix}Document0000ShiftByYear (
    ReportId int not null,
    Hour datetime not null,
    DayOfWeek smallint not null,
    CommonId int not null,
    TotalSeconds int not null,
    primary key (ReportId, Hour, DayOfWeek, CommonId)
);
