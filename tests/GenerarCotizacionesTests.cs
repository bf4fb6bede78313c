using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using GeneXus.Application;
using GeneXus.Data;
using GeneXus.Programs;
using Microsoft.Data.Sqlite;
using Xunit;

// One class, so that the tests, which set the process's environment, run one at a time.
public class GenerarCotizacionesTests : IDisposable
{
   static readonly DateTime Today = DateTime.Today;
   static readonly DateTime Yesterday = Today.AddDays(-1);
   /// <summary>
   /// xUnit makes a new instance for each test, so each test gets its own folder, database and
   /// server.
   /// </summary>
   readonly string folder = Directory.CreateTempSubdirectory().FullName;
   readonly HttpListener bcu;

   public GenerarCotizacionesTests()
   {
      Environment.SetEnvironmentVariable("GX_CONNECTION_DEFAULT", "Data Source=" + Path.Combine(folder, "cotizaciones.db"));
      Sql(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Cotizacion.sql")));
      var probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      int port = ((IPEndPoint)probe.LocalEndpoint).Port;
      probe.Stop();
      Environment.SetEnvironmentVariable("GX_HTTP_HOST", "127.0.0.1:" + port);
      bcu = Bcu.Server.Start(folder, port);
   }

   public void Dispose( ) => bcu.Close();

   static bool Weekend( DateTime day ) => day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday;

   /// <summary>
   /// Each day has its own rate, 38 plus its day of the year over 1000, so day 32 gives 38.032 and
   /// a row shows which day's file it came from.
   /// </summary>
   static decimal Rate( DateTime day ) => 38 + day.DayOfYear / 1000m;

   // The day whose file gives the rate of the given day: weekends and the day without the USD line have none.
   static DateTime Real( DateTime day, DateTime noUsd )
   {
      while ( Weekend(day) || day == noUsd ) day = day.AddDays(-1);
      // For example, a Sunday walks back to Friday, and to Thursday when that Friday is noUsd.
      return day;
   }

   /// <summary>
   /// Expected and stored rows both go through this one format, so the rate's decimal text matches
   /// on either side whatever the culture.
   /// </summary>
   static string Row( string currency, DateTime day, decimal rate, DateTime real, bool verified ) =>
      $"{currency} {day:yyyy-MM-dd} {rate} {real:yyyy-MM-dd} {verified}";

   static string Filled( DateTime day, DateTime noUsd ) => Row("USD", day, Rate(Real(day, noUsd)), Real(day, noUsd), false);

   // Writes a file for each weekday of the last four weeks; the one of noUsd lacks the USD line, and has another rate where it would be.
   void WriteFiles( DateTime noUsd )
   {
      for ( var day = Today.AddDays(-28); day < Today; day = day.AddDays(1) )
         if ( !Weekend(day) )
            File.WriteAllText(Path.Combine(folder, day.ToString("'oicot'ddMMyy'.txt'")), day == noUsd
               ? "BRASIL           REAL BILLETE           1001  $        7,012        7,644\n"
               : $"COTIZACIONES DEL DIA\nESTADOS UNIDOS   DLS. USA BILLETE       2225  $       {Rate(day).ToString(System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',')}       99,999\n");
   }

   static void Sql( string sql, params object[] values )
   {
      using var connection = new SqliteConnection(Environment.GetEnvironmentVariable("GX_CONNECTION_DEFAULT"));
      connection.Open();
      using var command = new SqliteCommand(sql, connection);
      for ( int i = 0; i < values.Length; i++ ) command.Parameters.AddWithValue("@p" + i, values[i]);
      command.ExecuteNonQuery();
   }

   static List<string> Rows( )
   {
      using var connection = new SqliteConnection(Environment.GetEnvironmentVariable("GX_CONNECTION_DEFAULT"));
      connection.Open();
      using var reader = new SqliteCommand("SELECT * FROM Cotizacion ORDER BY CotizacionMoneda, CotizacionFecha", connection).ExecuteReader();
      var rows = new List<string>();
      while ( reader.Read() ) rows.Add(Row(reader.GetString(0), reader.GetDateTime(1), reader.GetDecimal(2), reader.GetDateTime(3), reader.GetBoolean(4)));
      return rows;
   }

   static void Store( string currency, DateTime day ) => Sql("INSERT INTO Cotizacion VALUES (@p0, @p1, 40.5, @p1, 1)", currency, day.ToString("yyyy-MM-dd"));

   /// <summary>
   /// The job runs on a pool thread, so a fill that hangs fails the test after 60000 ms instead of
   /// blocking it.
   /// </summary>
   static void Run( Action job ) => Assert.True(Task.Run(job).Wait(60000), "the fill did not return within a minute");

   [Fact]
   public void StartedAsTheProgramFillsEachDayAfterTheNewestRowUpToYesterday( )
   {
      var newest = Today.AddDays(-10);
      // noUsd is three days after newest, or the weekday before that when it falls on a weekend;
      // its file lacks the USD line, so Filled gives that day the rate of the weekday before it.
      var noUsd = Real(newest.AddDays(3), DateTime.MinValue);
      Store("USD", newest);
      WriteFiles(noUsd);
      Run(() => new generarcotizaciones().execute());
      var expected = new List<string> { Row("USD", newest, 40.5m, newest, true) };
      for ( var day = newest.AddDays(1); day < Today; day = day.AddDays(1) ) expected.Add(Filled(day, noUsd));
      Assert.Equal(expected, Rows());
   }

   [Fact]
   public void WithNoUsdRowStoredFillsOnlyYesterday( )
   {
      Store("EUR", Today.AddDays(-5));
      WriteFiles(DateTime.MinValue);
      Run(() => new generarcotizaciones().execute());
      Assert.Equal(new[] { Row("EUR", Today.AddDays(-5), 40.5m, Today.AddDays(-5), true), Filled(Yesterday, DateTime.MinValue) }, Rows());
   }

   [Fact]
   public void WithTheNewestRowYesterdayWritesNothing( )
   {
      Store("USD", Yesterday);
      WriteFiles(DateTime.MinValue);
      Run(() => new generarcotizaciones().execute());
      Assert.Equal(new[] { Row("USD", Yesterday, 40.5m, Yesterday, true) }, Rows());
   }

   [Fact]
   public void WithNoRateInFifteenDaysStopsAtThatDayAndSetsTheError( )
   {
      Store("USD", Today.AddDays(-3));
      // The test makes the context itself so that it can read Gx_err after the run, and its data
      // stores must be loaded first.
      var context = new GxContext();
      DataStoreUtil.LoadDataStores(context);
      Run(() => new generarcotizaciones(context).execute());
      Assert.Equal(new[] { Row("USD", Today.AddDays(-3), 40.5m, Today.AddDays(-3), true) }, Rows());
      Assert.Equal(1, context.Gx_err);
   }

   [Fact]
   public void CalledWithTheCallersContextCommitsItsRows( )
   {
      WriteFiles(DateTime.MinValue);
      var context = new GxContext();
      DataStoreUtil.LoadDataStores(context);
      Run(() => new generarcotizaciones(context).execute());
      Assert.Equal(new[] { Filled(Yesterday, DateTime.MinValue) }, Rows());
   }

   [Fact]
   public void SubmittedRunsInTheBackground( )
   {
      WriteFiles(DateTime.MinValue);
      new generarcotizaciones().executeSubmit();
      // Polls every 100 ms, at most 600 times or about a minute, until the background run has
      // stored a row.
      for ( int i = 0; i < 600 && Rows().Count == 0; i++ ) Thread.Sleep(100);
      Assert.Equal(new[] { Filled(Yesterday, DateTime.MinValue) }, Rows());
   }

   [Fact]
   public void ConvertsADayOrMonthNumberToTwoDigits( )
   {
      new prcconvnumeroastring2d(new GxContext()).execute(7, out var seven);
      new prcconvnumeroastring2d(new GxContext()).execute(12, out var twelve);
      Assert.Equal(("07", "12"), (seven, twelve));
   }
}
