// Stand-in for Caliburn.Micro 3, written for this project from its callers (not the real source).
// WPF-dependent: finds, creates and binds views by name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Caliburn.Micro
{
    /// <summary>
    /// Finds a view model's view by name in the view model's assembly: namespace segment ViewModels
    /// becomes Views, and a type name ending in ViewModel ends in View instead
    /// (X.ViewModels.ShellViewModel -> X.Views.ShellView).
    /// </summary>
    public static class ViewLocator
    {
        public static string TransformName(Type modelType)
        {
            var segments = (modelType.Namespace ?? string.Empty).Split('.')
                .Select(s => s == "ViewModels" ? "Views" : s == "ViewModel" ? "View" : s);
            var name = modelType.Name;
            var tick = name.IndexOf('`');
            if (tick >= 0) name = name.Substring(0, tick);
            if (!name.EndsWith("ViewModel", StringComparison.Ordinal)) return null;
            name = name.Substring(0, name.Length - "Model".Length);
            return modelType.Namespace == null ? name : string.Join(".", segments) + "." + name;
        }

        public static Type LocateTypeForModelType(Type modelType, DependencyObject displayLocation = null, object context = null)
        {
            var viewName = TransformName(modelType);
            var viewType = viewName == null ? null : modelType.Assembly.GetType(viewName, false);
            return viewType != null && typeof(UIElement).IsAssignableFrom(viewType) ? viewType : null;
        }

        /// <summary>A new instance of the view, or a TextBlock saying no view was found.</summary>
        public static UIElement LocateForModelType(Type modelType, DependencyObject displayLocation = null, object context = null)
        {
            var viewType = LocateTypeForModelType(modelType, displayLocation, context);
            if (viewType == null)
                return new TextBlock { Text = "Cannot find view for " + modelType + "." };
            return (UIElement)Reflect.Call(() => Activator.CreateInstance(viewType, true));
        }

        public static UIElement LocateForModel(object model, DependencyObject displayLocation = null, object context = null) =>
            LocateForModelType(model.GetType(), displayLocation, context);
    }

    /// <summary>
    /// Binds a view to its view model: sets DataContext, attaches the view (IViewAware), calls
    /// OnViewLoaded on the first Loaded, and binds each named element (x:Name) in the view to the
    /// view model's member of that name (names compared ignoring case):
    /// Button/MenuItem named like a public method: Click calls it, IsEnabled bound to Can&lt;Name&gt; when that bool exists;
    /// PasswordBox: left alone;  TextBox.Text: two-way, updated as typed;  TextBlock.Text;
    /// ProgressBar.Value;  other RangeBase.Value and ToggleButton.IsChecked: two-way when writable;
    /// ItemsControl.ItemsSource, plus Selector.SelectedItem to Selected&lt;Singular&gt; when it exists;
    /// ContentControl: Content for string/value-type properties, otherwise View.Model (shows the child's own view);
    /// any other FrameworkElement: DataContext. Targets already bound in XAML, and names matching no member, are left alone.
    /// </summary>
    public static class ViewModelBinder
    {
        static readonly DependencyProperty IsGeneratedProperty =
            DependencyProperty.RegisterAttached("IsGenerated", typeof(bool), typeof(ViewModelBinder), new PropertyMetadata(false));

        /// <summary>Marks a window created only to host a view; conventions then apply to its content.</summary>
        public static void SetIsGenerated(DependencyObject element, bool value) => element.SetValue(IsGeneratedProperty, value);

        public static bool GetIsGenerated(DependencyObject element) => (bool)element.GetValue(IsGeneratedProperty);

        public static void Bind(object viewModel, DependencyObject view, object context = null)
        {
            var root = view is ContentControl host && GetIsGenerated(view) ? host.Content as DependencyObject ?? view : view;
            if (view is FrameworkElement frameworkElement)
                frameworkElement.DataContext = viewModel;
            if (root is FrameworkElement rootElement)
                ApplyConventions(viewModel, rootElement);

            (viewModel as IViewAware)?.AttachView(view, context);
            if (viewModel is ViewAware aware && root is FrameworkElement loadable)
            {
                if (loadable.IsLoaded) aware.RaiseViewLoaded(loadable);
                else
                {
                    RoutedEventHandler onLoaded = null;
                    onLoaded = (s, e) => { loadable.Loaded -= onLoaded; aware.RaiseViewLoaded(loadable); };
                    loadable.Loaded += onLoaded;
                }
            }
        }

        static void ApplyConventions(object viewModel, FrameworkElement root)
        {
            var type = viewModel.GetType();
            foreach (var element in NamedElements(root))
            {
                if (element is ButtonBase || element is MenuItem)
                {
                    var method = type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                        .Where(m => string.Equals(m.Name, element.Name, StringComparison.OrdinalIgnoreCase)
                                    && !m.IsSpecialName && !m.IsGenericMethodDefinition && m.DeclaringType != typeof(object))
                        .OrderBy(m => m.GetParameters().Length)
                        .FirstOrDefault();
                    if (method != null)
                    {
                        BindAction(viewModel, element, method);
                        continue;
                    }
                }
                var property = FindProperty(type, element.Name);
                if (property?.GetGetMethod() != null)
                    BindProperty(viewModel, element, property);
            }
        }

        static void BindAction(object viewModel, FrameworkElement element, MethodInfo method)
        {
            var args = method.GetParameters()
                .Select(p => p.HasDefaultValue ? p.DefaultValue : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null)
                .ToArray();
            RoutedEventHandler click = (s, e) => Reflect.Call(() => method.Invoke(viewModel, args));
            if (element is ButtonBase button) button.Click += click;
            else ((MenuItem)element).Click += click;

            var guard = FindProperty(viewModel.GetType(), "Can" + method.Name);
            if (guard != null && guard.PropertyType == typeof(bool) && guard.GetGetMethod() != null)
                SetBinding(element, UIElement.IsEnabledProperty, viewModel, guard, BindingMode.OneWay);
        }

        static void BindProperty(object viewModel, FrameworkElement element, PropertyInfo property)
        {
            var twoWay = property.GetSetMethod() != null ? BindingMode.TwoWay : BindingMode.OneWay;
            switch (element)
            {
                case PasswordBox _:
                    return;
                case TextBox _:
                    SetBinding(element, TextBox.TextProperty, viewModel, property, twoWay, UpdateSourceTrigger.PropertyChanged);
                    return;
                case TextBlock _:
                    SetBinding(element, TextBlock.TextProperty, viewModel, property, BindingMode.OneWay);
                    return;
                case ProgressBar _:
                    SetBinding(element, RangeBase.ValueProperty, viewModel, property, BindingMode.OneWay);
                    return;
                case RangeBase _:
                    SetBinding(element, RangeBase.ValueProperty, viewModel, property, twoWay);
                    return;
                case ToggleButton _:
                    SetBinding(element, ToggleButton.IsCheckedProperty, viewModel, property, twoWay);
                    return;
                case ItemsControl _:
                    SetBinding(element, ItemsControl.ItemsSourceProperty, viewModel, property, BindingMode.OneWay);
                    if (element is Selector)
                    {
                        var selected = Singulars(property.Name)
                            .Select(singular => FindProperty(viewModel.GetType(), "Selected" + singular))
                            .FirstOrDefault(p => p?.GetGetMethod() != null);
                        if (selected != null)
                            SetBinding(element, Selector.SelectedItemProperty, viewModel, selected, selected.GetSetMethod() != null ? BindingMode.TwoWay : BindingMode.OneWay);
                    }
                    return;
                case ContentControl _:
                    var simple = property.PropertyType == typeof(string) || property.PropertyType.IsValueType;
                    SetBinding(element, simple ? ContentControl.ContentProperty : View.ModelProperty, viewModel, property, BindingMode.OneWay);
                    return;
                default:
                    SetBinding(element, FrameworkElement.DataContextProperty, viewModel, property, BindingMode.OneWay);
                    return;
            }
        }

        /// <summary>Items -> Item, Boxes -> Box, Entries -> Entry (each candidate is tried in turn).</summary>
        static IEnumerable<string> Singulars(string name)
        {
            if (name.EndsWith("ies", StringComparison.Ordinal)) yield return name.Substring(0, name.Length - 3) + "y";
            if (name.EndsWith("es", StringComparison.Ordinal)) yield return name.Substring(0, name.Length - 2);
            if (name.EndsWith("s", StringComparison.Ordinal)) yield return name.Substring(0, name.Length - 1);
        }

        static void SetBinding(FrameworkElement element, DependencyProperty target, object source, PropertyInfo property,
            BindingMode mode, UpdateSourceTrigger trigger = UpdateSourceTrigger.Default)
        {
            if (BindingOperations.IsDataBound(element, target)) return;
            // A PropertyInfo path picks the most derived property even when a base property of the same name is hidden.
            element.SetBinding(target, new Binding { Source = source, Path = new PropertyPath(property), Mode = mode, UpdateSourceTrigger = trigger });
        }

        /// <summary>The most derived public instance property of that name (ignoring case).</summary>
        static PropertyInfo FindProperty(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var property = t.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                    .Where(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase) && p.GetIndexParameters().Length == 0)
                    .OrderBy(p => p.Name == name ? 0 : 1)
                    .FirstOrDefault();
                if (property != null) return property;
            }
            return null;
        }

        /// <summary>Named elements in the view's logical tree, not descending into nested UserControls or Windows (other views).</summary>
        static List<FrameworkElement> NamedElements(FrameworkElement root)
        {
            var found = new List<FrameworkElement>();
            var pending = new Queue<DependencyObject>();
            pending.Enqueue(root);
            while (pending.Count > 0)
            {
                var current = pending.Dequeue();
                if (current != root && current is FrameworkElement element && !string.IsNullOrEmpty(element.Name))
                    found.Add(element);
                if (current != root && (current is UserControl || current is Window)) continue;
                foreach (var child in LogicalTreeHelper.GetChildren(current))
                    if (child is DependencyObject d) pending.Enqueue(d);
            }
            return found;
        }
    }

    /// <summary>Attached properties for views. View.Model on a ContentControl shows that model's own view, located and bound.</summary>
    public static class View
    {
        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.RegisterAttached("Model", typeof(object), typeof(View), new PropertyMetadata(null, OnModelChanged));

        public static object GetModel(DependencyObject element) => element.GetValue(ModelProperty);

        public static void SetModel(DependencyObject element, object value) => element.SetValue(ModelProperty, value);

        static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (ReferenceEquals(e.OldValue, e.NewValue) || !(d is ContentControl host)) return;
            var model = e.NewValue;
            if (model == null || model is UIElement || model is string || model.GetType().IsValueType)
            {
                host.Content = model;
                return;
            }
            var view = ViewLocator.LocateForModel(model, d);
            ViewModelBinder.Bind(model, view);
            host.Content = view;
        }
    }
}
