/*
 * Fills the Cotizacion table with one USD exchange rate per calendar day, from the day after the
 * latest stored USD date up to yesterday, or just yesterday when none is stored. For each day it
 * requests a text file from bcu.gub.uy over HTTP, walking back one day at a time until a rate
 * parses, and records both the target day and the day whose file gave the rate. It updates the row
 * when one exists for that day and inserts it otherwise, marking it unverified. The companion
 * helper class defines the four cursors behind these reads and writes, and cleanup commits
 * everything written when the day loop ends.
 */
using System;
using System.Data;
using GeneXus.Application;
using GeneXus.Data;
using GeneXus.Data.NTier;
using GeneXus.Data.NTier.ADO;
using GeneXus.Procedure;
using GeneXus.Utils;
using System.Threading;
using GeneXus.Http;
using System.Web;
using GeneXus.Http.Client;
namespace GeneXus.Programs {
   /// <summary>
   /// Runs either as a standalone program through Main, or inside a caller's context through the
   /// second constructor; execute and executeSubmit both call initialize before executePrivate,
   /// because initialize creates the cursor provider, the HTTP client and today's date.
   /// </summary>
   public class generarcotizaciones : GXProcedure
   {
      /// <summary>
      /// Standalone mode builds its own context and data stores; IsMain true makes cleanup close
      /// the connections afterwards.
      /// </summary>
      public generarcotizaciones( )
      {
         context = new GxContext( );
         DataStoreUtil.LoadDataStores( context);
         dsDefault = context.GetDataStore("Default");
         IsMain = true;
         context.SetDefaultTheme("Classic");
      }

      /// <summary>
      /// Shares the caller's context, so the caller keeps ownership of the connections and cleanup
      /// leaves them open.
      /// </summary>
      public generarcotizaciones( IGxContext context )
      {
         this.context = context;
         IsMain = false;
         dsDefault = context.GetDataStore("Default");
      }

      public static void Main( )
      {
         new generarcotizaciones().execute();
      }

      public void release( )
      {
      }

      public void execute( )
      {
         initialize();
         executePrivate();
      }

      /// <summary>
      /// Runs a fresh instance on a thread-pool thread and returns at once; SetSubmitInitialConfig
      /// copies the submit settings from this context into the new instance's context.
      /// </summary>
      public void executeSubmit( )
      {
         generarcotizaciones objgenerarcotizaciones;
         objgenerarcotizaciones = new generarcotizaciones();
         objgenerarcotizaciones.context.SetSubmitInitialConfig(context);
         objgenerarcotizaciones.initialize();
         ThreadPool.QueueUserWorkItem( new WaitCallback( executePrivateCatch ), objgenerarcotizaciones);
      }

      void executePrivateCatch( object stateInfo )
      {
         try
         {
            ((generarcotizaciones)stateInfo).executePrivate();
         }
         catch ( Exception e )
         {
            // The exception is logged under the "Design" source and then rethrown from the pool
            // thread.
            GXUtil.SaveToEventLog("Design", e);
            throw;
         }
      }

