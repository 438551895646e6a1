/*
 * Runs a FluentValidation validator and cuts its result down to one message per property, wrapped
 * in an object that form code can test for validity or query by property name. TryValidate wraps
 * Validate for callers that want a boolean plus an out dictionary.
 */
using FluentValidation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SELSAREN.Desktop.Validation;

public sealed class FormValidationResult
{
    public FormValidationResult(IReadOnlyDictionary<string, string> fieldErrors)
    {
        FieldErrors = fieldErrors;
    }

    public bool IsValid => FieldErrors.Count == 0;

    public IReadOnlyDictionary<string, string> FieldErrors { get; }

    public string? GetError(string propertyName) =>
        FieldErrors.TryGetValue(propertyName, out var message) ? message : null;
}

public static class FormValidator
{
    public static FormValidationResult Validate<T>(IValidator<T> validator, T instance)
    {
        var result = validator.Validate(instance);
        if (result.IsValid)
        {
            return new FormValidationResult(new Dictionary<string, string>());
        }

        // Keeps only the first error for each property. Errors arrive in rule order, so a blank
        // required field reports its NotEmpty message rather than a later length or format
        // message.
        var fieldErrors = result.Errors
            .GroupBy(error => error.PropertyName, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group.First().ErrorMessage,
                StringComparer.Ordinal);

        return new FormValidationResult(fieldErrors);
    }


    public static bool TryValidate<T>(IValidator<T> validator, T instance, out IReadOnlyDictionary<string, string> fieldErrors)
    {
        var validation = Validate(validator, instance);
        fieldErrors = validation.FieldErrors;
        return validation.IsValid;
    }
}
