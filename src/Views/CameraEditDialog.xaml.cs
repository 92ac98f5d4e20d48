/*
 * Shows a themed dialog bound to the camera manager view model it receives; the close handler just
 * closes the window.
 */
using Plugin.Vision.Camera.ViewModels;
using SDM.UI.Foundation;
using System.Windows;

namespace Plugin.Vision.Camera.Views;

public partial class CameraEditDialog : ThemedWindow
{
    public CameraEditDialog(CameraManagerViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
