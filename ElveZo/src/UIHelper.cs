using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using DependencyObject = System.Windows.DependencyObject;

namespace ElveZo
{
    // Usage: UIHelper.Bind( myUI, myUI.GetType().GetProperty("Value").Name, uiSlider, Slider.ValueProperty );

    public static class UIHelper
    {
        /// <summary>
        /// Binds dp on destinationObject to the sourcePath property of dataSource. PropertyChanged
        /// pushes every change back to the source at once, not just on focus loss.
        /// </summary>
        public static void Bind( object dataSource, string sourcePath, FrameworkElement destinationObject, DependencyProperty dp )
        {
            Binding binding             =   new Binding();
            binding.Source              =   dataSource;
            binding.UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged;// Bind to controls to dynamically update values
            binding.Path                = new PropertyPath( sourcePath );
            destinationObject.SetBinding( dp, binding );
        }
    }

    public static class UIHelpers
    {
        /// <summary>
        /// Walks up the tree and returns the nearest ancestor of type T, or null at the root. The
        /// child itself is never tested.
        /// </summary>
        public static T TryFindParent<T>(DependencyObject child) where T : DependencyObject
        {
            //Get parent item
            DependencyObject parentObject = GetParentObject(child);

            //Test null
            if (parentObject == null)
                return null;

            //Check if the parent is the correct type
            if (parentObject is T parent)
            {
                return parent;
            }
            else
            {
                //Continue up the parent visual tree
                return TryFindParent<T>(parentObject);
            }
        }

        /// <summary>
        /// Gets the parent object by checking either the VisualParent or the LogicalParent
        /// </summary>
        public static DependencyObject GetParentObject(DependencyObject child)
        {
            //Test null element
            if (child == null)
            {
                return null;
            }

            // Content elements such as Run have no visual parent. Their content parent is tried
            // first, then the logical parent.
            if (child is ContentElement contentElement)
            {
                DependencyObject tempParent = ContentOperations.GetParent(contentElement);
                if (tempParent != null)
                {
                    return tempParent;
                }

                //Use LogicalTreeHelper
                return contentElement is FrameworkContentElement fce ? fce.Parent : null;
            }
            else
            {
                //Use VisualTreeHelper
                return VisualTreeHelper.GetParent(child);
            }
        }

        /// <summary>
        /// Pushes the current target values of the given properties to their sources on obj and
        /// every visual descendant. Properties without a binding are skipped.
        /// </summary>
        public static void UpdateBindingSources(DependencyObject obj, params DependencyProperty[] properties)
        {
            foreach (DependencyProperty dp in properties)
            {
                BindingExpression be = BindingOperations.GetBindingExpression(obj, dp);
                be?.UpdateSource();
            }

            int count = VisualTreeHelper.GetChildrenCount(obj);
            for (int i = 0; i < count; i++)
            {
                DependencyObject subObj = VisualTreeHelper.GetChild(obj, i);
                UpdateBindingSources(subObj, properties);
            }
        }

        /// <summary>
		/// Finds the parent of an element based on a specified point
		/// </summary>
		public static T TryFindFromPoint<T>(UIElement reference, Point point)
            where T : DependencyObject
        {

            // A null hit means nothing hit-testable lies at the point. A hit that is already a T
            // is returned itself before any ancestors are searched.
            DependencyObject element = reference.InputHitTest(point) as DependencyObject;
            if (element == null)
                return null;
            else if (element is T)
                return (T)element;
            else
                return TryFindParent<T>(element);
        }

    }
}
