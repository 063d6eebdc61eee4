// Stand-in for Prism (Prism.Core / Prism.Wpf, namespace Prism.Mvvm): BindableBase and the view model locator.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Prism.Mvvm
{
    /// <summary>
    /// Base class for objects that notify bindings of property changes.
    /// </summary>
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
            {
                return false;
            }
            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Finds the view model of a view: an explicit pairing first, else the naming convention
    /// (view type name + "ViewModel", or + "Model" when the name ends in "View", in the view's
    /// namespace and assembly).
    /// </summary>
    public static class ViewModelLocationProvider
    {
        private static readonly Dictionary<Type, Type> _pairs = new Dictionary<Type, Type>();
        private static Func<Type, object> _factory = Activator.CreateInstance;

        public static void Register<TView, TViewModel>()
        {
            _pairs[typeof(TView)] = typeof(TViewModel);
        }

        public static void SetDefaultViewModelFactory(Func<Type, object> factory)
        {
            _factory = factory;
        }

        public static Type GetViewModelType(Type viewType)
        {
            if (_pairs.TryGetValue(viewType, out var paired))
            {
                return paired;
            }
            var name = viewType.FullName + (viewType.Name.EndsWith("View") ? "Model" : "ViewModel");
            return viewType.Assembly.GetType(name);
        }

        /// <summary>
        /// Creates the view model of the view, if one is found, and hands it to setDataContext.
        /// </summary>
        public static void AutoWireViewModel(object view, Action<object, object> setDataContext)
        {
            var viewModelType = GetViewModelType(view.GetType());
            if (viewModelType != null)
            {
                setDataContext(view, _factory(viewModelType));
            }
        }
    }

    public static class CollectionExtensions
    {
        public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }
    }
}
