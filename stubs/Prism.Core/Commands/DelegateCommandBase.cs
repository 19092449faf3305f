// Stand-in for Prism (Prism.Core): Prism.Commands.DelegateCommandBase, the ICommand plumbing shared by
// DelegateCommand and DelegateCommand<T> (raising CanExecuteChanged on the creating thread's context,
// re-raising it when observed properties change).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Windows.Input;

namespace Prism.Commands
{
    public abstract class DelegateCommandBase : ICommand
    {
        private readonly SynchronizationContext _synchronizationContext;
        private readonly List<PropertyObserver> _observers = new List<PropertyObserver>();

        protected DelegateCommandBase()
        {
            _synchronizationContext = SynchronizationContext.Current;
        }

        public event EventHandler CanExecuteChanged;

        /// <summary>Raises CanExecuteChanged, on the context the command was created on when called from another one.</summary>
        public void RaiseCanExecuteChanged()
        {
            var handler = CanExecuteChanged;
            if (handler == null)
                return;
            if (_synchronizationContext != null && _synchronizationContext != SynchronizationContext.Current)
                _synchronizationContext.Post(_ => handler(this, EventArgs.Empty), null);
            else
                handler(this, EventArgs.Empty);
        }

        protected abstract void Execute(object parameter);

        protected abstract bool CanExecute(object parameter);

        void ICommand.Execute(object parameter)
        {
            Execute(parameter);
        }

        bool ICommand.CanExecute(object parameter)
        {
            return CanExecute(parameter);
        }

        /// <summary>Re-raises CanExecuteChanged whenever a property along the expression's path changes.</summary>
        protected internal void ObservesPropertyInternal<T>(Expression<Func<T>> propertyExpression)
        {
            // Observing the same expression twice adds a second observer here; the library throws
            // ArgumentException instead.
            _observers.Add(new PropertyObserver(propertyExpression.Body, RaiseCanExecuteChanged));
        }

        /// <summary>
        /// Follows a member path such as <c>() => Items.Count</c>: hooks PropertyChanged on every object
        /// along the path that notifies, and re-hooks the rest of the path when a link changes.
        /// </summary>
        private sealed class PropertyObserver
        {
            private readonly List<MemberInfo> _path = new List<MemberInfo>();
            private readonly Func<object> _root;
            private readonly Action _onChanged;
            private readonly List<KeyValuePair<INotifyPropertyChanged, PropertyChangedEventHandler>> _hooks =
                new List<KeyValuePair<INotifyPropertyChanged, PropertyChangedEventHandler>>();

            public PropertyObserver(Expression body, Action onChanged)
            {
                _onChanged = onChanged;
                while (body is MemberExpression member)
                {
                    _path.Insert(0, member.Member);
                    body = member.Expression;
                }
                if (body == null)
                    throw new NotSupportedException("Observing a static member is not supported.");
                if (body is ConstantExpression constant)
                {
                    var value = constant.Value;
                    _root = () => value;
                }
                else
                {
                    var compiled = Expression.Lambda<Func<object>>(Expression.Convert(body, typeof(object))).Compile();
                    _root = compiled;
                }
                Hook();
            }

            private void Hook()
            {
                object current = _root();
                foreach (var member in _path)
                {
                    if (current == null)
                        break;
                    if (current is INotifyPropertyChanged notifier)
                    {
                        var name = member.Name;
                        PropertyChangedEventHandler handler = (s, e) =>
                        {
                            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == name)
                            {
                                Unhook();
                                Hook();
                                _onChanged();
                            }
                        };
                        notifier.PropertyChanged += handler;
                        _hooks.Add(new KeyValuePair<INotifyPropertyChanged, PropertyChangedEventHandler>(notifier, handler));
                    }
                    current = member is PropertyInfo property ? property.GetValue(current) : ((FieldInfo)member).GetValue(current);
                }
            }

            private void Unhook()
            {
                foreach (var hook in _hooks)
                    hook.Key.PropertyChanged -= hook.Value;
                _hooks.Clear();
            }
        }
    }
}
