/*
 * A user control that shows an image, or its text when there is no image; setting IconImage
 * switches the text's visibility to match.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Tuner
{
    /// <summary>
    /// An application's icon; the text shows where there is no image.
    /// </summary>
    public partial class AppIcon : UserControl
    {
        public AppIcon()
        {
            InitializeComponent();
        }

        public ImageSource IconImage
        {
            get => IconImg.Source;
            set
            {
                IconImg.Source = value;
                // Collapsed rather than hidden, so the text takes no layout space beside an image.
                IconTxt.Visibility = value == null ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public string IconText
        {
            get => IconTxt.Text;
            set => IconTxt.Text = value;
        }
    }
}
