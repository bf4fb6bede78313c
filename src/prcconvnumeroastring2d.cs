/*
 * Turns a short day or month number into two-digit text: execute stores the number and clears the
 * result, initialize zeroes the context's Gx_err, executePrivate writes the number with
 * StringUtil.Str at width 4 and no decimals, trims it and prefixes a zero below 10, and execute
 * then returns the text through its out parameter.
 */
using System;
using GeneXus.Application;
using GeneXus.Procedure;
using GeneXus.Utils;
namespace GeneXus.Programs {
   public class prcconvnumeroastring2d : GXProcedure
   {
      public prcconvnumeroastring2d( IGxContext context )
      {
         this.context = context;
         IsMain = false;
      }

      public void execute( short aP0_Numero ,
                           out string aP1_String )
      {
         this.AV8Numero = aP0_Numero;
         this.AV9String = "" ;
         initialize();
         executePrivate();
         aP1_String=this.AV9String;
      }

      void executePrivate( )
      {
         // A day or month below 10 gets a leading zero, so 7 gives "07" and 12 gives "12".
         AV9String = StringUtil.Trim( StringUtil.Str( AV8Numero, 4, 0));
         if ( AV8Numero < 10 )
         {
            AV9String = "0" + AV9String;
         }
         cleanup();
      }

      public void cleanup( )
      {
         exitApplication();
      }

      public override void initialize( )
      {
         /* GeneXus formulas */
         context.Gx_err = 0;
      }

      private short AV8Numero ;
      private string AV9String ;
   }

}
