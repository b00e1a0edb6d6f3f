/*
 * Defines an attached bool property that, when set true on a ListView, subscribes a handler that
 * clears every selection as soon as it is made; setting it false unsubscribes. Targets that are
 * not ListViews are ignored.
 */
using System.Windows;
using System.Windows.Controls;

namespace Utils
{
    public class ListViewCustomizer : DependencyObject
    {
        /// <summary>
        /// Defaults to false, so no handler is attached until the property is set true.
        /// </summary>
        public static readonly DependencyProperty IsSelectionDisabledProperty = DependencyProperty.RegisterAttached("IsSelectionDisabled",
            typeof(bool), typeof(ListViewCustomizer), new PropertyMetadata(false, OnIsSelectionDisabledChanged));

        public static bool GetIsSelectionDisabled(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsSelectionDisabledProperty);
        }

        public static void SetIsSelectionDisabled(DependencyObject obj, bool value)
        {
            obj.SetValue(IsSelectionDisabledProperty, value);
        }

        private static void OnIsSelectionDisabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var listView = d as ListView;
            if (listView == null)
                return;

            if ((bool)e.NewValue)
                listView.SelectionChanged += OnSelectionChanged;
            else
                listView.SelectionChanged -= OnSelectionChanged;
        }

        private static void OnSelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            var listView = (ListView)sender;
            // Setting SelectedIndex to -1 raises SelectionChanged again; the -1 check makes that
            // second call do nothing instead of looping.
            if (listView.SelectedIndex != -1) listView.SelectedIndex = -1;
        }
    }
}
