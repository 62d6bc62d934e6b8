-- Stand-in for SQL Server's two-argument ISNULL, which PostgreSQL lacks.
create or replace function isnull(anyelement, anyelement) returns anyelement
    as 'select coalesce($1, $2)' language sql immutable;
