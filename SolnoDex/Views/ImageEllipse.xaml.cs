/*
 * A user control that shows an image on an ellipse and highlights on hover. Entering makes the
 * ellipse opaque and swaps the image to its "_w" variant, and leaving restores both. ImageFile
 * sets the base picture from /images/<name>.png.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SolnoDex.Views
{
    /// <summary>
    /// Логика взаимодействия для ImageEllipse.xaml
    /// </summary>
    public partial class ImageEllipse : UserControl
    {
        public string ImageFile
        {
            get { return imageFile; }
            set
            {
                imageFile = value;
                // Replaces whatever variant is showing with the base image, so the next hover
                // toggle starts from it.
                Image.Source = new BitmapImage(new Uri(@"/images/" + imageFile + ".png", UriKind.RelativeOrAbsolute));
            }
        }
        private string imageFile;
        public ImageEllipse()
        {
            InitializeComponent();
        }

        private void Canvas_MouseEnter(object sender, MouseEventArgs e)
        {
            Ellipse.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF0D0F13"));
            ChangeImage(Image);
        }

        private void Canvas_MouseLeave(object sender, MouseEventArgs e)
        {
            Ellipse.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3F0D0F13"));
            ChangeImage(Image);
        }

        /// <summary>
        /// Toggles by file name, so enter and leave must alternate. For example,
        /// ".../images/trash.png" becomes "/trash.png"; Length-5 strips "/" and ".png" to give
        /// "trash", and the image becomes trash_w.png. Going back, "/trash_w.png" with Length-7
        /// also gives "trash".
        /// </summary>
        private void ChangeImage(Image pImage)
        {
            if (pImage != null && pImage.Source != null)
            {
                string filename = pImage.Source.ToString();
                filename = filename.Substring(filename.LastIndexOf('/'));
                if (!filename.ToLower().Contains("_w.png"))
                {
                    filename = filename.Substring(1, filename.Length - 5);
                    pImage.Source = new BitmapImage(new Uri(@"/images/" + filename + "_w.png", UriKind.RelativeOrAbsolute));
                }
                else
                {
                    filename = filename.Substring(1, filename.Length - 7);
                    pImage.Source = new BitmapImage(new Uri(@"/images/" + filename + ".png", UriKind.RelativeOrAbsolute));
                }
            }
        }
    }
}
