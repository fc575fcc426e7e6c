-- Version 1 of the report tables is superseded by version 2.0.0.0, which makes the current tables.
select 1;