      void executePrivate( )
      {
         // Flag that stays 0 when cursor 0 returns no row, which selects the fallback start date
         // below.
         AV20GXLvl1 = 0;
         /* Using cursor P00612 */
         pr_default.execute(0);
         // Cursor 0 is a TOP 1 query ordered by date descending, so the first row is the latest
         // stored USD date and the break stops after it. For example, if the latest stored date is
         // D, filling starts at D plus one day.
         while ( (pr_default.getStatus(0) != 101) )
         {
            A415CotizacionMoneda = P00612_A415CotizacionMoneda[0];
            A416CotizacionFecha = P00612_A416CotizacionFecha[0];
            AV20GXLvl1 = 1;
            AV11CotizacionFechaDesde = DateTimeUtil.DAdd( A416CotizacionFecha, 1);
            break;
         }
         pr_default.close(0);
         if ( (AV20GXLvl1==0) )
         {
            // With an empty table only yesterday is filled.
            AV11CotizacionFechaDesde = DateTimeUtil.DAdd( Gx_date, -(1));
         }
         AV10CotizacionFecha = AV11CotizacionFechaDesde;
         // The upper bound is yesterday, so today is never fetched; when the latest stored row is
         // yesterday or later, the loop body never runs.
         while ( AV10CotizacionFecha <= DateTimeUtil.DAdd( Gx_date, -(1)) )
         {
            // When Dow returns 1 the file search starts one day before the target day; in every
            // other case it starts on the target day itself.
            if ( DateTimeUtil.Dow( AV10CotizacionFecha) == 1 )
            {
               AV12fecha = DateTimeUtil.DAdd( AV10CotizacionFecha, -(1));
            }
            else if ( DateTimeUtil.Dow( AV10CotizacionFecha) == 7 )
            {
               AV12fecha = AV10CotizacionFecha;
            }
            else
            {
               AV12fecha = AV10CotizacionFecha;
            }
            AV8cotizacion = 0;
            // Repeats until a non-zero rate is parsed, stepping back one day per attempt, at most
            // 15 days back: a holiday week with its weekends leaves nine days without a file.
            while ( ( AV8cotizacion == 0 ) && ( AV12fecha > DateTimeUtil.DAdd( AV10CotizacionFecha, -15) ) )
            {
               AV17httpclient.Host = "bcu.gub.uy";
               // Day and month go through prcconvnumeroastring2d, and the year is printed with
               // Str, trimmed and cut from its third character for two characters, which keeps the
               // last two digits of a four-digit year.
               new prcconvnumeroastring2d(context ).execute( (short)(DateTimeUtil.Day( AV12fecha)), out  GXt_char1) ;
               new prcconvnumeroastring2d(context ).execute( (short)(DateTimeUtil.Month( AV12fecha)), out  GXt_char2) ;
               AV14FechaString = GXt_char1 + GXt_char2 + StringUtil.Substring( StringUtil.Trim( StringUtil.Str( DateTimeUtil.Year( AV12fecha), 10, 0)), 3, 2);
               AV16post = "/Cotizaciones/oicot" + StringUtil.Trim( AV14FechaString) + ".txt";
               // The requested path is added to the message list before each request, so the
               // output shows every file tried.
               GX_msglist.addItem(AV16post);
               AV17httpclient.Execute("POST", AV16post);
               // The whole response body is kept as a string and searched for the dollar line
               // below.
               AV9cotizaciones = AV17httpclient.ToString();
               // Reads 13 characters starting just after the "$" label, trims them and turns the
               // decimal comma into a point. For example, "  38,123" parses to 38.123. If the
               // label is missing, StringSearch returns 0 and the rate stays 0.
               AV15index = (short)(StringUtil.StringSearch( AV9cotizaciones, "ESTADOS UNIDOS   DLS. USA BILLETE       2225  $", 1)+48);
               // The index exceeds 48 only when StringSearch found the label at position 1 or
               // later.
               if ( AV15index > 48 )
               {
                  AV8cotizacion = NumberUtil.Val( StringUtil.StringReplace( StringUtil.Trim( StringUtil.Substring( AV9cotizaciones, AV15index+1, 13)), ",", "."), ".");
               }
               AV12fecha = DateTimeUtil.DAdd( AV12fecha, -(1));
            }
            if ( AV8cotizacion == 0 )
            {
               // No file of the last 15 days gave a rate: the fill stops here, keeping the days
               // already filled, and the next run starts again from this day.
               context.Gx_err = 1;
               GX_msglist.addItem("Sin cotizacion : "+context.localUtil.DToC( AV10CotizacionFecha, 2, "/"));
               // The break skips the remaining days but still reaches cleanup, which commits the
               // rows already written.
               break;
            }
            // Restores the day whose file gave the rate; for example, a rate found on the first
            // try for a day with Dow 1 gives a real date one day before the target day.
            AV12fecha = DateTimeUtil.DAdd( AV12fecha, 1);
            GX_msglist.addItem("--");
            GX_msglist.addItem("Fecha : "+context.localUtil.DToC( AV10CotizacionFecha, 2, "/"));
            GX_msglist.addItem("Fecha Real : "+context.localUtil.DToC( AV12fecha, 2, "/"));
            GX_msglist.addItem(StringUtil.Str( AV8cotizacion, 12, 4));
            // Flag set when cursor 1 finds an existing USD row for the target day, which selects
            // update over insert.
            AV22GXLvl37 = 0;
            /* Using cursor P00613 */
            pr_default.execute(1, new Object[] {AV10CotizacionFecha});
            // Cursor 1 reads with UPDLOCK, holding the row until the commit in cleanup; the break
            // handles at most one row.
            while ( (pr_default.getStatus(1) != 101) )
            {
               A416CotizacionFecha = P00613_A416CotizacionFecha[0];
               A415CotizacionMoneda = P00613_A415CotizacionMoneda[0];
               A417CotizacionTipoCambio = P00613_A417CotizacionTipoCambio[0];
               A418CotizacionFechaReal = P00613_A418CotizacionFechaReal[0];
               A419CotizacionVerificada = P00613_A419CotizacionVerificada[0];
               AV22GXLvl37 = 1;
               // The rate is overwritten and the row is marked unverified again, even if it had
               // been verified before.
               A417CotizacionTipoCambio = AV8cotizacion;
               A418CotizacionFechaReal = AV12fecha;
               A419CotizacionVerificada = false;
               /* Using cursor P00614 */
               pr_default.execute(2, new Object[] {A417CotizacionTipoCambio, A418CotizacionFechaReal, A419CotizacionVerificada, A415CotizacionMoneda, A416CotizacionFecha});
               pr_default.close(2);
               // Marks the Cotizacion table as changed so the smart cache stops serving older
               // rows.
               dsDefault.SmartCacheProvider.SetUpdated("Cotizacion");
               /* End For */
               break;
            }
            pr_default.close(1);
            if ( AV22GXLvl37 == 0 )
            {
               // Only USD rows are ever created, matching the 'USD' filter in both select cursors.
               A415CotizacionMoneda = "USD";
               A416CotizacionFecha = AV10CotizacionFecha;
               A417CotizacionTipoCambio = AV8cotizacion;
               A418CotizacionFechaReal = AV12fecha;
               A419CotizacionVerificada = false;
               /* Using cursor P00615 */
               pr_default.execute(3, new Object[] {A415CotizacionMoneda, A416CotizacionFecha, A417CotizacionTipoCambio, A418CotizacionFechaReal, A419CotizacionVerificada});
               pr_default.close(3);
               dsDefault.SmartCacheProvider.SetUpdated("Cotizacion");
               // A status of 1 on the insert cursor is reported through context.Gx_err and the
               // GXM_noupdate message; the loop moves on to the next day either way.
               if ( pr_default.getStatus(3) == 1 )
               {
                  context.Gx_err = 1;
                  Gx_emsg = context.GetMessage( "GXM_noupdate", "");
               }
               else
               {
                  context.Gx_err = 0;
                  Gx_emsg = "";
               }
            }
            AV10CotizacionFecha = DateTimeUtil.DAdd( AV10CotizacionFecha, 1);
         }
         cleanup();
      }

