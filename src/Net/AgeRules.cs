using System.Globalization;
using System.Text.RegularExpressions;

namespace WelneLia.Core.Net;

/// <summary>
/// The age rules for purchases and consent. An answer already on record for the account wins;
/// only without one does the entered birth date decide.
/// </summary>
public static class AgeRules
{
    public const int AdultAge = 18;

    public static int YearsOld(DateTime birth, DateTime today)
    {
        var age = today.Year - birth.Year;
        // Subtracts a year when this year's birthday is still ahead. Born 2010-06-15, on
        // 2028-06-14 this gives 17, and on 2028-06-15 it gives 18.
        if (birth.Date > today.Date.AddYears(-age))
        {
            age--;
        }
        return age;
    }

    public static AgeBand Band(DateTime birth, DateTime today)
    {
        // Future dates and dates more than 120 years back are Invalid, not Minor or Adult.
        if (birth.Date > today.Date || birth.Date < today.Date.AddYears(-120))
        {
            return AgeBand.Invalid;
        }
        return YearsOld(birth, today) >= AdultAge ? AgeBand.Adult : AgeBand.Minor;
    }

    /// <summary>Accepts MM/DD/YYYY with '/', '-' or '.' as separators, and rejects anything that
    /// is not a real date rather than guessing.</summary>
    public static bool TryParseBirthDate(string? text, out DateTime birth)
    {
        birth = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var parts = text.Trim().Split('/', '-', '.');
        if (parts.Length != 3)
        {
            return false;
        }

        // NumberStyles.None allows digits only, with no sign or spaces. Only the year part is
        // trimmed, so "07 /04/2001" fails.
        if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var a)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var b)
            || parts[2].Trim().Length != 4
            || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var c))
        {
            return false;
        }

        // MM/DD/YYYY - the form the product asks for. A four-digit first component would be a
        // year, which this form doesn't accept.
        var year = c;
        var month = a;
        var day = b;
        // DaysInMonth rejects dates like 02/30 and 02/29 in a non-leap year, so no DateTime is
        // ever built from an invalid date.
        if (year < 1900 || month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(year, month))
        {
            return false;
        }
        birth = new DateTime(year, month, day);
        return true;
    }

    /// <summary>What the account needs before a purchase can happen: a parent or guardian's email
    /// and agreement if the purchaser is under adult age. Returns null when a purchase can go
    /// ahead; otherwise a short reason for the cart's status line.
    ///
    /// The stored answer is the one of record. Only an account with none recorded falls back to
    /// the entered birth date.</summary>
    public static string? PurchaseBlocker(Entitlement? stored, string? dobText, string? parentEmail,
        bool adultOk, DateTime today)
    {
        bool minor;
        if (stored is { AgeKnown: true })
        {
            minor = stored.IsMinor;
        }
        else
        {
            if (!TryParseBirthDate(dobText, out var birth) || Band(birth, today) == AgeBand.Invalid)
            {
                return "Enter your date of birth as MM/DD/YYYY.";
            }
            minor = Band(birth, today) == AgeBand.Minor;
        }

        if (!minor)
        {
            return null;
        }
        // An entered email wins. Otherwise the one on record is used.
        var parent = string.IsNullOrWhiteSpace(parentEmail) ? stored?.ParentEmail : parentEmail;
        if (!IsPlausibleEmail(parent))
        {
            return "A parent or guardian needs to enter their email.";
        }
        // Consent counts if it is ticked now or already recorded for the account.
        if (!adultOk && stored?.ParentOk != true)
        {
            return "A parent or guardian needs to tick the box to agree.";
        }
        return null;
    }

    private static readonly Regex EmailPattern = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);

    public static bool IsPlausibleEmail(string? email) =>
        !string.IsNullOrWhiteSpace(email) && EmailPattern.IsMatch(email.Trim());
}
