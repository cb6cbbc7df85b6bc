using System.Globalization;
using System.Windows.Controls;
using Tuner.Settings;

namespace Tuner
{
    /// <summary>
    /// A new profile name is valid when the app has no profile of that name.
    /// </summary>
    public class NewProfileValidator : ValidationRule
    {
        private readonly IAppDetails _app;

        public NewProfileValidator(IAppDetails app)
        {
            _app = app;
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // IsProfileNameUnique also rejects an empty name.
            if (_app.IsProfileNameUnique(value as string))
            {
                return ValidationResult.ValidResult;
            }
            return new ValidationResult(false, "Enter a name that no other profile of this application has.");
        }
    }
}
