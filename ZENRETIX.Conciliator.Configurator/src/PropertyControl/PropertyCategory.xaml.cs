/*
 * A collapsible group of property rows for one category of an object, with a description area and
 * an optional remove button. AddProperty builds a PropertyItem for each descriptor, binds it to
 * that property on the selected object, copies its description and category attributes, and adds
 * it to the panel. Events from the rows are passed on: input errors are raised again as this
 * control's OnInputError, and activating a row shows its description on the UI thread. The remove
 * button raises RemoveEvent with the header text. IsDescriptionName and IsEditable are read only
 * when a row is created, so they must be set before AddProperty to take effect.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace ZENRETIX.Conciliator.Configurator.PropertyControl
{
    /// <summary>
    /// Interaction logic for PropertyCategory.xaml
    /// </summary>
    public partial class PropertyCategory : HeaderedContentControl
    {
        public EventHandler<InputErrorEventArgs> InputErrorEventHandler;
        public event EventHandler<InputErrorEventArgs> OnInputError;

        public EventHandler<RemoveEventArgs> RemoveEventHandler;
        public event EventHandler<RemoveEventArgs> RemoveEvent;

        private bool mRemoveVisible;

        private bool mIsDescriptionName;
        private bool mIsEditable = true;

        public PropertyCategory()
        {
            InitializeComponent();

            // Removes any children the XAML defines, so PropertyCount counts only rows added
            // through AddProperty.
            PropertyPanel.Children.Clear();

            // The button starts hidden, which matches mRemoveVisible starting as false.
            this.btnRemove.Visibility = Visibility.Hidden;
        }

       public int PropertyCount
       {
           get
           {
               return PropertyPanel.Children.Count;
           }
       }

       public bool IsDescriptionName
       {
           get
           { return mIsDescriptionName; }
           set
           { mIsDescriptionName = value; }
       }

       public bool IsEditable
       {
           get { return mIsEditable; }
           set { mIsEditable = value; }
       }

       public bool RemoveVisible
       {
           get { return mRemoveVisible; }
           set {
               mRemoveVisible = value;

               // Hidden still reserves the button's layout space, so the header layout doesn't
               // shift when it is toggled.
               if(mRemoveVisible == true)
                this.btnRemove.Visibility = Visibility.Visible;
               else
                   this.btnRemove.Visibility = Visibility.Hidden;
           }
       }

        public void SetCatName(string category)
        {
            this.categoryExpander.Header = category;
        }

        /// <summary>
        /// Erstellen und Hinzufï¿½gen von PropertyItems in die GUI zur Darstellung der Properies
        /// </summary>
        /// <param name="property">Eigenschaften der Variableninstanz</param>
        public void AddProperty(PropertyDescriptor property, object selectedObject)
        {
            // The current flag values are fixed into the row here. Changing them later does not
            // affect rows already added.
            PropertyItem currentProperty = new PropertyItem(mIsDescriptionName, mIsEditable);

            currentProperty.PropertyName = property.Name;
            // The binding path is the descriptor's name, so it resolves against selectedObject by
            // that property name.
            Binding itemBinding = new Binding(property.Name);
            itemBinding.Source = selectedObject;
            // Read-only descriptors get OneWay, so edits in the row are never written back to the
            // object.
            itemBinding.Mode = property.IsReadOnly ? BindingMode.OneWay : BindingMode.TwoWay;
            currentProperty.SetBinding(PropertyItem.PropertyValueProperty, itemBinding);

            currentProperty.OnActive += new EventHandler<PropertyItem.DescriptionEventArgs>(currentProperty_OnActive);
            currentProperty.OnInputError += new EventHandler<PropertyItem.InputErrorEventArgs>(PropertyItem_InputError);

            foreach (Attribute attribute in property.Attributes)
            {
                // The type must match exactly, so subclasses of DescriptionAttribute or
                // CategoryAttribute are not picked up. If an attribute repeats, the last one wins.
                if (attribute.GetType() == typeof(DescriptionAttribute))
                {
                    currentProperty.PropertyDescription = ((DescriptionAttribute)attribute).Description;
                }
                if (attribute.GetType() == typeof(CategoryAttribute))
                {
                    currentProperty.PropertyCategory = ((CategoryAttribute)attribute).Category;
                }
            }

            // This runs only after the binding and metadata are in place and before the row is
            // shown.
            currentProperty.SetBindingFinished();

            PropertyPanel.Children.Add(currentProperty);
        }

        void PropertyItem_InputError(object sender, PropertyItem.InputErrorEventArgs args)
        {
            if (OnInputError != null)
            {
                // The sender becomes this category rather than the row, and the row's arguments
                // are copied into this control's own argument type.
                OnInputError(this, new InputErrorEventArgs(args.InputField, args.InputValue));
            }
        }

        void currentProperty_OnActive(object sender, PropertyItem.DescriptionEventArgs e)
        {
            // When called off the UI thread, the same handler is queued on the application
            // dispatcher with the same arguments, so the text block is only touched on its own
            // thread.
            if (!Application.Current.Dispatcher.CheckAccess())
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new EventHandler<PropertyItem.DescriptionEventArgs>(currentProperty_OnActive), sender, e);
            else
                {
                    this.descriptionTextBlock.Text = e.Description;
                }
        }

        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            if (RemoveEvent != null)
            {
                // The category reported is the header's string form, as set by SetCatName.
                RemoveEvent(this, new RemoveEventArgs(this.categoryExpander.Header.ToString()));
            }
        }

        /// <summary>
        /// Carries the name of the category the user asked to remove.
        /// </summary>
        public class RemoveEventArgs : EventArgs
        {
            private string mCategory;

            public string Category
            {
                get { return mCategory; }
                set { mCategory = value; }
            }

            public RemoveEventArgs(string category)
            {
                Category = category;
            }
        }

        /// <summary>
        /// Carries the field name and the rejected text from a row's input error.
        /// </summary>
        public class InputErrorEventArgs : EventArgs
        {
            private string mInputField;
            private string mInputValue;

            public string InputField
            {
                get { return mInputField; }
                set { mInputField = value; }
            }

            public string InputValue
            {
                get { return mInputValue; }
                set { mInputValue = value; }
            }

            public InputErrorEventArgs(string inputField, string inputValue)
            {
                InputField = inputField;
                InputValue = inputValue;
            }
        }
    }
}
