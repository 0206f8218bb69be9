/*
 * Wraps a single file as one search result message.
 */
using WinFileSearch.Interfaces;

namespace WinFileSearch.Requests
{
    class AddSearchResultRequest
    {
        public IFile File { get; init; }

        public AddSearchResultRequest(IFile fileInfo)
        {
            File = fileInfo;
        }
    }
}
