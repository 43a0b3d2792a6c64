using System.Windows;
using System.Windows.Controls;
using TorbeRex.Studio.Sdk;

namespace TorbeRex.CustomerService;

// The Canvas, on a page of its own.
public partial class CustomerServiceView : UserControl {
    readonly IStudioHost _host;
    readonly IPluginStorage _store;
    CsConfig _config;

    public CustomerServiceView(IStudioHost host) {
        _host   = host;
        _store  = host.Storage(CustomerServicePlugin.Id);
        _config = _store.Load<CsConfig>("config");

        InitializeComponent();
        ShowState();
    }

    // What is behind the page depends on whether the Canvas is set up: without it, the page says
    // what there is to set up; with it, the page is the Canvas.
    void ShowState() {
        Welcome.Visibility = _config.Configured ? Visibility.Collapsed : Visibility.Visible;
        Canvas.Visibility  = _config.Configured ? Visibility.Visible   : Visibility.Collapsed;

        // Only builds a Canvas when none is there, so repeated calls keep the existing one and its
        // state.
        if (_config.Configured && Canvas.Content is not CanvasView) {
            Canvas.Content = new CanvasView(_host, _store, _config, SetUp);
        }
    }

    // Set up, from the page or from the Canvas: the wizard, pre-filled; when it gives a new
    // configuration, the Canvas is rebuilt around it and the previous one is closed.
    public void SetUp(bool ownMail) {
        // The current configuration pre-fills the wizard only once set up; before that it starts
        // empty.
        var setup = new SetupWindow(_host, _store, _config.Configured ? _config : null, ownMail);
        // A cancelled wizard, or one with no result, leaves the configuration and the Canvas as
        // they were.
        if (setup.ShowDialog() != true || setup.Result is null) {
            return;
        }

        _config = setup.Result;
        if (Canvas.Content is CanvasView old) {
            // The old Canvas is closed before being dropped, so its resources are released before
            // the new one is built.
            old.Close();
        }

        // Clearing the content lets ShowState build a new Canvas with the new configuration, since
        // it skips any existing CanvasView.
        Canvas.Content = null;
        ShowState();
    }

    void SetUp_Click(object sender, RoutedEventArgs e)   => SetUp(false);
    void OwnMail_Click(object sender, RoutedEventArgs e) => SetUp(true);
}
