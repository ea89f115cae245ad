/*
 * Lets the user reorder categories, and the element types inside each category, by dragging a
 * handle, with the changes written straight into the view model's collections. A left press on a
 * handle stores the handle, its model and its row border in fields, highlights the row and
 * captures the mouse. While captured, each mouse move hit-tests under the pointer and moves the
 * dragged item to the position of the item found there, so the list reorders live as the pointer
 * crosses rows. Release restores the row's colours, frees the capture and clears the fields;
 * category and type drags keep separate state.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RalroLix.SmartJoin.Models;
using RalroLix.SmartJoin.ViewModels;

namespace RalroLix.SmartJoin.Views
{
    public partial class SmartJoinWindow : Window
    {
        /// <summary>
        /// State of a category drag in progress, set on press and cleared on release; all three are
        /// null when no category drag is active.
        /// </summary>
        private FrameworkElement? _activeCatHandle;
        private CategoryItemModel? _activeCatModel;
        private Border? _activeCatBorder;

        /// <summary>
        /// State of a type drag in progress, kept apart from the category state so each has its own
        /// highlight and release.
        /// </summary>
        private FrameworkElement? _activeTypeHandle;
        private TypeItemModel? _activeTypeModel;
        private Border? _activeTypeBorder;

        public SmartJoinWindow(SmartJoinViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // --- Recupero metodologico gerarchico ---
        private T? GetAncestor<T>(DependencyObject element) where T : class
        {
            // Walks up the visual tree and returns the first DataContext of type T. A hit on any
            // part of a row (its text, border or handle) therefore resolves to that row's model,
            // and a hit inside a type row still reaches the enclosing category when T is
            // CategoryItemModel.
            while (element != null)
            {
                if (element is FrameworkElement fe && fe.DataContext is T data)
                {
                    return data;
                }
                element = VisualTreeHelper.GetParent(element);
            }
            return null;
        }

        // --- D&D Categorie ---
        private void CategoryDragHandle_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            // The handle inherits its row's DataContext through the item template, so this is the
            // category of the row being dragged.
            _activeCatModel = fe.DataContext as CategoryItemModel;
            if (_activeCatModel == null) return;

            _activeCatHandle = fe;
            // The first Border above the handle is the category row's own Border from the
            // template.
            _activeCatBorder = GetAncestorBorder(fe);

            if (_activeCatBorder != null)
            {
                _activeCatBorder.Background = new SolidColorBrush(Color.FromRgb(42, 58, 78)); // accent blue tint
                _activeCatBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(38, 206, 175)); // emerald accent border
            }

            // Capture keeps MouseMove and the button-up routed to this handle even when the
            // pointer leaves it, which the move and release handlers rely on.
            fe.CaptureMouse();
            fe.LostMouseCapture += CategoryDragHandle_LostMouseCapture;
            e.Handled = true;
        }

        private void CategoryDragHandle_LostMouseCapture(object sender, MouseEventArgs e)
        {
            ReleaseCategoryDrag();
        }

        private void CategoryDragHandle_MouseMove(object sender, MouseEventArgs e)
        {
            if (_activeCatHandle == null || !_activeCatHandle.IsMouseCaptured || _activeCatModel == null)
                return;

            // Hit-tests within the whole categories list, so any category row under the pointer
            // can be a drop target.
            Point mousePos = e.GetPosition(CategoriesItemsControl);
            HitTestResult result = VisualTreeHelper.HitTest(CategoriesItemsControl, mousePos);

            if (result?.VisualHit != null)
            {
                var targetModel = GetAncestor<CategoryItemModel>(result.VisualHit);
                if (targetModel != null && targetModel != _activeCatModel)
                {
                    if (DataContext is SmartJoinViewModel viewModel)
                    {
                        int sourceIndex = viewModel.Categories.IndexOf(_activeCatModel);
                        int targetIndex = viewModel.Categories.IndexOf(targetModel);

                        // Example: with categories [A, B, C], dragging A over C gives source 0 and
                        // target 2, and Move turns the list into [B, C, A]. The dragged model
                        // stays the same object, so later moves keep following it.
                        if (sourceIndex >= 0 && targetIndex >= 0 && sourceIndex != targetIndex)
                        {
                            viewModel.Categories.Move(sourceIndex, targetIndex);
                            // Called after every single move, not only at the end of the drag.
                            viewModel.UpdatePriorityIndexes();
                        }
                    }
                }
            }
        }

        private void CategoryDragHandle_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ReleaseCategoryDrag();
        }

        private void ReleaseCategoryDrag()
        {
            // These values restore the row to the same colours the XAML template gives it, #181825
            // and #45475A, and must stay in step with it.
            if (_activeCatBorder != null)
            {
                _activeCatBorder.Background = new SolidColorBrush(Color.FromRgb(24, 24, 37));
                _activeCatBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(69, 71, 90));
            }

            if (_activeCatHandle != null)
            {
                _activeCatHandle.LostMouseCapture -= CategoryDragHandle_LostMouseCapture;
            }

            if (_activeCatHandle != null && _activeCatHandle.IsMouseCaptured)
            {
                _activeCatHandle.ReleaseMouseCapture();
            }

            // Clearing the model makes any further MouseMove return at once until the next press.
            _activeCatHandle = null;
            _activeCatModel = null;
            _activeCatBorder = null;
        }

        // --- D&D Tipi ---
        private void TypeDragHandle_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            _activeTypeModel = fe.DataContext as TypeItemModel;
            if (_activeTypeModel == null) return;

            _activeTypeHandle = fe;
            _activeTypeBorder = GetAncestorBorder(fe);

            if (_activeTypeBorder != null)
            {
                _activeTypeBorder.Background = new SolidColorBrush(Color.FromRgb(50, 40, 60));
                _activeTypeBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(250, 179, 135));
            }

            fe.CaptureMouse();
            fe.LostMouseCapture += TypeDragHandle_LostMouseCapture;
            e.Handled = true;
        }

        private void TypeDragHandle_LostMouseCapture(object sender, MouseEventArgs e)
        {
            ReleaseTypeDrag();
        }

        private void TypeDragHandle_MouseMove(object sender, MouseEventArgs e)
        {
            if (_activeTypeHandle == null || !_activeTypeHandle.IsMouseCaptured || _activeTypeModel == null)
                return;

            // The first ItemsControl with an ItemsSource above the handle is the list of types in
            // the dragged type's own category. Hit-testing only that list keeps the drag inside
            // its category.
            ItemsControl? currentCatItemsControl = GetAncestorItemsControl(_activeTypeHandle);
            if (currentCatItemsControl == null) return;

            Point mousePos = e.GetPosition(currentCatItemsControl);
            HitTestResult result = VisualTreeHelper.HitTest(currentCatItemsControl, mousePos);

            if (result?.VisualHit != null)
            {
                var targetTypeModel = GetAncestor<TypeItemModel>(result.VisualHit);
                // The Category check also refuses a target from another category, so a type never
                // moves between categories.
                if (targetTypeModel != null && targetTypeModel != _activeTypeModel && targetTypeModel.Category == _activeTypeModel.Category)
                {
                    if (DataContext is SmartJoinViewModel viewModel)
                    {
                        // Looks up the owning category by matching its Category value rather than
                        // through the visual tree. It does nothing if no category matches.
                        var cat = viewModel.Categories.FirstOrDefault(c => c.Category == _activeTypeModel.Category);
                        if (cat != null)
                        {
                            int sourceIndex = cat.ElementTypes.IndexOf(_activeTypeModel);
                            int targetIndex = cat.ElementTypes.IndexOf(targetTypeModel);

                            if (sourceIndex >= 0 && targetIndex >= 0 && sourceIndex != targetIndex)
                            {
                                cat.ElementTypes.Move(sourceIndex, targetIndex);
                                viewModel.UpdatePriorityIndexes();
                            }
                        }
                    }
                }
            }
        }

        private void TypeDragHandle_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ReleaseTypeDrag();
        }

        private void ReleaseTypeDrag()
        {
            // These values match the type row colours in the template, #11111B and #313248.
            if (_activeTypeBorder != null)
            {
                _activeTypeBorder.Background = new SolidColorBrush(Color.FromRgb(17, 17, 27));
                _activeTypeBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(49, 50, 72));
            }

            if (_activeTypeHandle != null)
            {
                _activeTypeHandle.LostMouseCapture -= TypeDragHandle_LostMouseCapture;
            }

            if (_activeTypeHandle != null && _activeTypeHandle.IsMouseCaptured)
            {
                _activeTypeHandle.ReleaseMouseCapture();
            }

            _activeTypeHandle = null;
            _activeTypeModel = null;
            _activeTypeBorder = null;
        }

        // --- Helper per recupero Border ---
        private Border? GetAncestorBorder(DependencyObject element)
        {
            // The walk stops at the Window, so no Border of the window's own chrome is ever
            // returned.
            while (element != null && element is not Window)
            {
                if (element is Border b) return b;
                element = VisualTreeHelper.GetParent(element);
            }
            return null;
        }

        private ItemsControl? GetAncestorItemsControl(DependencyObject element)
        {
            while (element != null && element is not Window)
            {
                // An ItemsControl without an ItemsSource is skipped and the walk goes on to the
                // next one up.
                if (element is ItemsControl ic && ic.ItemsSource != null) return ic;
                element = VisualTreeHelper.GetParent(element);
            }
            return null;
        }
    }
}
