drop table if exists {tablePrefix}GroupListItem;
drop table if exists {tablePrefix}GroupList;
drop table if exists {tablePrefix}Group;
drop table if exists {tablePrefix}Folder;
drop table if exists {tablePrefix}Timeline;