      public void cleanup( )
      {
         // Commits every update and insert of the run in one call, including after an early break
         // for a missing rate.
         context.CommitDataStores( "GenerarCotizaciones");
         CloseOpenCursors();
         if ( IsMain )
         {
            context.CloseConnections();
         }
         exitApplication();
      }

      protected void CloseOpenCursors( )
      {
      }

      /// <summary>
      /// The single-element arrays are the row buffers the DataStoreProvider fills on each fetch;
      /// getResults writes them in the order they are listed here.
      /// </summary>
      public override void initialize( )
      {
         P00612_A415CotizacionMoneda = new string[] {""} ;
         P00612_A416CotizacionFecha = new DateTime[] {DateTime.MinValue} ;
         A415CotizacionMoneda = "";
         A416CotizacionFecha = DateTime.MinValue;
         AV11CotizacionFechaDesde = DateTime.MinValue;
         Gx_date = DateTime.MinValue;
         AV10CotizacionFecha = DateTime.MinValue;
         AV12fecha = DateTime.MinValue;
         AV17httpclient = new GxHttpClient( context);
         AV14FechaString = "";
         GXt_char1 = "";
         GXt_char2 = "";
         AV16post = "";
         AV9cotizaciones = "";
         P00613_A416CotizacionFecha = new DateTime[] {DateTime.MinValue} ;
         P00613_A415CotizacionMoneda = new string[] {""} ;
         P00613_A417CotizacionTipoCambio = new decimal[1] ;
         P00613_A418CotizacionFechaReal = new DateTime[] {DateTime.MinValue} ;
         P00613_A419CotizacionVerificada = new bool[] {false} ;
         A418CotizacionFechaReal = DateTime.MinValue;
         Gx_emsg = "";
         // The outer array follows cursor numbers 0 to 3; the update and insert cursors return no
         // columns, so their buffer lists are empty.
         pr_default = new DataStoreProvider(context, new generarcotizaciones__default(),
            new Object[][] {
                new Object[] {
               P00612_A415CotizacionMoneda, P00612_A416CotizacionFecha
               }
               , new Object[] {
               P00613_A416CotizacionFecha, P00613_A415CotizacionMoneda, P00613_A417CotizacionTipoCambio, P00613_A418CotizacionFechaReal, P00613_A419CotizacionVerificada
               }
               , new Object[] {
               }
               , new Object[] {
               }
            }
         );
         // Today's date comes from the context, and executePrivate measures every date bound from
         // it.
         Gx_date = DateTimeUtil.Today( context);
         /* GeneXus formulas */
         context.Gx_err = 0;
      }

