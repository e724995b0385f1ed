/*
 * Maps a .NET Calendar instance to a flat CalTypes value, and maps a CalTypes value to an English
 * display name. GetCalendarEnum matches on the calendar's exact runtime type. For
 * GregorianCalendar it also switches on CalendarType, giving each Gregorian variant its own value;
 * GetCalendarName returns a fixed label for every defined member.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;


namespace Teltavan.Time
{
[SuppressMessage("Microsoft.Naming", "CA1707:IdentifiersShouldNotContainUnderscores")]
[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
public static class CalOpt
{
/// <summary>
/// The six Greg members correspond one to one with the GregorianCalendarTypes members; each
/// remaining member corresponds to one System.Globalization calendar class.
/// </summary>
public enum CalTypes
{
    GregLoc,
    GregUSEng,
    GregMEFrench,
    GregArabic,
    GregTransEng,
    GregTransFrench,

    Hebrew,
    Hijri,
    Japanese,
    Korean,
    Persian,
    Taiwan,
    ThaiBuddhist,
    UmAlQura,
}

public static bool GetCalendarEnum(Calendar Cal, out CalTypes CalType)
    {
    // Types are compared for exact equality, so a class derived from one of these calendars is not
    // recognised and the method returns false.
    Type typ = Cal.GetType();

    if (typ == typeof(HebrewCalendar))
        {
        CalType = CalTypes.Hebrew;
        return true;
        }

    if (typ == typeof(HijriCalendar))
        {
        CalType = CalTypes.Hijri;
        return true;
        }

    if (typ == typeof(JapaneseCalendar))
        {
        CalType = CalTypes.Japanese;
        return true;
        }

    if (typ == typeof(KoreanCalendar))
        {
        CalType = CalTypes.Korean;
        return true;
        }

    if (typ == typeof(PersianCalendar))
        {
        CalType = CalTypes.Persian;
        return true;
        }

    if (typ == typeof(TaiwanCalendar))
        {
        CalType = CalTypes.Taiwan;
        return true;
        }

    if (typ == typeof(ThaiBuddhistCalendar))
        {
        CalType = CalTypes.ThaiBuddhist;
        return true;
        }

    if (typ == typeof(UmAlQuraCalendar))
        {
        CalType = CalTypes.UmAlQura;
        return true;
        }

    if (typ == typeof(GregorianCalendar))
        {
        // The cast cannot fail here, because the runtime type was just found to be exactly
        // GregorianCalendar.
        GregorianCalendarTypes calType =
            ((GregorianCalendar) Cal).CalendarType;

        unchecked
            {
            // A CalendarType value outside the six named members leaves the switch and ends in the
            // false result below.
            switch (calType)
                {
                case GregorianCalendarTypes.Localized:
                    CalType = CalTypes.GregLoc;
                    return true;

                case GregorianCalendarTypes.USEnglish:
                    CalType = CalTypes.GregUSEng;
                    return true;

                case GregorianCalendarTypes.MiddleEastFrench:
                    CalType = CalTypes.GregMEFrench;
                    return true;

                case GregorianCalendarTypes.Arabic:
                    CalType = CalTypes.GregArabic;
                    return true;

                case GregorianCalendarTypes.TransliteratedEnglish:
                    CalType = CalTypes.GregTransEng;
                    return true;

                case GregorianCalendarTypes.TransliteratedFrench:
                    CalType = CalTypes.GregTransFrench;
                    return true;
                }
            }
        }

    // On failure the out value is GregLoc, the same value a localized Gregorian calendar yields,
    // so only the return value tells the two cases apart.
    CalType = CalTypes.GregLoc;
    return false;
    }

public static string GetCalendarName(CalTypes CalType)
    {
    unchecked
        {
        // Each defined member returns its label; an integer cast to CalTypes that matches no
        // member reaches the InternalException.
        switch (CalType)
            {
            case CalTypes.Hebrew:
                return "Hebrew";

            case CalTypes.Hijri:
                return "Hijri";

            case CalTypes.Japanese:
                return "Japanese";

            case CalTypes.Korean:
                return "Korean";

            case CalTypes.Persian:
                return "Persian";

            case CalTypes.Taiwan:
                return "Taiwan";

            case CalTypes.ThaiBuddhist:
                return "Thai Buddhist";

            case CalTypes.UmAlQura:
                return "Um Al Qura";

            case CalTypes.GregLoc:
                return "Gregorian (Localized)";

            case CalTypes.GregUSEng:
                return "Gregorian (US English)";

            case CalTypes.GregMEFrench:
                return "Gregorian (ME French)";

            case CalTypes.GregArabic:
                return "Gregorian (Arabic)";

            case CalTypes.GregTransEng:
                return "Gregorian (Trans English)";

            case CalTypes.GregTransFrench:
                return "Gregorian (Trans French)";
            }
        }

    throw new InternalException();
    }
}

}
