using System;

namespace Evrivik.Net
{
   public class CodeNotFoundException : Exception
   {
      public CodeNotFoundException(string message) : base(message)
      {
      }
   }
}
