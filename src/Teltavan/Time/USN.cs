/*
 * Converts between calendar dates, a day count, and a combined day-and-time count measured in
 * 1/65536 second, and converts both counts to and from DateTime ticks. RDN holds the day count
 * Rdn, where 0001-01-01 is 0 and 3999-12-31 is 1460603, alongside Year, Month and Day. USN adds
 * Hour, Minute, Second and a 16-bit Fraction, and packs them into Usn as Rdn times UsnPerDay, plus
 * seconds times 65536, plus Fraction. Instance methods convert in place between these public
 * fields; on out-of-range input they return false with clamped values, while the static Make
 * methods throw instead.
 */
namespace Teltavan.Time
{

using System;


public class RDN
{
/// <summary>
/// Cumulative day offsets per month, with January and February counted as months of the preceding
/// year. For 0001-01-01 the year becomes 0 and 1 + (-1) gives Rdn 0; for March 1 of year 1 the sum
/// is 1 - 307 + 365 = 59.
/// </summary>
private static int[]  RDNFromTab = new int[]
    {
      -1,   30, -307, -276,
    -246, -215, -185, -154,
    -123,  -93,  -62,  -32,
    };

public int  Rdn;

public int  Year;
public int  Month;
public int  Day;

public RDN()
    {
    Year  = 1;
    Month = 1;
    Day   = 1;
    }

public bool RdnFromDate()
    {
    // Day is bounded only by 44, not by the month's length. An overflowing day such as February 30
    // yields the Rdn of a later date, which RdnVerDate detects by round trip.
    if (Year  <    1 || Year  > 3999 ||
        Month <    1 || Month >   12 ||
        Day   <    1 || Day   >   44)
        {
        Rdn = -1;
        return false;
        }

    int year = Year;

    // Counting January and February with the previous year places the leap day last, so year/4 -
    // year/100 + year/400 counts leap days for whole years only.
    if (Month < 3)
        {
        year -= 1;
        }

    Rdn = (    Day             +
               RDNFromTab[Month-1] +
           365*year            +
           year/  4            -
           year/100            +
           year/400            );

    return true;
    }

public bool RdnToDate()
    {
    if (Rdn < 0)
        {
        Year  = 1;
        Month = 1;
        Day   = 1;
        return false;
        }

    if (Rdn > 1460603)
        {
        Year  = 3999;
        Month = 12;
        Day   = 31;
        return false;
        }

    // Adding 306 moves day 0 to March 1 of year 0, so each 400-year cycle of 146097 days starts on
    // a March 1; Rdn 0 becomes 306.
    Day   = Rdn + 306;

    Year  = (Day/146097)*400;

    Day   =  Day % 146097;

    // The centuries in a cycle have 36524, 36524, 36524 and 36525 days. Adding one day per
    // completed century supplies the skipped century leap days, so every century splits evenly
    // into 1461-day four-year blocks.
    if (Day >= 109572)
        Day +=3;
    else
    if (Day >=  73048)
        Day +=2;
    else
    if (Day >=  36524)
        Day +=1;

    Year += (Day/1461)*4;

    Day   =  Day % 1461;

    // In a four-year block the first three March-based years have 365 days. Adding 60 moves the
    // origin to January 1, and the extra day per completed year pads each year to 366. For Rdn 0,
    // 306 becomes 366, giving Year 1 and Day 0, which is January 1.
    if (Day >= 1095)
        Day +=63;
    else
    if (Day >=  730)
        Day +=62;
    else
    if (Day >=  365)
        Day +=61;
    else
        Day +=60;

    Year += (Day/366);

    Day   =  Day % 366;

    // Day is now zero-based within a padded 366-day year that has a 29-day February. Each
    // threshold is the last zero-based day of the previous month, so Day 60 gives March 1.
    if (Day > 334)
        {
        Day -= 334;
        Month = 12;
        }
    else
    if (Day > 304)
        {
        Day -= 304;
        Month = 11;
        }
    else
    if (Day > 273)
        {
        Day -= 273;
        Month = 10;
        }
    else
    if (Day > 243)
        {
        Day -= 243;
        Month = 9;
        }
    else
    if (Day > 212)
        {
        Day -= 212;
        Month = 8;
        }
    else
    if (Day > 181)
        {
        Day -= 181;
        Month = 7;
        }
    else
    if (Day > 151)
        {
        Day -= 151;
        Month = 6;
        }
    else
    if (Day > 120)
        {
        Day -= 120;
        Month = 5;
        }
    else
    if (Day >  90)
        {
        Day -=  90;
        Month = 4;
        }
    else
    if (Day >  59)
        {
        Day -=  59;
        Month = 3;
        }
    else
    if (Day >  30)
        {
        Day -=  30;
        Month = 2;
        }
    else
        {
        Day +=   1;
        Month = 1;
        }

    return true;
    }

/// <summary>
/// The decode runs on a copy, so this object is unchanged. False means Rdn is out of range, or the
/// stored date is not the one Rdn decodes to.
/// </summary>
public bool RdnVerDate()
    {
    RDN rdn = new RDN();

    rdn.Rdn = Rdn;

    return
        rdn.RdnToDate() &&
        rdn.Rdn   == Rdn &&
        rdn.Year  == Year &&
        rdn.Month == Month &&
        rdn.Day   == Day;
    }

/// <summary>
/// Same formula as RdnFromDate, but out-of-range input throws InternalException instead of
/// returning false.
/// </summary>
public static int MakeRdn(int Year,int Month,int Day)
    {
    if (Year  <    1 || Year  > 3999 ||
        Month <    1 || Month >   12 ||
        Day   <    1 || Day   >   44)
        {
        throw new InternalException();
        }

    int year = Year;

    if (Month < 3)
        {
        year -= 1;
        }

    return
        (    Day             +
             RDNFromTab[Month - 1] +
         365*year            +
         year/  4            -
         year/100            +
         year/400);
    }

/// <summary>
/// DateTime ticks count from 0001-01-01, the day that Rdn 0 names, so whole days of ticks equal
/// Rdn; the time of day is dropped.
/// </summary>
public static int   RdnFromTicks(long DateTimeTicks)
    {
    return (int) (DateTimeTicks / TimeSpan.TicksPerDay);
    }

public static long  RdnToTicks(int Rdn)
    {
    return (Rdn) * TimeSpan.TicksPerDay;
    }
}


public class USN:RDN
{
/// <summary>
/// A second holds 65536 units, so Fraction is the low 16 bits of Usn and whole seconds are Usn
/// shifted right by 16.
/// </summary>
public const long   UsnPerSecond = 65536L;

public const long   UsnPerMinute = 60*UsnPerSecond;
                    //      3932160 ~3.9M

public const long   UsnPerHour   = 60*UsnPerMinute;
                    //    235929600 

public const long   UsnPerDay    = 24*UsnPerHour;
                    //   5662310400 ~5.6G

public  long        Usn;
public  int     Hour;
public  int     Minute;
public  int     Second;
public  int     Fraction;

public int Millisecond
    {
    get
        {
        // Both directions truncate: Fraction 32768 reads as 500 ms, and setting 500 stores 32768.
        return (int) ((Fraction * 1000) / UsnPerSecond);
        }
    set
        {
        Fraction = (int) ((value * UsnPerSecond) / 1000);
        }
    }

public double Decimals
    {
    get
        {
        return (double) Fraction / UsnPerSecond;
        }
    set
        {
        Fraction = (int) (value * UsnPerSecond);
        }
    }


public bool UsnFromRdnAndTime()
    {
    if (Rdn     <  0 || Rdn    > 1460603 ||
        Hour    <  0 || Hour   >      23 ||
        Minute  <  0 || Minute >      59 ||
        Second  <  0 || Second >      59 ||
        Fraction<  0 || Fraction > 65535)
        {
        Usn = -1;
        return false;
        }

    // Seconds since midnight, at most 86399.
    int time = (Hour*60+Minute)*60+Second;

    Usn = Rdn*UsnPerDay + time*UsnPerSecond + Fraction;
    return true;
    }

public bool UsnToRdnAndTime()
    {
    if (Usn < 0) // can't be negative
        {
        Rdn = 0;
        Hour = 0;
        Minute = 0;
        Second = 0;
        Fraction = 0;
        return false;
        }

    // 8270393219481599 is 1460604 times UsnPerDay minus 1, the last unit of 3999-12-31.
    if (Usn > 8270393219481599) // too big
        {
        Rdn = 1460603;
        Hour = 23;
        Minute = 59;
        Second = 59;
        Fraction = 65535;
        return false;
        }

    Fraction = (int) (Usn & (UsnPerSecond-1));
    long lTmp = Usn>>16;

    Rdn      = (int) (lTmp / 86400L);
    // The remainder is below 86400, so it fits in an int.
    int tmp  = unchecked((int)(lTmp - 86400L*Rdn));
    int minute;
    Second   = tmp - 60*(minute = tmp/60);
    Hour     = minute/60;
    Minute   = minute - 60*Hour;

    return true;
    }


public bool UsnFromDateAndTime()
    {
    if (!RdnFromDate())
        {
        Usn = -1;
        return false;
        }

    return UsnFromRdnAndTime();
    }

public bool UsnToDateAndTime()
    {
    if (!UsnToRdnAndTime())
        {
        // Decoding the clamped Rdn sets the date fields to 0001-01-01 or 3999-12-31, matching the
        // clamped time, while the method still reports failure.
        RdnToDate();
        return false;
        }

    return RdnToDate();
    }

public bool UsnVerRdnAndTime()
    {
    USN usn;

    unchecked
        {
        usn = new USN();

        usn.Usn = Usn;

        return
            usn.UsnToRdnAndTime() &&
            usn.Rdn      == Rdn &&
            usn.Hour     == Hour &&
            usn.Minute   == Minute &&
            usn.Second   == Second &&
            usn.Fraction == Fraction;
        }
    }

public bool UsnVerDateAndTime()
    {
    USN usn;

    unchecked
        {
        usn = new USN();

        usn.Usn = Usn;

        return
            usn.UsnToDateAndTime() &&
            usn.Rdn      == Rdn &&
            usn.Year     == Year &&
            usn.Month    == Month &&
            usn.Day      == Day &&
            usn.Hour     == Hour &&
            usn.Minute   == Minute &&
            usn.Second   == Second &&
            usn.Fraction == Fraction;
        }
    }

public static long MakeUsn(
    int Rdn,
    int Hour,
    int Minute,
    int Second,
    int Fraction)
    {
    if (Rdn     <  0 || Rdn    > 1460603 ||
        Hour    <  0 || Hour   >      23 ||
        Minute  <  0 || Minute >      59 ||
        Second  <  0 || Second >      59 ||
        Fraction<  0 || Fraction > 65535)
        {
        throw new InternalException();
        }

    int time = (Hour*60+Minute)*60+Second;

    return Rdn*UsnPerDay + time*UsnPerSecond + Fraction;
    }

/// <summary>
/// Shifting right by 6 divides by 64, giving units of 1/1024 second; the mask keeps the low 31
/// bits, so the result is never negative.
/// </summary>
public static int   UsnToMsn(long Usn)
    {
    return (int) ((Usn>>6) & 0x7FFFFFFF); // keep bits 0..30
    }

public static long  UsnToRdMsn(long Usn)
    {
    return (Usn>>6) & 0x0000FFFFFFFFFFFF; // keep bits 0..47
    }

/// <summary>
/// Multiplies by 64; the six low bits dropped by UsnToMsn come back as zero.
/// </summary>
public static long  UsnFromMsn(long Msn)
    {
    return Msn << 6;
    }

public static long UsnFromTicks(long DateTimeTicks)
    {
    long wSec;
    long wSub;

    // Whole seconds and the remainder are scaled separately, so full tick values are never
    // multiplied by 65536, which could exceed long. The remainder is rounded to nearest: 5000000
    // ticks (0.5 s) gives 32768, and 9999999 gives 65536, which carries into the next second.
    wSec = DateTimeTicks / TimeSpan.TicksPerSecond;
    wSub = DateTimeTicks - TimeSpan.TicksPerSecond*wSec;

    return
        wSec*UsnPerSecond +
        (    wSub*UsnPerSecond +
             TimeSpan.TicksPerSecond/2) /
        TimeSpan.TicksPerSecond;
    }

public static long UsnToTicks(long Usn)
    {
    long wSec;
    long wSub;

    wSec = Usn / UsnPerSecond;
    wSub = Usn - UsnPerSecond*wSec;

    // Same split and round-to-nearest in the other direction: 32768 units becomes 5000000 ticks.
    return
        wSec*TimeSpan.TicksPerSecond +
        (    wSub*TimeSpan.TicksPerSecond +
             UsnPerSecond/2) /
        UsnPerSecond;
    }
}

}
