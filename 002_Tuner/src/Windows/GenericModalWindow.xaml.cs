using System.Windows;
using System.Windows.Controls;

namespace Tuner.Windows
{
    /// <summary>
    /// Interaction logic for GenericModalWindow.xaml
    /// </summary>
    public partial class GenericModalWindow : Window
    {
        public enum ModalResult
        {
            OK,
            Cancel,
            Continue
        }

        /// <summary>
        /// The button the user chose. Closing the window without one leaves Cancel.
        /// </summary>
        public ModalResult Result { get; private set; } = ModalResult.Cancel;

        /// <summary>
        /// One button per result, in the order given. Cancel makes ShowDialog return false, the
        /// others true.
        /// </summary>
        public GenericModalWindow(string title, string text, params ModalResult[] results)
        {
            InitializeComponent();
            Title = title;
            TitleText.Text = title;
            MessageText.Text = text;

            foreach (ModalResult result in results)
            {
                Button button = new Button()
                {
                    Content = result.ToString(),
                    MinWidth = 75,
                    Margin = new Thickness(8, 0, 0, 0),
                    IsCancel = result == ModalResult.Cancel,
                    IsDefault = result != ModalResult.Cancel
                };
                button.Click += (sender, e) =>
                {
                    Result = result;
                    DialogResult = result != ModalResult.Cancel;
                };
                ButtonPanel.Children.Add(button);
            }
        }
    }
}
