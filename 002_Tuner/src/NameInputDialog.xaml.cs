/*
 * A modal prompt for one name. The caller supplies the starting text and a ValidationRule, shows
 * the dialog, and reads Input once DialogResult is true. Each edit reruns the rule on the trimmed
 * text, updating the OK button and the error line together.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Tuner
{
    /// <summary>
    /// Asks for a name; OK is enabled only while the validator accepts the trimmed input.
    /// </summary>
    public partial class NameInputDialog : Window
    {
        private readonly ValidationRule _validator;

        public NameInputDialog(string initial, ValidationRule validator)
        {
            _validator = validator;
            InitializeComponent();
            InputBox.Text = initial;
            InputBox.SelectAll();
            // This runs once before any edit, so OK and the error line already match the initial
            // text, such as an empty start that the rule rejects.
            Validate();
        }

        public string DialogTitle
        {
            get { return Title; }
            set { Title = value; }
        }

        public string Message
        {
            get { return MessageText.Text; }
            set { MessageText.Text = value; }
        }

        public string Input
        {
            get { return InputBox.Text.Trim(); }
        }

        private void Validate()
        {
            ValidationResult result = _validator.Validate(Input, CultureInfo.CurrentCulture);
            OKButton.IsEnabled = result.IsValid;
            ErrorText.Text = result.IsValid ? "" : result.ErrorContent as string;
        }

        private void InputBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            Validate();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // In a dialog opened with ShowDialog, setting DialogResult also closes the window.
            DialogResult = true;
        }
    }
}
