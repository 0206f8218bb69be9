/*
 * Joins an exception's message with those of every nested inner exception, one per line, outermost
 * first.
 */
using System;

namespace WinFileSearch.Errors;

internal static class ExceptionEx
{
    public static string GetAllMessages(this Exception ex)
    {
        if (ex.InnerException != null)
        {
            return ex.Message + "\r\n" + GetAllMessages(ex.InnerException);
        }
        return ex.Message;
    }
}
