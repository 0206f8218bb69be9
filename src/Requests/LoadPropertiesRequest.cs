/*
 * Captures a tree item together with its node info, the node's properties and the item's location
 * name. That name serves as both the location and the location name unless a subclass overrides
 * them.
 */
using System.Collections.Generic;
using WinFileSearch.Interfaces;
using WinFileSearch.ViewModels;

namespace WinFileSearch.Requests
{
    class LoadPropertiesRequest
    {
        public IFolderTreeItem Item { get; init; }
        public virtual string? LocationName { get; init; }
        public virtual string? Location { get; protected set; }
        public IReadOnlyDictionary<string, string> Properties { get; init; }
        public TreeNodeInfo TreeNodeInfo { get; init; }

        public LoadPropertiesRequest(IFolderTreeItem propertiesItem)
        {
            TreeNodeInfo treeNodeInfo = propertiesItem.TreeNodeInfo;
            Item = propertiesItem;
            // Both properties are virtual, so these assignments go through any setter a subclass
            // overrides.
            LocationName = Location = Item.LocationName;
            TreeNodeInfo = treeNodeInfo;
            Properties = treeNodeInfo.GetProperties();
        }
    }
}
