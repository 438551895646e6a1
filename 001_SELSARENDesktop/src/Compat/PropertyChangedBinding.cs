using System.ComponentModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;

namespace System;

/// <summary>
/// .NET Framework's data binding hears a view model's PropertyChanged; Mono's WinForms binding only
/// listens for a "{Property}Changed" event on the data source. Describing one such event per
/// property of every ObservableObject, raised from PropertyChanged, lets the views' bindings carry
/// view model changes to the controls under Mono as they do on Windows.
/// </summary>
internal static class PropertyChangedBinding
{
    internal static void Register() =>
        TypeDescriptor.AddProvider(new Provider(), typeof(ObservableObject));

    private sealed class Provider() : TypeDescriptionProvider(TypeDescriptor.GetProvider(typeof(ObservableObject)))
    {
        public override ICustomTypeDescriptor GetTypeDescriptor(Type objectType, object? instance) =>
            new Descriptor(base.GetTypeDescriptor(objectType, instance));
    }

    private sealed class Descriptor(ICustomTypeDescriptor parent) : CustomTypeDescriptor(parent)
    {
        public override EventDescriptorCollection GetEvents() => Extend(base.GetEvents());

        public override EventDescriptorCollection GetEvents(Attribute[]? attributes) => Extend(base.GetEvents(attributes));

        private EventDescriptorCollection Extend(EventDescriptorCollection events) => new(
            events.Cast<EventDescriptor>()
                .Concat(GetProperties().Cast<PropertyDescriptor>().Select(property => new ChangedEvent(property.Name)))
                .ToArray(),
            true);
    }

    /// <summary>Each binding hands its own handler for one property, so the handler keys its relay.</summary>
    private sealed class ChangedEvent(string property) : EventDescriptor(property + "Changed", null)
    {
        private static readonly ConditionalWeakTable<Delegate, PropertyChangedEventHandler> Relays = new();

        public override Type ComponentType => typeof(ObservableObject);
        public override Type EventType => typeof(EventHandler);
        public override bool IsMulticast => true;

        public override void AddEventHandler(object component, Delegate value) =>
            ((INotifyPropertyChanged)component).PropertyChanged += Relays.GetValue(value, handler => (sender, e) =>
            {
                if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == property)
                {
                    ((EventHandler)handler)(sender, EventArgs.Empty);
                }
            });

        public override void RemoveEventHandler(object component, Delegate value)
        {
            if (Relays.TryGetValue(value, out var relay))
            {
                ((INotifyPropertyChanged)component).PropertyChanged -= relay;
            }
        }
    }
}
