using System.Globalization;
using System.Windows.Controls;

namespace HccServiceTool.Validation;

/// <summary>
/// Accepts every value; a validation error needs a rule instance to attach to
/// </summary>
public class DummyValidationRule : ValidationRule
{
    /// <inheritdoc />
    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        return ValidationResult.ValidResult;
    }
}
