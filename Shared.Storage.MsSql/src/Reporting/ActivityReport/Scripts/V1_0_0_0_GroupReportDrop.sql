drop table if exists {tablePrefix}GroupTime;
drop table if exists {tablePrefix}CommonGroup;
