/*
 * Code-behind for the rules settings view. It forwards the grid's selection and the group editor's
 * focus changes to the SettingsViewModel held in DataContext. It also re-measures the grid's
 * columns once the first rule row appears. Events that arrive while DataContext holds no
 * SettingsViewModel are ignored.
 */
using Ascon.Pilot.Theme.Controls;
using PdfGraphicLayers.ViewModels;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace PdfGraphicLayers
{
    /// <summary>
    /// Interaction logic for SettingsView.xaml
    /// </summary>
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();

            // При первом заполнении таблицы правил ширины колонок пересчитываются
            // отложенно, после завершения компоновки.
            ((INotifyCollectionChanged)rulesGrid.Items).CollectionChanged += OnRulesGridItemsChanged;
        }

        private void OnRulesGridItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only an Add that leaves exactly one item in the grid triggers the re-measure. Later
            // additions keep the widths already computed.
            if (e.Action != NotifyCollectionChangedAction.Add || rulesGrid.Items.Count != 1)
                return;
            // Loaded priority defers the call until layout has run for the new row, so Auto
            // measures real content.
            Dispatcher.BeginInvoke(new Action(RecomputeColumnWidths), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Переключает ширину каждой колонки в Auto и возвращает прежнее значение,
        /// чтобы колонки заново измерились по содержимому.
        /// </summary>
        private void RecomputeColumnWidths()
        {
            foreach (var column in rulesGrid.Columns)
            {
                // The column's own width setting, whether star, pixel or auto, is saved and then
                // put back, so the column keeps its kind of width after being re-measured.
                var width = column.Width;
                column.Width = DataGridLength.Auto;
                column.Width = width;
            }
        }

        /// <summary>
        /// Передает выделенные в таблице правила в модель представления.
        /// </summary>
        private void OnRulesSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The whole current selection is passed, not just the change in e, and OfType drops
            // items that are not RuleViewModel.
            if (sender is DataGrid grid)
            {
                if (DataContext is SettingsViewModel model)
                    model.SetSelectedRules(grid.SelectedItems.OfType<RuleViewModel>());
            }
        }

        private void OnGroupEditorGotFocus(object sender, RoutedEventArgs e)
        {
            // Не фиксируем значение: текст сохраняется при снятии фокуса,
            // а не после каждой буквы. Здесь только запоминаем исходное значение.
            if (DataContext is SettingsViewModel model)
                model.BeginGroupEdit();
        }

        private void OnGroupEditorLostFocus(object sender, RoutedEventArgs e)
        {
            // Снятие фокуса фиксирует текущий текст.
            if (DataContext is SettingsViewModel model)
                model.CommitGroupEdit();
        }
    }
}
