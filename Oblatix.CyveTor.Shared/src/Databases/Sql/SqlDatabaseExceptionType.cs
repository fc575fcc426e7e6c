namespace Oblatix.CyveTor.Shared.Databases.Sql;

public enum SqlDatabaseExceptionType
{
    UniqueConstraintViolation
}
