/*
 * Status codes for jobs. Success is an alias of NoError, so it passes every comparison against
 * NoError.
 */
namespace Fta.Errors
{
    public enum XStatusCode
    {
        NoError = 0,
        Success = NoError,
        IgnoredPartialFailure = 1,
        PartialFailure = 2,
        FailedWithtWarning = 3,
        Cancelled = 4,
        JobCancelled = 5,
        ParameterHasInvalidValue = 6,
        FailedToFindInputFiles = 7,
        CategoryTransferUnknownError = 8,
        TorbetorErrors = 9
    }
}
