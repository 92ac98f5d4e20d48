/*
 * Hosts the camera manager UI. The view-model constructor sets the DataContext, and a left
 * double-click on a list item opens a modal CameraEditDialog that shares the same view model and
 * is owned by this control's window.
 */
using Plugin.Vision.Camera.ViewModels;
using SDM.UI.Foundation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Plugin.Vision.Camera.Views;

/// <summary>
/// CameraManagerView.xaml 的交互逻辑
/// </summary>
public partial class CameraManagerView : ThemedUserControl
{
    public CameraManagerView()
    {
        InitializeComponent();
    }

    public CameraManagerView(CameraManagerViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }

    private void OnCameraListDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only left double-clicks that land inside a ListBoxItem count, so clicks on empty list
        // space are ignored.
        if (e.ChangedButton != MouseButton.Left ||
            FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject) is null)
            return;

        // The dialog opens only when a camera is selected.
        if (DataContext is not CameraManagerViewModel vm || vm.SelectedCamera is null)
            return;

        var dialog = new CameraEditDialog(vm) { Owner = Window.GetWindow(this) };
        dialog.ShowDialog();
        e.Handled = true;
    }
}
