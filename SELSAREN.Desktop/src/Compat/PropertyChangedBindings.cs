using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace System;

/// <summary>
/// .NET Framework's WinForms bindings follow INotifyPropertyChanged, so a view model's later
/// changes reach its controls; Mono's WinForms only reads a binding when it is made. Under Mono,
/// each binding of the open forms is hooked once, on idle, to read its value again when its view
/// model reports the bound property changed.
/// </summary>
internal static class PropertyChangedBindings
{
    private static readonly ConditionalWeakTable<Binding, object> Hooked = new();

    public static void Register()
    {
        if (Type.GetType("Mono.Runtime") is not null)
        {
            Application.Idle += (_, _) =>
            {
                foreach (Form form in Application.OpenForms)
                {
                    Hook(form);
                }
            };
        }
    }

    private static void Hook(Control control)
    {
        foreach (Binding binding in control.DataBindings)
        {
            if (binding.DataSource is INotifyPropertyChanged source && !Hooked.TryGetValue(binding, out _))
            {
                Hooked.Add(binding, source);
                // A change made between the binding and this first idle raised no hooked event.
                binding.ReadValue();
                var field = binding.BindingMemberInfo.BindingField;
                source.PropertyChanged += (_, e) =>
                {
                    if ((e.PropertyName is null || e.PropertyName == field) && !binding.Control.IsDisposed)
                    {
                        if (binding.Control.InvokeRequired)
                            binding.Control.BeginInvoke(new Action(binding.ReadValue));
                        else
                            binding.ReadValue();
                    }
                };
            }
        }

        foreach (Control child in control.Controls)
        {
            Hook(child);
        }
    }
}
