/*
 * Keeps an attached SelectedItem property on a TreeView in step with the tree's selection in both
 * directions. Setting the property selects the matching item container, and selecting in the tree
 * writes the new item back to the property. Each tree gets one private behavior object that holds
 * the SelectedItemChanged subscription. That object is stored in a static dictionary the first
 * time the property is set on the tree.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace solbeto.Helper
{
    /// <summary>
    /// Attached SelectedItem property for TreeView.
    /// </summary>
    public class TreeViewHelper
    {
        #region Private fields

        /// <summary>
        /// One behavior per TreeView, keyed by the TreeView and created when the property is
        /// first set on it.
        /// </summary>
        private static Dictionary<DependencyObject, TreeViewSelectedItemBehavior> behaviors =
            new Dictionary<DependencyObject, TreeViewSelectedItemBehavior>();

        #endregion

        #region Public methods

        public static object GetSelectedItem(DependencyObject obj)
        {
            return obj.GetValue(SelectedItemProperty);
        }

        public static void SetSelectedItem(DependencyObject obj, object value)
        {
            obj.SetValue(SelectedItemProperty, value);
        }

        #endregion

        #region The SelectedItem Dependency Property

        /// <summary>
        /// The default is null. Setting null first does not fire the change callback, so the
        /// coerce callback attaches the tree-to-property sync whenever a value is set.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.RegisterAttached("SelectedItem", typeof(object), typeof(TreeViewHelper),
            new UIPropertyMetadata(null, SelectedItemChanged, CoerceSelectedItem));

        /// <summary>
        /// Objects that are not a TreeView are skipped, and a tree already in the dictionary keeps
        /// its first behavior; the value passes through unchanged.
        /// </summary>
        private static object CoerceSelectedItem(DependencyObject obj, object value)
        {
            TreeView view = obj as TreeView;
            if (view != null && !behaviors.ContainsKey(obj))
                behaviors.Add(obj, new TreeViewSelectedItemBehavior(view));
            return value;
        }

        /// <summary>
        /// Pushes the new value into the tree; the selection event then writes the same value back,
        /// and because it equals the current value, no further change callback follows.
        /// </summary>
        private static void SelectedItemChanged(
            DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            TreeView view = obj as TreeView;
            if (view == null)
                return;

            if (!behaviors.ContainsKey(obj))
                behaviors.Add(obj, new TreeViewSelectedItemBehavior(obj as TreeView));

            var behavior = behaviors[obj];
            behavior.ChangeSelectedItem(e.NewValue);
        }

        #endregion

        #region TreeViewSelectedItemBehavior Class

        private class TreeViewSelectedItemBehavior
        {
            #region Private Fields

            TreeView view;

            #endregion

            #region Constructor

            public TreeViewSelectedItemBehavior(TreeView view)
            {
                this.view = view;
                // The handler is never removed, and the static dictionary keeps each tree and its
                // behavior referenced.
                view.SelectedItemChanged += (sender, e) => SetSelectedItem(view, e.NewValue);
            }

            #endregion

            #region Public Methods

            internal void ChangeSelectedItem(object p)
            {
                // ContainerFromItem on the tree's own generator finds only top-level items that
                // already have containers. A nested or not-yet-generated item gives null, and the
                // selection is left as it is.
                TreeViewItem tvItem = (TreeViewItem)view.ItemContainerGenerator.ContainerFromItem(p);
                if (tvItem != null)
                    tvItem.IsSelected = true;
            }

            #endregion
        }

        #endregion
    }
}
