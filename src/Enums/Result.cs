/*
 * Outcome codes carried by ServiceResult, where None is the constructor default.
 */
namespace ServiceApp.Enums
{
    public enum Result
    {
        Success,
        Critical,
        Error,
        Warning,
        None
    }
}
