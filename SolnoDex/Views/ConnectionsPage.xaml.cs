/*
 * Code-behind for a WPF page that manages exchange API keys and one Valmelio key, passing edit,
 * delete and save actions to ConnectionsViewModel commands. On first load it sets up the hosting
 * NavigationWindow so that closing hides the app, and it handles an -autostart start. Exchange
 * keys are edited in the pLink popup. Image__edit_MouseUp fills the popup from a StockExchange,
 * decrypting stored secrets. SaveAPIKeys or Label_cancel_MouseUp then close it and clear the
 * secret fields. The Valmelio key box switches between read-only and editable, and the save and
 * edit icons swap to match.
 */
using SolnoDex.api;
using SolnoDex.models;
using SolnoDex.Properties;
using SolnoDex.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Shapes;

namespace SolnoDex.Views {
    /// <summary>
    /// Логика взаимодействия для ConnectionsPage.xaml
    /// </summary>
    public partial class ConnectionsPage : Page {
        /// <summary>
        /// Guards Page_Loaded so the window hooks and the TopPanel.Pages registration run once,
        /// because Loaded fires again each time the page re-enters the visual tree.
        /// </summary>
        bool wasInitialized = false;
        public ConnectionsPage() {
            InitializeComponent();
            // Later handlers cast DataContext to ConnectionsViewModel and call its commands, so it
            // must stay of that type.
            DataContext = new ConnectionsViewModel();
        }
        private void TbxPassword_GotFocus(object sender, RoutedEventArgs e) {
          // tbkPassword works as a placeholder over tbxPassword and is hidden while the box has
          // focus.
          tbkPassword.Visibility = Visibility.Hidden;
        }

        private void TbxPassword_LostFocus(object sender, RoutedEventArgs e) {
          tbkPassword.Visibility = string.IsNullOrEmpty(tbxPassword.Text)
            ? Visibility.Visible : Visibility.Hidden;
        }
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            if (!wasInitialized)
            {
                // Assumes the page is hosted in a NavigationWindow; otherwise the cast yields
                // null.
                var window = Window.GetWindow(this) as NavigationWindow;
                window.ShowsNavigationUI = false;
                window.Closing += delegate (object sender1, CancelEventArgs e1) //при закрытии окна
                {
                    // Cancelling the close keeps the process running: the main window is only
                    // hidden and removed from the taskbar.
                    e1.Cancel = true;
                    Application.Current.MainWindow.Visibility = Visibility.Hidden;
                    Application.Current.MainWindow.ShowInTaskbar = false;
                };
                wasInitialized = true;
                // Registers the page under its class name, "ConnectionsPage".
                TopPanel.Pages.Add(this.GetType().Name, this);

                // With fewer than 4 saved settings, or none, an autostarted app exits (for
                // example, 3 entries leads to Shutdown); otherwise it starts hidden.
                if (Environment.GetCommandLineArgs().Contains("-autostart"))
                {
                    Dictionary<string, string> stocks = Utils.LoadSettings();
                    if (stocks == null || stocks.Count < 4)
                    {
                        Application.Current.Shutdown();
                    }
                    else
                    {
                        Application.Current.MainWindow.Visibility = Visibility.Hidden;
                        Application.Current.MainWindow.ShowInTaskbar = false;
                    }
                }

                // The size is set only for a desktop window, not when the page is hosted in a
                // browser.
                if (!System.Windows.Interop.BrowserInteropHelper.IsBrowserHosted)
                {
                    WindowHeight = 800;
                    WindowWidth = 960;
                }
            }
            else
            {
                // On later loads, a height under 99 counts as a collapsed window and is reset to
                // 800 high by 960 wide.
                if (WindowHeight < 99)
                {
                    WindowHeight = 800;
                    WindowWidth = 960;
                }
            }
        }

        private void RowDefinition_MouseEnter(object sender, MouseEventArgs e)
        {
            // Reads the sender's Name by reflection, so any named element can share this handler;
            // pnlTop gets true on enter and false on leave.
            pnlTop.ChangeStyle(this, sender.GetType().GetProperty("Name").GetValue(sender).ToString(), true);
            Ellipse myEllipse = sender as Ellipse;
            if (myEllipse != null)
            {
                // Alpha FF gives an opaque hover fill; on leave it goes back to 3F, about 25%
                // opacity.
                myEllipse.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF0D0F13"));
            }
        }


        private void RowDefinition_MouseLeave(object sender, MouseEventArgs e)
        {
            pnlTop.ChangeStyle(this, sender.GetType().GetProperty("Name").GetValue(sender).ToString(), false);
            Ellipse myEllipse = sender as Ellipse;
            if (myEllipse != null)
            {
                myEllipse.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3F0D0F13"));
            }
        }

