/*
 * Picks which file dates a search is filtered by; ByEitherDate, the first member, is the default
 * value.
 */
namespace WinFileSearch.Requests;

public enum DateFilterOption
{
    ByEitherDate,
    ByBothDates,
    ByCreatedDate,
    ByModifiedDate
}
