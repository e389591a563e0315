/*
 * Modal dialog that asks for a single line of text made only of ASCII letters, digits, underscore
 * and hyphen. The caller sets TitleText and DescriptionText before showing it; on load they become
 * the window title and the label, and the text box takes focus. Every edit re-checks the pattern
 * and marks the text box binding invalid or clears it. OK closes with DialogResult true only when
 * the text matches.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using HccServiceTool.Validation;

namespace HccServiceTool.Views
{
    /// <summary>
    /// Interaction logic for InputBox.xaml
    /// </summary>
    public partial class InputBox
    {
        public string SelectedText { get; set; } = "";
        public string TitleText { get; set; } = "";
        public string DescriptionText { get; set; } = "";

        public InputBox()
        {
            InitializeComponent();
        }

        private void InputBox_OnLoaded(object sender, RoutedEventArgs e)
        {
            Title = TitleText;
            LblRequest.Content = DescriptionText;
            TbText.Focus();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            SelectedText = TbText.Text;

            // The + needs at least one character, so empty text keeps the dialog open; for example
            // "abc-1" passes and "a b" fails on the space.
            if (Regex.IsMatch(SelectedText, @"^([A-Za-z0-9_-])+$"))
            {
                SetTextValidationSuccess();
                DialogResult = true;
                Close();
            }
            else
            {
                SetTextValidationFailed();
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void TbText_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            SelectedText = TbText.Text;

            if (Regex.IsMatch(SelectedText, @"^([A-Za-z0-9_-])+$"))
            {
                SetTextValidationSuccess();
            }
            else
            {
                SetTextValidationFailed();
            }
        }

        private void SetTextValidationFailed()
        {
            // An error can only be marked through a binding on the Text property; without one,
            // nothing is shown.
            BindingExpression? be = TbText.GetBindingExpression(TextBox.TextProperty);
            if (be != null)
            {
                // ValidationError takes a rule as its first argument; the message string is what
                // an error template can display.
                ValidationError ve = new ValidationError(new DummyValidationRule(), be, "Invalid characters in string", null);
                System.Windows.Controls.Validation.MarkInvalid(be, ve);
            }
        }

        private void SetTextValidationSuccess()
        {
            BindingExpression? be = TbText.GetBindingExpression(TextBox.TextProperty);
            if (be != null)
                System.Windows.Controls.Validation.ClearInvalid(be);
        }
    }
}
