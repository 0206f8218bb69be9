/*
 * Resolves a tree item to the directory whose subdirectories are to be loaded, and accepts only
 * regular or deleted directory nodes.
 */
using System;
using WinFileSearch.Interfaces;
using WinFileSearch.NTFS;
using WinFileSearch.ViewModels;

namespace WinFileSearch.Requests
{
    class LoadSubdirectoriesRequest
    {
        public IFolderTreeItem DirectoryItem { get; init; }
        public IDirectory Directory { get; init; }
        public TreeNodeInfo TreeNodeInfo { get; init; }

        public LoadSubdirectoriesRequest(IFolderTreeItem directoryItem) 
        { 
            DirectoryItem = directoryItem;

            // Checks for a regular directory node first, and any other node type, or a missing
            // node, throws NotSupportedException.
            if (directoryItem.TreeNodeInfo is TreeNodeDirectoryInfo treeNodeInfo)
            {
                TreeNodeInfo = treeNodeInfo;
                Directory = treeNodeInfo.Directory;
            }
            else if (directoryItem.TreeNodeInfo is TreeNodeDeletedDirectoryInfo treeNodeDeleteDirectoryInfo)
            {
                TreeNodeInfo = treeNodeDeleteDirectoryInfo;
                Directory = treeNodeDeleteDirectoryInfo.Directory;
            }
            else
            {
                throw new NotSupportedException();
            }
        }
    }
}
