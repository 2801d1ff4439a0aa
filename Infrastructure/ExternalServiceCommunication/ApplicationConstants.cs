/*
 * Holds two schema-qualified stored procedure names as static read-only strings for database
 * calls.
 */
namespace Infrastructure.ExternalServiceCommunication
{
    public class ApplicationConstants
    {

        public static readonly string RetrieveTransactionLogByTransRefNo = "\"dbo\".\"CollectionSearchPeriod\"";
        public static readonly string GenerateUniqueTransRefNo = "\"Payments\".\"GenerateUniqueTransRefNo\"";

    }
}