      private short AV20GXLvl1 ;
      private short AV15index ;
      private short AV22GXLvl37 ;
      /// <summary>
      /// The parsed rate; 0 means no rate found yet and controls the retry loop.
      /// </summary>
      private decimal AV8cotizacion ;
      private decimal A417CotizacionTipoCambio ;
      private string GXt_char1 ;
      private string GXt_char2 ;
      private string Gx_emsg ;
      private DateTime A416CotizacionFecha ;
      private DateTime AV11CotizacionFechaDesde ;
      private DateTime Gx_date ;
      private DateTime AV10CotizacionFecha ;
      /// <summary>
      /// The date of the file currently being tried, which ends up as CotizacionFechaReal.
      /// </summary>
      private DateTime AV12fecha ;
      private DateTime A418CotizacionFechaReal ;
      private bool A419CotizacionVerificada ;
      private string AV9cotizaciones ;
      private string A415CotizacionMoneda ;
      private string AV14FechaString ;
      private string AV16post ;
      private IGxDataStore dsDefault ;
      private IDataStoreProvider pr_default ;
      private string[] P00612_A415CotizacionMoneda ;
      private DateTime[] P00612_A416CotizacionFecha ;
      private DateTime[] P00613_A416CotizacionFecha ;
      private string[] P00613_A415CotizacionMoneda ;
      private decimal[] P00613_A417CotizacionTipoCambio ;
      private DateTime[] P00613_A418CotizacionFechaReal ;
      private bool[] P00613_A419CotizacionVerificada ;
      private GxHttpClient AV17httpclient ;
   }

   /// <summary>
   /// Supplies the SQL text, parameter types and column reading for the four cursors that
   /// pr_default runs by number.
   /// </summary>
   public class generarcotizaciones__default : DataStoreHelperBase, IDataStoreHelper
   {
      public ICursor[] getCursors( )
      {
         cursorDefinitions();
         // Array position is the cursor number used in executePrivate: 0 and 1 are read cursors, 2
         // is the update, 3 is the insert.
         return new Cursor[] {
          new ForEachCursor(def[0])
         ,new ForEachCursor(def[1])
         ,new UpdateCursor(def[2])
         ,new UpdateCursor(def[3])
       };
    }

    /// <summary>
    /// Static, so the definitions are built once and shared by every instance.
    /// </summary>
    private static CursorDef[] def;

