-- The tables of version 2.0.0.0 already have the columns and indexes of 2.2.0.0; its data step runs in code.
select 1;
