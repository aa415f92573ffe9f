/*
 * A WPF property grid that reflects over an object's browsable properties and groups them into
 * PropertyCategory controls keyed by category name. Setting SelectedObject calls
 * SelectedObjectHelper, which switches to the UI dispatcher if needed, then creates or reuses one
 * category per name and adds each property to it. Category remove and input-error events are
 * re-raised as the grid's own events, with the grid as sender. The search box filters rows by
 * name, or by value text when SearchContent is set.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace ZENRETIX.Conciliator.Configurator.PropertyControl
{
    ///
    /// <summary xml:space="preserve">PropertyGrid</summary>
    ///
    public partial class PropertyGrid : HeaderedContentControl
    {
        private bool mIsSearchVisible = true;
        private object selectedObject = null;
        /// <summary>
        /// Maps each category name to its PropertyCategory, so properties with the same category
        /// share one control. This map and categoryPanel keep their entries across SelectedObject
        /// changes until ClearProperties runs.
        /// </summary>
        private Hashtable mCategories = null;
        /// <summary>
        /// The category used for properties without a CategoryAttribute.
        /// </summary>
        private string mMainCategory = "misc";
        private bool mSearchContent = false;
        private bool mIsEditable = true;


        public EventHandler<InputErrorEventArgs> InputErrorEventHandler;
        private EventHandler<InputErrorEventArgs> mInputErrorHandlers;

        public event EventHandler<InputErrorEventArgs> OnInputError
        {
            // A lock-free add: it reads the current delegate list, builds a combined one and
            // stores it only if the field still holds what was read. If another thread changed the
            // field meanwhile, CompareExchange returns the new value and the loop retries with it.
            add
            {
                var handler = this.mInputErrorHandlers;
                EventHandler<InputErrorEventArgs> assumed;
                do
                {
                    assumed = handler;
                    handler = Interlocked.CompareExchange<EventHandler<InputErrorEventArgs>>(ref this.mInputErrorHandlers, (EventHandler<InputErrorEventArgs>)Delegate.Combine(assumed, value), assumed);
                } while (handler != assumed);
            }
            // Uses the same retry loop with Delegate.Remove; removing a handler that is not
            // subscribed leaves the list unchanged.
            remove
            {
                var handler = this.mInputErrorHandlers;
                EventHandler<InputErrorEventArgs> assumed;
                do
                {
                    assumed = handler;
                    handler = Interlocked.CompareExchange<EventHandler<InputErrorEventArgs>>(ref this.mInputErrorHandlers, (EventHandler<InputErrorEventArgs>)Delegate.Remove(assumed, value), assumed);
                } while (handler != assumed);
            }
        }

        public EventHandler<RemoveEventArgs> RemoveEventHandler;
        private EventHandler<RemoveEventArgs> mRemoveHandlers;

        public event EventHandler<RemoveEventArgs> RemoveEvent
        {
            add
            {
                var handler = this.mRemoveHandlers;
                EventHandler<RemoveEventArgs> assumed;
                do
                {
                    assumed = handler;
                    handler = Interlocked.CompareExchange<EventHandler<RemoveEventArgs>>(ref this.mRemoveHandlers, (EventHandler<RemoveEventArgs>)Delegate.Combine(assumed, value), assumed);
                } while (handler != assumed);
            }
            remove
            {
                var handler = this.mRemoveHandlers;
                EventHandler<RemoveEventArgs> assumed;
                do
                {
                    assumed = handler;
                    handler = Interlocked.CompareExchange<EventHandler<RemoveEventArgs>>(ref this.mRemoveHandlers, (EventHandler<RemoveEventArgs>)Delegate.Remove(assumed, value), assumed);
                } while (handler != assumed);
            }
        }

        /// <summary>
        /// Carries the name of a removed category to RemoveEvent subscribers.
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

        private bool mIsDescriptionName;
        private bool mIsRemoveVisible;

        public bool IsDescriptionName
        {
            get { return mIsDescriptionName; }
            set { mIsDescriptionName = value; }
        }

        public bool IsEditable
        {
            get { return mIsEditable; }
            set { mIsEditable = value; }
        }

        public bool IsSearchVisible
        {
            get { return mIsSearchVisible; }
            // Unlike the other display options, this setter updates the search controls at once;
            // Hidden keeps their layout space.
            set
            {
                mIsSearchVisible = value;
                if (!mIsSearchVisible)
                {
                    searchTextBox.Visibility = Visibility.Hidden;
                    lblSearchTextBox.Visibility = Visibility.Hidden;
                }
                else
                {
                    searchTextBox.Visibility = Visibility.Visible;
                    lblSearchTextBox.Visibility = Visibility.Visible;
                }
            }
        }

        public bool IsRemoveVisible
        {
            get { return mIsRemoveVisible; }
            set { mIsRemoveVisible = value; }
        }

        public bool SearchContent
        {
            get { return mSearchContent; }
            set { mSearchContent = value; }
        }

        public object SelectedObject
        {
            get { return selectedObject; }
            // Properties are appended to whatever categories already exist; nothing is cleared
            // first.
            set
            {
                selectedObject = value;
                SelectedObjectHelper(selectedObject, null);
            }
        }

        public string MainCategory
        {
            get { return mMainCategory; }
            set { mMainCategory = value; }
        }

        public PropertyGrid()
        {
            InitializeComponent();
            searchTextBox.TextChanged += searchTextBox_TextChanged;
            mCategories = new Hashtable();
        }

        /// <summary>
        /// Empties both the name map and the panel, so the next SelectedObject builds fresh
        /// categories.
        /// </summary>
        public void ClearProperties()
        {
            if (mCategories != null)
            {
                mCategories.Clear();
            }
            categoryPanel.Children.Clear();
        }

        public void SelectedObjectHelper(Object value, EventArgs e)
        {
            // When called from another thread, the method re-queues itself on the application
            // dispatcher with the same arguments and returns at once; the work then runs
            // asynchronously on the UI thread.
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new EventHandler(SelectedObjectHelper), value, e);
            }
            else
            {
                foreach (PropertyDescriptor oneProp in TypeDescriptor.GetProperties(value))
                {
                    if (oneProp.IsBrowsable == false)
                        continue;
                    PropertyCategory propCategory = null;

                    // A property marked [Category("Network")] goes under "Network" and an unmarked
                    // one goes under mMainCategory. The exact-type test means a subclass of
                    // CategoryAttribute is not recognised.
                    string curCategory = mMainCategory;

                    foreach (System.Attribute attr in oneProp.Attributes)
                    {
                        if (attr.GetType() == typeof(CategoryAttribute))
                        {
                            curCategory = ((CategoryAttribute)attr).Category;
                        }
                    }
                    if (mCategories.ContainsKey(curCategory))
                    {
                        propCategory = (PropertyCategory)mCategories[curCategory];
                    }
                    else
                    {
                        // A new category takes the current IsDescriptionName, IsRemoveVisible and
                        // IsEditable values, and later changes to those properties do not reach
                        // it. This is why they must be set before SelectedObject.
                        propCategory = new PropertyCategory();
                        propCategory.IsDescriptionName = mIsDescriptionName;
                        propCategory.RemoveVisible = IsRemoveVisible;
                        propCategory.RemoveEvent += PropertyCategory_RemoveEvent;
                        propCategory.OnInputError += PropertyCategory_InputError;
                        propCategory.IsEditable = mIsEditable;
                        propCategory.SetCatName(curCategory);
                        mCategories.Add(curCategory, propCategory);
                        categoryPanel.Children.Add(propCategory);
                    }
                    propCategory.AddProperty(oneProp, selectedObject);
                }
            }
        }

        private void PropertyCategory_RemoveEvent(object sender, PropertyCategory.RemoveEventArgs args)
        {
            if (mRemoveHandlers != null)
            {
                mRemoveHandlers(this, new RemoveEventArgs(args.Category));
            }
            categoryPanel.Children.Remove((System.Windows.UIElement)sender);
        }

        /// <summary>
        /// Re-raises a category's input error with the grid as sender, copying the field name and
        /// value; with no subscribers the error is dropped.
        /// </summary>
        private void PropertyCategory_InputError(object sender, PropertyCategory.InputErrorEventArgs args)
        {
            if (mInputErrorHandlers != null)
            {
                mInputErrorHandlers(this, new InputErrorEventArgs(args.InputField, args.InputValue));
            }
        }

        private void searchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Matching is case-insensitive because both sides are lowered, and an empty search
            // shows every row.
            string searchText = searchTextBox.Text.ToLower();
            // Casts every panel child to PropertyCategory, which holds because
            // SelectedObjectHelper is the only code here that adds children.
            foreach (PropertyCategory cat in categoryPanel.Children)
            {
                bool atLeastOneVisible = false;
                foreach (PropertyItem property in cat.PropertyPanel.Children)
                {
                    Visibility propVis = Visibility.Visible;
                    if (!mSearchContent)
                    {
                        if (property.PropertyName.ToLower().Contains(searchText) || searchText.Equals(string.Empty))
                        {
                            propVis = Visibility.Visible;
                            atLeastOneVisible = true;
                        }
                        else
                        {
                            propVis = Visibility.Hidden;
                        }
                    }
                    else
                    {
                        // Value search uses Convert.ToString, so a null value becomes empty text
                        // and shows only when the search is empty.
                        if (Convert.ToString(property.PropertyValue).ToLower().Contains(searchText) || searchText.Equals(string.Empty))
                        {
                            propVis = Visibility.Visible;
                            atLeastOneVisible = true;
                        }
                        else
                        {
                            propVis = Visibility.Hidden;
                        }
                    }
                    // Hidden rows keep their space in the panel rather than collapsing.
                    property.Visibility = propVis;
                }
                // A category expands when any row matches and collapses otherwise. For example,
                // searching "port" over TargetIP and TargetPort shows only TargetPort and keeps
                // the category open, while "xyz" hides both rows and collapses it.
                cat.categoryExpander.IsExpanded = atLeastOneVisible;
            }
        }
    }
}
