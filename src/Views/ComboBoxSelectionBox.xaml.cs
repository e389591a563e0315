/*
 * Modal dialog that lets the user pick one item from a list. The caller sets TitleText,
 * DescriptionText, Items and DisplayMemberPath before showing it, and the Loaded handler copies
 * them onto the window and combo box. OK stores the combo box selection in SelectedItem and closes
 * with DialogResult true; Cancel closes with false.
 */
using System.Collections.Generic;
using System.Windows;

namespace HccServiceTool.Views
{
    /// <summary>
    /// Interaction logic for ComboBoxSelectionBox.xaml
    /// </summary>
    public partial class ComboBoxSelectionBox
    {
        public string TitleText { get; set; } = "";
        public string DescriptionText { get; set; } = "";
        public List<object> Items { get; set; } = new();
        public string DisplayMemberPath { get; set; } = "";

        public ComboBoxSelectionBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Selected item element
        /// </summary>
        public object? SelectedItem { get; set; }


        /// <summary>
        /// These properties are read only here, so changes made after the window has loaded do not
        /// reach the controls.
        /// </summary>
        private void ComboBoxSelectionBox_OnLoaded(object sender, RoutedEventArgs e)
        {
            Title = TitleText;
            LblRequest.Content = DescriptionText;
            CbSelection.DisplayMemberPath = DisplayMemberPath;
            CbSelection.ItemsSource = Items;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // This can be null if OK is pressed with nothing chosen.
            SelectedItem = CbSelection.SelectedItem;
            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
