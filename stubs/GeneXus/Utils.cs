// Stand-in for the GeneXus runtime's utilities: only what src/ calls.
using System;
using System.Globalization;
using GeneXus.Application;

namespace GeneXus.Utils
{
   public class msglist
   {
      /// <summary>
      /// Each message is written straight to standard output, whereas the GeneXus msglist keeps its
      /// messages in the list for the caller.
      /// </summary>
      public void addItem( string text ) => Console.WriteLine(text);
   }

   public static class DateTimeUtil
   {
      public static DateTime DAdd( DateTime date, int days ) => date.AddDays(days);
      public static int Dow( DateTime date ) => (int)date.DayOfWeek + 1;
      public static int Day( DateTime date ) => date.Day;
      public static int Month( DateTime date ) => date.Month;
      public static int Year( DateTime date ) => date.Year;
      public static DateTime Today( IGxContext context ) => DateTime.Today;
   }

   public static class StringUtil
   {
      public static string Trim( string text ) => text.Trim();
      public static string StringReplace( string text, string from, string to ) => text.Replace(from, to);
      public static int StringSearch( string text, string search, int start ) => text.IndexOf(search, start - 1, StringComparison.Ordinal) + 1;

      public static string Substring( string text, int start, int length )
      {
         int from = Math.Max(start - 1, 0);
         return from >= text.Length ? "" : text.Substring(from, Math.Min(length, text.Length - from));
      }

      public static string Str( decimal value, int length, int decimals ) =>
         Math.Round(value, decimals).ToString("F" + decimals, CultureInfo.InvariantCulture).PadLeft(length);
   }

   public static class NumberUtil
   {
      public static decimal Val( string text, string separator ) =>
         decimal.TryParse(text.Replace(separator, "."), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;
   }

   public static class GXUtil
   {
      public static void SaveToEventLog( string source, Exception e ) => Console.Error.WriteLine(source + ": " + e);
   }
}
