/*
 * WPF validation rule that rejects any value whose text form is shorter than four characters.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	public class RequiredValidationRule : ValidationRule
	{
		public override ValidationResult Validate(object value, CultureInfo cultureInfo)
		{
			ValidationResult result = new ValidationResult(true, null);

			if (value == null)
				value = string.Empty;

			// Null was turned into an empty string above, so it fails too; "abc" (length 3) fails,
			// while "abcd" (length 4) passes.
			if (value.ToString().Length <= 3)
			{
				result = new ValidationResult(false, "Required field has to contain at least 4 characters.");
			}

			return result;
		}
	}
}
