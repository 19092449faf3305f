// Stand-in for the behaviours library (System.Windows.Interactivity): Interaction.Triggers with an
// EventTrigger that runs its actions when the element raises the named routed event, and
// InvokeCommandAction, which executes a bound command. Views use it to run a view model's load
// command when the view is Loaded (e.g. the splash screen's LoadDataCommand).
using System.Collections.Specialized;
using System.Reflection;
using System.Windows.Input;
using System.Windows.Markup;

namespace System.Windows.Interactivity
{
    public static partial class Interaction
    {
        private static readonly DependencyProperty TriggersProperty = DependencyProperty.RegisterAttached(
            "ShadowTriggers", typeof(TriggerCollection), typeof(Interaction), new PropertyMetadata(null));

        public static TriggerCollection GetTriggers(DependencyObject obj)
        {
            var triggers = (TriggerCollection)obj.GetValue(TriggersProperty);
            if (triggers == null)
            {
                if (!(obj is FrameworkElement element))
                    throw new NotSupportedException("Interaction.Triggers is supported on a FrameworkElement only.");
                triggers = new TriggerCollection();
                // Set as the element's property value, so the triggers and their actions take the
                // element as inheritance context and their bindings see its DataContext.
                obj.SetValue(TriggersProperty, triggers);
                ((INotifyCollectionChanged)triggers).CollectionChanged += (s, e) =>
                {
                    if (e.NewItems == null) return;
                    foreach (EventTrigger trigger in e.NewItems)
                        trigger.Attach(element);
                };
            }
            return triggers;
        }
    }

    /// <summary>The triggers attached to one element; a trigger added here is attached to it.</summary>
    public class TriggerCollection : FreezableCollection<EventTrigger>
    {
        protected override Freezable CreateInstanceCore()
        {
            return new TriggerCollection();
        }
    }

    /// <summary>Runs its actions each time the element it is attached to raises the event named EventName.</summary>
    [ContentProperty(nameof(Actions))]
    public class EventTrigger : Freezable
    {
        public static readonly DependencyProperty ActionsProperty = DependencyProperty.Register(
            "ShadowActions", typeof(FreezableCollection<InvokeCommandAction>), typeof(EventTrigger), new PropertyMetadata(null));

        public EventTrigger()
        {
            SetValue(ActionsProperty, new FreezableCollection<InvokeCommandAction>());
        }

        public string EventName { get; set; }

        public FreezableCollection<InvokeCommandAction> Actions => (FreezableCollection<InvokeCommandAction>)GetValue(ActionsProperty);

        internal void Attach(FrameworkElement element)
        {
            var routedEvent = RoutedEventLookup.FindRoutedEvent(EventName, element.GetType());
            if (routedEvent == null)
                throw new ArgumentException($"'{element.GetType().Name}' has no routed event named '{EventName}'.");
            // A handler of the event's own delegate type (e.g. MouseButtonEventHandler), bound to OnEvent.
            var onEvent = typeof(EventTrigger).GetMethod(nameof(OnEvent), BindingFlags.Instance | BindingFlags.NonPublic);
            var handler = Delegate.CreateDelegate(routedEvent.HandlerType, this, onEvent);
            element.AddHandler(routedEvent, handler);
        }

        private void OnEvent(object sender, RoutedEventArgs e)
        {
            foreach (var action in Actions)
                action.Invoke(e);
        }

        protected override Freezable CreateInstanceCore()
        {
            return new EventTrigger();
        }
    }

    /// <summary>Executes Command with CommandParameter when its trigger fires and the command can execute.</summary>
    public class InvokeCommandAction : Freezable
    {
        public static readonly DependencyProperty CommandProperty = DependencyProperty.Register(
            nameof(Command), typeof(ICommand), typeof(InvokeCommandAction), new PropertyMetadata(null));

        public static readonly DependencyProperty CommandParameterProperty = DependencyProperty.Register(
            nameof(CommandParameter), typeof(object), typeof(InvokeCommandAction), new PropertyMetadata(null));

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public object CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        /// <summary>When true, the command receives the event's arguments instead of CommandParameter.</summary>
        public bool PassEventArgsToCommand { get; set; }

        internal void Invoke(RoutedEventArgs e)
        {
            var command = Command;
            var parameter = PassEventArgsToCommand ? e : CommandParameter;
            if (command != null && command.CanExecute(parameter))
                command.Execute(parameter);
        }

        protected override Freezable CreateInstanceCore()
        {
            return new InvokeCommandAction();
        }
    }

    internal static class RoutedEventLookup
    {
        /// <summary>The routed event of that name that the element type or a base type owns, including
        /// events it took as an added owner (UIElement.KeyDown is Keyboard's KeyDown, whose OwnerType
        /// stays Keyboard).</summary>
        internal static RoutedEvent FindRoutedEvent(string name, Type elementType)
        {
            for (var type = elementType; type != null; type = type.BaseType)
            {
                var events = EventManager.GetRoutedEventsForOwner(type);
                if (events == null) continue;
                foreach (var routedEvent in events)
                    if (routedEvent.Name == name)
                        return routedEvent;
            }
            return null;
        }
    }
}
