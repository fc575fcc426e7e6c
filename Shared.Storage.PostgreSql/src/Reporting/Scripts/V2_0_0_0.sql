create table {tablePrefix}Timeline (
    ReportId integer not null primary key,
    TimelineKey varchar(200) not null,
    PublishKey varchar(200) not null,
    Name text null,
    SchemaName varchar(200) not null,
    SchemaVersion varchar(50) null,
    BaseSchemaName varchar(200) null,
    BaseSchemaVersion varchar(50) null,
    OwnerId integer not null,
    EnvironmentId varchar(200) not null,
    Other text null,
    SubscriptionSequence integer not null default 0,
    SubscriptionRandomValue integer not null default 0,
    UpdatedUtcTime timestamp null
);
create unique index IX_{tablePrefix}Timeline_PublishKey on {tablePrefix}Timeline (PublishKey);
create index IX_{tablePrefix}Timeline_TimelineKey on {tablePrefix}Timeline (TimelineKey);

create table {tablePrefix}Folder (
    ReportId integer not null,
    FolderId integer not null,
    Key text null,
    Name text null,
    Color varchar(50) null,
    SourceId varchar(200) null,
    CurrentChangeSequence bigint null,
    CurrentChangeRandomValue integer null,
    Other text null,
    primary key (ReportId, FolderId)
);

create table {tablePrefix}Group (
    ReportId integer not null,
    GroupId integer not null,
    ReportGroupType smallint not null,
    KeyHash varchar(64) not null,
    Key text not null,
    Name text null,
    Color varchar(50) null,
    SkipColor boolean not null default false,
    Icon16 bytea null,
    Icon32 bytea null,
    FolderId integer null,
    GroupType varchar(100) null,
    IsBillable boolean not null default false,
    CommonId integer null,
    SourceId varchar(200) null,
    CurrentChangeSequence bigint null,
    CurrentChangeRandomValue integer null,
    Other text null,
    primary key (ReportId, GroupId)
);
create index IX_{tablePrefix}Group_CommonId on {tablePrefix}Group (CommonId);
create index IX_{tablePrefix}Group_KeyHash on {tablePrefix}Group (ReportGroupType, KeyHash);

create table {tablePrefix}GroupList (
    ReportId integer not null,
    GroupListId integer not null,
    ReportGroupType smallint not null,
    KeyHash varchar(64) not null,
    Key text not null,
    Name text null,
    Color varchar(50) null,
    IsBillable boolean not null default false,
    CommonId integer null,
    SourceId varchar(200) null,
    CurrentChangeSequence bigint null,
    CurrentChangeRandomValue integer null,
    Other text null,
    primary key (ReportId, GroupListId)
);
create index IX_{tablePrefix}GroupList_CommonId on {tablePrefix}GroupList (CommonId);
create index IX_{tablePrefix}GroupList_KeyHash on {tablePrefix}GroupList (ReportGroupType, KeyHash);

create table {tablePrefix}GroupListItem (
    ReportId integer not null,
    GroupListId integer not null,
    GroupId integer not null,
    DisplayOrder integer not null,
    primary key (ReportId, GroupListId, DisplayOrder)
);