    private void cursorDefinitions( )
    {
       if ( def == null )
       {
          Object[] prmP00612;
          prmP00612 = new Object[] {
          };
          Object[] prmP00613;
          prmP00613 = new Object[] {
          new Object[] {"@AV10CotizacionFecha",SqlDbType.DateTime,8,0}
          };
          Object[] prmP00614;
          // The rate parameter is a decimal with scale 3, so a parsed rate is stored with three
          // decimal places.
          prmP00614 = new Object[] {
          new Object[] {"@CotizacionTipoCambio",SqlDbType.Decimal,8,3} ,
          new Object[] {"@CotizacionFechaReal",SqlDbType.DateTime,8,0} ,
          new Object[] {"@CotizacionVerificada",SqlDbType.Bit,4,0} ,
          new Object[] {"@CotizacionMoneda",SqlDbType.VarChar,3,0} ,
          new Object[] {"@CotizacionFecha",SqlDbType.DateTime,8,0}
          };
          Object[] prmP00615;
          prmP00615 = new Object[] {
          new Object[] {"@CotizacionMoneda",SqlDbType.VarChar,3,0} ,
          new Object[] {"@CotizacionFecha",SqlDbType.DateTime,8,0} ,
          new Object[] {"@CotizacionTipoCambio",SqlDbType.Decimal,8,3} ,
          new Object[] {"@CotizacionFechaReal",SqlDbType.DateTime,8,0} ,
          new Object[] {"@CotizacionVerificada",SqlDbType.Bit,4,0}
          };
          def= new CursorDef[] {
              new CursorDef("P00612", "SELECT TOP 1 [CotizacionMoneda], [CotizacionFecha] FROM [Cotizacion] WITH (NOLOCK) WHERE [CotizacionMoneda] = 'USD' ORDER BY [CotizacionMoneda], [CotizacionFecha] DESC ",false, GxErrorMask.GX_NOMASK | GxErrorMask.GX_MASKLOOPLOCK, false, this,prmP00612,1, 0,false,true )
             ,new CursorDef("P00613", "SELECT [CotizacionFecha], [CotizacionMoneda], [CotizacionTipoCambio], [CotizacionFechaReal], [CotizacionVerificada] FROM [Cotizacion] WITH (UPDLOCK) WHERE [CotizacionMoneda] = 'USD' and [CotizacionFecha] = @AV10CotizacionFecha ORDER BY [CotizacionMoneda], [CotizacionFecha] ",true, GxErrorMask.GX_NOMASK | GxErrorMask.GX_MASKLOOPLOCK, false, this,prmP00613,1, 0,true,true )
             ,new CursorDef("P00614", "UPDATE [Cotizacion] SET [CotizacionTipoCambio]=@CotizacionTipoCambio, [CotizacionFechaReal]=@CotizacionFechaReal, [CotizacionVerificada]=@CotizacionVerificada  WHERE [CotizacionMoneda] = @CotizacionMoneda AND [CotizacionFecha] = @CotizacionFecha", GxErrorMask.GX_NOMASK | GxErrorMask.GX_MASKLOOPLOCK,prmP00614)
             ,new CursorDef("P00615", "INSERT INTO [Cotizacion] ([CotizacionMoneda], [CotizacionFecha], [CotizacionTipoCambio], [CotizacionFechaReal], [CotizacionVerificada]) VALUES (@CotizacionMoneda, @CotizacionFecha, @CotizacionTipoCambio, @CotizacionFechaReal, @CotizacionVerificada)", GxErrorMask.GX_NOMASK,prmP00615)
          };
       }
    }

    /// <summary>
    /// Columns are read by 1-based position in the SELECT list and copied into the buffers
    /// registered in initialize; cursors 2 and 3 return no rows and are not handled.
    /// </summary>
    public void getResults( int cursor ,
                            IFieldGetter rslt ,
                            Object[] buf )
    {
       switch ( cursor )
       {
             case 0 :
                ((string[]) buf[0])[0] = rslt.getVarchar(1);
                ((DateTime[]) buf[1])[0] = rslt.getGXDate(2);
                return;
             case 1 :
                ((DateTime[]) buf[0])[0] = rslt.getGXDate(1);
                ((string[]) buf[1])[0] = rslt.getVarchar(2);
                ((decimal[]) buf[2])[0] = rslt.getDecimal(3);
                ((DateTime[]) buf[3])[0] = rslt.getGXDate(4);
                ((bool[]) buf[4])[0] = rslt.getBool(5);
                return;
       }
    }

    /// <summary>
    /// Parameters are bound by position in the order their placeholders appear in each statement;
    /// cursor 0 takes none, so it has no case.
    /// </summary>
    public void setParameters( int cursor ,
                               IFieldSetter stmt ,
                               Object[] parms )
    {
       switch ( cursor )
       {
             case 1 :
                stmt.SetParameter(1, (DateTime)parms[0]);
                return;
             case 2 :
                stmt.SetParameter(1, (decimal)parms[0]);
                stmt.SetParameter(2, (DateTime)parms[1]);
                stmt.SetParameter(3, (bool)parms[2]);
                stmt.SetParameter(4, (string)parms[3]);
                stmt.SetParameter(5, (DateTime)parms[4]);
                return;
             case 3 :
                stmt.SetParameter(1, (string)parms[0]);
                stmt.SetParameter(2, (DateTime)parms[1]);
                stmt.SetParameter(3, (decimal)parms[2]);
                stmt.SetParameter(4, (DateTime)parms[3]);
                stmt.SetParameter(5, (bool)parms[4]);
                return;
       }
    }

 }

}
