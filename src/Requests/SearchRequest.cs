/*
 * Holds search criteria for a folder: optional extensions, a date range with a filter option, and
 * a glob-style name pattern. The constructor widens an end date equal to the start date so that it
 * covers the rest of the minute, hour or day the start implies. IsMatch builds a case-insensitive
 * matcher from FilterString on its first call and tests paths against it. FilterString and
 * FilterByCreatedDateOnly can be set only by object initializers.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.FileSystemGlobbing;

namespace WinFileSearch.Requests
{
    class SearchRequest
    {
        public string FolderPath { get; init; }
        public IReadOnlySet<string>? Extensions { get; init; }
        public DateTime? StartDate { get; init; }
        public DateTime? EndDate { get; init; }
        public DateFilterOption Filter { get; init; }
        public bool FilterByCreatedDateOnly { get; init; }
        public DateTime? RoundedStartDate { get; private set; }

        public DateTime? RoundedEndDate { get; private set; } 

        /// <summary>
        /// A path pattern such as **\name or **\*name*\; a leading "!" excludes what it matches.
        /// Empty means no name filter.
        /// </summary>
        public string? FilterString { get; init; }

        private Matcher? _FilterMatcher;

        public SearchRequest(string folderPath, DateTime? startDate, DateTime? endDate, DateFilterOption filter, IReadOnlySet<string>? extensions)
        {
            FolderPath = folderPath;
            StartDate = startDate;
            EndDate = endDate;
            RoundedStartDate = startDate;

            bool endDateWidened = false;
            if (StartDate != null && EndDate != null)
            {
                // Compares down to the second, so start and end count as equal even when their
                // milliseconds differ.
                if (StartDate.Value.Year == EndDate.Value.Year &&
                    StartDate.Value.Month == EndDate.Value.Month &&
                    StartDate.Value.Day == EndDate.Value.Day &&
                    StartDate.Value.Hour == EndDate.Value.Hour &&
                    StartDate.Value.Minute == EndDate.Value.Minute &&
                    StartDate.Value.Second == EndDate.Value.Second)
                {
                    // For example, both at 00:00:00 gives an end of 23:59:59 on the same day, both
                    // at 14:00:00 gives 14:59:59, and both at 14:30:00 gives 14:30:59, while
                    // 14:30:15 stays unchanged.
                    if (StartDate.Value.Second == 0 &&
                        StartDate.Value.Minute == 0 &&
                        StartDate.Value.Hour == 0)
                    {
                        RoundedEndDate = endDate + new TimeSpan(23, 59, 59);
                        endDateWidened = true;
                    }
                    else if (StartDate.Value.Second == 0 &&
                        StartDate.Value.Minute == 0)
                    {
                        RoundedEndDate = endDate + new TimeSpan(0, 59, 59);
                        endDateWidened = true;
                    }
                    else if (StartDate.Value.Second == 0)
                    {
                        RoundedEndDate = endDate + new TimeSpan(0, 0, 59);
                        endDateWidened = true;
                    }
                }
            }

            // Any other case, including a null bound or differing dates, keeps the end date as
            // given.
            if (!endDateWidened)
            {
                RoundedEndDate = endDate;
            }

            Filter = filter;
            Extensions = extensions;
        }

        /// <summary>
        /// Whether a file's path passes the name filter; the drive and leading separators are left
        /// out, so the pattern matches the path from its root.
        /// </summary>
        public bool IsMatch(string path)
        {
            if (string.IsNullOrEmpty(FilterString))
            {
                return true;
            }

            // A leading "!" inverts the answer; an exclude pattern would drop whole folders whose
            // names match, not only the files.
            bool invert = FilterString.StartsWith('!');
            // Built once and cached, which is valid because FilterString is init-only and cannot
            // change later.
            if (_FilterMatcher == null)
            {
                _FilterMatcher = new Matcher(StringComparison.OrdinalIgnoreCase);
                // Strips the "!" and turns backslashes into forward slashes, so the pattern uses
                // the same separator as the path built below.
                _FilterMatcher.AddInclude((invert ? FilterString[1..] : FilterString).Replace('\\', '/'));
            }

            // Drops everything up to the first colon and then any leading slashes, so
            // C:\Data\a.txt becomes Data/a.txt, and a path without a colon keeps its start because
            // IndexOf returns -1.
            string relativePath = path[(path.IndexOf(':') + 1)..].Replace('\\', '/').TrimStart('/');
            // Comparing with invert flips the answer, so under "!" a match returns false and a
            // miss returns true.
            return _FilterMatcher.Match(relativePath).HasMatches != invert;
        }
    }
}
