create table {tablePrefix}Timeline (
    ReportId int not null primary key,
    TimelineKey nvarchar(200) not null,
    PublishKey nvarchar(200) not null,
    Name nvarchar(max) null,
    SchemaName nvarchar(200) not null,
    SchemaVersion nvarchar(50) null,
    BaseSchemaName nvarchar(200) null,
    BaseSchemaVersion nvarchar(50) null,
    OwnerId int not null,
    EnvironmentId nvarchar(200) not null,
    Other nvarchar(max) null,
    SubscriptionSequence int not null default 0,
    SubscriptionRandomValue int not null default 0,
    UpdatedUtcTime datetime null
);
create unique index IX_{tablePrefix}Timeline_PublishKey on {tablePrefix}Timeline (PublishKey);
create index IX_{tablePrefix}Timeline_TimelineKey on {tablePrefix}Timeline (TimelineKey);

create table {tablePrefix}Folder (
    ReportId int not null,
    FolderId int not null,
    [Key] nvarchar(max) null,
    Name nvarchar(max) null,
    Color nvarchar(50) null,
    SourceId nvarchar(200) null,
    CurrentChangeSequence bigint null,
    CurrentChangeRandomValue int null,
    Other nvarchar(max) null,
    primary key (ReportId, FolderId)
);

create table {tablePrefix}Group (
    ReportId int not null,
    GroupId int not null,
    ReportGroupType tinyint not null,
    KeyHash nvarchar(64) not null,
    [Key] nvarchar(max) not null,
    Name nvarchar(max) null,
    Color nvarchar(50) null,
    SkipColor bit not null default 0,
    Icon16 varbinary(max) null,
    Icon32 varbinary(max) null,
    FolderId int null,
    GroupType nvarchar(100) null,
    IsBillable bit not null default 0,
    CommonId int null,
    SourceId nvarchar(200) null,
    CurrentChangeSequence bigint null,
    CurrentChangeRandomValue int null,
    Other nvarchar(max) null,
    primary key (ReportId, GroupId)
);
create index IX_{tablePrefix}Group_CommonId on {tablePrefix}Group (CommonId);
create index IX_{tablePrefix}Group_KeyHash on {tablePrefix}Group (ReportGroupType, KeyHash);

create table {tablePrefix}GroupList (
    ReportId int not null,
    GroupListId int not null,
    ReportGroupType tinyint not null,
    KeyHash nvarchar(64) not null,
    [Key] nvarchar(max) not null,
    Name nvarchar(max) null,
    Color nvarchar(50) null,
    IsBillable bit not null default 0,
    CommonId int null,
    SourceId nvarchar(200) null,
    CurrentChangeSequence bigint null,
    CurrentChangeRandomValue int null,
    Other nvarchar(max) null,
    primary key (ReportId, GroupListId)
);
create index IX_{tablePrefix}GroupList_CommonId on {tablePrefix}GroupList (CommonId);
create index IX_{tablePrefix}GroupList_KeyHash on {tablePrefix}GroupList (ReportGroupType, KeyHash);

create table {tablePrefix}GroupListItem (
    ReportId int not null,
    GroupListId int not null,
    GroupId int not null,
    DisplayOrder int not null,
    primary key (ReportId, GroupListId, DisplayOrder)
);
