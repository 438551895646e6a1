using System.ComponentModel;

namespace System;

/// <summary>
/// .NET Framework's binding writes a ComboBox's SelectedItem back when the box loses focus; Mono's
/// writes a control property back only on a "{Property}Changed" event, which SelectedItem lacks,
/// so a bound choice never reached the view model. Describing SelectedItemChanged as the box's
/// SelectedIndexChanged lets the views' SelectedItem bindings carry the user's choice under Mono.
/// </summary>
internal static class ComboBoxSelectedItemBinding
{
    internal static void Register() =>
        TypeDescriptor.AddProvider(new Provider(TypeDescriptor.GetProvider(typeof(ComboBox))), typeof(ComboBox));

    private sealed class Provider(TypeDescriptionProvider parent) : TypeDescriptionProvider(parent)
    {
        public override ICustomTypeDescriptor GetTypeDescriptor(Type objectType, object? instance) =>
            new Descriptor(base.GetTypeDescriptor(objectType, instance));
    }

    private sealed class Descriptor(ICustomTypeDescriptor parent) : CustomTypeDescriptor(parent)
    {
        public override EventDescriptorCollection GetEvents() => Extend(base.GetEvents());

        public override EventDescriptorCollection GetEvents(Attribute[]? attributes) => Extend(base.GetEvents(attributes));

        private static EventDescriptorCollection Extend(EventDescriptorCollection events) =>
            new(events.Cast<EventDescriptor>().Append(new SelectedItemChanged()).ToArray(), true);
    }

    private sealed class SelectedItemChanged() : EventDescriptor("SelectedItemChanged", null)
    {
        public override Type ComponentType => typeof(ComboBox);
        public override Type EventType => typeof(EventHandler);
        public override bool IsMulticast => true;

        public override void AddEventHandler(object component, Delegate value) => ((ComboBox)component).SelectedIndexChanged += (EventHandler)value;

        public override void RemoveEventHandler(object component, Delegate value) => ((ComboBox)component).SelectedIndexChanged -= (EventHandler)value;
    }
}
