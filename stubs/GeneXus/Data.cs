// Stand-in for the GeneXus data layer: SQLite, through Microsoft.Data.Sqlite, in place of SQL Server.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using GeneXus.Application;
using GeneXus.Data.NTier.ADO;
using Microsoft.Data.Sqlite;

namespace GeneXus.Data
{
   public interface IGxDataStore
   {
      SmartCacheProvider SmartCacheProvider { get; }
      SqliteCommand Command( string sql );
      void Commit( );
      void Close( );
   }

   public class SmartCacheProvider
   {
      readonly Dictionary<string, DateTime> updated = new Dictionary<string, DateTime>();
      /// <summary>
      /// The time is kept but nothing reads it, so no cached result is ever dropped; the GeneXus
      /// smart cache uses this mark to drop cached query results that read the table.
      /// </summary>
      public void SetUpdated( string table ) => updated[table] = DateTime.Now;
   }

   public static class DataStoreUtil
   {
      public static void LoadDataStores( IGxContext context ) =>
         ((GxContext)context).DataStores["Default"] = new GxDataStore(Environment.GetEnvironmentVariable("GX_CONNECTION_DEFAULT"));
   }
}

namespace GeneXus.Data.NTier.ADO
{
   public class GxDataStore : IGxDataStore
   {
      readonly string connectionString;
      SqliteConnection connection;
      SqliteTransaction transaction;
      public SmartCacheProvider SmartCacheProvider { get; } = new SmartCacheProvider();

      public GxDataStore( string connectionString ) => this.connectionString = connectionString;

      public SqliteCommand Command( string sql )
      {
         if ( connection == null )
         {
            connection = new SqliteConnection(connectionString);
            connection.Open();
         }
         transaction ??= connection.BeginTransaction();
         return new SqliteCommand(sql, connection, transaction);
      }

      public void Commit( )
      {
         transaction?.Commit();
         transaction = null;
      }

      public void Close( )
      {
         transaction?.Dispose();
         connection?.Dispose();
         transaction = null;
         connection = null;
      }
   }
}

namespace GeneXus.Data.NTier
{
   [Flags]
   public enum GxErrorMask { GX_NOMASK = 0, GX_MASKLOOPLOCK = 1 }

   public interface IFieldGetter
   {
      string getVarchar( int i );
      DateTime getGXDate( int i );
      decimal getDecimal( int i );
      bool getBool( int i );
   }

   public interface IFieldSetter
   {
      void SetParameter( int i, string value );
      void SetParameter( int i, DateTime value );
      void SetParameter( int i, decimal value );
      void SetParameter( int i, bool value );
   }

   public interface IDataStoreHelper
   {
      ICursor[] getCursors( );
      void getResults( int cursor, IFieldGetter rslt, Object[] buf );
      void setParameters( int cursor, IFieldSetter stmt, Object[] parms );
   }

   public abstract class DataStoreHelperBase
   {
   }

   public class CursorDef
   {
      public readonly string Sql;
      public readonly Object[] Parms;

      /// <summary>
      /// Only sql and parms are kept: name, mask, nesting, hold, block size, timeout, update
      /// locking and caching are all ignored, whereas in GeneXus they shape how the cursor runs.
      /// </summary>
      public CursorDef( string name, string sql, bool nested, GxErrorMask mask, bool hold, IDataStoreHelper helper, Object[] parms, int blockSize, int timeout, bool forUpdate, bool cached )
         : this(name, sql, mask, parms)
      {
      }

      public CursorDef( string name, string sql, GxErrorMask mask, Object[] parms )
      {
         // SQLite has no table hints and takes LIMIT n where SQL Server takes TOP n.
         Sql = Regex.Replace(sql, @" WITH \((NOLOCK|UPDLOCK)\)", "");
         var top = Regex.Match(Sql, @"^SELECT TOP (\d+) ");
         if ( top.Success ) Sql = "SELECT " + Sql.Substring(top.Length) + " LIMIT " + top.Groups[1].Value;
         Parms = parms;
      }
   }

