using SELSAREN.Desktop.Services.AdHoc;

namespace SELSAREN.Desktop.Services.OneTimeSend;

/// <summary>
/// Finds the recipient column of a one-time-send spreadsheet. Headers are compared trimmed and
/// ignoring case, the way the column mapper matches them, so a header the user picked still
/// resolves in a later file whose header differs only in spacing or case.
/// </summary>
public static class OneTimeSendHeaderResolver
{
    /// <summary>
    /// Returns -1 for a blank or unknown header, so a choice left over from another file fails.
    /// </summary>
    public static int FindMobileHeaderIndex(IReadOnlyList<string> headers, string? header)
    {
        if (string.IsNullOrWhiteSpace(header))
            return -1;

        for (var index = 0; index < headers.Count; index++)
        {
            if (string.Equals(headers[index]?.Trim(), header!.Trim(), StringComparison.OrdinalIgnoreCase))
                return index;
        }

        return -1;
    }

    /// <summary>
    /// The mapper's mobile aliases decide first; failing those, a header that names a mobile,
    /// phone or WhatsApp number is taken. Null means the user has to choose.
    /// </summary>
    public static string? SuggestMobileHeader(IReadOnlyList<string> headers)
    {
        if (new AdHocColumnMapper().SuggestHeaderMapping(headers).TryGetValue(AdHocSendFields.MobileNumber, out var header))
            return header.Trim();

        return headers.FirstOrDefault(item =>
            item is not null &&
            (item.Contains("mobile", StringComparison.OrdinalIgnoreCase) ||
             item.Contains("phone", StringComparison.OrdinalIgnoreCase) ||
             item.Contains("whatsapp", StringComparison.OrdinalIgnoreCase)))?.Trim();
    }
}
