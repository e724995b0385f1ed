/*
 * Prints a start string followed by its successors, one per line, counting in decimal by default
 * or in hexadecimal with /h, lower case unless /u is also given. StartUp reads the start string
 * and an optional count. CmdExe prints the start value and then picks one of three increment
 * routines. Each routine updates the Number array in place and prints it after every step.
 * Characters that are not digits of the chosen base stay as they are and are skipped by the carry,
 * so the string's length and layout never change.
 */
using System;
using Teltavan;

namespace EVVETIA
{
public class numberlist : ICommand
{
    /// <summary>
    /// Start value as typed and never validated, so a string with no digits is printed unchanged
    /// Count times.
    /// </summary>
    private char[]  Number;
    /// <summary>
    /// Total lines printed, including the start value.
    /// </summary>
    private int     Count;
    private bool    OptH;
    private bool    OptU;
    //
    public int CmdExe()
    {
        StartUp();
        Console.WriteLine(Number);
        if (!OptH)
        return  IncDec();
        if (!OptU)
        return  IncHexLower();
        return  IncHexUpper();
    }
    ///<summary>Prints numbers incremented as decimal.</summary>
    private int IncDec()
    {
        int n = Number.Length - 1;  // Write pointer.
        int d;                      // Digit character.
        // The pre-decrement runs the loop Count-1 times. With Count 3 the output is the start
        // value and two successors; with Count 1 only the start value is printed.
        while ((--Count) > 0)
        {
            // Walks from the right end. A '9' becomes '0' and carries to the next digit on its
            // left, skipping non-digits, so "1-9" becomes "2-0". When the leftmost digit also
            // carries, the value wraps: "99" becomes "00".
            for (int i=n; i>=0; i--)
            {
                d = Number[i];
                if (d >= '0' && d <= '9')
                {
                    if (++d <= '9')
                    {
                        Number[i] = (char)d;
                        break;
                    }
                    else
                    Number[i] = '0';
                }
            }
            Console.WriteLine(Number);
        }
        return 0;
    }
    ///<summary>Prints numbers incremented as lower case hex.</summary>
    private int IncHexLower()
    {
        int n = Number.Length - 1;  // Write pointer.
        int d;                      // Digit character.
        while ((--Count) > 0)
        {
            for (int i=n; i>=0; i--)
            {
                d = Number[i];
                if (d >= '0' && d <= '9')
                {
                    // A '9' steps to 'a' without a carry, and only 'f' carries back to '0'.
                    // Upper-case letters count as non-digits here, so "0F" becomes "1F".
                    if (++d <= '9')
                    {
                        Number[i] = (char)d;
                        break;
                    }
                    else
                    { Number[i] = 'a'; break; }
                }
                else if (d >= 'a' && d <= 'f')
                {
                    if (++d <= 'f')
                    {
                        Number[i] = (char)d;
                        break;
                    }
                    else
                    Number[i] = '0';
                }
            }
            Console.WriteLine(Number);
        }
        return 0;
    }
    ///<summary>Prints numbers incremented as upper case hex.</summary>
    private int IncHexUpper()
    {
        int d, n = Number.Length - 1;
        while ((--Count) > 0)
        {
            for (int i=n; i>=0; i--)
            {
                d = Number[i];
                // The same scheme as IncHexLower with 'A' to 'F', where lower-case letters are the
                // ones skipped.
                if (d >= '0' && d <= '9')
                {
                    if (++d <= '9')
                    { Number[i] = (char)d; break; }
                    else
                    { Number[i] = 'A'; break; }
                }
                else if (d >= 'A' && d <= 'F')
                {
                    if (++d <= 'F')
                    { Number[i] = (char)d; break; }
                    else
                    Number[i] = '0';
                }
            }
            Console.WriteLine(Number);
        }
        return 0;
    }
    ///<summary>Verify the arguments.</summary>
    private void StartUp()
    {
        int n = 0;      // Number of argument.
        int p = 0;      // Position index in argument.
        string  s;      // The argument string.
        int l;          // Length of the argument string.
        Count = 0;
        OptH = false;
        OptU = false;
        while (null != (s = Args.GetNext()))
        {
            n++;
            l = s.Length;
            if (l <= 0)     // empty
            goto err;
            if (s[0] == '/')    // option
            {
                if (l != 2)
                goto err;
                // /u alone has no effect, because CmdExe checks OptH before OptU.
                switch (Char.ToUpperInvariant(s[1]))
                {
                case 'H':
                    OptH = true;
                    break;
                case 'U':
                    OptU = true;
                    break;
                default:
                    goto err;
                }
            }
            else
            {
                if      (p == 0)    // Number
                Number = s.ToCharArray();
                else if (p == 1)    // Count
                {
                    if (!Format.Int32TryParseArgOptHex(s, out Count))
                    goto err;
                    // Allowed range is 1 to 268435456; zero or less is rejected here instead of
                    // falling back to the default.
                    if (Count < 1 || Count > 268435456)
                    goto err;
                }
                else                // p >= 2
                goto err;
                p++;
            }
            continue;
        err:
            throw new UserException("Error in argument #" + n +
                    " \"" + s + "\".");
        }
        // A Count still at 0 means no count was given: 256 with /h, 100 otherwise.
        if (Count <= 0)
        Count = (OptH) ? 256 : 100;
        // A count can only follow the start string, so p below 1 means the start string is
        // missing.
        if (p < 1)
        throw new UserException("Missing arguments.");
        return;
    }
}//class
}//namespace
