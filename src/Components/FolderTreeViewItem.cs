/*
 * A WPF tree view item that shows one folder-tree node, whose TreeNodeInfo is kept in Tag. The
 * constructor copies icons, display name and tooltip from the node and subscribes to its content
 * updates. Icon refreshes from those updates run on the dispatcher and bubble up through parent
 * items. Clicks and expansion are passed to the owning IFolderTree, which decides whether default
 * selection handling runs. Expanding and collapsing swap which of the two icons is visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WinFileSearch.Interfaces;
using WinFileSearch.ViewModels;

namespace WinFileSearch.Components
{
	internal class FolderTreeViewItem : TreeViewItem, IFolderTreeItem
	{
		/// <summary>
		/// The owning tree, set once in the constructor, which receives click and expansion
		/// notifications from this item.
		/// </summary>
		private readonly IFolderTree _FolderTree;

		public string ItemDescription
		{
			get => (string)GetValue( ItemDescriptionProperty );
			set => SetValue( ItemDescriptionProperty, value );
		}

		public TextBlock? CollapsedIcon
		{
			get => GetValue( CollapsedIconProperty ) as TextBlock;
			set => SetValue( CollapsedIconProperty, value );
		}

		public Visibility CollapsedIconVisibility
		{
			get => (Visibility)GetValue( CollapsedIconVisibilityProperty );
			set => SetValue( CollapsedIconVisibilityProperty, value );
		}

		public TextBlock? ExpandedIcon
		{
			get => GetValue( ExpandedIconProperty ) as TextBlock;
			set => SetValue( ExpandedIconProperty, value );
		}

		public Visibility ExpandedIconVisibility
		{
			get => (Visibility)GetValue( ExpandedIconVisibilityProperty );
			set => SetValue( ExpandedIconVisibilityProperty, value );
		}

		public bool SubdirectoriesLoaded => TreeNodeInfo.SubdirectoriesLoaded;
		public TreeNodeInfo? TreeNodeInfo => Tag as TreeNodeInfo;

		/// <summary>
		/// Holds children passed to AddItem that are not FolderTreeViewItem instances; ClearItems
		/// and ClearScanResults leave this list untouched.
		/// </summary>
		public List<IFolderTreeItem> HiddenItems { get; private set; } = new();

		public FolderTreeViewItem( IFolderTree folderTree, TreeNodeInfo treeNodeInfo )
		{
			_FolderTree = folderTree;
			CollapsedIcon = treeNodeInfo.CreateCollapsedIcon();
			ItemDescription = treeNodeInfo.GetDisplayName();
			ExpandedIcon = treeNodeInfo.CreateExpandedIcon();
			// TreeNodeInfo reads Tag, so anything reading it before this assignment sees null.
			Tag = treeNodeInfo;
			// Updates from the node go to OnContentUpdated, which redraws this item's icons and
			// then its ancestors' icons.
			treeNodeInfo.OnContentUpdated += OnContentUpdated;
			ToolTip = treeNodeInfo.GetDescription();
		}

		/// <summary>
		/// Looks one level deep only: true when this node is a partition with children, or when any
		/// direct child is a partition that has children. For example, a root whose partition child
		/// holds 3 items returns true.
		/// </summary>
		public bool NeedToClearContents()
		{
			if ( TreeNodeInfo is TreeNodePartitionInfoBase && Items.Count > 0 )
			{
				return true;
			}

			foreach ( IFolderTreeItem item in ( this as IFolderTreeItem ).Items )
			{
				if ( item.TreeNodeInfo is TreeNodePartitionInfoBase && item.ItemCount > 0 )
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// A partition clears only itself and returns; any other node clears its direct partition
		/// children. Items are emptied before the partition clears its results, and the cleared
		/// node's icons are refreshed afterwards.
		/// </summary>
		public void ClearScanResults()
		{
			if ( TreeNodeInfo is TreeNodePartitionInfoBase partition )
			{
				Items.Clear();
				partition.ClearScanResults();
				OnContentUpdated( partition, EventArgs.Empty );
				return;
			}

			foreach ( FolderTreeViewItem item in ( this as IFolderTreeItem ).Items )
			{
				if ( item.TreeNodeInfo is TreeNodePartitionInfoBase itemPartition )
				{
					item.Items.Clear();
					itemPartition.ClearScanResults();
					item.OnContentUpdated( itemPartition, EventArgs.Empty );
				}
			}
		}

		public IDirectory? GetDirectory()
		{
			return TreeNodeInfo!.GetDirectory();
		}

		public virtual string GetHeaderText()
		{
			return ItemDescription;
		}

		/// <summary>
		/// Walks up the logical Parent chain while it is a FolderTreeViewItem, so the top item,
		/// whose parent is the TreeView itself, returns itself.
		/// </summary>
		public virtual FolderTreeViewItem GetRoot()
		{
			if ( Parent is FolderTreeViewItem parent )
			{
				return parent.GetRoot();
			}

			return this;
		}

		/// <summary>
		/// If the node's subdirectories are loaded, the folder tree decides whether base handling
		/// runs. Otherwise a status message is shown and control falls through. A partition still
		/// consults the folder tree there; any other node gets default handling. An exception is
		/// logged with the node's full name and takes the same fall-through path.
		/// </summary>
		protected override void OnMouseLeftButtonDown( MouseButtonEventArgs e )
		{
			TreeNodeInfo? treeNodeInfo = Tag as TreeNodeInfo;

			if ( treeNodeInfo is null )
			{
				base.OnMouseLeftButtonDown( e );
				return;
			}

			try
			{
				if ( treeNodeInfo.SubdirectoriesLoaded )
				{
					if ( _FolderTree.OnMouseLeftButtonDown( this ) )
					{
						base.OnMouseLeftButtonDown( e );
					}

					// Marking the event handled stops the bubbling click from also being processed
					// by ancestor items.
					e.Handled = true;
					return;
				}

				App.Current.SetStatusText( string.Format( Properties.Resources.NoFoldersLoaded, treeNodeInfo.GetFullName() ) );
			}
			catch ( Exception ex )
			{
				App.Current.AddLogEntry( new LogEntry( ex.Message, Microsoft.Extensions.Logging.LogLevel.Error ) { Tag = treeNodeInfo.GetFullName() } );
			}

			// Reached only when subdirectories were not loaded or an exception was caught.
			if ( treeNodeInfo is TreeNodePartitionInfoBase )
			{
				if ( _FolderTree.OnMouseLeftButtonDown( this ) )
				{
					base.OnMouseLeftButtonDown( e );
				}

				e.Handled = true;
			}
			else
			{
				base.OnMouseLeftButtonDown( e );
			}
		}

		protected override void OnExpanded( RoutedEventArgs e )
		{
			base.OnExpanded( e );

			// The icons swap only when an expanded icon exists; otherwise the collapsed icon keeps
			// its default Visible state.
			if ( ExpandedIcon is not null )
			{
				ExpandedIconVisibility = Visibility.Visible;
				CollapsedIconVisibility = Visibility.Collapsed;
			}

			// Called after base expansion, so the tree is notified once the item is already
			// expanded.
			_FolderTree.OnFolderTreeItemExpanded( this );
		}

		protected override void OnCollapsed( RoutedEventArgs e )
		{
			base.OnCollapsed( e );

			if ( ExpandedIcon is not null )
			{
				ExpandedIconVisibility = Visibility.Collapsed;
				CollapsedIconVisibility = Visibility.Visible;
			}
		}

		#region IFolderTreeItem

		string IFolderTreeItem.LocationName => TreeNodeInfo.GetFullName();
		TreeNodeInfo? IFolderTreeItem.TreeNodeInfo => Tag as TreeNodeInfo;
		int IFolderTreeItem.ItemCount => Items.Count;
		/// <summary>
		/// Casts the live Items collection lazily on each enumeration.
		/// </summary>
		IEnumerable<IFolderTreeItem> IFolderTreeItem.Items => this.Items.Cast<IFolderTreeItem>();

		/// <summary>
		/// FolderTreeViewItem instances join the tree, collapsed ones too so that ShowSystemFiles
		/// can show them again; other implementations are kept in HiddenItems instead.
		/// </summary>
		void IFolderTreeItem.AddItem( IFolderTreeItem item )
		{
			if ( item is FolderTreeViewItem fti )
			{
				this.Items.Add( fti );
			}
			else
			{
				HiddenItems.Add( item );
			}
		}

		void IFolderTreeItem.ClearItems()
		{
			// Empties only the visual children; HiddenItems is kept.
			this.Items.Clear();
		}
		#endregion

		public void OnContentUpdated( TreeNodeInfo sender, EventArgs e )
		{
			// Invoke runs the refresh on the UI thread and blocks the caller until it finishes, so
			// the event may be raised from any thread.
			this.Dispatcher.Invoke( () =>
			{
				TreeNodeInfo.UpdateIcons( CollapsedIcon, ExpandedIcon );

				if ( this.Parent is FolderTreeViewItem parent )
				{
					// Each ancestor redraws its own icons with the same sender, so a change deep
					// in the tree reaches the root.
					parent.OnContentUpdated( sender, e );
				}
			} );
		}

		public static readonly DependencyProperty ItemDescriptionProperty = DependencyProperty.Register(
		   nameof( ItemDescription ), typeof( string ), typeof( FolderTreeViewItem ), new PropertyMetadata( string.Empty ) );

		public static readonly DependencyProperty CollapsedIconProperty = DependencyProperty.Register(
		   nameof( CollapsedIcon ), typeof( TextBlock ), typeof( FolderTreeViewItem ), new PropertyMetadata( null ) );

		/// <summary>
		/// The default Visible state for the collapsed icon, together with Collapsed for the
		/// expanded icon below, matches an item that starts unexpanded.
		/// </summary>
		public static readonly DependencyProperty CollapsedIconVisibilityProperty = DependencyProperty.Register(
			nameof( CollapsedIconVisibility ), typeof( Visibility ), typeof( FolderTreeViewItem ), new PropertyMetadata( Visibility.Visible ) );

		public static readonly DependencyProperty ExpandedIconProperty = DependencyProperty.Register(
		   nameof( ExpandedIcon ), typeof( TextBlock ), typeof( FolderTreeViewItem ), new PropertyMetadata( null ) );

		public static readonly DependencyProperty ExpandedIconVisibilityProperty = DependencyProperty.Register(
			nameof( ExpandedIconVisibility ), typeof( Visibility ), typeof( FolderTreeViewItem ), new PropertyMetadata( Visibility.Collapsed ) );


		/// <summary>
		/// Maps the interface's selection flag straight onto TreeViewItem.IsSelected.
		/// </summary>
		bool IFolderTreeItem.IsSelected
		{
			get => base.IsSelected;
			set => base.IsSelected = value;
		}
	}
}
