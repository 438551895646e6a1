/*
 * Adds, as C# extension members, string, exception, folder-dialog and text-box members that
 * callers use under their newer-runtime names. A text box's PlaceholderText has no storage of its
 * own, so its value lives in a weak table keyed by the box and is copied to AccessibleDescription.
 * A type description provider wrapped around TextBox's existing one appends a PlaceholderText
 * property descriptor, which lets data binding resolve that name and read or write it through the
 * extension property.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace System;

/// <summary>
/// Members that newer runtimes have and .NET Framework (and Mono's WinForms) lack, given here with
/// the same names so the callers stay as written.
/// </summary>
public static class FrameworkExtensions
{
    /// <summary>
    /// Weak keys: an entry lives only as long as its text box stays reachable.
    /// </summary>
    private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    extension(string value)
    {
        public string Replace(string oldValue, string? newValue, StringComparison comparisonType)
        {
            // An empty oldValue would match at start on every pass, so the loop below would never
            // advance.
            if (string.IsNullOrEmpty(oldValue))
            {
                throw new ArgumentException("The old value cannot be empty.", nameof(oldValue));
            }

            var builder = new Text.StringBuilder();
            var start = 0;
            int index;
            // Each match appends the text before it and then newValue, and the search resumes
            // after the match; a null newValue appends nothing. Example: "aXbx" with "x", "-" and
            // OrdinalIgnoreCase gives "a-b-".
            while ((index = value.IndexOf(oldValue, start, comparisonType)) >= 0)
            {
                builder.Append(value, start, index - start).Append(newValue);
                start = index + oldValue.Length;
            }

            return builder.Append(value, start, value.Length - start).ToString();
        }
    }

    extension(ExceptionDispatchInfo)
    {
        // Capture then Throw rethrows source and keeps its original stack trace.
        public static void Throw(Exception source) => ExceptionDispatchInfo.Capture(source).Throw();
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>
        /// The classic folder dialog always shows its description above the tree.
        /// </summary>
        public bool UseDescriptionForTitle
        {
            get => true;
            set { }
        }
    }

    extension(TextBox textBox)
    {
        /// <summary>
        /// The hint a text box shows while empty; kept as the box's accessible description.
        /// </summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(textBox, out var text) ? text : string.Empty;
            set
            {
                // ConditionalWeakTable.Add throws for a key already present, so any earlier hint
                // is removed first.
                Placeholders.Remove(textBox);
                Placeholders.Add(textBox, value ?? string.Empty);
                textBox.AccessibleDescription = value;
            }
        }
    }

    /// <summary>
    /// Lets data binding find PlaceholderText on a TextBox by name, as two views bind it.
    /// </summary>
    internal static void RegisterPlaceholderTextBinding() =>
        TypeDescriptor.AddProvider(new PlaceholderTextDescriptionProvider(), typeof(TextBox));

    /// <summary>
    /// The parent is read when this provider is built, so requests it does not change fall through
    /// to the TextBox provider registered before it.
    /// </summary>
    private sealed class PlaceholderTextDescriptionProvider()
        : TypeDescriptionProvider(TypeDescriptor.GetProvider(typeof(TextBox)))
    {
        public override ICustomTypeDescriptor GetTypeDescriptor(Type objectType, object? instance) =>
            new PlaceholderTextDescriptor(base.GetTypeDescriptor(objectType, instance));
    }

    private sealed class PlaceholderTextDescriptor(ICustomTypeDescriptor parent) : CustomTypeDescriptor(parent)
    {
        public override PropertyDescriptorCollection GetProperties() => Extend(base.GetProperties());

        public override PropertyDescriptorCollection GetProperties(Attribute[]? attributes) => Extend(base.GetProperties(attributes));

        private static PropertyDescriptorCollection Extend(PropertyDescriptorCollection properties)
        {
            var all = properties.Cast<PropertyDescriptor>().ToList();
            all.Add(new PlaceholderTextProperty());
            return new PropertyDescriptorCollection(all.ToArray(), true);
        }
    }

    private sealed class PlaceholderTextProperty() : PropertyDescriptor("PlaceholderText", null)
    {
        public override Type ComponentType => typeof(TextBox);
        public override bool IsReadOnly => false;
        public override Type PropertyType => typeof(string);
        public override bool CanResetValue(object component) => false;
        public override object GetValue(object? component) => ((TextBox)component!).PlaceholderText;
        public override void ResetValue(object component) { }
        /// <summary>
        /// Null or non-string values become an empty hint.
        /// </summary>
        public override void SetValue(object? component, object? value) => ((TextBox)component!).PlaceholderText = value as string ?? string.Empty;
        public override bool ShouldSerializeValue(object component) => false;
    }
}
