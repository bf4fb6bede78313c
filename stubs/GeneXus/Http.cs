// Stand-in for the GeneXus HTTP client: a request over System.Net.Http, its body kept as text.
using System;
using System.IO;
using System.Net.Http;
using GeneXus.Application;

namespace GeneXus.Http
{
   public static class HttpHost
   {
      // GX_HTTP_HOST (host[:port]), when set, takes every request in place of the host that the code names.
      public static string Resolve( string host ) => Environment.GetEnvironmentVariable("GX_HTTP_HOST") is { Length: > 0 } setting ? setting : host;
   }
}

namespace GeneXus.Http.Client
{
   public class GxHttpClient
   {
      static readonly HttpClient client = new HttpClient();
      string body = "";
      public string Host;

      public GxHttpClient( IGxContext context )
      {
      }

      public void Execute( string method, string path )
      {
         try
         {
            using var response = client.Send(new HttpRequestMessage(new HttpMethod(method), "http://" + GeneXus.Http.HttpHost.Resolve(Host) + path));
            body = new StreamReader(response.Content.ReadAsStream()).ReadToEnd();
         }
         catch ( HttpRequestException )
         {
            body = "";
         }
      }

      public override string ToString( ) => body;
   }
}
