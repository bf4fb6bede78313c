// Stand-in for the GeneXus runtime's context and procedure base: only what src/ calls.
using System;
using System.Collections.Generic;
using GeneXus.Data;
using GeneXus.Utils;

namespace GeneXus.Application
{
   public interface IGxContext
   {
      short Gx_err { get; set; }
      LocalUtil localUtil { get; }
      IGxDataStore GetDataStore( string id );
      void SetDefaultTheme( string theme );
      void SetSubmitInitialConfig( IGxContext context );
      void CommitDataStores( string name );
      void CloseConnections( );
      string GetMessage( string id, string parm );
   }

   public class GxContext : IGxContext
   {
      static readonly Dictionary<string, string> messages = new Dictionary<string, string> {
         {"GXM_noupdate", "The record was not stored: it already exists or was changed by another user"} };
      public readonly Dictionary<string, IGxDataStore> DataStores = new Dictionary<string, IGxDataStore>();
      string theme;
      public short Gx_err { get; set; }
      public LocalUtil localUtil { get; } = new LocalUtil();
      public IGxDataStore GetDataStore( string id ) => DataStores[id];
      public void SetDefaultTheme( string theme ) => this.theme = theme;
      public void SetSubmitInitialConfig( IGxContext context ) => theme = ((GxContext)context).theme;
      public string GetMessage( string id, string parm ) => messages[id];

      public void CommitDataStores( string name )
      {
         foreach ( var ds in DataStores.Values ) ds.Commit();
      }

      public void CloseConnections( )
      {
         foreach ( var ds in DataStores.Values ) ds.Close();
      }
   }

   public class LocalUtil
   {
      /// <summary>
      /// The format argument is ignored, so every date comes out day, month, year; in GeneXus that
      /// argument chooses the date order.
      /// </summary>
      public string DToC( DateTime date, int format, string separator ) =>
         date.ToString("dd") + separator + date.ToString("MM") + separator + date.ToString("yyyy");
   }
}

namespace GeneXus.Procedure
{
   using GeneXus.Application;

   public abstract class GXProcedure
   {
      protected IGxContext context;
      protected bool IsMain;
      protected msglist GX_msglist = new msglist();

      public abstract void initialize( );

      protected void exitApplication( )
      {
         if ( IsMain ) context.CloseConnections();
      }
   }
}
