/*
 * Shows a page with the program version and user data, plus a converter that turns a bool into
 * status text. The constructor formats the assembly version with a zero-padded minor part and
 * binds the page to UserInfo.User. Mouse-enter and mouse-leave handlers pass the sender's Name and
 * hover state to pnlTop.ChangeStyle, and mouse-up handlers hand fixed web addresses to
 * Process.Start.
 */
using SolnoDex.models;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace SolnoDex.Views
{
    internal class BoolToStatusConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Expects a boxed bool; true gives "Online" and false "Offline". A null or non-bool value
        /// throws on unboxing.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!(bool)value)
                return "Offline";

            return "Online";
        }

        /// <summary>
        /// The binding is one-way only.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
    public partial class AboutPage : Page
    {
        public AboutPage()
        {
            InitializeComponent();
            // Version 1.2.3 is shown as "ver. 1.02.3", while a two-digit minor such as 12 is kept
            // as is.
            string[] ver = typeof(AboutPage).Assembly.GetName().Version.ToString(3).Split('.');
            string minor = ver[1];
            if (minor.Length == 1) minor= "0"+ver[1];
            tbxVersion.Text = "ver. "+ver[0] +"."+ minor +"."+ver[2];
            this.DataContext = UserInfo.User;
        }

        private void Label_add_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // dynamic resolves Name at runtime, so any element with a Name property can use this
            // handler.
            pnlTop.ChangeStyle(this, (sender as dynamic).Name, false);
        }

        private void Label_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            pnlTop.ChangeStyle(this, (sender as dynamic).Name, true);
        }

        private void Canvas_Sign_In_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Process.Start("https://platform.tradingdesk.example/auth/login");
        }

        private void Canvas_Sign_Up_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Process.Start("https://platform.tradingdesk.example/auth/register");
        }

        private void TextBlock_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Opens whatever text the clicked block shows, so that text must be a valid address.
            Process.Start((sender as TextBlock).Text);
        }

        private void TextBox_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Process.Start("https://tradingdesk.example/privacy-policy");
        }

        private void Run_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Process.Start("https://tradingdesk.example");
        }

        private void Run_MouseUp_1(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Process.Start("https://tradingdesk.example/terms");
        }
    }
}
