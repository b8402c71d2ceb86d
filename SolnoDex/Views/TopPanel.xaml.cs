using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Shapes;

namespace SolnoDex.Views
{
    /// <summary>
    /// Links to the pages, each made on its first visit and kept by its type name.
    /// </summary>
    public partial class TopPanel : UserControl
    {
        internal static readonly Dictionary<string, Page> Pages = new Dictionary<string, Page>();
        private static readonly Dictionary<Rectangle, Brush> ownFills = new Dictionary<Rectangle, Brush>();

        public TopPanel()
        {
            InitializeComponent();
        }

        private void Link_MouseUp(object sender, MouseButtonEventArgs e)
        {
            string name = (string)((FrameworkElement)sender).Tag;
            if (!Pages.TryGetValue(name, out Page page))
            {
                page = (Page)Activator.CreateInstance(Type.GetType(typeof(TopPanel).Namespace + "." + name));
                Pages[name] = page;
            }
            (Window.GetWindow(this) as NavigationWindow)?.Navigate(page);
        }

        /// <summary>
        /// The hover effect of an element named Xxx_suffix: the page's Rectangle_suffixS gets the
        /// hover fill or its own again, and an Image so named shows its _w picture while hovered.
        /// </summary>
        internal void ChangeStyle(Page pPage, string pName, bool pHover)
        {
            if (string.IsNullOrEmpty(pName) || pName.IndexOf('_') < 0)
                return;
            string suffix = pName.Substring(pName.IndexOf('_') + 1);
            if (pPage.FindName("Rectangle_" + suffix + "S") is Rectangle rectangle)
            {
                if (!ownFills.ContainsKey(rectangle))
                    ownFills[rectangle] = rectangle.Fill;
                rectangle.Fill = pHover ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF0D0F13")) : ownFills[rectangle];
            }
            if (pPage.FindName(pName) is Image image && image.Source != null)
            {
                string filename = image.Source.ToString();
                filename = filename.Substring(filename.LastIndexOf('/') + 1).Replace("_w.png", ".png");
                if (pHover)
                    filename = filename.Replace(".png", "_w.png");
                image.Source = new BitmapImage(new Uri(@"/images/" + filename, UriKind.RelativeOrAbsolute));
            }
        }
    }
}
