using System.ComponentModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;

namespace System;

/// <summary>
/// Mono's WinForms data binding follows a source property only through a "{Property}Changed"
/// event, never through INotifyPropertyChanged as .NET Framework's does, so a control bound with
/// DataBindings would keep the view model's first value. This gives every view model such an
/// event, raised from its PropertyChanged, so the views' bindings follow as written.
/// </summary>
internal static class PropertyChangedBindingEvents
{
    private static readonly ConditionalWeakTable<Delegate, PropertyChangedEventHandler> Adapters = new();

    internal static void Register() =>
        TypeDescriptor.AddProvider(new Provider(TypeDescriptor.GetProvider(typeof(ObservableObject))), typeof(ObservableObject));

    private sealed class Provider(TypeDescriptionProvider parent) : TypeDescriptionProvider(parent)
    {
        public override ICustomTypeDescriptor GetTypeDescriptor(Type objectType, object? instance) =>
            new Descriptor(base.GetTypeDescriptor(objectType, instance));
    }

    private sealed class Descriptor(ICustomTypeDescriptor parent) : CustomTypeDescriptor(parent)
    {
        public override EventDescriptorCollection GetEvents() => Extend(base.GetEvents());

        public override EventDescriptorCollection GetEvents(Attribute[]? attributes) => Extend(base.GetEvents(attributes));

        private EventDescriptorCollection Extend(EventDescriptorCollection events)
        {
            var all = events.Cast<EventDescriptor>().ToList();
            all.AddRange(GetProperties().Cast<PropertyDescriptor>()
                .Where(property => events.Find(property.Name + "Changed", false) is null)
                .Select(property => new ChangedEvent(property)));
            return new EventDescriptorCollection(all.ToArray(), true);
        }
    }

    private sealed class ChangedEvent(PropertyDescriptor property) : EventDescriptor(property.Name + "Changed", null)
    {
        public override Type ComponentType => property.ComponentType;
        public override Type EventType => typeof(EventHandler);
        public override bool IsMulticast => true;

        public override void AddEventHandler(object component, Delegate value)
        {
            PropertyChangedEventHandler adapter = (sender, e) =>
            {
                if (e.PropertyName is null || e.PropertyName == property.Name)
                {
                    ((EventHandler)value)(sender, EventArgs.Empty);
                }
            };
            Adapters.Remove(value);
            Adapters.Add(value, adapter);
            ((INotifyPropertyChanged)component).PropertyChanged += adapter;
        }

        public override void RemoveEventHandler(object component, Delegate value)
        {
            if (Adapters.TryGetValue(value, out var adapter))
            {
                ((INotifyPropertyChanged)component).PropertyChanged -= adapter;
            }
        }
    }
}
