using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Garlelio
{
	public partial class MainWindow : Window
	{
		readonly MainWindowVM MainWinVM;
		/// <summary>
		/// Set while nodes are added, removed or replaced. Removing the selected node raises
		/// SelectedItemChanged, and without this flag that would call SelectDevice in the middle of
		/// the update.
		/// </summary>
		bool DisableTreeViewSelection;

		public MainWindow()
		{
			// Blocks the UI thread for 2 s while the splash screen stays up.
			Thread.Sleep(2000);			// Splash display

			InitializeComponent();

            MainWinVM = new MainWindowVM(this);

            DataContext = MainWinVM;
        }


		public void UpdateDeviceNodes()
		{
			DeviceInformation[] DevicesInfo = DevicesInformation.Instance.GetDevicesInformation();
			// Removals are collected first because changing DeviceTreeView.Items inside its own
			// foreach throws InvalidOperationException.
			List<TreeViewItem> ItemsToRemove = new List<TreeViewItem>();

			// First remove items which are no longer present

			foreach (TreeViewItem node in DeviceTreeView.Items)
			{
				bool bRemove = true;

				foreach (DeviceInformation info in DevicesInfo)
				{
					// Nodes are matched to devices by header text, so the device name serves as
					// the key.
					if (node.Header.ToString() == info.Name)
					{
						bRemove = false;
						break;
					}
				}
				if (bRemove)
					ItemsToRemove.Add(node);
			}

			foreach (TreeViewItem item in ItemsToRemove)
			{
				RemoveDeviceNode(item.Header.ToString());
			}

			// Add or update items

			foreach (DeviceInformation info in DevicesInfo)
			{
				bool bAdd = true;

				foreach (TreeViewItem node in DeviceTreeView.Items)
				{
					if (info.Name == node.Header.ToString())
					{
						bAdd = false;
						break;
					}
				}
				if (bAdd)
				{
					AddDeviceNode(info);
				}
				else
				{
					// Existing devices are rebuilt rather than edited, so their nodes come back
					// collapsed.
					UpdateDeviceNode(info.Name);
				}
			}

            // Ensure device treeview is sorted

            this.DeviceTreeView.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Header", System.ComponentModel.ListSortDirection.Ascending));
        }

		public void UpdateDeviceNode(string DevName)
		{
			DeviceInformation info = DevicesInformation.Instance.GetDeviceInformation(DevName);

			// A node with this name must exist. Otherwise indx stays -1 and RemoveAt throws
			// ArgumentOutOfRangeException.
			int indx = -1;
			foreach (TreeViewItem node in DeviceTreeView.Items)
			{
				if (node.Header.ToString() == info.Name)
				{
					indx = DeviceTreeView.Items.IndexOf(node);
					break;
				}
			}

			TreeViewItem NewNode = CreateDeviceNode(info);			

			// Disable TreeView callback for selected item index

			DisableTreeViewSelection = true;

			// Remove and update existing node

			DeviceTreeView.Items.RemoveAt(indx);
			DeviceTreeView.Items.Insert(indx, NewNode);

			// Re-enable TreeView callback for selected item index

			DisableTreeViewSelection = false;
		}

		public void AddDeviceNode(DeviceInformation DevInfo)
		{
			TreeViewItem NewNode = CreateDeviceNode(DevInfo);

			// Disable TreeView callback for selected item index

			DisableTreeViewSelection = true;

			// Add node

			DeviceTreeView.Items.Add(NewNode);

			// Re-enable TreeView callback for selected item index

			DisableTreeViewSelection = false;
		}

		public void RemoveAllDeviceNodes()
		{
			DeviceTreeView.Items.Clear();
		}

		private void RemoveDeviceNode(string Name)
		{
			foreach (TreeViewItem node in DeviceTreeView.Items)
			{
				if (node.Header.ToString() == Name)
				{
					// Disable TreeView callback for selected item index

					DisableTreeViewSelection = true;

					DeviceTreeView.Items.RemoveAt(DeviceTreeView.Items.IndexOf(node));

					// Re-enable TreeView callback for selected item index

					DisableTreeViewSelection = false;
					break;
				}
			}
		}

		public TreeViewItem CreateDeviceNode(DeviceInformation DevInfo)
		{
			TreeViewItem NewItem = new TreeViewItem();

			// Set TreeViewItem.Foreground to orange if the device information is incomplete, red if this device is not supported by the app, otherwise use default color

			Brush CurrentForeground = DeviceTreeView.Foreground;

			// Incomplete information takes precedence, so such a device shows orange even if it is
			// also unsupported.
			if (!DevInfo.IsComplete(DevInfo.ModelName))
			{
				CurrentForeground = Brushes.Orange;
			}
			else if (!DevInfo.ConfigSupported)
			{
				CurrentForeground = Brushes.Red;
			}

			NewItem.Foreground = CurrentForeground;

			// Add device name as root item

			NewItem.Header = DevInfo.Name;

			// Add TreeView items

			foreach (Channel ch in DevInfo.Channels)
			{
				TreeViewItem chitem = new TreeViewItem();
				chitem.Foreground = CurrentForeground;
				chitem.Header = string.Format("[{0}] - {1}", ch.Type, ch.Name);
				// Channel rows are display only. The selection handler acts only on root device
				// nodes.
				chitem.Focusable = false;
				NewItem.Items.Add(chitem);
			}

			return NewItem;
		}


		// Event Handlers

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// Store GUI thread context

			((MainWindowVM)DataContext).ViewContext = SynchronizationContext.Current;

            // Retrieve app settings from registry if enabled

            MainWinVM.GetAppParameters();

			// Set Dante status checkbox

			((MainWindowVM)DataContext).InitDanteInterface();

		}

		private void Window_Closing(object sender, CancelEventArgs e)
		{
            AppParameters.Instance.Serialize();

            MainWinVM.ExitCommand.Execute(sender);
		}

		private void DeviceTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			// Ignore selection changes while nodes are being modified
			if (DisableTreeViewSelection)
				return;

			TreeView tvItem = sender as TreeView;

			if (tvItem.SelectedItem is TreeViewItem)
			{
				TreeViewItem selected = tvItem.SelectedItem as TreeViewItem;

				// Check parent isn't a tree view item (i.e. not a child node)

				DependencyObject parent = VisualTreeHelper.GetParent(selected);

				// Walks up the visual tree to the nearest TreeView or TreeViewItem. If that is the
				// TreeView, the selection is a device node rather than a channel row.
				while (!(parent is TreeView || parent is TreeViewItem))
					parent = VisualTreeHelper.GetParent(parent);

				if (parent is TreeView)
					MainWinVM.SelectDevice(selected.Header.ToString());
			}
		}

		public void DeviceTreeView_Deselect()
		{
			TreeViewItem selected = DeviceTreeView.SelectedItem as TreeViewItem;

			if (selected != null)
			{
				DependencyObject parent = VisualTreeHelper.GetParent(selected);

				while (!(parent is TreeView || parent is TreeViewItem))
					parent = VisualTreeHelper.GetParent(parent);

				// Only a root device node is deselected. A selected channel row stays selected.
				if (parent is TreeView)
					selected.IsSelected = false;
			}
		}

		private void DeviceTreeView_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
		{
			TreeViewItem item = sender as TreeViewItem;
			if (item != null)
			{
				item.Focus();
				e.Handled = true;
			}
		}

		public void CloseDevice()
		{
			MainWinVM.SelectDevice(string.Empty);
		}

   
    }

}
