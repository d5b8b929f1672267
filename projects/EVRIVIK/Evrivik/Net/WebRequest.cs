/*
 * Parses the request line of an HTTP GET from a network stream. FromStream reads three
 * whitespace-separated tokens (method, query string, version) using ReadString. It rejects any
 * method other than GET in any letter case, then discards whatever bytes are already available.
 */
using System;
using System.Net.Sockets;
using System.Collections;

namespace Evrivik.Net
{
   public class WebRequest
   {
      Hashtable _parameters = new Hashtable();
      string _queryString = "";
      string _version = "";

      public string Version
      {
         get { return _version; }
      }

      public string QueryString
      {
         get { return _queryString; }
      }

      public Hashtable Parameters
      {
         get { return _parameters; }
      }

      public static WebRequest FromStream(NetworkStream stream)
      {
         WebRequest request = new WebRequest();

         // ReadString skips leading whitespace, so an empty result means the stream ended first;
         // one retry is made.
         string type = ReadString(stream);
         if (type.Length == 0)
            type = ReadString(stream);
         
         if (type.ToLower() != "get")
            throw new Exception("Unknown or invalid HTTP Request: " + type);

         request._queryString = ReadString(stream);
         request._version = ReadString(stream);
         // Only bytes already received are drained; header lines still in transit stay in the
         // stream.
         while (stream.DataAvailable)
            stream.ReadByte();

         return request;
      }

      private static string ReadString(NetworkStream stream)
      {
         string retVal = "";

         bool leading = true;
         while (true)
         {
            int read = stream.ReadByte();
            if (read == -1)
               break;
            // Each byte becomes one char, so multi-byte characters are not decoded. For example,
            // "GET /a?b=1 HTTP/1.1" yields GET, /a?b=1 and HTTP/1.1.
            char value = (char) read;
            if (Char.IsWhiteSpace(value))
            {
               if (!leading)
                  break;
            }
            else
            {
               retVal += value.ToString();
               leading = false;
            }
         }

         return retVal;
      }
   }
}
