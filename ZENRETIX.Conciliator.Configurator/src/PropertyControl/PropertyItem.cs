using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace ZENRETIX.Conciliator.Configurator.PropertyControl
{
    /// <summary>
    /// One row of a PropertyCategory: a label and an editor bound to one property of the selected
    /// object through PropertyValue. Booleans get a check box, every other type a text box whose
    /// text is converted back with the type's converter.
    /// </summary>
    public class PropertyItem : UserControl
    {
        public static readonly DependencyProperty PropertyValueProperty =
            DependencyProperty.Register("PropertyValue", typeof(object), typeof(PropertyItem));

        public event EventHandler<DescriptionEventArgs> OnActive;
        public event EventHandler<InputErrorEventArgs> OnInputError;

        private bool mIsDescriptionName;
        private bool mIsEditable;
        private TextBox mTextBox;

        public string PropertyName { get; set; }
        public string PropertyDescription { get; set; }
        public string PropertyCategory { get; set; }

        public object PropertyValue
        {
            get { return GetValue(PropertyValueProperty); }
            set { SetValue(PropertyValueProperty, value); }
        }

        public PropertyItem(bool isDescriptionName, bool isEditable)
        {
            mIsDescriptionName = isDescriptionName;
            mIsEditable = isEditable;
        }

        /// <summary>
        /// Builds the row once the binding, description and category are set.
        /// </summary>
        public void SetBindingFinished()
        {
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            TextBlock label = new TextBlock();
            label.Margin = new Thickness(2);
            label.Text = mIsDescriptionName && !string.IsNullOrEmpty(PropertyDescription) ? PropertyDescription : PropertyName;
            grid.Children.Add(label);

            Control editor;
            if (PropertyValue is bool)
            {
                CheckBox check = new CheckBox();
                check.IsChecked = (bool)PropertyValue;
                check.IsEnabled = mIsEditable;
                check.Click += delegate { PropertyValue = check.IsChecked == true; };
                editor = check;
            }
            else
            {
                mTextBox = new TextBox();
                mTextBox.Text = PropertyValue == null ? "" : PropertyValue.ToString();
                mTextBox.IsReadOnly = !mIsEditable;
                mTextBox.LostFocus += TextBox_LostFocus;
                editor = mTextBox;
            }
            editor.Margin = new Thickness(2);
            editor.GotFocus += delegate
            {
                if (OnActive != null)
                    OnActive(this, new DescriptionEventArgs(PropertyDescription));
            };
            Grid.SetColumn(editor, 1);
            grid.Children.Add(editor);

            Content = grid;
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!mIsEditable)
                return;
            Type type = PropertyValue == null ? typeof(string) : PropertyValue.GetType();
            try
            {
                PropertyValue = TypeDescriptor.GetConverter(type).ConvertFromString(mTextBox.Text);
            }
            catch (Exception)
            {
                if (OnInputError != null)
                    OnInputError(this, new InputErrorEventArgs(PropertyName, mTextBox.Text));
                mTextBox.Text = PropertyValue == null ? "" : PropertyValue.ToString();
            }
        }

        public class DescriptionEventArgs : EventArgs
        {
            public string Description { get; set; }

            public DescriptionEventArgs(string description)
            {
                Description = description;
            }
        }

        public class InputErrorEventArgs : EventArgs
        {
            public string InputField { get; set; }
            public string InputValue { get; set; }

            public InputErrorEventArgs(string inputField, string inputValue)
            {
                InputField = inputField;
                InputValue = inputValue;
            }
        }
    }
}
