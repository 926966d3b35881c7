using System.Windows;
using System.Windows.Media;

namespace SharedGUIResources.Tools
{
    public static class UIHelpers
    {
        /// <summary>
        /// Walks up from the child and returns the first parent of type T, or null when there is
        /// none. Content elements, which have no visual parent, go through their logical parent.
        /// </summary>
        public static T TryFindParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject parent = GetParentObject(child);
            while (parent != null)
            {
                if (parent is T found)
                {
                    return found;
                }
                parent = GetParentObject(parent);
            }
            return null;
        }

        /// <summary>
        /// The same upward walk as TryFindParent.
        /// </summary>
        public static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            return TryFindParent<T>(child);
        }

        /// <summary>
        /// Returns the element of type T under the point, that is the hit element itself or its
        /// first parent of type T, or null. The point is relative to the reference element.
        /// </summary>
        public static T TryFindFromPoint<T>(this UIElement reference, Point point) where T : DependencyObject
        {
            DependencyObject element = reference.InputHitTest(point) as DependencyObject;
            if (element == null)
            {
                return null;
            }
            if (element is T found)
            {
                return found;
            }
            return TryFindParent<T>(element);
        }

        private static DependencyObject GetParentObject(DependencyObject child)
        {
            if (child == null)
            {
                return null;
            }

            ContentElement contentElement = child as ContentElement;
            if (contentElement != null)
            {
                DependencyObject parent = ContentOperations.GetParent(contentElement);
                if (parent != null)
                {
                    return parent;
                }
                FrameworkContentElement frameworkContentElement = contentElement as FrameworkContentElement;
                return frameworkContentElement != null ? frameworkContentElement.Parent : null;
            }

            return VisualTreeHelper.GetParent(child);
        }
    }
}
