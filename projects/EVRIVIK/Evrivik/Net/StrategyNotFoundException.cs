/*
 * Exception that RequestStrategyInfo throws when the reply is StrategyNotFound.
 */
using System;

namespace Evrivik.Net
{
   public class StrategyNotFoundException : Exception
   {
      public StrategyNotFoundException()
      {
      }

      public StrategyNotFoundException(string message) : base(message)
      {
      }
   }
}
