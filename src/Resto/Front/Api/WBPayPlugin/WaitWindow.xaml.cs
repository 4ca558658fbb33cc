/*
 * Code-behind for a window that shows a message. Its close button sets the processor's shared
 * cancel flag and closes the window through the application dispatcher. The Exit command binding
 * has an empty handler.
 */
using System.Windows;
using System.Windows.Input;

namespace Resto.Front.Api.WBPayPlugin
{
    public partial class WaitWindow
    {
        public static readonly RoutedCommand ExitCommand = new RoutedCommand("Exit", typeof(Window));
 
        private readonly CommandBinding exitCommandBinding = new CommandBinding(
            ExitCommand,
            (s, e) => { });
 
        public WaitWindow(string message)
        {
            InitializeComponent();
            txtHeader.Text = message;
        }

        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            WBPayPaymentProcessor.cancel = true;
            Application.Current.Dispatcher.Invoke(() =>
            {
                Close();
            });
        }
    }
}
