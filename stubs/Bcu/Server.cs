// Stand-in for the BCU rate file server: serves FOLDER's files as /Cotizaciones/NAME on 127.0.0.1:PORT,
// to GET and POST, and 404 with an empty body where there is no such file.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace Bcu
{
   public static class Server
   {
      public static void Main( string[] args )
      {
         Start(args[0], int.Parse(args[1]));
         Thread.Sleep(Timeout.Infinite);
      }

      public static HttpListener Start( string folder, int port )
      {
         var listener = new HttpListener();
         listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
         listener.Start();
         new Thread(() => Serve(listener, folder)) { IsBackground = true }.Start();
         return listener;
      }

      static void Serve( HttpListener listener, string folder )
      {
         while ( true )
         {
            HttpListenerContext request;
            try
            {
               request = listener.GetContext();
            }
            catch ( Exception )
            {
               return;
            }
            var path = request.Request.Url.AbsolutePath;
            var file = Path.Combine(folder, Path.GetFileName(path));
            if ( path.StartsWith("/Cotizaciones/") && File.Exists(file) )
            {
               var bytes = File.ReadAllBytes(file);
               request.Response.OutputStream.Write(bytes);
            }
            else
            {
               request.Response.StatusCode = 404;
            }
            request.Response.Close();
         }
      }
   }
}
