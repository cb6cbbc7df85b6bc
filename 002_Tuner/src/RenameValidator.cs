using System.Globalization;
using System.Windows.Controls;

namespace Tuner
{
    /// <summary>
    /// A new name for a profile is valid when it is not blank and differs from the old name.
    /// </summary>
    public class RenameValidator : ValidationRule
    {
        private readonly string _oldName;

        public RenameValidator(string oldName)
        {
            _oldName = oldName;
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string name = value as string;
            if (string.IsNullOrWhiteSpace(name) || name == _oldName)
            {
                return new ValidationResult(false, "Enter a new name.");
            }
            return ValidationResult.ValidResult;
        }
    }
}