   public interface ICursor
   {
      short Status { get; }
      void Execute( IGxDataStore ds, IDataStoreHelper helper, int cursor, Object[] parms, Object[] buf );
      void Close( );
   }

   public abstract class Cursor : ICursor, IFieldSetter
   {
      protected readonly CursorDef def;
      SqliteCommand command;
      public short Status { get; protected set; }

      protected Cursor( CursorDef def ) => this.def = def;

      public void Execute( IGxDataStore ds, IDataStoreHelper helper, int cursor, Object[] parms, Object[] buf )
      {
         Close();
         command = ds.Command(def.Sql);
         helper.setParameters(cursor, this, parms);
         Run(command, helper, cursor, buf);
      }

      protected abstract void Run( SqliteCommand command, IDataStoreHelper helper, int cursor, Object[] buf );

      public virtual void Close( )
      {
         command?.Dispose();
         command = null;
      }

      void Add( int i, object value ) => command.Parameters.AddWithValue((string)((Object[])def.Parms[i - 1])[0], value);
      public void SetParameter( int i, string value ) => Add(i, value);
      public void SetParameter( int i, DateTime value ) => Add(i, value.ToString("yyyy-MM-dd"));
      public void SetParameter( int i, decimal value ) => Add(i, Math.Round(value, (int)((Object[])def.Parms[i - 1])[3]));
      public void SetParameter( int i, bool value ) => Add(i, value);
   }

   public class ForEachCursor : Cursor, IFieldGetter
   {
      SqliteDataReader reader;

      public ForEachCursor( CursorDef def ) : base(def)
      {
      }

      protected override void Run( SqliteCommand command, IDataStoreHelper helper, int cursor, Object[] buf )
      {
         reader = command.ExecuteReader();
         // Only the first row is read into the buffer, and this stub has no readNext, unlike the
         // GeneXus provider, so a cursor here never reaches a second row.
         Status = (short)(reader.Read() ? 0 : 101);
         if ( Status == 0 ) helper.getResults(cursor, this, buf);
      }

      public override void Close( )
      {
         reader?.Dispose();
         reader = null;
         base.Close();
      }

      public string getVarchar( int i ) => reader.GetString(i - 1);
      public DateTime getGXDate( int i ) => reader.GetDateTime(i - 1).Date;
      public decimal getDecimal( int i ) => reader.GetDecimal(i - 1);
      public bool getBool( int i ) => reader.GetBoolean(i - 1);
   }

   public class UpdateCursor : Cursor
   {
      public UpdateCursor( CursorDef def ) : base(def)
      {
      }

      protected override void Run( SqliteCommand command, IDataStoreHelper helper, int cursor, Object[] buf )
      {
         try
         {
            command.ExecuteNonQuery();
            Status = 0;
         }
         catch ( SqliteException e ) when ( e.SqliteExtendedErrorCode == 1555 )
         {
            // SQLITE_CONSTRAINT_PRIMARYKEY: the row is there already.
            Status = 1;
         }
      }
   }

   public interface IDataStoreProvider
   {
      void execute( int cursor );
      void execute( int cursor, Object[] parms );
      short getStatus( int cursor );
      void close( int cursor );
   }

   public class DataStoreProvider : IDataStoreProvider
   {
      readonly IGxDataStore ds;
      readonly IDataStoreHelper helper;
      readonly ICursor[] cursors;
      readonly Object[][] buffers;

      public DataStoreProvider( IGxContext context, IDataStoreHelper helper, Object[][] buffers )
      {
         ds = context.GetDataStore("Default");
         this.helper = helper;
         this.buffers = buffers;
         cursors = helper.getCursors();
      }

      public void execute( int cursor ) => execute(cursor, new Object[0]);
      public void execute( int cursor, Object[] parms ) => cursors[cursor].Execute(ds, helper, cursor, parms, buffers[cursor]);
      public short getStatus( int cursor ) => cursors[cursor].Status;
      public void close( int cursor ) => cursors[cursor].Close();
   }
}
