// Stand-in for Prism (Prism.Core): Prism.Commands.DelegateCommand<T>, an ICommand that passes its
// command parameter, cast to T, to an Action<T> and an optional can-execute function.
using System;
using System.Linq.Expressions;

namespace Prism.Commands
{
    public class DelegateCommand<T> : DelegateCommandBase
    {
        private readonly Action<T> _executeMethod;
        private readonly Func<T, bool> _canExecuteMethod;

        public DelegateCommand(Action<T> executeMethod)
            : this(executeMethod, o => true)
        {
        }

        public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
        {
            // A non-nullable value type T is accepted; the library's constructor throws
            // InvalidCastException for it.
            if (executeMethod == null || canExecuteMethod == null)
                throw new ArgumentNullException(executeMethod == null ? nameof(executeMethod) : nameof(canExecuteMethod));
            _executeMethod = executeMethod;
            _canExecuteMethod = canExecuteMethod;
        }

        public void Execute(T parameter)
        {
            _executeMethod(parameter);
        }

        public bool CanExecute(T parameter)
        {
            return _canExecuteMethod(parameter);
        }

        protected override void Execute(object parameter)
        {
            Execute(parameter == null ? default(T) : (T)parameter);
        }

        protected override bool CanExecute(object parameter)
        {
            return CanExecute(parameter == null ? default(T) : (T)parameter);
        }

        public DelegateCommand<T> ObservesProperty<TType>(Expression<Func<TType>> propertyExpression)
        {
            ObservesPropertyInternal(propertyExpression);
            return this;
        }
    }
}
