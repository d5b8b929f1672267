/*
 * Lets callers give Engine.ReadThrough a plain Action as the row callback by wrapping it in the
 * engine's own handler delegate.
 */
using EVRIVIK.IO.FixedLength.Import;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace EVRIVIK.IO.FixedLength {
    public static class EngineExtenders {
        public static int ReadThrough(this Engine engine, TextReader rdr, string type,
                                        System.Action<Engine.RowImportedEventArg> rowHandler) {
            // Binding rowHandler.Invoke adapts the Action, and the engine's int result is returned
            // unchanged.
            return engine.ReadThrough(rdr, type, new Engine.OnRowImportedHandler(rowHandler.Invoke));
        }
    }
}
