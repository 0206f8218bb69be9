/*
 * Groups file-header requests into lists keyed by their ReferenceNumber, and creates each list
 * when the first request for that key arrives.
 */
using System.Collections.Generic;

namespace WinFileSearch.NTFS
{
    //  the key is the reference number of the file
    class AddRootFileHeaderRequestCollection : Dictionary<ulong, List<AddRootFileHeaderRequest>>
    {
        /// <summary>
        /// Appends instead of replacing, so several requests with the same reference number are all
        /// kept, where the base Dictionary.Add would throw on the duplicate key.
        /// </summary>
        public void Add(AddRootFileHeaderRequest request) 
        {
            if (!this.TryGetValue(request.ReferenceNumber, out List<AddRootFileHeaderRequest>? list))
            {
                list = new List<AddRootFileHeaderRequest>();
                this.Add(request.ReferenceNumber, list);
            }

            list.Add(request);
        }
    }
}
