using System;
using System.Windows;
using System.Windows.Controls;

namespace SolnoDex.Views
{
    /// <summary>
    /// The tray's Exit question.
    /// </summary>
    public partial class FancyBalloon : UserControl
    {
        public event EventHandler OnYes;

        public FancyBalloon()
        {
            InitializeComponent();
        }

        public string BalloonText
        {
            get => tbkBalloonText.Text;
            set => tbkBalloonText.Text = value;
        }

        private void Yes_Click(object sender, RoutedEventArgs e)
        {
            // A balloon with an OnYes handler hands the answer on (to the open-orders warning);
            // only the last question ends the program.
            if (OnYes != null) OnYes(this, EventArgs.Empty);
            else Application.Current.Shutdown();
        }

        private void No_Click(object sender, RoutedEventArgs e)
        {
            Utils.NotifyIcon.CloseBalloon();
        }
    }
}
