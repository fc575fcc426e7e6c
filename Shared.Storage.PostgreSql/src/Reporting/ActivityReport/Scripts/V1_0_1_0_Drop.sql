drop table if exists {tablePrefix}ActivityByHour;
drop table if exists {tablePrefix}Activity;
drop table if exists {tablePrefix}TimelineSummary;
drop table if exists {tablePrefix}CommonGroupList;
drop table if exists {tablePrefix}CommonGroup;