        private void Image__garbage_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The icon's Tag is the list item's ContentPresenter, and its Content is the bound
            // item passed to the delete command.
            ImageEllipse image = sender as ImageEllipse;
            if (image != null)
            {
                var context = this.DataContext as ConnectionsViewModel;
                context.DeleteSEApiKeyCommand.Execute((image.Tag as ContentPresenter).Content);
            }
        }

        private void Image_edit_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Makes the key box writable with a visible border and swaps the edit icon for the
            // save icon.
            tbxValmelioKey.IsReadOnly = false;
            tbxValmelioKey.BorderThickness = new Thickness(1);
            tbxValmelioKey.Focus();
            Image_save.Visibility = Visibility.Visible;
            Image_edit.Visibility = Visibility.Hidden;
        }

        private void Image_MouseUp(object sender, MouseButtonEventArgs e)
        {
            tbxValmelioKey.IsReadOnly = true;
            tbxValmelioKey.BorderThickness = new Thickness(0);
            var viewmodel = this.DataContext as ConnectionsViewModel;
            // Locks the box again and passes its current text to SaveValmelioKeyCommand.
            viewmodel.SaveValmelioKeyCommand.Execute(tbxValmelioKey.Text);
            Image_save.Visibility = Visibility.Hidden;
            Image_edit.Visibility = Visibility.Visible;
        }

        private void Image_cancel_MouseUp(object sender, MouseButtonEventArgs e)
        {
            tbxValmelioKey.IsReadOnly = true;
            tbxValmelioKey.BorderThickness = new Thickness(0);
            var viewmodel = this.DataContext as ConnectionsViewModel;
            // Cancel throws away typed changes by reloading ValmelioKey from the view model.
            tbxValmelioKey.Text = viewmodel.ValmelioKey;
            Image_save.Visibility = Visibility.Hidden;
            Image_edit.Visibility = Visibility.Visible;
        }

        private void Image_paste_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Pasting replaces the whole text rather than inserting at the caret.
            tbxValmelioKey.Text = Clipboard.GetText();
        }

        private void SaveAPIKeys(object sender, MouseButtonEventArgs e)
        {
            // pLink's DataContext is the exchange set by Image__edit_MouseUp. The command
            // arguments are, in order: exchange, API key, secret, passphrase.
            StockExchange se = pLink.DataContext as StockExchange;
            if (se != null)
            {
                var viewmodel = this.DataContext as ConnectionsViewModel;
                viewmodel.EditSEApiKeyCommand.Execute(
                   new object[] { se, tbxApiKey.Text, tbxSecretKey.Text, tbxPassword.Text });
            }
            // The secret and passphrase boxes are cleared and the popup closes even when nothing
            // was saved; tbxApiKey is left as it is.
            tbxSecretKey.Text = null;
            tbxPassword.Text = null;
            pLink.IsOpen = false;
        }

        private void Label_cancel_MouseUp(object sender, MouseButtonEventArgs e)
        {
            tbxSecretKey.Text = null;
            tbxPassword.Text = null;
            pLink.IsOpen = false;
        }

        private void Image__edit_MouseUp(object sender, MouseButtonEventArgs e)
        {
            ImageEllipse image = sender as ImageEllipse;
            if (image != null)
            {
                StockExchange stockExchange = (image.Tag as ContentPresenter).Content as StockExchange;
                if (stockExchange != null)
                {
                    // Setting null first makes the bindings refresh even when the same exchange is
                    // opened again.
                    pLink.DataContext = null;
                    pLink.DataContext = stockExchange;
                    try
                    {
                        // Loads images/<Name>.png from the application resources; any failure just
                        // leaves the logo empty.
                        imgLogo.Source = new BitmapImage(new Uri("pack://application:,,,/SolnoDex;component/images/" +
                          stockExchange.Name + ".png"));
                    }
                    catch
                    {
                        imgLogo.Source = null;
                    }
                    // Only GDAX and OKEX show a passphrase box, and their placeholder appears only
                    // when no passphrase is stored.
                    tbxPassword.Visibility = (((stockExchange.Name == "GDAX") || (stockExchange.Name == "OKEX")) ? Visibility.Visible :
                      Visibility.Hidden);
                    tbkPassword.Visibility = (((stockExchange.Name == "GDAX") || (stockExchange.Name == "OKEX")) &&
                      string.IsNullOrEmpty(stockExchange.API.PassPhrase)) ? Visibility.Visible : Visibility.Hidden;
                    if (stockExchange.API.SupportsSecretEncryption && !string.IsNullOrWhiteSpace(stockExchange.API.Secret))
                    {
                        // Decryption keys join the exchange name, "Enc", fixed text and ApiKey.
                        // The secret uses a "g()" piece and the passphrase "()", so the two keys
                        // differ, and the passphrase is decrypted only when it is non-blank.
                        string secretString = "ryptCode.Text.ToStrin";
                        tbxSecretKey.Text = StockAPI.Decrypt(
                          stockExchange.API.Secret, stockExchange.Name + "Enc" + secretString + "g()" + stockExchange.ApiKey);
                        if (!string.IsNullOrWhiteSpace(stockExchange.API.PassPhrase))
                        {
                            tbxPassword.Text = StockAPI.Decrypt(
                              stockExchange.API.PassPhrase, stockExchange.Name + "Enc" + secretString + "()" +
                              stockExchange.ApiKey);
                        }
                    }
                    else
                    {
                        // Without encryption, values are copied as stored; tbxPassword is filled
                        // even where it is hidden.
                        tbxSecretKey.Text = stockExchange.API.Secret;
                        tbxPassword.Text = stockExchange.API.PassPhrase;
                    }
                    pLink.IsOpen = true;
                }
            }
        }
    }
}
