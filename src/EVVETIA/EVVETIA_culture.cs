/*
 * Prints culture data from the .NET globalization classes, either for one named culture or as one
 * tab-separated line per culture when the argument is "*". StartUp reads the name and the /N, /A
 * and /V options, which only affect the list. The list is built from all cultures, kept to neutral
 * or non-neutral ones, and sorted by name. Both output paths set the thread's current culture, so
 * formatting without an explicit provider follows the culture being shown, and both restore the
 * invariant culture in finally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using Teltavan;
using Teltavan.Time;

namespace EVVETIA
  {
  public class culture: ICommand
    {
    private String UserArg;
    private Boolean Neutral;
    private Boolean Abnormal;
    private Boolean Verbose;

    private DateTime DateTimeSample;

    public Int32 CmdExe()
      {
      StartUp();

      // A fixed Local sample time, formatted under each calendar's patterns.
      DateTimeSample = new DateTime(2012, 3, 1, 8, 5, 6, 721, DateTimeKind.Local);

      if (UserArg == "*")
        ListAllCultures();
      else
        ShowCulture(UserArg);

      return 0;
      }

    /// <summary>
    /// Ordinal comparison of names gives a culture-independent order, in which an empty name sorts
    /// first.
    /// </summary>
    private sealed class SortCultureInfo: IComparer<CultureInfo>
      {
      Int32 IComparer<CultureInfo>.Compare(CultureInfo a, CultureInfo b)
        {
        return String.CompareOrdinal(a.Name, b.Name);
        }
      }

    private List<CultureInfo> GetCultureList()
      {
      CultureInfo[] CIs = CultureInfo.GetCultures(CultureTypes.AllCultures);
      Int32 CC = CIs.Length; // Culture count.
      List<CultureInfo> Cultures = new List<CultureInfo>(CC);
      SortCultureInfo CIC = new SortCultureInfo();
      for (Int32 CIx = 0; CIx < CC; CIx++)
        {
        CultureInfo CI = CIs[CIx];
        // With /N only neutral cultures are kept; otherwise only non-neutral ones are kept.
        if (CI.IsNeutralCulture != Neutral)
          continue;
        Int32 InsX = Cultures.BinarySearch(CI, CIC); // Position in cultures list.
        // ~InsX is the insertion point when the name is absent; an equal name is inserted at the
        // index that was found.
        Cultures.Insert(InsX < 0 ? ~InsX : InsX, CI); // Insert keeps already-sorted cultures ordered.
        }
      Cultures.TrimExcess();
      return Cultures;
      }

    /// <summary>
    /// A culture counts as abnormal when its list, decimal or group separator falls outside the
    /// listed values, or its default calendar is not GregorianCalendar; /A lists only these
    /// cultures.
    /// </summary>
    private Boolean IsAbnormal(CultureInfo CultInfo)
      {
      if (CultInfo.TextInfo.ListSeparator != "," && CultInfo.TextInfo.ListSeparator != ";")
        return true;
      if (CultInfo.NumberFormat.NumberDecimalSeparator != "." && CultInfo.NumberFormat.NumberDecimalSeparator != ",")
        return true;
      if (CultInfo.NumberFormat.NumberGroupSeparator != "," && CultInfo.NumberFormat.NumberGroupSeparator != "."
          && CultInfo.NumberFormat.NumberGroupSeparator != " " && CultInfo.NumberFormat.NumberGroupSeparator != "\x00a0"
          && CultInfo.NumberFormat.NumberGroupSeparator != "'")
        return true;
      if (CultInfo.Calendar.GetType() != typeof(GregorianCalendar))
        return true;

      return false;
      }

    private String StringEscape(String str)
      {
      // Characters selected by Chr.IsEscapeCaret are written escaped with '^' before the values
      // are printed between quotes.
      return Str.StringEscape(str, Chr.IsEscapeCaret, '^', true);
      }

    private void ListAllCultures()
      {
      List<CultureInfo> Cultures = GetCultureList();
      const Double ValueSample = 1234567.1234D;
      const Char DelimChr = '\t';
      try
        {
        String CultName;
        StringBuilder sbLine = new StringBuilder(1024);
        foreach (CultureInfo CI in Cultures)
          {
          if (Abnormal && !IsAbnormal(CI))
            continue;
          CultName = CI.Name;
          // A culture with an empty name is printed as "-", so every line keeps a name column.
          if (String.IsNullOrEmpty(CultName))
            CultName = "-";
          sbLine.Append(CultName);
          sbLine.Append(DelimChr);
          sbLine.Append(CI.EnglishName);
          if (Verbose)
            {
            // Setting the thread culture makes ValueSample.ToString() below format with this
            // culture.
            Thread.CurrentThread.CurrentCulture = CI;
            sbLine.Append(DelimChr);
            sbLine.Append(CI.TextInfo.ANSICodePage.ToString(CultureInfo.InvariantCulture));
            sbLine.Append(DelimChr);
            sbLine.Append(CI.TextInfo.OEMCodePage.ToString(CultureInfo.InvariantCulture));
            sbLine.Append(DelimChr);
            sbLine.Append('\"');
            sbLine.Append(StringEscape(CI.TextInfo.ListSeparator));
            sbLine.Append('\"');
            sbLine.Append(DelimChr);
            sbLine.Append('\"');
            sbLine.Append(StringEscape(CI.NumberFormat.NumberDecimalSeparator));
            sbLine.Append('\"');
            sbLine.Append(DelimChr);
            sbLine.Append('\"');
            sbLine.Append(StringEscape(CI.NumberFormat.NumberGroupSeparator));
            sbLine.Append('\"');
            sbLine.Append(DelimChr);
            sbLine.Append(ValueSample.ToString());

            // Each optional calendar adds three columns (the calendar name, the escaped pattern
            // and the formatted sample), so lines differ in column count.
            Calendar[] OptCals = CI.OptionalCalendars;
            foreach (Calendar C in OptCals)
              {
              // Assigning the calendar changes the DateTimeFormat patterns and the calendar used
              // to format the sample.
              CI.DateTimeFormat.Calendar = C;
              String CalName = "Unknown";
              CalOpt.CalTypes CT;
              if (CalOpt.GetCalendarEnum(C, out CT))
                CalName = CalOpt.GetCalendarName(CT);
              String DTFormat = CI.DateTimeFormat.ShortDatePattern + " " + CI.DateTimeFormat.LongTimePattern;
              sbLine.Append(DelimChr);
              sbLine.Append(CalName);
              sbLine.Append(DelimChr);
              sbLine.Append(StringEscape(DTFormat));
              sbLine.Append(DelimChr);
              sbLine.Append(DateTimeSample.ToString(DTFormat, CI));
              }
            }
          Console.WriteLine(sbLine.ToString());
          // The builder is cleared so it can be reused for the next culture's line.
          sbLine.Length = 0;
          }
        }
      finally
        { Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture; }
      }

    private void ShowCulture(String Name)
      {
      try
        {
        // Exceptions from CreateCulture propagate, and the finally block still restores the
        // invariant culture.
        CultureInfo CultInfo = Format.CreateCulture(Name);
        Thread.CurrentThread.CurrentCulture = CultInfo;
        const Double ValueSample = 1234567.1234D;
        Console.WriteLine("Name: " + CultInfo.Name);
        Console.WriteLine("Parent Name: " + CultInfo.Parent.Name);
        Console.WriteLine("Display Name: " + CultInfo.DisplayName);
        Console.WriteLine("English Name: " + CultInfo.EnglishName);
        Console.WriteLine("Native Name: " + CultInfo.NativeName);
        Console.WriteLine("Three Letter ISO Name: " + CultInfo.ThreeLetterISOLanguageName);
        Console.WriteLine("Three Letter Windows Name: " + CultInfo.ThreeLetterWindowsLanguageName);
        Console.WriteLine("Two Letter ISO Name: " + CultInfo.TwoLetterISOLanguageName);
        Console.WriteLine("ANSI Code Page: " + CultInfo.TextInfo.ANSICodePage.ToString(CultureInfo.InvariantCulture));
        Console.WriteLine("OEM Code Page: " + CultInfo.TextInfo.OEMCodePage.ToString(CultureInfo.InvariantCulture));
        Console.WriteLine("List Separator: \"" + StringEscape(CultInfo.TextInfo.ListSeparator) + "\"");
        Console.WriteLine("Number Decimal Separator: \"" + StringEscape(CultInfo.NumberFormat.NumberDecimalSeparator) + "\"");
        Console.WriteLine("Number Group Separator: \"" + StringEscape(CultInfo.NumberFormat.NumberGroupSeparator) + "\"");
        Console.WriteLine("Value Representation: " + ValueSample.ToString());
        Console.WriteLine("Number Representation: " + ValueSample.ToString("n"));
        Console.WriteLine("Currency Representation: " + ValueSample.ToString("c"));

        // CurrIsText guards the comparison below, so CurrCalType is only compared after
        // GetCalendarEnum has set it.
        Boolean CurrIsText = false;
        CalOpt.CalTypes CurrCalType; // Value undefined if CurrIsText is still false.
        if (CalOpt.GetCalendarEnum(CultInfo.Calendar, out CurrCalType)) // False if current culture uses private calendar.
          CurrIsText = true;
        Calendar[] OptCals = CultInfo.OptionalCalendars;
        Console.WriteLine("Optional Calendars (sample date " + DateTimeSample.ToString("MMMM d, yyyy, HH':'mm':'ss'.'fff",
          CultureInfo.InvariantCulture) + "):");
        foreach (Calendar C in OptCals)
          {
          CultInfo.DateTimeFormat.Calendar = C;
          String CalName = "Unknown";
          Boolean Current = false;
          CalOpt.CalTypes CT;
          if (CalOpt.GetCalendarEnum(C, out CT))
            {
            CalName = CalOpt.GetCalendarName(CT);
            // "*" marks the optional calendar that matches the culture's default calendar; an
            // unrecognised default calendar marks none.
            Current = CurrIsText && (CT == CurrCalType);
            }
          String DTFormat = CultInfo.DateTimeFormat.ShortDatePattern + " " + CultInfo.DateTimeFormat.LongTimePattern;
          Console.WriteLine((Current ? "* " : "  ") + CalName + " " + StringEscape(DTFormat) + " " + DateTimeSample.ToString(DTFormat, CultInfo));
          }
        }
      finally
        { Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture; }
      }

    /// <summary>
    /// The single positional argument is a culture name or "*"; the options are exactly "/N", "/A"
    /// or "/V" in any case.
    /// </summary>
    private void StartUp()
      {
      Int32 ArgCtr = 0; // Command line argument counter.
      Int32 FileCtr = 0; // Non-option file counter.
      Neutral = false;
      Abnormal = false;
      Verbose = false;

      String Arg;
      while ((Arg = EVVETIA.Args.GetNext()) != null)
        {
        ArgCtr++;
        Int32 ArgLen = Arg.Length;
        if (ArgLen <= 0)
          goto Error;
        if (Arg[0] == '/')
          {
          ArgLen -= 2; // Decrease by switch length in chars.
          if (ArgLen != 0)
            goto Error;
          switch (Char.ToUpperInvariant(Arg[1]))
            {
            case 'N':
              Neutral = true;
              break;

            case 'A':
              Abnormal = true;
              break;

            case 'V':
              Verbose = true;
              break;

            default:
              goto Error;
            }
          continue;
          }
        else
          {
          if (FileCtr == 0)
            UserArg = Arg;
          else
            goto Error;
          FileCtr++;
          }
        }

      if (FileCtr < 1)
        throw new UserException("Missing arguments.");
      return;

      Error:
      throw new UserException("Error in argument #" + ArgCtr + " \"" + Arg + "\".");
      }
    }
  }
